/*
 * Builds the sequencer's context menus and runs the grid edits that their items trigger. Each menu
 * is a ContextMenu placed at the mouse or the keyboard cursor and pushed with
 * ScreenManager.AddScreen. Its items are lambdas that call the edit methods here, and those edits
 * change game.MasterSong. Block edits work on the SelectStart/SelectEnd rectangle and the
 * CursX/CursY cursor, and they share CopyBuffer: copy and cut fill it, and paste reads it.
 * Automation edits use AutomationSelectStart/End and CurrentAutomationEdit, and set VertexValid to
 * false on every block they touch. HandlePlayBack starts playback from the cursor column.
 */
using selbevex;
using static selbevex.SongData;
using MNCExtend;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MoreLinq;
using dorvezo.NGPackStorage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace dorvezo.Screens
{
    public partial class SequencerScreen : IInputableScreen
    {
        /// <summary>
        /// Applies one trick to every automation step in the automation selection. The selection
        /// covers the half-open column range from AutomationSelectStart.VirtualizedX to
        /// AutomationSelectEnd.VirtualizedX, on the start row only.
        /// </summary>
        private void SetTrick(Game1 game, int trick)
        {
            Debug.WriteLine(AutomationSelectStart.VirtualizedX);
            // With speed 2, onwards is 64, so successive steps get Pos 0, 64, 0, 64 and so on: 64
            // + 64 = 128 reaches the 127 limit and wraps to 0.
            int speed = 2;
            int pos = 0;
            int onwards = 0;
            if (speed == 1) onwards = 32;
            if (speed == 2) onwards = 64;
            // The end column is excluded. When start and end are equal, nothing is changed.
            for (int i = AutomationSelectStart.VirtualizedX; i < AutomationSelectEnd.VirtualizedX; i++)
            {
                BlockData blockOver = game.MasterSong.SafeGetBlockVirtualizedX(i, AutomationSelectStart.Y);
                // Each block holds four automation steps, chosen by column modulo 4. For example,
                // virtualized column 9 edits step 1 of its block.
                blockOver.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Type = (short)trick;
                blockOver.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Pos = (short)pos;
                blockOver.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Speed = (short)speed;
                // Setting the trick also resets both amplitudes of the step to 0.25.
                blockOver.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].AmpStart = 0.25f;
				blockOver.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].AmpEnd = 0.25f;
                // Setting VertexValid to false marks the automation lane of this block as changed,
                // so its cached vertex data is not reused.
                blockOver.AutomationSystem[CurrentAutomationEdit].VertexValid = false;
                // Pos keeps running from one column to the next and does not restart per block, so
                // the phase continues across block boundaries.
                pos += onwards;
                if (pos >= 127) pos = 0;
            }
        }

        /// <summary>
        /// Automation context menu. The two trick entries are marked GoesToFurtherMenu because they
        /// open another ContextMenu at the same position instead of acting directly.
        /// </summary>
        private void OpenAutomationCopyMenu(Game1 game, StateAwareInputState inputState)
        {

            ContextMenu contextMenu = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel()
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>
                {
                    new ContextMenu.ContextMenuModel.MenuItem
                        {Text = $"Copy Automation", Action = () => CopyAutomation(game), CloseOnAction = true},
                    new ContextMenu.ContextMenuModel.MenuItem
                        {Text = $"Clear Automation", Action = () => ClearAutomation(game), CloseOnAction = true},
                    new ContextMenu.ContextMenuModel.MenuItem
                        {Text = $"Paste Automation", Action = () => PasteAutomation(game), CloseOnAction = true},
                    new ContextMenu.ContextMenuModel.MenuItem
                        {Text = $"Select Trick", Action = () => OpenTrickMenu(game, inputState), CloseOnAction = true, GoesToFurtherMenu = true},
                     new ContextMenu.ContextMenuModel.MenuItem
                        {Text = $"Select Trick Speed", Action = () => OpenSetFilterSpeed(game, inputState), CloseOnAction = true, GoesToFurtherMenu = true}
                }
            });

            ScreenManager.AddScreen(contextMenu);

        }

        /// <summary>
        /// Lists one entry per ATSManager.Tricks item. Choosing an entry passes that trick's Index
        /// to SetTrick, which stores it as a short.
        /// </summary>
        private void OpenTrickMenu(Game1 game, StateAwareInputState inputState)
        {
            ContextMenu contextMenu = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel()
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = ATSManager.Tricks.Select(x => new ContextMenu.ContextMenuModel.MenuItem
                    {Text = x.Name, Action = () => SetTrick(game, x.Index), CloseOnAction = true}).ToList()
            });

            ScreenManager.AddScreen(contextMenu);
        }

        /// <summary>
        /// Changes only the trick speed and the running Pos of each step in the automation
        /// selection, leaving the trick type and the amplitudes as they are. The loop and its
        /// limits work the same way as in SetTrick.
        /// </summary>
        private void SetSpeed(Game1 game, int speed)
        {
            int pos = 0;
            int onwards = 0;
            // Only speeds 1 and 2 advance Pos. For speed 1, Pos runs 0, 32, 64, 96, 0. Any other
            // speed leaves onwards at 0, so every step gets Pos 0.
            switch (speed)
            {
                case 1:
                    onwards = 32;
                    break;
                case 2:
                    onwards = 64;
                    break;
                default:
                    break;
            }

            for (int i = AutomationSelectStart.VirtualizedX; i < AutomationSelectEnd.VirtualizedX; i++)
            {
                BlockData blockOver = game.MasterSong.SafeGetBlockVirtualizedX(i, AutomationSelectStart.Y);
                // The step within the block is chosen by column modulo 4, the same indexing
                // SetTrick uses.
                blockOver.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Pos = (short)pos;
                blockOver.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Speed = (short)speed;
                blockOver.AutomationSystem[CurrentAutomationEdit].VertexValid = false;
                // The wrap test is >= 127, so 128 becomes 0 before it could be stored in a later
                // step.
                pos += onwards;
                if (pos >= 127)
                {
                    pos = 0;
                }
            }
        }
        
        /// <summary>
        /// Edit submenu for the selection. Every entry maps to a method below that works on
        /// SelectStart/SelectEnd or pastes from CopyBuffer.
        /// </summary>
        private void OpenMouseEditMenu(Game1 game, StateAwareInputState inputState)
        {
            ScreenManager.AddScreen(new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel()
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>
                {
                    new ContextMenu.ContextMenuModel.MenuItem {Text = $"Cut (Clear)", Action = () => Cut(game), CloseOnAction = true},
                    new ContextMenu.ContextMenuModel.MenuItem {Text = $"Cut (Collapse)", Action = () => CutAndCollapse(game), CloseOnAction = true},
                    new ContextMenu.ContextMenuModel.MenuItem {Text = $"Copy", Action = () => Copy(game), CloseOnAction = true},
                    new ContextMenu.ContextMenuModel.MenuItem {Text = $"Paste (Overwrite)", Action = () => Paste(game), CloseOnAction = true},
                    new ContextMenu.ContextMenuModel.MenuItem {Text = $"Paste (Insert)", Action = () => PasteInsert(game), CloseOnAction = true},
                    new ContextMenu.ContextMenuModel.MenuItem {Text = $"Clear Area", Action = () => ClearArea(game), CloseOnAction = true},
                }
            }));
        }

        /// <summary>
        /// Menu for a multi-cell selection. When CursY is negative the menu has no entries at all.
        /// </summary>
        private void OpenLoopEditorMultiMenu(Game1 game, StateAwareInputState inputState)
        {
            List<ContextMenu.ContextMenuModel.MenuItem> items = new List<ContextMenu.ContextMenuModel.MenuItem>();

            // A CursY of -1 or lower means no grid row is under the cursor.
            if (CursY > -1)
            {
                // Rows at or beyond the channel count are empty lanes, so no Insert Menu entry is
                // offered for them, but Edit and Quick Copy still appear.
                if (game.MasterSong.Channels.Count > CursY)
                {
                    if (!game.MasterSong.OrderedChannels[CursY].IsMaster)
                    {
                        // The block is read when the menu is built. For an empty cell it can be
                        // null, and the ?. operators then pass null pack, loop and slice to the
                        // insert screen.
                        BlockData currentBlock = game.MasterSong.SafeGetBlock(CursX, CursY);
                        items.Add(new ContextMenu.ContextMenuModel.MenuItem
                        {
                            Text = $"Insert Menu",
                            Action = () => OpenInsertLoopScreen(game.MasterSong.OrderedChannels[CursY].ChannelFormat,
                            currentBlock?.Pack, currentBlock?.Loop, currentBlock?.Slice, game), CloseOnAction = true
                        });
                    }
                }
                // Edit does not set CloseOnAction, because it opens a nested menu.
                items.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = $"Edit",
                    Action = () => OpenMouseEditMenu(game, inputState),
                    GoesToFurtherMenu = true
                });
                items.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = $"Quick Copy and Duplicate",
                    Action = () => CopyAndPaste(game), CloseOnAction = true
                });
            }

            ContextMenu contextMenu = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel()
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = items
            });

            ScreenManager.AddScreen(contextMenu);
        }

        /// <summary>
        /// Menus appear at the mouse pointer while the mouse is active. Otherwise they appear at
        /// the stored keyboard cursor position.
        /// </summary>
        private Vector2 CursorPosition(StateAwareInputState inputState)
        {
            if(inputState.MouseActive)
            {
                return inputState.CurrentState.MouseState.Position.ToVector2();
            }

            return cursorPosition;
        }

        /// <summary>
        /// Menu for a single cell. It gives block actions and channel management, and each entry
        /// depends on the row under the cursor.
        /// </summary>
        private void OpenLoopEditorMenu(Game1 game, StateAwareInputState inputState)
        {
            List<ContextMenu.ContextMenuModel.MenuItem> items = new List<ContextMenu.ContextMenuModel.MenuItem>();

            if(CursY > -1)
            {
                if (game.MasterSong.Channels.Count > CursY)
                {
                    if (!game.MasterSong.OrderedChannels[CursY].IsMaster)
                    {
                        BlockData currentBlock = game.MasterSong.SafeGetBlock(CursX, CursY);
                        items.Add(new ContextMenu.ContextMenuModel.MenuItem
                        {
                            Text = $"Insert Menu",
                            Action = () => OpenInsertLoopScreen(game.MasterSong.OrderedChannels[CursY].ChannelFormat, currentBlock?.Pack, currentBlock?.Loop, currentBlock?.Slice, game),
                            CloseOnAction = true
                        });
                    }
                }
                // Clear and Collapse are offered for any row at or below zero, even one past the
                // last channel. They work on the selection rectangle, not on the cursor cell.
                items.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem>
                {
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = $"Clear Area",
                        Action = () => ClearArea(game),
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = $"Collapse Area",
                        Action = () => CollapseArea(game),
                    }
                });
            }

            // A channel can be removed only when the row holds an existing channel that is not the
            // master.
            if (CursY > -1 && game.MasterSong.Channels.Count > CursY && !game.MasterSong.OrderedChannels[CursY].IsMaster)
            {
                items.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = $"Remove Channel",
                    Action = () => { RemoveChannel(game); },
                    CloseOnAction = true
                });
            }

            // Add Channel is always offered, even when no row is under the cursor.
            items.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Text = $"Add Channel",
                Action = () => OpenAddChannelMenu(game, inputState),
                CloseOnAction = true
            });

            //display the ordering menu options
            if (CursY > 1 && CursY < game.MasterSong.Channels.Count)
            {
                // Move Up requires CursY > 1, so rows 0 and 1 never offer it. MoveChannelUp also
                // refuses to swap with a master channel above.
                if (!game.MasterSong.OrderedChannels[CursY].IsMaster)
                {
                    items.Add(new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = $"Move Channel Up",
                        Action = () => MoveChannelUp(game),
                        CloseOnAction = true
                    });
                }
            }

            if (CursY > 0)
            {
                // Not offered on the last row. The master tests below apply to this row and to the
                // row below it.
                if (CursY < game.MasterSong.Channels.Count - 1)
                {
                    // Both channels in the swap must be non-master, so a master channel never
                    // changes position through this menu.
                    if (!game.MasterSong.OrderedChannels[CursY].IsMaster
                        && !game.MasterSong.OrderedChannels[CursY + 1].IsMaster)
                    {
                        items.Add(new ContextMenu.ContextMenuModel.MenuItem
                        {
                            Text = $"Move Channel Down",
                            Action = () => MoveChannelDown(game),
                            CloseOnAction = true
                        });
                    }
                }
            }

            var contextMenu = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel()
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = items
            });

            ScreenManager.AddScreen(contextMenu);
        }

        /// <summary>
        /// Asks for confirmation first. Only the OK action removes the channel; Cancel only writes
        /// to debug output.
        /// </summary>
        private void RemoveChannel(Game1 game)
        {
            ScreenManager.AddScreen(new DialogScreen(spriteBatch, game, new DialogScreen.DialogParams
            {
                Title = "Really remove channel?",
                Body = $"There is no undo for this action\r\nAre you really sure you want to remove it?",
                OkayAction = () => ActuallyRemoveChannel(game),
                CancelAction = () => Debug.WriteLine("Cancel")
            }));
        }

        /// <summary>
        /// CursY is read when OK is pressed, not when the menu opened. The channel removed is the
        /// one at that row in OrderedChannels, and it is removed from the Channels collection.
        /// </summary>
        private void ActuallyRemoveChannel(Game1 game)
        {
            Channel channel = game.MasterSong.OrderedChannels[CursY];
            game.MasterSong.Channels.Remove(channel);
        }

        /// <summary>
        /// Swaps the Position values of the channel at CursY and the one below it, then moves the
        /// cursor down so it stays on the moved channel.
        /// </summary>
        private void MoveChannelDown(Game1 game)
        {
            var channels = game.MasterSong.OrderedChannels;
            if (CursY + 1 < channels.Count)
            {
                // Both positions are read before either is written. For example, positions 3 and 4
                // become 4 and 3.
                var thisPos = channels[CursY].Position;
                var thatPos = channels[CursY + 1].Position;
                if (CursY + 1 < game.MasterSong.Channels.Count)
                {
                    // The two channel objects come from the OrderedChannels list read at the start
                    // of the method, so the swap goes to the right objects even though their order
                    // changes afterwards.
                    channels[CursY].Position = thatPos;
                    channels[CursY + 1].Position = thisPos;
                    CursY++;
                }
            }
        }

        /// <summary>
        /// Swaps Position with the row above and moves the cursor up so it follows the channel. It
        /// indexes CursY - 1 without checking, so it needs CursY &gt;= 1; the menu only offers it
        /// when CursY &gt; 1.
        /// </summary>
        private void MoveChannelUp(Game1 game)
        {
            var channels = game.MasterSong.OrderedChannels;
            var thisPos = channels[CursY - 1].Position;
            var thatPos = channels[CursY].Position;
            // A master channel above blocks the swap, and the cursor then stays where it is.
            if (!channels[CursY - 1].IsMaster)
            {
                channels[CursY - 1].Position = thatPos;
                channels[CursY].Position = thisPos;
                CursY--;
            }

        }

        /// <summary>
        /// The selection corners are cast from floating point to int, and the whole rectangle,
        /// edges included, goes to songUtilities.ClearArea.
        /// </summary>
        private void ClearArea(Game1 game)
        {
            songUtilities.ClearArea(game.MasterSong, (int)SelectStart.X, (int)SelectEnd.X, (int)SelectStart.Y, (int)SelectEnd.Y);
        }

        /// <summary>
        /// Offers trick speeds 1 to 256 in powers of two. Each entry calls SetSpeed, where only 1
        /// and 2 give a non-zero Pos step.
        /// </summary>
        private void OpenSetFilterSpeed(Game1 game, StateAwareInputState inputState)
        {
            List<FilterSpeed> speeds = new List<FilterSpeed>
            {
                new FilterSpeed(1, "1x"),
                new FilterSpeed(2, "2x"),
                new FilterSpeed(4, "4x"),
                new FilterSpeed(8, "8x"),
                new FilterSpeed(16, "16x"),
                new FilterSpeed(32, "32x"),
                new FilterSpeed(64, "64x"),
                new FilterSpeed(128, "128x"),
                new FilterSpeed(256, "256x"),
            };

            ContextMenu contextMenu = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel()
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = speeds.Select(x => new ContextMenu.ContextMenuModel.MenuItem
                    {Text = x.Text, Action = () => SetSpeed(game, x.Speed)}).ToList()
            });

            ScreenManager.AddScreen(contextMenu);
        }

        /// <summary>
        /// Lists every FilterDo value. isRed chooses whether the pick goes to the red or the blue
        /// filter of the channel at that index in OrderedChannels.
        /// </summary>
        private void OpenSetFilterMenu(Game1 game, int channel, bool isRed, StateAwareInputState inputState)
        {
            ContextMenu contextMenu = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel()
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = ((FilterDo[])Enum.GetValues(typeof(FilterDo))).ToList()
                    .Select(x => new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = x.ToString(),
                        Action = () =>
                        {
                            // channel is fixed when the menu is built, so the chosen filter goes
                            // to that row even if the cursor moves afterwards.
                            if (isRed)
                            {
                                game.MasterSong.OrderedChannels[channel].RedFilter = x;
                            }
                            else
                            {
                                game.MasterSong.OrderedChannels[channel].BlueFilter = x;
                            }
                        },
                        CloseOnAction = true
                    }).ToList()
            });

            ScreenManager.AddScreen(contextMenu);
        }

        /// <summary>
        /// First level of Add Channel. It shows one entry per distinct ChannelType and leaves out
        /// null types, then opens the formats of the chosen type.
        /// </summary>
        private void OpenAddChannelMenu(Game1 game, StateAwareInputState inputState)
        {
            ContextMenu contextMenu = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel()
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = game.NGPackStorage.ChannelTypes.DistinctBy(x => x.ChannelType).Where(x => x.ChannelType != null).Select(channelType => new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = channelType.ChannelType, Action = () =>
                        {
                            OpenAddChannelSubPackMenu(game, channelType.ChannelType, inputState);
                        }, CloseOnAction = true
                    }).ToList()
            });

            ScreenManager.AddScreen(contextMenu);
        }

        /// <summary>
        /// Second level of Add Channel. It lists each channel type model whose ChannelType matches
        /// packType. Choosing one appends a channel in that format and opens pack selection for it.
        /// </summary>
        private void OpenAddChannelSubPackMenu(Game1 game, string packType, StateAwareInputState inputState)
        {
            var newMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>();
            // The new Position is one above the largest existing one, or 0 for an empty song. For
            // example, positions 0, 1 and 4 give 5. It is computed once, when the menu is built.
            int pos = 0;
            if (game.MasterSong.Channels != null && game.MasterSong.Channels.Count > 0)
            {
                pos = game.MasterSong.Channels.Max(x => x.Position) + 1;
            }

            // Entries are sorted by PrettyNameName. The label is the trimmed text before the first
            // '/', so "Drums / Kit" shows as "Drums".
            foreach (ChannelTypeModel channelType in game.NGPackStorage.ChannelTypes
                        .Where(x => x.ChannelType == packType)
                        .OrderBy(x => x.PrettyNameName))
            {
                newMenuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = channelType.PrettyNameName.Split('/').First().Trim(),
                    Action = () =>
                    {
                        // ChannelFormat takes the model's Name, not its display label.
                        game.MasterSong.Channels.Add(new Channel()
                        {
                            ChannelFormat = channelType.Name,
                            Position = pos
                        });
                        // The new channel has the highest Position, so the code treats the last
                        // index of OrderedChannels as the new channel when it opens pack
                        // selection.
                        OpenSelectChannelPackScreen(game.MasterSong.OrderedChannels.Count - 1, game);
                    },
                    CloseOnAction = true
                });
            }

            ContextMenu contextMenu = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = newMenuItems
            });

            ScreenManager.AddScreen(contextMenu);
        }

        /// <summary>
        /// Copy and cut menu for the selection. Copy, cut and duplicate all fill CopyBuffer, which
        /// the paste entries read later.
        /// </summary>
        private void OpenCopyMenu(Game1 game, StateAwareInputState inputState)
        {
            ContextMenu contextMenu = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel()
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>
                {
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = $"Quick Copy and Duplicate Area",
                        Action = () => CopyAndPaste(game), CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = $"Copy area",
                        Action = () =>
                        {
                            // This entry only fills CopyBuffer and leaves the rest of the menu
                            // closing to CloseOnAction. Copy below also calls RemoveAllMenus.
                            CopyBuffer = songUtilities.MakeCopyBuffer(game.MasterSong, (int)SelectStart.X, (int)SelectEnd.X, (int)SelectStart.Y, (int)SelectEnd.Y);
                        },
                        CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = $"Cut area",
                        Action = () => Cut(game), CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = $"Cut area and collapse",
                        Action = () => CutAndCollapse(game), CloseOnAction = true
                    }
                }
            });

            ScreenManager.AddScreen(contextMenu);
        }

        /// <summary>
        /// The copy is taken before CollapseArea clears the selection, so the removed blocks can
        /// still be pasted afterwards.
        /// </summary>
        private void CutAndCollapse(Game1 game)
        {
            CopyBuffer = songUtilities.MakeCopyBuffer(game.MasterSong, (int)SelectStart.X, (int)SelectEnd.X, (int)SelectStart.Y, (int)SelectEnd.Y);
            CollapseArea(game);
        }

        /// <summary>
        /// Removes the selected columns from the selected rows and shifts the rest of each of those
        /// rows left to close the gap.
        /// </summary>
        private void CollapseArea(Game1 game)
        {
            // Calls DoSongEnd before SongLength is read below, and the shift loop is bounded by
            // that SongLength.
            game.MasterSong.DoSongEnd();
            // The width includes both edges. A selection from column 2 to column 4 has width 3.
            int copyWidth = (int)(SelectEnd.X - SelectStart.X) + 1;
            ClearArea(game);
            for (int y = (int)SelectStart.Y; y <= SelectEnd.Y; y++)
            {
                // Every block right of the selection moves copyWidth columns left, closing the gap
                // left by the clear.
                for (int x = (int)SelectEnd.X + 1; x < game.MasterSong.SongLength; x++)
                {
                    // The columns are moved from left to right, so each destination is a cleared
                    // cell or one whose block has already moved. With width 3 and selection end 4:
                    // 5 goes to 2, 6 to 3, 7 to 4, and 8 goes to 5 after 5 has moved.
                    game.MasterSong.MoveBlock(x, y, x - copyWidth, y);
                }
            }
        }

        /// <summary>
        /// Fills CopyBuffer from the selection and closes every open menu, nested ones included.
        /// </summary>
        private void Copy(Game1 game)
        {
            CopyBuffer = songUtilities.MakeCopyBuffer(game.MasterSong, (int)SelectStart.X, (int)SelectEnd.X, (int)SelectStart.Y, (int)SelectEnd.Y);
            ScreenManager.RemoveAllMenus();
        }

        /// <summary>
        /// Copies the selection into CopyBuffer, then clears it in place. Unlike CutAndCollapse,
        /// the columns to the right do not move.
        /// </summary>
        private void Cut(Game1 game)
        {
            CopyBuffer = songUtilities.MakeCopyBuffer(game.MasterSong, (int)SelectStart.X, (int)SelectEnd.X, (int)SelectStart.Y, (int)SelectEnd.Y);
            songUtilities.ClearArea(game.MasterSong, (int)SelectStart.X, (int)SelectEnd.X, (int)SelectStart.Y, (int)SelectEnd.Y);
            ScreenManager.RemoveAllMenus();
        }

        /// <summary>
        /// Duplicates the selection at the cursor column. The copy is pasted on the selection's top
        /// row, so it lands on the channels it came from.
        /// </summary>
        private void CopyAndPaste(Game1 game)
        {
            CopyBuffer = songUtilities.MakeCopyBuffer(game.MasterSong, (int)SelectStart.X, (int)SelectEnd.X, (int)SelectStart.Y, (int)SelectEnd.Y);
            // PasteOverwrite takes the song by ref, so it can replace game.MasterSong itself.
            songUtilities.PasteOverwrite(ref game.MasterSong, CopyBuffer, CursX, (int)SelectStart.Y);
            ScreenManager.RemoveAllMenus();
        }

        private void OpenPasteMenu(Game1 game, StateAwareInputState inputState)
        {
            ContextMenu contextMenu = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel()
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>
                {
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = $"Quick Delete Block",
                        Action = () => ClearCurrentBlock(game), CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = $"Paste Overwrite",
                        Action = () => Paste(game), CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = $"Paste Insert",
                        Action = () => PasteInsert(game), CloseOnAction = true
                    }
                }
            });

            ScreenManager.AddScreen(contextMenu);
        }

        /// <summary>
        /// Deletes only the block under the cursor by setting that cell to null.
        /// </summary>
        private void ClearCurrentBlock(Game1 game)
        {
            game.MasterSong.SafeSetBlock(CursX, CursY, null);
            ScreenManager.RemoveAllMenus();
        }

        /// <summary>
        /// Overwrites blocks from the cursor column onwards. The pasted rows start at the row the
        /// buffer was copied from, not at the cursor row.
        /// </summary>
        private void Paste(Game1 game)
        {
            if (CopyBuffer == null)
            {
                game.EZSetAlert("No copy Buffer", "Copy an area to paste", AlertTypes.exclamation);
            }
            else
            {
                // CopyBuffer.Source.Y is cast to int and used as the first pasted row.
                songUtilities.PasteOverwrite(ref game.MasterSong, CopyBuffer, CursX, (int)CopyBuffer.Source.Y);
            }
            ScreenManager.RemoveAllMenus();
        }

        /// <summary>
        /// Makes room and then pastes. For each selected row, blocks from SelectStart.X onwards
        /// move right by the selection width, and the buffer is pasted into the gap at
        /// SelectStart.X.
        /// </summary>
        private void PasteInsert(Game1 game)
        {
            if (CopyBuffer == null)
            {
                game.EZSetAlert("No copy Buffer", "Copy an area to paste", AlertTypes.exclamation);
            }
            else
            {
                // DoSongEnd is called so that the shift loop below starts from the current
                // SongLength.
                game.MasterSong.DoSongEnd();

                // The gap width comes from the current selection. For a selection from column 2 to
                // column 3 it is 2.
                int copyWidth = (int)(SelectEnd.X - SelectStart.X) + 1;

                for (int y = (int)SelectStart.Y; y <= SelectEnd.Y; y++)
                {
                    // The columns move from right to left so that no block is overwritten before
                    // it has moved. With width 2 and start 2, column 3 moves to 5 and then column
                    // 2 moves to 4.
                    for (int x = game.MasterSong.SongLength; x >= (int)SelectStart.X; x--)
                    {
                        game.MasterSong.MoveBlock(x, y, x + copyWidth, y);
                    }
                }

                // The paste starts at the left edge of the selection, not at the cursor column.
                songUtilities.PasteOverwrite(ref game.MasterSong, CopyBuffer, (int)SelectStart.X, (int)CopyBuffer.Source.Y);
            }
            ScreenManager.RemoveAllMenus();
        }


        /// <summary>
        /// Starts playback when Space or the gamepad Start button is pressed. Nothing happens on
        /// other frames.
        /// </summary>
        public void HandlePlayBack(GameTime gameTime, Game1 game, StateAwareInputState inputState)
        {
            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.Start, Key = Keys.Space }))
            {
                // DoSongEnd runs before SongLength is tested, so the empty-song test sees the
                // current length.
                game.MasterSong.DoSongEnd();

                if (game.MasterSong.SongLength == 0)
                {
                    game.EZSetAlert("Cannot play", "Song is empty", AlertTypes.exclamation);
                }
                else
                {
                    if (game.MasterSong.Channels.Count == 0)
                    {
                        game.EZSetAlert("Cannot play", "There are no channels", AlertTypes.exclamation);
                    }
                    else
                    {
                        // Playback starts at the cursor column. The screen then asks to switch to
                        // PlayBack mode through RequestedMode.
                        game.PlaySong(CursX);
                        RequestedMode = SequencerMode.PlayBack;
                    }
                }
            }
        }
    }
}
