/*
 * Shows a question box over the screens below it and turns one press into a choice. ScreenManager
 * gives it input only while it is the top screen. On Enter/A or Escape/B it takes itself off the
 * stack first and then runs the matching action from its DialogParams, so a screen that the action
 * opens lands above whatever was under the dialog. Update does nothing, and Draw dims the whole
 * view before drawing the centered box.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using MNCExtend;
using selbevex;

namespace dorvezo.Screens
{
    /// <summary>
    /// A question with a title and body: Enter or pad A runs OkayAction, Escape or pad B runs
    /// CancelAction, and either closes it.
    /// </summary>
    public class DialogScreen : IInputableScreen
    {
        /// <summary>
        /// Either action may be null, and the press then only closes the dialog.
        /// </summary>
        public class DialogParams
        {
            public string Title;
            public string Body;
            public Action OkayAction;
            public Action CancelAction;
        }

        private readonly ExtendedSpriteBatch spriteBatch;
        public readonly DialogParams Params;

        public DialogScreen(ExtendedSpriteBatch spriteBatch, Game1 game, DialogParams dialogParams)
        {
            this.spriteBatch = spriteBatch;
            Params = dialogParams;
        }

        public bool UpdateInput(GameTime gameTime, Game1 game, StateAwareInputState inputState)
        {
            // Enter/A is checked first, so when both combos are pressed in one frame the dialog
            // counts as confirmed.
            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.Enter, GamePadButton = Buttons.A }))
            {
                ScreenManager.RemoveScreen(this);
                Params.OkayAction?.Invoke();
            }
            else if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.Escape, GamePadButton = Buttons.B }))
            {
                ScreenManager.RemoveScreen(this);
                Params.CancelAction?.Invoke();
            }
            return false;
        }

        public bool Update(GameTime gameTime, Game1 game)
        {
            return false;
        }

        public bool Draw(GameTime gameTime, Game1 game)
        {
            // A 600 by 180 box centered on the view: with rightEdge 1280 and bottomEdge 720 its
            // top left is at (340, 270).
            var box = new Rectangle(game.rightEdge / 2 - 300, game.bottomEdge / 2 - 90, 600, 180);
            spriteBatch.Draw(game.pixel, new Rectangle(0, 0, game.rightEdge, game.bottomEdge), Color.Black * 0.5f);
            spriteBatch.Draw(game.pixel, box, Color.Black * 0.95f);
            spriteBatch.DrawBox(box, Color.Purple);
            spriteBatch.DrawString(game.Assets.esfont, Params.Title, new Vector2(box.X + 16, box.Y + 12), Color.White);
            // Carriage returns are stripped so a body with CRLF line breaks draws with line feeds
            // alone.
            spriteBatch.DrawString(game.Assets.esfont, Params.Body.Replace("\r", ""), new Vector2(box.X + 16, box.Y + 50), Color.LightGray);
            spriteBatch.DrawString(game.Assets.esfont, "Enter / A: OK    Escape / B: Cancel", new Vector2(box.X + 16, box.Bottom - 32), Color.Gray);
            return false;
        }
    }
}
