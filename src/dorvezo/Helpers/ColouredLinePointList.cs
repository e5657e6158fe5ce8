using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using MNCExtend;

namespace dorvezo.Helpers
{
    /// <summary>
    /// A polyline of coloured points.
    /// </summary>
    public class ColouredLinePointList
    {
        public class ColouredLinePoint
        {
            public Vector2 Position;
            public Color Color;

            public ColouredLinePoint(Vector2 position, Color color)
            {
                Position = position;
                Color = color;
            }
        }

        public List<ColouredLinePoint> Points = new List<ColouredLinePoint>();

        /// <summary>
        /// Drops every inner point that lies on the straight line between its neighbours.
        /// </summary>
        public void Simplify()
        {
            for (var i = Points.Count - 2; i > 0; i--)
            {
                var a = Points[i - 1].Position;
                var b = Points[i].Position;
                var c = Points[i + 1].Position;
                var cross = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
                if (Math.Abs(cross) < 0.0001f && Points[i].Color == Points[i - 1].Color)
                {
                    Points.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Scales the points to fractions 0..1 of the width and height.
        /// </summary>
        public void MoveToFractional(float width, float height)
        {
            foreach (var point in Points)
            {
                point.Position = new Vector2(point.Position.X / width, point.Position.Y / height);
            }
        }

        /// <summary>
        /// A copy of fractional points placed inside the rectangle.
        /// </summary>
        public ColouredLinePointList TranslatedPoints(Rectangle rectangle)
        {
            return new ColouredLinePointList
            {
                Points = Points.Select(p => new ColouredLinePoint(new Vector2(rectangle.X + p.Position.X * rectangle.Width, rectangle.Y + p.Position.Y * rectangle.Height), p.Color)).ToList()
            };
        }

        public void Draw(ExtendedSpriteBatch spriteBatch, Color color)
        {
            for (var i = 1; i < Points.Count; i++)
            {
                spriteBatch.DrawLine(Points[i - 1].Position, Points[i].Position, color);
            }
        }
    }
}
