/*
 * Keeps a shared list of timed messages. NewMessage stamps each message with the wall-clock time,
 * and each Draw first drops those older than ShowFor, then stacks the rest as boxes down the
 * screen. Both take a lock on the list, so adding and the prune-and-draw pass never interleave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using MNCExtend;

namespace selbevex
{
    public enum AlertTypes
    {
        exclamation,
        saxamaboom
    }

    /// <summary>
    /// Messages shown on screen for a few seconds each.
    /// </summary>
    public static class Messaging
    {
        public class Message
        {
            public string Title;
            public string Body;
            public AlertTypes Type;
            public DateTime Shown;
        }

        public static readonly TimeSpan ShowFor = TimeSpan.FromSeconds(4);
        public static readonly List<Message> Messages = new List<Message>();

        public static void NewMessage(string title, string body, AlertTypes type)
        {
            lock (Messages)
            {
                Messages.Add(new Message { Title = title, Body = body, Type = type, Shown = DateTime.Now });
            }
        }

        public static void Draw(ExtendedSpriteBatch spriteBatch, Game1 game)
        {
            lock (Messages)
            {
                Messages.RemoveAll(m => DateTime.Now - m.Shown > ShowFor);
                var y = 60;
                foreach (var message in Messages)
                {
                    // A 500-pixel box centred on rightEdge: at 1280 it spans x 390 to 890, and
                    // each further message sits 70 pixels lower, leaving 10 pixels between boxes.
                    var box = new Rectangle(game.rightEdge / 2 - 250, y, 500, 60);
                    spriteBatch.Draw(game.pixel, box, Color.Black * 0.85f);
                    spriteBatch.DrawBox(box, message.Type == AlertTypes.exclamation ? Color.Orange : Color.Purple);
                    spriteBatch.DrawString(game.Assets.esfont, message.Title, new Vector2(box.X + 10, box.Y + 6), Color.White);
                    // Only the body's first line is drawn, under the title, inside the 60-pixel
                    // box.
                    spriteBatch.DrawString(game.Assets.esfont, message.Body.Split('\n').First(), new Vector2(box.X + 10, box.Y + 32), Color.LightGray);
                    y += 70;
                }
            }
        }
    }
}
