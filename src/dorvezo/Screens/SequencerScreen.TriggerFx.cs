/*
 * Handles mouse, keyboard and gamepad input for the sequencer's trigger-effect view and edits the
 * effect list stored in each quarter slice of a song block. Each update turns the mouse pixel into
 * a column, quarter slice, channel row and effect row, then uses clicks, drags and cursor keys to
 * move the edit cursor (CursX, CursY, cursXSubPos, TriggerFxYCursor). The set and remove helpers
 * read that cursor state, so they act on whatever cell the cursor was last placed on. The context
 * menus act later: their item actions capture the game and call SetFXAtCurrentPosition or
 * InsertPitch when chosen, and the type menu opens the other menus in turn. Small helper types for
 * header hit areas, automation edit modes, packed automation positions and filter speeds share the
 * file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using static dorvezo.Screens.ContextMenu;
using selbevex;
using static selbevex.SongData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TriggerFX;

namespace dorvezo.Screens
{
    public partial class SequencerScreen : IInputableScreen
    {
        /// <summary>
        /// Runs once per update. Mouse mapping comes first so that the click, right-click and
        /// cursor handling further down read the freshly computed MouseCurs* values. The method
        /// returns false on every path.
        /// </summary>
        public bool UpdateInputTriggerFx(GameTime gameTime, Game1 game, StateAwareInputState inputState)
        {
            HandlePlayBack(gameTime, game, inputState);
            UpdateInputQuarterCursorPos(game, inputState);

            mousePos = inputState.CurrentState.MouseState.Position.ToVector2();
            var scaledChannelHeader = channelHeaderWidth * VerticalZoom;
            if (MouseMode)
            {
                // Only the grid counts: pixels left of the scaled channel header or above the
                // header band are handled by the else branch.
                if ((mousePos.X > scaledChannelHeader && mousePos.Y > headerSize))
                {
                    if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
                    {
                        // A left press inside the grid snaps the edit cursor to the mouse cell and
                        // starts a drag. While the drag lasts, the branch further down keeps
                        // moving the cursor with the mouse.
                        if (dragAreaMode == false)
                        {
                            
                            CursY = MouseCursY;
                            CursX = MouseCursX;
                            cursXSubPos = MouseCursXSub;

                            dragAreaMode = true;
                            Debug.WriteLine("drag mode started");
                        }
                    }

                    // Releasing the button ends the drag with the cursor on the release cell. This
                    // compares against the MouseCurs* values from the previous update, because
                    // they are recomputed below.
                    if (!inputState.IsMouseButtonDown(MouseButtons.LeftMouse))
                    {
                        if (dragAreaMode)
                        {
                            CursY = MouseCursY;
                            CursX = MouseCursX;
                            cursXSubPos = MouseCursXSub;

                            dragAreaMode = false;
                            Debug.WriteLine("drag mode ended");
                        }
                    }

                    // Shifts the mouse into grid space so that (0,0) is the top-left corner of the
                    // first visible cell.
                    var gridAreaPosition = mousePos - new Vector2(scaledChannelHeader, headerSize);
                    var scaleChannelHeight = channelHeight * VerticalZoom;

                    // Each channel row is followed by a fixed 4-pixel gap, so one row pitch is the
                    // scaled channel height plus this spacing.
                    int ChannelSpacing = 4;
                    var scaleSliceWidth = sliceWidth * HorizontalZoom;

                    // Example: a grid X of 130 with a scaled slice width of 50 gives column 2. The
                    // remainder 30 is 0.6 of a slice, and 0.6 * 4 = 2.4 floors to quarter slice 2.
                    // The scroll offsets then turn the visible indices into song indices.
                    var calcXPos = (int) Math.Floor(gridAreaPosition.X / scaleSliceWidth);
                    MouseCursX = calcXPos + XScrollOffset;

                    var remainder = gridAreaPosition.X % scaleSliceWidth;
                    var fraction = remainder / scaleSliceWidth;

                    var subSlice = fraction * 4f;
                    var subSliceFloor = Math.Floor(subSlice);
                    MouseCursXSub = (int) subSliceFloor;
                    var row = (int) Math.Floor(gridAreaPosition.Y / (scaleChannelHeight + ChannelSpacing));
                    MouseCursY = row + YScrollOffset;


                    // The effect row is worked out only when a block exists at the mouse cell.
                    // Otherwise MouseTriggerFxYCursor keeps its value from earlier updates.
                    var currentBlock = game.MasterSong.SafeGetBlock(MouseCursX, MouseCursY);

                    var fxRowHeight = (int) scaleChannelHeight;
                    var fxRowOffset = 0;
                    if (currentBlock != null)
                    {
                        if (MouseCursXSub > -1 && MouseCursXSub < 4)
                        {
                            var slice = currentBlock.SliceModel[MouseCursXSub];

                            // 999 marks "no row hit yet". The loop starts at index Count, which is
                            // the extra append row after the last effect, and walks down to 0.
                            MouseTriggerFxYCursor = 999;
                            for (var i = slice.TriggerFx.Count; i >= 0; i--)
                            {
                                if (MouseTriggerFxYCursor == 999)
                                {
                                    if (slice.TriggerFx != null && slice.TriggerFx.Count > 0)
                                    {
                                        // The cell height is split evenly between the effects.
                                        // Example: a height of 40 with 2 effects gives rows of 20
                                        // pixels, with row 1 at offset 20 and row 0 at offset 0.
                                        fxRowHeight = (int) (scaleChannelHeight / slice.TriggerFx.Count);
                                        fxRowOffset = fxRowHeight * i;
                                    }

                                    // The append row is an 8-pixel strip whose bottom edge is the
                                    // bottom of the spacing gap. With a height of 40 its offset is
                                    // 40 + 4 - 8 = 36, so it covers 36 to 44. It overlaps the last
                                    // effect row and wins there because it is tested first. With
                                    // no effects, the full-height default rectangle at offset 0 is
                                    // index 0.
                                    if (i == slice.TriggerFx.Count && slice.TriggerFx.Count > 0)
                                    {
                                        fxRowHeight = ChannelSpacing * 2;
                                        fxRowOffset = (int) (scaleChannelHeight + ChannelSpacing - ChannelSpacing * 2f);
                                    }

                                    // The X position adds the column, the quarter within it and 1
                                    // pixel, and the width is (slice width - 2) / 4. Example: with
                                    // a header of 100, a slice width of 50, visible column 2 and
                                    // quarter 1, x = 100 + 100 + 12 + 1 = 213.
                                    cursorRectangle = new Rectangle(
                                        (int) (scaledChannelHeader + (MouseCursX - XScrollOffset) * scaleSliceWidth +
                                               (int) (MouseCursXSub * (scaleSliceWidth / 4f)) + 1), (int) (headerSize +
                                            ((MouseCursY - YScrollOffset) * (scaleChannelHeight + ChannelSpacing) + fxRowOffset)),
                                        (int) (scaleSliceWidth - 2) / 4, fxRowHeight);

                                    if (cursorRectangle.Contains(mousePos))
                                    {
                                        MouseTriggerFxYCursor = i;
                                        break;
                                    }
                                }
                            }
                            // A miss, such as the spacing gap under the rows, takes the append row.
                            if (MouseTriggerFxYCursor == 999) MouseTriggerFxYCursor = slice.TriggerFx.Count;
                        }
                    }
                }
                else
                {
                    // -1 marks the mouse column as outside the grid.
                    MouseCursX = -1;
                }
            }

            drawMouseCursor = inputState.MouseActive;

            // A shift/A/left press records where an automation selection could start and restarts
            // the hold counter.
            if (inputState.IsComboButtonJustPressed(new ComboInput()
                {GamePadButton = Buttons.A, Key = Keys.LeftShift, MouseButton = MouseButtons.LeftMouse}))
            {
                initialAutomationSelectStart = CurrentAutomationPos;
                automationSelectHold = 0;
            }

            if (inputState.IsComboButtonDown(new ComboInput()
                {GamePadButton = Buttons.A, Key = Keys.LeftShift, MouseButton = MouseButtons.LeftMouse}))
            {
                // The counter goes up once per update while the combo is held.
                automationSelectHold++;
                // Holding for 30 updates turns a press into a range selection. Until then,
                // rawAutomationSelectStart is left as it was.
                if (automationSelectHold == 30)
                {
                    rawAutomationSelectStart = initialAutomationSelectStart;
                }

                // After 30 updates the range end follows the cursor. It is pushed one virtual slot
                // right, so the quarter under the cursor falls inside the range.
                if (automationSelectHold > 30)
                {
                    rawAutomationSelectEnd = CurrentAutomationPos;
                    rawAutomationSelectEnd.VirtualizedX++; // Looks more accurate.
                }
            }
            
            // && binds tighter than ||. This fires on a right press, or on a left release after a
            // hold of 1 to 9 updates, which counts as a plain click. Either one moves the edit
            // cursor, including the effect row, to the mouse cell and drops any range start.
            if (inputState.IsMouseButtonJustPressed(MouseButtons.RightMouse) ||
                !inputState.IsMouseButtonDown(MouseButtons.LeftMouse) && automationSelectHold > 0 &&
                automationSelectHold < 10)
            {
                CursY = MouseCursY;
                CursX = MouseCursX;
                cursXSubPos = MouseCursXSub;
                TriggerFxYCursor = MouseTriggerFxYCursor;
                automationSelectHold = 0;
                rawAutomationSelectStart = null;
            }
            else
            {
                if (dragAreaMode)
                {
                    CursY = MouseCursY;
                    CursX = MouseCursX;
                    cursXSubPos = MouseCursXSub;
                }
            }

            // This runs after the cursor move above, so the type menu acts on the cell that was
            // right-clicked.
            if (inputState.IsMouseButtonJustPressed(MouseButtons.RightMouse))
            {
                OpenFxTypeMenu(game, inputState);
            }

            if (inputState.CursorUp)
            {
                // Moving up walks through the effect rows first. When the row index drops below 0,
                // or the cell has no block, slice or effect list, the cursor goes to the channel
                // above and restarts at row 0.
                var currentBlock = game.MasterSong.SafeGetBlock(CursX, CursY);
                TriggerFxYCursor--;
                if (currentBlock == null || (currentBlock.SliceModel == null || currentBlock.SliceModel[cursXSubPos] == null ||
                                             currentBlock.SliceModel[cursXSubPos].TriggerFx == null || TriggerFxYCursor < 0))
                {
                    TriggerFxYCursor = 0;
                    CursY--;
                }
            }

            if (inputState.CursorDown)
            {
                // Moving down can reach index Count, the append row. Going one past it moves the
                // cursor to the next channel at row 0.
                var currentBlock = game.MasterSong.SafeGetBlock(CursX, CursY);
                TriggerFxYCursor++;
                if (currentBlock == null || (currentBlock.SliceModel[cursXSubPos].TriggerFx == null ||
                                             TriggerFxYCursor > currentBlock.SliceModel[cursXSubPos].TriggerFx.Count))
                {
                    TriggerFxYCursor = 0;
                    CursY++;
                }
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput() {GamePadButton = Buttons.Y, Key = Keys.P}))
            {
                OpenTriggerFxPitchMenu(game, inputState);
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput() {GamePadButton = Buttons.A, Key = Keys.T}))
            {
                OpenTriggerFxSliceMenu(game, inputState);
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput() {GamePadButton = Buttons.X}))
            {
                OpenTriggerFxTimeMenu(game, inputState);
            }

            // On a keyboard, Delete removes the effect under the cursor. Nothing happens on the
            // append row or on an empty cell.
            if (inputState.IsComboButtonJustPressed(new ComboInput() {GamePadButton = Buttons.B, Key = Keys.Delete}))
            {
                RemoveFXAtCurrentPosition(game);
            }

            return false;
        }
        /// <summary>
        /// Screen-space hit areas for the controls drawn in a channel header.
        /// </summary>
        public class ChannelHeaderRectangles
        {
            public Rectangle MuteRectangle;
            public Rectangle SoloRectangle;
            public Rectangle BlueRectangle;
            public Rectangle RedRectangle;
            public Rectangle Up;
            public Rectangle Down;
            public Rectangle VolumeRectangle;
            public Rectangle CloseRectangle;
        }
        public enum AutomationEditMode
        {
            Volume, 
            Red, 
            Blue,
            Echo
        }
        /// <summary>
        /// A grid position whose column and quarter can also be read as one flat quarter-slice
        /// index.
        /// </summary>
        public class AutomationPackedPosition
        {
            public int X;
            public int Y;
            public int Xsub;

            public int VirtualizedX
            {
                // Example: X = 3 and Xsub = 2 give 3 * 4 + 2 = 14. Setting 14 gives back X =
                // floor(3.5) = 3 and Xsub = 14 % 4 = 2.
                get { return (X * 4) + Xsub; }
                set
                {
                    X = (int)Math.Floor((value / 4d));
                    Xsub = value % 4;
                }
            }

            public AutomationPackedPosition(int x, int y, int xsub)
            {
                this.X = x;
                this.Y = y;
                this.Xsub = xsub;
            }

            /// <summary>
            /// Builds the position from a flat quarter index, which the setter splits into column
            /// and quarter.
            /// </summary>
            public AutomationPackedPosition(int vx, int y)
            {
                this.VirtualizedX = vx;
                this.Y = y;
            }
        }

        /// <summary>
        /// Pairs a speed value with the text shown for it.
        /// </summary>
        public class FilterSpeed
        {
            public string Text { get; set; }
            public int Speed { get; set; }

            public FilterSpeed(int speed, string txt)
            {
                Text = txt;
                Speed = speed;
            }
        }

        #region triggerfx
        /// <summary>
        /// The sign is stored in the effect id and the size in the parameter. Example: -7 becomes
        /// Id 0 with Param 7, and +7 becomes Id 1 with Param 7. Zero goes to Id 0.
        /// </summary>
        private void InsertPitch(Game1 game, int pitch)
        {
            // id = 0 is Negative
            // id = 1 is positive

            var fx = pitch <= 0
                ? new TriggerFXData() { Id = 0, Param = Math.Abs(pitch) }
                : new TriggerFXData() { Id = 1, Param = Math.Abs(pitch) };
            SetFXAtCurrentPosition(game, fx.Id, fx.Param);
        }

        /// <summary>
        /// Writes one effect at the cursor. An empty cell first gets a new block, so the first
        /// effect written there creates it.
        /// </summary>
        private void SetFXAtCurrentPosition(Game1 game, int id, int param)
        {
            var block = game.MasterSong.SafeGetBlock(CursX, CursY);
            if (block == null)
            {
                game.MasterSong.SafeSetBlock(CursX, CursY, new BlockData());
                // The song keeps a copy, so the block is read back from it.
                block = game.MasterSong.SafeGetBlock(CursX, CursY);
            }

            var slice = block.SliceModel[cursXSubPos];

            // A cursor row inside the list replaces that effect in place. A row at or past Count
            // (the append row) adds the effect to the end of the list.
            var hasDataAtPosition = slice.TriggerFx.Count() > TriggerFxYCursor;
            if (hasDataAtPosition)
            {
                slice.TriggerFx[TriggerFxYCursor] = new TriggerFXData() { Id = id, Param = param };
            }
            else
            {
                slice.TriggerFx.Add(new TriggerFXData(){Id = id, Param = param});
            }
        }

        /// <summary>
        /// Deletes the effect at the cursor row. An empty cell, or a row at or past the end of the
        /// list, leaves the song unchanged.
        /// </summary>
        private void RemoveFXAtCurrentPosition(Game1 game)
        {
            var block = game.MasterSong.SafeGetBlock(CursX, CursY);
            if (block == null)
            {
                return;
            }

            var slice = block.SliceModel[cursXSubPos];
            if (TriggerFxYCursor < slice.TriggerFx.Count)
            {
                var fx = slice.TriggerFx[TriggerFxYCursor];

                // List.Remove drops the first element equal to the fetched entry, not necessarily
                // the one at the given index.
                slice.TriggerFx.Remove(fx);
            }
        }

        /// <summary>
        /// Lists every library effect in the Slice category, sorted by its short label and then its
        /// second label line. Choosing an item writes that effect's index with parameter 0 at the
        /// cursor.
        /// </summary>
        private void OpenTriggerFxSliceMenu(Game1 game, StateAwareInputState inputState)
        {
            var menuItems = new List<ContextMenuModel.MenuItem>();

            foreach (var effect in game.TriggerFXManager.EffectsLib.Where(x => x.Value.Category == TriggerFXCategory.Slice).OrderBy(x => x.Value.TLA)
                .ThenBy(x => x.Value.TLALine2))
            {
                menuItems.Add(new ContextMenuModel.MenuItem()
                {
                    Text = effect.Value.FullName,
                    Action = () => SetFXAtCurrentPosition(game, effect.Value.Index, 0),
                    CloseOnAction = true
                });
            }

            var contextMenu = new ContextMenu(spriteBatch, assets, new ContextMenuModel()
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = menuItems
            });

            // The menu becomes its own screen, so the item actions run in a later update, using
            // the cursor position at that time.
            ScreenManager.AddScreen(contextMenu);
        }

        /// <summary>
        /// Works like the slice menu but lists Time-category effects.
        /// </summary>
        private void OpenTriggerFxTimeMenu(Game1 game, StateAwareInputState inputState)
        {
            var menuItems = new List<ContextMenuModel.MenuItem>();

            foreach (var effect in game.TriggerFXManager.EffectsLib.Where(x => x.Value.Category == TriggerFXCategory.Time).OrderBy(x => x.Value.TLA)
                .ThenBy(x => x.Value.TLALine2))
            {
                menuItems.Add(new ContextMenuModel.MenuItem()
                {
                    Text = effect.Value.FullName,
                    Action = () => SetFXAtCurrentPosition(game, effect.Value.Index, 0),
                    CloseOnAction = true
                });
            }


            var contextMenu = new ContextMenu(spriteBatch, assets, new ContextMenuModel()
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = menuItems
            });

            ScreenManager.AddScreen(contextMenu);
        }

        /// <summary>
        /// Offers -24, every nonzero step from -12 to +12, and +24. Each one is inserted through
        /// InsertPitch, which turns it into an id and a parameter.
        /// </summary>
        private void OpenTriggerFxPitchMenu(Game1 game, StateAwareInputState inputState)
        {
            var menuItems = new List<ContextMenuModel.MenuItem>();
            menuItems.Add(new ContextMenuModel.MenuItem()
            {
                Text = "Pitch -24",
                Action = () => InsertPitch(game, -24),
                CloseOnAction = true
            });
            for (int i = -12; i <= 12; i++)
            {
                if (i != 0)
                {
                    var title = "Pitch " + i;
                    if (i > 0)
                    {
                        title = "Pitch +" + i;
                    }

                    // A for-loop variable is shared across iterations, so each lambda needs this
                    // per-iteration copy to keep its own pitch.
                    var iv = i;
                    menuItems.Add(new ContextMenuModel.MenuItem()
                    {
                        Text = title,
                        Action = () => InsertPitch(game, iv),
                        CloseOnAction = true
                    });
                }
            }

            menuItems.Add(new ContextMenuModel.MenuItem()
            {
                Text = "Pitch +24",
                Action = () => InsertPitch(game, 24),
                CloseOnAction = true
            });
            var contextMenu = new ContextMenu(spriteBatch, assets, new ContextMenuModel()
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = menuItems
            });

            ScreenManager.AddScreen(contextMenu);
        }

        /// <summary>
        /// The right-click top menu. Each entry closes it and opens one of the three effect menus
        /// at the current pointer position.
        /// </summary>
        private void OpenFxTypeMenu(Game1 game, StateAwareInputState inputState)
        {
            var menuItems = new List<ContextMenuModel.MenuItem>();

            menuItems.Add(new ContextMenuModel.MenuItem()
            {
                Text = "Pitch",
                Action = () => OpenTriggerFxPitchMenu(game, inputState),
                CloseOnAction = true
            });

            menuItems.Add(new ContextMenuModel.MenuItem()
            {
                Text = "Time",
                Action = () => OpenTriggerFxTimeMenu(game, inputState),
                CloseOnAction = true
            });

            menuItems.Add(new ContextMenuModel.MenuItem()
                    {Text = "Slice", Action = () => OpenTriggerFxSliceMenu(game, inputState), CloseOnAction = true});
            var contextMenu = new ContextMenu(spriteBatch, assets, new ContextMenuModel()
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = menuItems
            });
            ScreenManager.AddScreen(contextMenu);
        }
        #endregion
    }
}
