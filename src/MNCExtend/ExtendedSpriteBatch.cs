/*
 * Wraps a SpriteBatch and adds outlined boxes, straight lines and shadowed text, all drawn by
 * stretching and tinting one white pixel texture made in the constructor. Draw calls must fall
 * between Begin and End, as SpriteBatch requires. The plain Draw and DrawString overloads pass
 * straight through to the inner batch.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MNCExtend
{
    /// <summary>
    /// A sprite batch with box and line drawing and shadowed text. spriteBatch is the batch
    /// underneath, for calls this class does not wrap.
    /// </summary>
    public class ExtendedSpriteBatch
    {
        public SpriteBatch spriteBatch;
        private readonly Texture2D pixel;

        public ExtendedSpriteBatch(GraphicsDevice graphicsDevice)
        {
            spriteBatch = new SpriteBatch(graphicsDevice);
            // A single white pixel takes any tint colour, so one texture serves every box and line
            // colour.
            pixel = new Texture2D(graphicsDevice, 1, 1);
            pixel.SetData(new[] { Color.White });
        }

        /// <summary>
        /// Deferred sorting draws sprites in call order, so later calls cover earlier ones, and
        /// alpha blending lets translucent colours show through.
        /// </summary>
        public void Begin() => spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
        public void End() => spriteBatch.End();

        public void Draw(Texture2D texture, Rectangle destination, Color color) => spriteBatch.Draw(texture, destination, color);

        public void Draw(Texture2D texture, Rectangle destination, Rectangle? source, Color color) => spriteBatch.Draw(texture, destination, source, color);

        public void Draw(Texture2D texture, Vector2 position, Rectangle? source, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float depth)
            => spriteBatch.Draw(texture, position, source, color, rotation, origin, scale, effects, depth);

        public void Draw(Texture2D texture, Rectangle destination, Rectangle? source, Color color, float rotation, Vector2 origin, SpriteEffects effects, float depth)
            => spriteBatch.Draw(texture, destination, source, color, rotation, origin, effects, depth);

        public void DrawString(SpriteFont font, string text, Vector2 position, Color color) => spriteBatch.DrawString(font, text, position, color);

        /// <summary>
        /// Draws the text once in the shadow colour one pixel down and right, then in front.
        /// </summary>
        public void DrawString(SpriteFont font, string text, Vector2 position, Color color, Color shadow, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float depth)
        {
            // The shadow is drawn first so the front text covers it, leaving the shadow visible
            // only along the lower right edge.
            spriteBatch.DrawString(font, text, position + Vector2.One, shadow, rotation, origin, scale, effects, depth);
            spriteBatch.DrawString(font, text, position, color, rotation, origin, scale, effects, depth);
        }

        public void DrawBox(Rectangle rectangle, Color color)
        {
            // The four one-pixel strips stay inside the rectangle because Bottom - 1 and Right - 1
            // are used; for (10, 20, 30, 40) the rows are y 20 and 59 and the columns are x 10 and
            // 39.
            spriteBatch.Draw(pixel, new Rectangle(rectangle.X, rectangle.Y, rectangle.Width, 1), color);
            spriteBatch.Draw(pixel, new Rectangle(rectangle.X, rectangle.Bottom - 1, rectangle.Width, 1), color);
            spriteBatch.Draw(pixel, new Rectangle(rectangle.X, rectangle.Y, 1, rectangle.Height), color);
            spriteBatch.Draw(pixel, new Rectangle(rectangle.Right - 1, rectangle.Y, 1, rectangle.Height), color);
        }

        public void DrawLine(Vector2 from, Vector2 to, Color color)
        {
            var delta = to - from;
            // The pixel is rotated to the line's angle about its top left corner (origin zero) and
            // stretched to the line's length. From (0,0) to (3,4) gives an angle of atan2(4,3) ≈
            // 0.93 rad and a width of 5; equal points give a width of 0, so nothing shows.
            spriteBatch.Draw(pixel, from, null, color, (float)Math.Atan2(delta.Y, delta.X), Vector2.Zero, new Vector2(delta.Length(), 1), SpriteEffects.None, 0);
        }
    }
}
