/*
 * Shows a menu as a screen: the width is fixed from the longest item text when the menu is built,
 * and each item's rectangle is worked out again on every call from Position, pushed back so the
 * whole menu stays on screen. UpdateInput moves the selection with the keys or the pointer, then
 * closes the menu or runs the selected item's action, and Draw paints the items using the same
 * rectangles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using MNCExtend;
using selbevex;

namespace dorvezo.Screens
{
    /// <summary>
    /// A list of items at a position. Up/Down or the mouse pick an item; Enter, pad A or a left
    /// click runs it; Escape, pad B or a click outside closes the menu.
    /// </summary>
    public class ContextMenu : IInputableScreen
    {
        public class ContextMenuModel
        {
            public class MenuItem
            {
                public string Text;
                public Action Action;
                public bool CloseOnAction;
                public bool GoesToFurtherMenu;
            }

            public Vector2 Position;
            public List<MenuItem> ContextMenuItems = new List<MenuItem>();
        }

        private const int ItemHeight = 26;
        /// <summary>
        /// Room beside the longest text: its left margin and the ">" of a further menu.
        /// </summary>
        private const int Padding = 34;

        private readonly ExtendedSpriteBatch spriteBatch;
        private readonly Assets assets;
        private readonly int width;
        public readonly ContextMenuModel Model;
        public int Selected;

        public ContextMenu(ExtendedSpriteBatch spriteBatch, Assets assets, ContextMenuModel model)
        {
            this.spriteBatch = spriteBatch;
            this.assets = assets;
            Model = model;
            // Items added after construction do not widen the menu. DefaultIfEmpty keeps Max from
            // throwing on an empty list, which gives a width of 34.
            width = (int)Model.ContextMenuItems.Select(x => assets.esfont.MeasureString(x.Text).X).DefaultIfEmpty(0).Max() + Padding;
        }

        private Rectangle ItemRectangle(Game1 game, int index)
        {
            // The menu is pulled left so its right side stays on screen, but not past 0: at X 900
            // with a right edge of 1000 and a width of 150, x is 850.
            var x = (int)Math.Max(0, Math.Min(Model.Position.X, game.rightEdge - width));
            var y = (int)Math.Max(0, Math.Min(Model.Position.Y, game.bottomEdge - ItemHeight * Model.ContextMenuItems.Count));
            return new Rectangle(x, y + index * ItemHeight, width, ItemHeight);
        }

        public bool UpdateInput(GameTime gameTime, Game1 game, StateAwareInputState inputState)
        {
            var count = Model.ContextMenuItems.Count;
            // Adding count keeps the value from going negative, so Up wraps to the last item;
            // Max(1, count) avoids a modulo by zero on an empty menu.
            if (inputState.CursorUp) Selected = (Selected + count - 1) % Math.Max(1, count);
            if (inputState.CursorDown) Selected = (Selected + 1) % Math.Max(1, count);

            var mouseOver = -1;
            for (var i = 0; i < count; i++)
            {
                // The pointer counts only when the mouse is active, and the last matching item
                // wins.
                if (inputState.MouseActive && ItemRectangle(game, i).Contains(inputState.CurrentState.MouseState.Position)) mouseOver = i;
            }
            // Hovering overrides the keyboard choice on every update.
            if (mouseOver > -1) Selected = mouseOver;

            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.Escape, GamePadButton = Buttons.B }) ||
                inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse) && mouseOver == -1)
            {
                ScreenManager.RemoveScreen(this);
                return false;
            }

            // A left click that gets this far is over an item, because a click with nothing under
            // it has already closed the menu. The count check keeps an empty menu from being
            // indexed.
            if (count > 0 && (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.Enter, GamePadButton = Buttons.A }) ||
                              inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse)))
            {
                var item = Model.ContextMenuItems[Selected];
                // Removal happens before the action runs; without CloseOnAction the menu stays
                // open with the same selection.
                if (item.CloseOnAction) ScreenManager.RemoveScreen(this);
                item.Action?.Invoke();
            }
            return false;
        }

        public bool Update(GameTime gameTime, Game1 game)
        {
            return false;
        }

        public bool Draw(GameTime gameTime, Game1 game)
        {
            for (var i = 0; i < Model.ContextMenuItems.Count; i++)
            {
                var item = Model.ContextMenuItems[i];
                var rectangle = ItemRectangle(game, i);
                // The selected item is filled purple and the others nearly opaque black, with a
                // faint white outline over both.
                spriteBatch.Draw(game.pixel, rectangle, i == Selected ? Color.Purple * 0.95f : Color.Black * 0.9f);
                spriteBatch.DrawBox(rectangle, Color.White * 0.3f);
                spriteBatch.DrawString(assets.esfont, item.Text, new Vector2(rectangle.X + 8, rectangle.Y + 3), Color.White);
                if (item.GoesToFurtherMenu)
                {
                    // The arrow sits 18 pixels in from the right edge, inside the room that
                    // Padding leaves.
                    spriteBatch.DrawString(assets.esfont, ">", new Vector2(rectangle.Right - 18, rectangle.Y + 3), Color.White);
                }
            }
            return false;
        }
    }
}
