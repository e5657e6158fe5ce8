/*
 * Holds the sequencer's view and editing state and the per-frame upkeep that keeps it valid. It
 * also holds helpers that draw loop cells and that copy, clear and paste one automation lane.
 * Update applies the requested editor mode and, when the song object changes or loses channels,
 * resets the cursor, the selections and the copy buffer. ForEachVisibleLoop resolves each visible
 * cell's block to a loop model and drives the label and volume-marker drawers. The automation
 * helpers work on CurrentAutomationEdit in the row where the automation selection starts, and the
 * remainder of a virtualized x by 4 picks the block's automation entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MNCExtend;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using selbevex;

namespace dorvezo.Screens
{
    public partial class SequencerScreen : IInputableScreen
    {
        public SequencerScreen(ExtendedSpriteBatch spriteBatch, Assets assets)
        {
            this.spriteBatch = spriteBatch;
            this.assets = assets;
        }

        public SequencerMode Mode = SequencerMode.LoopEditor;
        /// <summary>
        /// Menus set RequestedMode and Update copies it into Mode; ScreenManager runs input before
        /// Update, so Mode changes at one point in the frame, after input has been handled.
        /// </summary>
        public SequencerMode RequestedMode = SequencerMode.LoopEditor;
        public bool VizMode;

        public float HorizontalZoom = 1f;
        private float verticalZoom = 1f;
        public float VerticalZoom
        {
            get => verticalZoom;
            set => verticalZoom = value;
        }

        // Layout at zoom 1, in pixels.
        private readonly float channelHeight = 64;
        private readonly float channelHeaderWidth = 159;
        private readonly float sliceWidth = 96;
        private readonly float headerSize = 36;

        public int CursX, CursY;
        public int XScrollOffset, YScrollOffset;
        private int numberOfVisibleColumns, numberOfVisibleChannels;
        public int MouseCursX = -1, MouseCursY, MouseCursXSub;
        public int cursXSubPos;
        public int TriggerFxYCursor, MouseTriggerFxYCursor;
        /// <summary>
        /// The automation lane being edited: 0 volume, 1 red filter, 2 blue filter, 3 echo.
        /// </summary>
        public int CurrentAutomationEdit;
        private int aButtonHeldCount, automationSelectHold;
        private float scrollOffset, scrollOffsetForMiddleButton;
        private bool drawMouseCursor, showAddChannel;
        public bool InMixerMode;
        private DateTime aButtonLastPressed = DateTime.MinValue;
        public DateTime LastLeftAutomationAdjusted, LastRightAutomationAdjusted;

        /// <summary>
        /// Where menus open without the mouse: beside the cursor's cell.
        /// </summary>
        private Vector2 cursorPosition => new Vector2(cursorRectangle.Right, cursorRectangle.Y);

        private readonly SongUtilities songUtilities = new SongUtilities();

        /// <summary>
        /// The song and channel count seen at the last Update; each frame compares them to spot a
        /// replaced song or removed channels.
        /// </summary>
        private SongData shownSong;
        private int shownChannels;

        public bool Update(GameTime gameTime, Game1 game)
        {
            Mode = RequestedMode;
            // A press that opened a screen above is no click when that screen closes.
            if (ScreenManager.Top != this) automationSelectHold = 0;
            // A song replaced or a channel removed puts the selections and the cursor back on a
            // row that exists, and drops a copy whose rows are gone.
            if (shownSong != null && (game.MasterSong != shownSong || game.MasterSong.Channels.Count < shownChannels))
            {
                // This is skipped on the first frame, while shownSong is still null; the cursor
                // row is pulled back to the last channel.
                CursY = Math.Min(CursY, game.MasterSong.Channels.Count - 1);
                // Every selection collapses to the cursor cell, and the automation selection
                // becomes one cell wide, from CursX to CursX + 1.
                SelectStart = SelectEnd = InitialSelectStart = InitialSelectEnd = InProgressSelectStart = InProgressSelectEnd = new Vector2(CursX, CursY);
                rawAutomationSelectStart = new AutomationPackedPosition(CursX, CursY, 0);
                initialAutomationSelectStart = new AutomationPackedPosition(CursX, CursY, 0);
                rawAutomationSelectEnd = new AutomationPackedPosition(CursX + 1, CursY, 0);
                // A copy is dropped when its rows run past the channel count: copied from row 2
                // with three rows it needs five channels, so with four it is dropped.
                if (CopyBuffer != null && CopyBuffer.Source.Y + CopyBuffer.CopyData.GetLength(1) > game.MasterSong.Channels.Count) CopyBuffer = null;
            }
            // These are recorded every frame, so each change is acted on once.
            shownSong = game.MasterSong;
            shownChannels = game.MasterSong.Channels.Count;
            return false;
        }

        public bool Draw(GameTime gameTime, Game1 game)
        {
            DrawSequencer(true, game);
            return false;
        }

        /// <summary>
        /// Ending and beginning again flushes what is queued, so later draws land on top; Begin
        /// with no arguments uses default settings, so the settings of an earlier Begin are not
        /// kept.
        /// </summary>
        private void RestartBatch()
        {
            spriteBatch.End();
            spriteBatch.Begin();
        }

        public void OpenSelectChannelPackScreen(int channelIndex, Game1 game)
        {
            CursY = channelIndex;
            // The cursor row moves to the channel before the screen opens, and the channel's
            // format is passed with no current pack, loop or slice.
            OpenInsertLoopScreen(game.MasterSong.OrderedChannels[channelIndex].ChannelFormat, null, null, null, game);
        }

        /// <summary>
        /// A quarter cell's strip at the middle of its row.
        /// </summary>
        private Rectangle GetAutomationCursorRect(int x, int xsub, int y, float xOffset, float sliceWidth, float channelHeight, int lineThickness)
        {
            // The sliceWidth and channelHeight parameters hide the fields of the same names, while
            // headerSize is the field. With xOffset 159, sliceWidth 96, x 2 and xsub 1, X is 159 +
            // 192 + 24 = 375 and the width is 24; with channelHeight 64 and lineThickness 2, row 0
            // gives Y 36 + 32 - 1 = 67.
            return new Rectangle((int)(xOffset + x * sliceWidth + xsub * sliceWidth / 4f), (int)(headerSize + y * (channelHeight + lineThickness) + channelHeight / 2 - lineThickness / 2f), (int)(sliceWidth / 4f), lineThickness);
        }

        /// <summary>
        /// Calls draw for each visible cell holding a loop, with its rectangle and row.
        /// </summary>
        private void ForEachVisibleLoop(Game1 game, int startColumn, float channelHeight, int lineThickness, float sliceWidth, float xOffset, Action<Rectangle, SongData.BlockData, NGPackStorage.NGLoopModel> draw)
        {
            var channels = game.MasterSong.OrderedChannels;
            // Rows run from YScrollOffset over at most numberOfVisibleChannels and stop at the
            // last channel.
            for (var y = YScrollOffset; y < Math.Min(channels.Count, YScrollOffset + numberOfVisibleChannels); y++)
            {
                // Two extra columns cover cells pushed partly into view by the pixel scrollOffset;
                // a negative startColumn starts at 0.
                for (var x = Math.Max(0, startColumn); x < startColumn + numberOfVisibleColumns + 2; x++)
                {
                    // In playback the song repeats: with SongLength 8, view column 10 reads song
                    // column 2.
                    var column = Mode == SequencerMode.PlayBack && game.MasterSong.SongLength > 0 ? x % game.MasterSong.SongLength : x;
                    var block = game.MasterSong.SafeGetBlock(column, y);
                    if (block?.Loop == null) continue;
                    // The loop is found by the channel's format ignoring case, then by the block's
                    // pack id, then by its loop id; a miss at any step skips the cell.
                    var loop = game.NGPackStorage.ChannelTypes.FirstOrDefault(t => string.Equals(t.Name, channels[y].ChannelFormat, StringComparison.OrdinalIgnoreCase))
                        ?.Packs.FirstOrDefault(p => p.PackId == block.Pack)?.Loops.FirstOrDefault(l => l.Id == block.Loop);
                    if (loop == null) continue;
                    // The cell is placed by its position in the view rather than by its song
                    // column, and it is shifted left by scrollOffset.
                    var cell = new Rectangle((int)(xOffset + (x - startColumn) * sliceWidth - scrollOffset), (int)(headerSize + (y - YScrollOffset) * (channelHeight + lineThickness)), (int)sliceWidth, (int)channelHeight);
                    draw(cell, block, loop);
                }
            }
        }

        /// <summary>
        /// Each filled cell's loop name, at its top left.
        /// </summary>
        private void DrawLabels(Game1 game, int startColumn, float channelHeight, int lineThickness, float sliceWidth, float xOffset, int halfHeight)
        {
            // Names are drawn through the inner sprite batch at 0.6 scale.
            ForEachVisibleLoop(game, startColumn, channelHeight, lineThickness, sliceWidth, xOffset, (cell, block, loop) =>
                spriteBatch.spriteBatch.DrawString(assets.esfont, loop.Name, new Vector2(cell.X + 4, cell.Y + 2), Color.White * 0.8f, 0, Vector2.Zero, 0.6f, SpriteEffects.None, 1.0f));
        }

        /// <summary>
        /// Each filled cell's volume: a marker at the left edge at the height of its volume lane's
        /// start level.
        /// </summary>
        private void DrawVolumeMarkers(Game1 game, int startColumn, float channelHeight, int lineThickness, float sliceWidth, float xOffset, int halfHeight)
        {
            ForEachVisibleLoop(game, startColumn, channelHeight, lineThickness, sliceWidth, xOffset, (cell, block, loop) =>
            {
                // Lane 0 is volume, and the Start of its first entry gives the level.
                var level = block.AutomationSystem[0].Automation[0].Start;
                // Level 1 puts the 2 pixel marker at the cell's top and level 0 at its bottom:
                // with height 64 and level 0.25 it sits at cell.Y + 47.
                spriteBatch.Draw(game.pixel, new Rectangle(cell.X + 1, cell.Y + (int)(cell.Height * (1 - level)) - 1, 6, 2), Color.White * 0.6f);
            });
        }

        /// <summary>
        /// One entry per step of the last copied range; it stays null until the first copy.
        /// </summary>
        private List<SongData.AutomationDataClass> automationCopyBuffer;

        /// <summary>
        /// Keeps the selected range's values of the current lane.
        /// </summary>
        private void CopyAutomation(Game1 game)
        {
            automationCopyBuffer = new List<SongData.AutomationDataClass>();
            // The end is exclusive, and every value is read from the row where the selection
            // starts.
            for (var x = AutomationSelectStart.VirtualizedX; x < AutomationSelectEnd.VirtualizedX; x++)
            {
                // Each value is copied, so later edits to the lane leave the kept values as they
                // were.
                automationCopyBuffer.Add(CopyOf(GetVirtualizedAutomation(x, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong)));
            }
        }

        /// <summary>
        /// Sets the selected range of the current lane back to the lane's defaults.
        /// </summary>
        private void ClearAutomation(Game1 game)
        {
            for (var x = AutomationSelectStart.VirtualizedX; x < AutomationSelectEnd.VirtualizedX; x++)
            {
                // A new default system for the current lane is built for each step, and its entry
                // at x % 4 is taken, so each step gets the default for its position in the block.
                SetVirtualizedAutomation(x, game, new SongData.AutomationSystem(CurrentAutomationEdit).Automation[x % 4]);
            }
        }

        /// <summary>
        /// Writes the kept values from the selection's start.
        /// </summary>
        private void PasteAutomation(Game1 game)
        {
            // The paste length is the kept count, not the selection's width; with nothing kept it
            // writes nothing.
            for (var i = 0; i < (automationCopyBuffer?.Count ?? 0); i++)
            {
                // Each value is copied again, so repeated pastes do not share one object.
                SetVirtualizedAutomation(AutomationSelectStart.VirtualizedX + i, game, CopyOf(automationCopyBuffer[i]));
            }
        }

        private static SongData.AutomationDataClass CopyOf(SongData.AutomationDataClass automation)
        {
            // TrickSystem is rebuilt through its constructor from the old one, not shared by
            // reference.
            return new SongData.AutomationDataClass(automation.Start, automation.End) { AmpStart = automation.AmpStart, AmpEnd = automation.AmpEnd, TrickSystem = new SongData.TrickSystem(automation.TrickSystem) };
        }

        private void SetVirtualizedAutomation(int virtualizedX, Game1 game, SongData.AutomationDataClass automation)
        {
            // The row is always the one where the automation selection starts.
            var automationSystem = game.MasterSong.SafeGetBlockVirtualizedX(virtualizedX, AutomationSelectStart.Y).AutomationSystem[CurrentAutomationEdit];
            automationSystem.Automation[virtualizedX % 4] = automation;
            automationSystem.VertexValid = false;
        }
    }
}
