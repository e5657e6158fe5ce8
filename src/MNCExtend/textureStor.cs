using Microsoft.Xna.Framework.Graphics;

namespace MNCExtend
{
    /// <summary>
    /// Holds the loaded interface images; a unit is drawn wherever a texture is.
    /// </summary>
    public class textureStor
    {
        public class unit
        {
            public Texture2D Texture;

            public unit(Texture2D texture)
            {
                Texture = texture;
            }

            public static implicit operator Texture2D(unit u) => u?.Texture;
        }
    }
}
