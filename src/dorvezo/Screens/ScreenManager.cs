using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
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

        private static IScreen inputTop;
        private static bool mouseHeld;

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

        /// <summary>
        /// A screen that comes to the top while a mouse button is held (the click that closed the
        /// menu above it) sees the buttons up until all are released.
        /// </summary>
        public static void Update(GameTime gameTime, Game1 game, StateAwareInputState inputState)
        {
            if (Top != inputTop)
            {
                inputTop = Top;
                mouseHeld = AnyMouseButton(inputState.PreviousState.MouseState);
            }
            var input = mouseHeld ? inputState.WithoutMouseButtons() : inputState;
            if (!AnyMouseButton(inputState.CurrentState.MouseState)) mouseHeld = false;
            (Top as IInputableScreen)?.UpdateInput(gameTime, game, input);
            foreach (var screen in Screens.ToList())
            {
                screen.Update(gameTime, game);
            }
        }

        private static bool AnyMouseButton(MouseState mouse) =>
            mouse.LeftButton == ButtonState.Pressed || mouse.RightButton == ButtonState.Pressed || mouse.MiddleButton == ButtonState.Pressed;

        public static void Draw(GameTime gameTime, Game1 game)
        {
            foreach (var screen in Screens.ToList())
            {
                screen.Draw(gameTime, game);
            }
        }
    }
}
