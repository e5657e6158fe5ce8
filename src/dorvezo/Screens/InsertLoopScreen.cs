/*
 * Lets the user choose a loop for one channel type from three lists side by side: packs, the
 * chosen pack's loops, and either the whole loop or one of four slices. The pack list comes from
 * the NGPackStorage channel type whose name matches channelType, ignoring case. Selected keeps one
 * index per column, and the loop list always follows Selected[0]. On confirm the screen removes
 * itself, loads the chosen loop through game.NGPackStorage and hands an InsertModel to the
 * caller's action. On cancel it only removes itself, and the action is not called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorvezo.NGPackStorage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using MNCExtend;
using selbevex;

namespace dorvezo.Screens
{
    /// <summary>
    /// Picks a pack, a loop and the whole loop or one slice for a channel type. Left/Right change
    /// column, Up/Down or the mouse pick; Enter, pad A or a click on the last column confirms;
    /// Escape or pad B cancels.
    /// </summary>
    public class InsertLoopScreen : IInputableScreen
    {
        public class InsertModel
        {
            public Guid Pack;
            public Guid Loop;
            /// <summary>
            /// 0 for the whole loop, 1-4 for one slice.
            /// </summary>
            public int Slice;
        }

        private const int ItemHeight = 28;
        private const int ColumnWidth = 300;
        private static readonly string[] SliceNames = { "Whole loop", "Slice 1", "Slice 2", "Slice 3", "Slice 4" };

        private readonly ExtendedSpriteBatch spriteBatch;
        private readonly Assets assets;
        private readonly Action<InsertModel> action;
        private readonly List<NGPackModel> packs;
        public int Column;
        /// <summary>
        /// One index per column: pack, loop and slice row; the slice row goes into
        /// InsertModel.Slice as it stands.
        /// </summary>
        public readonly int[] Selected = new int[3];

        public InsertLoopScreen(ExtendedSpriteBatch spriteBatch, Assets assets, string channelType, Guid? pack, Guid? loop, int? slice, Action<InsertModel> action)
        {
            this.spriteBatch = spriteBatch;
            this.assets = assets;
            this.action = action;
            // An unknown channel type gives an empty pack list, Loops is then empty too, and
            // nothing can be confirmed.
            packs = Game1.GameShortCut.NGPackStorage.ChannelTypes.FirstOrDefault(x => string.Equals(x.Name, channelType, StringComparison.OrdinalIgnoreCase))?.Packs ?? new List<NGPackModel>();
            // A pack or loop that is not found gives FindIndex -1, which Math.Max turns into the
            // first row; the pack is set first because Loops reads it.
            Selected[0] = Math.Max(0, packs.FindIndex(x => x.PackId == pack));
            Selected[1] = Math.Max(0, Loops.FindIndex(x => x.Id == loop));
            // A non-negative slice s selects row s + 1; a null or negative slice selects the whole
            // loop.
            Selected[2] = slice.HasValue && slice.Value >= 0 ? slice.Value + 1 : 0;
        }

        /// <summary>
        /// With no packs this is a new empty list on every read.
        /// </summary>
        private List<NGLoopModel> Loops => packs.Count > 0 ? packs[Selected[0]].Loops : new List<NGLoopModel>();

        private List<string> Items(int column)
        {
            switch (column)
            {
                // A pack is shown by its first loop's PackName, or by its id when it has no loops.
                case 0: return packs.Select(x => x.Loops.FirstOrDefault()?.PackName ?? x.PackId.ToString()).ToList();
                case 1: return Loops.Select(x => x.Name).ToList();
                default: return SliceNames.ToList();
            }
        }

        private Rectangle ItemRectangle(Game1 game, int column, int index)
        {
            // The three columns are centered as a block: with rightEdge 1280, column 0 starts at x
            // 190, column 1 at 490 and column 2 at 790, each 292 wide for an 8 pixel gap; row i
            // starts at y 140 + 28 * i.
            return new Rectangle(game.rightEdge / 2 - ColumnWidth * 3 / 2 + column * ColumnWidth, 140 + index * ItemHeight, ColumnWidth - 8, ItemHeight);
        }

        public bool UpdateInput(GameTime gameTime, Game1 game, StateAwareInputState inputState)
        {
            if (inputState.CursorLeft) Column = Math.Max(0, Column - 1);
            if (inputState.CursorRight) Column = Math.Min(2, Column + 1);
            // The row count is taken after the column change; Up and Down stop at the first and
            // last rows rather than wrapping, and on an empty list Down does nothing.
            var count = Items(Column).Count;
            if (inputState.CursorUp && Selected[Column] > 0) Selected[Column]--;
            if (inputState.CursorDown && Selected[Column] < count - 1) Selected[Column]++;

            var clicked = false;
            if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
            {
                // Every column's rows are hit-tested; a hit moves focus and selection there, but
                // only a hit in the slice column also confirms.
                for (var c = 0; c < 3; c++)
                {
                    for (var i = 0; i < Items(c).Count; i++)
                    {
                        if (ItemRectangle(game, c, i).Contains(inputState.CurrentState.MouseState.Position))
                        {
                            Column = c;
                            Selected[c] = i;
                            clicked = c == 2;
                        }
                    }
                }
            }
            // With focus on the pack column the pack may just have changed, so the loop index is
            // pulled back into the new pack's list, or to 0 when that list is empty.
            if (Column == 0) Selected[1] = Math.Min(Selected[1], Math.Max(0, Loops.Count - 1));

            // Escape/B wins over a confirm in the same frame.
            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.Escape, GamePadButton = Buttons.B }))
            {
                ScreenManager.RemoveScreen(this);
            }
            else if ((clicked || inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.Enter, GamePadButton = Buttons.A })) && Loops.Count > 0)
            {
                // The screen is removed before the loop is loaded and the action runs.
                ScreenManager.RemoveScreen(this);
                var loop = Loops[Selected[1]];
                game.NGPackStorage.LoadLoop(loop);
                action(new InsertModel { Pack = packs[Selected[0]].PackId, Loop = loop.Id, Slice = Selected[2] });
            }
            return false;
        }

        public bool Update(GameTime gameTime, Game1 game)
        {
            return false;
        }

        public bool Draw(GameTime gameTime, Game1 game)
        {
            spriteBatch.Draw(game.pixel, new Rectangle(0, 0, game.rightEdge, game.bottomEdge), Color.Black * 0.8f);
            spriteBatch.DrawString(assets.esfont, "Insert loop", new Vector2(game.rightEdge / 2 - ColumnWidth * 3 / 2, 90), Color.White);
            for (var c = 0; c < 3; c++)
            {
                var items = Items(c);
                for (var i = 0; i < items.Count; i++)
                {
                    var rectangle = ItemRectangle(game, c, i);
                    var selected = Selected[c] == i;
                    // The selected row is full purple in the focused column and half purple in the
                    // others.
                    spriteBatch.Draw(game.pixel, rectangle, selected ? (c == Column ? Color.Purple : Color.Purple * 0.5f) : Color.Black);
                    spriteBatch.DrawBox(rectangle, Color.White * 0.3f);
                    spriteBatch.DrawString(assets.esfont, items[i], new Vector2(rectangle.X + 8, rectangle.Y + 4), Color.White);
                }
            }
            return false;
        }
    }
}
