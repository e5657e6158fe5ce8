using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using selbevex;

namespace dorvezo.Screens
{
    /// <summary>
    /// The stack of open screens: the sequencer at the bottom, menus above it. Only the top screen
    /// takes input; all are updated, and drawn bottom to top.
    /// </summary>
    public static class ScreenManager
    {
        public static readonly List<IScreen> Screens = new List<IScreen>();

        public static IScreen Top => Screens.LastOrDefault();

        public static void AddScreen(IScreen screen)
        {
            Screens.Add(screen);
        }

        public static void RemoveScreen(IScreen screen)
        {
            Screens.Remove(screen);
        }

        /// <summary>
        /// Closes every screen above the first (the sequencer).
        /// </summary>
        public static void RemoveAllMenus()
        {
            if (Screens.Count > 1) Screens.RemoveRange(1, Screens.Count - 1);
        }

        public static void Update(GameTime gameTime, Game1 game, StateAwareInputState inputState)
        {
            (Top as IInputableScreen)?.UpdateInput(gameTime, game, inputState);
            foreach (var screen in Screens.ToList())
            {
                screen.Update(gameTime, game);
            }
        }

        public static void Draw(GameTime gameTime, Game1 game)
        {
            foreach (var screen in Screens.ToList())
            {
                screen.Draw(gameTime, game);
            }
        }
    }
}
