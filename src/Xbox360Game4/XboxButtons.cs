using Microsoft.Xna.Framework;

namespace Xbox360Game4
{
    /// <summary>
    /// The face buttons in the XboxButtons sheet: four 64 px squares side by side, A, B, X, Y.
    /// </summary>
    public static class XboxButtons
    {
        public enum ButtonTypes
        {
            AButton,
            BButton,
            XButton,
            YButton
        }

        public static Rectangle GetSource(ButtonTypes button)
        {
            return new Rectangle((int)button * 64, 0, 64, 64);
        }
    }
}
