/*
 * Shows the three editor choices as a bar along the bottom of the view and passes a choice to the
 * sequencer by setting its RequestedMode, which SequencerScreen.Update copies into Mode. Selected
 * is the highlighted entry and starts on the sequencer's current mode. The keys move it with
 * wrap-around, and the mouse overrides it while hovering. A menu opened with the mouse stays open
 * after a choice and closes when the pointer moves above the bar or when Tab/LB or Escape/B is
 * pressed.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using MNCExtend;
using selbevex;

namespace dorvezo.Screens.Menus
{
    /// <summary>
    /// The bottom bar's menu of the three editors; a choice switches the sequencer to it. Opened
    /// by the mouse, it closes when the mouse leaves it; otherwise a choice, Tab, pad LB, Escape
    /// or pad B close it.
    /// </summary>
    public class SpeedMenuScreen : IInputableScreen
    {
        /// <summary>
        /// The order here is the bar's left-to-right order.
        /// </summary>
        private static readonly (string Text, SequencerMode Mode)[] Editors =
        {
            ("Loop Editor (F1)", SequencerMode.LoopEditor),
            ("Trigger Effects (F2)", SequencerMode.TriggerFxEditor),
            ("Automation (F3)", SequencerMode.AutomationEditor)
        };

        private const int Height = 60;
        private const int ItemWidth = 240;

        private readonly ExtendedSpriteBatch spriteBatch;
        private readonly Assets assets;
        private readonly SequencerScreen sequencer;
        private readonly bool mouseTriggered;
        public int Selected;

        public SpeedMenuScreen(ExtendedSpriteBatch spriteBatch, Assets assets, SequencerScreen sequencer, bool mouseTriggered)
        {
            this.spriteBatch = spriteBatch;
            this.assets = assets;
            this.sequencer = sequencer;
            this.mouseTriggered = mouseTriggered;
            // When the current mode has no entry here, FirstOrDefault gives 0 and the first entry
            // is highlighted.
            Selected = Enumerable.Range(0, Editors.Length).FirstOrDefault(i => Editors[i].Mode == sequencer.Mode);
        }

        /// <summary>
        /// Entries sit edge to edge from the left edge of the view: index 2 spans x 480 to 720.
        /// </summary>
        private Rectangle ItemRectangle(Game1 game, int index) => new Rectangle(index * ItemWidth, game.bottomEdge - Height, ItemWidth, Height);

        public bool UpdateInput(GameTime gameTime, Game1 game, StateAwareInputState inputState)
        {
            var mouse = inputState.CurrentState.MouseState.Position;
            // This is checked before anything else, so leaving the bar closes the menu without
            // acting on that frame's other input.
            if (mouseTriggered && mouse.Y < game.bottomEdge - Height)
            {
                ScreenManager.RemoveScreen(this);
                return false;
            }
            // Adding Editors.Length before subtracting keeps the index from going negative: from
            // 0, Left gives (0 + 3 - 1) % 3 = 2.
            if (inputState.CursorLeft || inputState.CursorUp) Selected = (Selected + Editors.Length - 1) % Editors.Length;
            if (inputState.CursorRight || inputState.CursorDown) Selected = (Selected + 1) % Editors.Length;
            // This is -1 when the mouse is not active or is over no entry; otherwise the hovered
            // entry replaces a key move made in the same frame.
            var hovered = Enumerable.Range(0, Editors.Length).Where(i => inputState.MouseActive && ItemRectangle(game, i).Contains(mouse)).DefaultIfEmpty(-1).First();
            if (hovered > -1) Selected = hovered;

            // A click counts only on an entry; a click elsewhere in the bar does nothing.
            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.Enter, GamePadButton = Buttons.A }) ||
                hovered > -1 && inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
            {
                sequencer.RequestedMode = Editors[Selected].Mode;
                if (!mouseTriggered) ScreenManager.RemoveScreen(this);
            }
            else if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.Tab, GamePadButton = Buttons.LeftShoulder }) ||
                     inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.Escape, GamePadButton = Buttons.B }))
            {
                ScreenManager.RemoveScreen(this);
            }
            return false;
        }

        public bool Update(GameTime gameTime, Game1 game)
        {
            return false;
        }

        public bool Draw(GameTime gameTime, Game1 game)
        {
            spriteBatch.Draw(game.pixel, new Rectangle(0, game.bottomEdge - Height, game.rightEdge, Height), Color.Black * 0.9f);
            for (var i = 0; i < Editors.Length; i++)
            {
                var rectangle = ItemRectangle(game, i);
                if (i == Selected) spriteBatch.Draw(game.pixel, rectangle, Color.Purple);
                // The white outline marks the mode in use, which can differ from the highlighted
                // entry.
                if (Editors[i].Mode == sequencer.Mode) spriteBatch.DrawBox(rectangle, Color.White);
                spriteBatch.DrawString(assets.esfont, Editors[i].Text, new Vector2(rectangle.X + 12, rectangle.Y + 18), Color.White);
            }
            return false;
        }
    }
}
