/*
 * Drives the sequencer's loop editor through the shared GameFixture, starting each test from
 * Reset. The tests fill rows with blocks directly or by key and mouse, set selections straight on
 * the sequencer, and then check which columns hold loops, their slices, the copy buffer, the
 * channel order and the screen stack. Helpers fill and read row columns 0 to 11 with the first
 * bass pack. One test draws the screens into the back buffer and counts bright pixels in the
 * status bar.
 */
using System;
using System.Linq;
using dorvezo.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using selbevex;
using Xunit;

namespace selbevex.Tests
{
    /// <summary>
    /// Shares the one GameFixture with the other Game collection classes, so tests run one at a
    /// time on the same Game1.
    /// </summary>
    [Collection("Game")]
    public class LoopEditorTests
    {
        private readonly GameFixture fixture;
        private readonly Game1 game;
        /// <summary>
        /// Read live because Reset replaces MasterSong before each test.
        /// </summary>
        private SongData Song => game.MasterSong;
        private SequencerScreen Sequencer => fixture.Sequencer;

        public LoopEditorTests(GameFixture fixture)
        {
            this.fixture = fixture;
            game = fixture.Game;
            // Each test instance starts from an empty song and a fresh sequencer.
            fixture.Reset();
        }

        /// <summary>
        /// Id of a loop in the first pack of the named channel type; the tests compare inserted
        /// blocks against loop 0.
        /// </summary>
        private Guid LoopId(string type, int index = 0) => game.NGPackStorage.ChannelTypes.First(x => x.Name == type).Packs[0].Loops[index].Id;

        /// <summary>
        /// Loop i of the bass type in cells from..to of the row, slice = column % 4.
        /// </summary>
        private void Fill(int row, params int[] columns)
        {
            // Each listed column of the row gets loop 0 of the first bass pack with slice x % 4,
            // so columns 0 to 7 hold slices 0, 1, 2, 3, 0, 1, 2, 3.
            var pack = game.NGPackStorage.ChannelTypes.First(x => x.Name == "DEMO_bass").Packs[0];
            foreach (var x in columns)
            {
                Song.SafeSetBlock(x, row, new SongData.BlockData { Pack = pack.PackId, Loop = pack.Loops[0].Id, Slice = x % 4 });
            }
        }

        /// <summary>
        /// Columns 0 to 11 whose block exists and has a loop; the null-conditional treats a missing
        /// block as empty.
        /// </summary>
        private int[] Filled(int row) => Enumerable.Range(0, 12).Where(x => Song.SafeGetBlock(x, row)?.Loop != null).ToArray();

        /// <summary>
        /// Sets the selection fields directly, leaving the cursor where it is.
        /// </summary>
        private void Select(int x1, int y1, int x2, int y2)
        {
            Sequencer.SelectStart = new Vector2(x1, y1);
            Sequencer.SelectEnd = new Vector2(x2, y2);
        }

        [Fact]
        public void AddChannelFromTheMenuOpensTheInsertScreenOnIt()
        {
            fixture.Press(Keys.I);
            fixture.Choose("Add Channel");
            // Add Channel opens a submenu listing the three channel types.
            Assert.Equal(new[] { "Drums", "Bass", "Lead" }, Assert.IsType<ContextMenu>(ScreenManager.Top).Model.ContextMenuItems.Select(x => x.Text));
            fixture.Choose("Drums");
            fixture.Choose("Demo");
            var channel = Song.OrderedChannels[1];
            Assert.Equal("DEMO_drums", channel.ChannelFormat);
            // The cursor follows the new channel to row 1.
            Assert.Equal(1, Sequencer.CursY);
            Assert.IsType<InsertLoopScreen>(ScreenManager.Top);

            // Enter accepts the insert screen's choice, filling columns 0 to 3 with slices 0 to 3
            // of drums loop 0.
            fixture.Press(Keys.Enter);
            Assert.Equal(new[] { 0, 1, 2, 3 }, Filled(1));
            Assert.Equal(new[] { 0, 1, 2, 3 }, Enumerable.Range(0, 4).Select(x => Song.SafeGetBlock(x, 1).Slice));
            Assert.All(Enumerable.Range(0, 4), x => Assert.Equal(LoopId("DEMO_drums"), Song.SafeGetBlock(x, 1).Loop));
            // The inserted loop has been loaded along with its wave image.
            var loop = game.NGPackStorage.GetLoop(Song, channel, Song.SafeGetBlock(0, 1).Pack, Song.SafeGetBlock(0, 1).Loop);
            Assert.NotNull(loop.HighResolutionWaveImage);
            game.RunOneFrame();
        }

        [Fact]
        public void DoubleShiftInsertsOneSliceWhereTheCursorIs()
        {
            fixture.AddChannel("DEMO_lead");
            fixture.Press(Keys.Right);
            // Two Shift presses in a row, each with its release frame, open the insert screen at
            // the cursor column 1.
            fixture.Press(Keys.LeftShift);
            fixture.Press(Keys.LeftShift);
            var screen = Assert.IsType<InsertLoopScreen>(ScreenManager.Top);
            // Two Rights and two Downs change the screen's choice; Enter then places one block, at
            // column 1 with slice 1.
            fixture.Press(Keys.Right);
            fixture.Press(Keys.Right);
            fixture.Press(Keys.Down);
            fixture.Press(Keys.Down);
            fixture.Press(Keys.Enter);
            // Enter also takes the insert screen off the screen list.
            Assert.DoesNotContain(screen, ScreenManager.Screens);
            Assert.Equal(new[] { 1 }, Filled(1));
            Assert.Equal(1, Song.SafeGetBlock(1, 1).Slice);

            // The insert screen starts from the block's loop and slice.
            fixture.Press(Keys.LeftShift);
            fixture.Press(Keys.LeftShift);
            screen = Assert.IsType<InsertLoopScreen>(ScreenManager.Top);
            // Reopening on that block gives the screen the selection {0, 0, 2}.
            Assert.Equal(new[] { 0, 0, 2 }, screen.Selected);
            fixture.Press(Keys.Escape);
            Assert.Same(Sequencer, ScreenManager.Top);
        }

        [Fact]
        public void HoldingShiftWhileMovingSelectsAnArea()
        {
            fixture.AddChannel("DEMO_bass");
            var shift = new KeyboardState(Keys.LeftShift);
            // Shift is held alone first, then each Right frame is followed by a Shift-only frame
            // so both Rights are fresh presses.
            for (var i = 0; i < 31; i++) fixture.Frame(shift);
            fixture.Frame(new KeyboardState(Keys.LeftShift, Keys.Right));
            fixture.Frame(shift);
            fixture.Frame(new KeyboardState(Keys.LeftShift, Keys.Right));
            fixture.Frame(shift);
            fixture.Frame(new KeyboardState());
            Assert.Equal(new Vector2(0, 1), Sequencer.SelectStart);
            // Two Rights from column 0 stretch the selection to column 2 on row 1.
            Assert.Equal(new Vector2(2, 1), Sequencer.SelectEnd);
        }

        [Fact]
        public void CopyAndPasteWithTheKeyboard()
        {
            fixture.AddChannel("DEMO_bass");
            // Pasting before any copy only posts a message.
            fixture.Press(Keys.LeftControl, Keys.V);
            Assert.Contains(Messaging.Messages, m => m.Title == "No copy Buffer");

            Fill(1, 0, 1);
            Select(0, 1, 1, 1);
            // A block whose file left an automation entry empty copies with that entry's defaults.
            Song.SafeGetBlock(1, 1).AutomationSystem[0].Automation[3] = null;
            fixture.Press(Keys.LeftControl, Keys.C);
            // Four Rights move the cursor from column 0 to column 4, where the paste lands.
            for (var i = 0; i < 4; i++) fixture.Press(Keys.Right);
            fixture.Press(Keys.LeftControl, Keys.V);
            Assert.Equal(new[] { 0, 1, 4, 5 }, Filled(1));
            Assert.Equal(1, Song.SafeGetBlock(5, 1).Slice);
            // The entry that was null comes back with the default start of 0.75.
            Assert.Equal(0.75f, Song.SafeGetBlock(5, 1).AutomationSystem[0].Automation[3].Start);

            // Rows of a copy that would land below the last channel are left out.
            fixture.AddChannel("DEMO_bass");
            // PasteOverwrite takes the song by ref, and a property cannot be passed by ref, so it
            // goes through a local.
            var song = Song;
            var utilities = new SongUtilities();
            // Row 2 ends up with blocks at columns 8 and 9 only, the part of the buffer that lands
            // on an existing row.
            utilities.PasteOverwrite(ref song, utilities.MakeCopyBuffer(Song, 0, 1, 1, 2), 8, 2);
            Assert.Equal(new[] { 8, 9 }, Enumerable.Range(0, 12).Where(x => Song.SafeGetBlock(x, 2)?.Loop != null));

            // The copy buffer keeps what was copied, not the song's blocks.
            Song.SafeGetBlock(0, 1).Slice = 3;
            // Column 0 was copied with slice 0; changing the song's block to 3 leaves the buffer's
            // entry at 0.
            Assert.Equal(0, Sequencer.CopyBuffer.CopyData[0, 0].Slice);

            Select(4, 1, 5, 1);
            // Ctrl+X on columns 4 and 5 empties them and leaves the original pair.
            fixture.Press(Keys.LeftControl, Keys.X);
            Assert.Equal(new[] { 0, 1 }, Filled(1));
        }

        [Fact]
        public void PasteInsertPushesTheRestRight()
        {
            fixture.AddChannel("DEMO_bass");
            Fill(1, 0, 1, 2, 3);
            // The selection is the single slice-1 block at column 1.
            Select(1, 1, 1, 1);
            fixture.Press(Keys.C);
            fixture.Choose("Copy area");
            fixture.Press(Keys.V);
            // Paste Insert places the copied slice-1 block and moves what follows one column
            // right: slices 0, 1, 2, 3 on columns 0 to 3 become 0, 1, 1, 2, 3 on columns 0 to 4.
            fixture.Choose("Paste Insert");
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Filled(1));
            Assert.Equal(new[] { 0, 1, 1, 2, 3 }, Enumerable.Range(0, 5).Select(x => Song.SafeGetBlock(x, 1).Slice));
        }

        [Fact]
        public void CollapseClosesTheGapToTheEnd()
        {
            fixture.AddChannel("DEMO_bass");
            Fill(1, 0, 1, 2, 3, 4, 5, 6, 7);
            Select(2, 1, 3, 1);
            fixture.Press(Keys.C);
            // Cutting columns 2 and 3 (slices 2 and 3) and collapsing shifts columns 4 to 7 left
            // by two. That leaves slices 0, 1, 0, 1, 2, 3 on columns 0 to 5, and a copy buffer two
            // columns wide.
            fixture.Choose("Cut area and collapse");
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, Filled(1));
            Assert.Equal(new[] { 0, 1, 0, 1, 2, 3 }, Enumerable.Range(0, 6).Select(x => Song.SafeGetBlock(x, 1).Slice));
            Assert.Equal(2, Sequencer.CopyBuffer.CopyData.GetLength(0));

            // The I menu's Collapse Area does the same without touching the copy buffer.
            var buffer = Sequencer.CopyBuffer;
            Select(0, 1, 0, 1);
            fixture.Press(Keys.I);
            // Collapsing column 0 drops from six blocks to five and keeps the same buffer object.
            fixture.Choose("Collapse Area");
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Filled(1));
            Assert.Same(buffer, Sequencer.CopyBuffer);
            fixture.Choose("Clear Area");
            Assert.Equal(new[] { 1, 2, 3, 4 }, Filled(1));

            // A block moved onto itself stays.
            Song.MoveBlock(1, 1, 1, 1);
            Assert.Equal(new[] { 1, 2, 3, 4 }, Filled(1));
        }

        [Fact]
        public void RemoveChannelAsksFirst()
        {
            var channel = fixture.AddChannel("DEMO_bass");
            fixture.Press(Keys.I);
            fixture.Choose("Remove Channel");
            // Remove Channel asks through a dialog; Escape cancels and keeps the channel, and
            // Enter on the second try removes it.
            Assert.IsType<DialogScreen>(ScreenManager.Top);
            fixture.Press(Keys.Escape);
            Assert.Contains(channel, Song.Channels);
            fixture.Press(Keys.I);
            fixture.Choose("Remove Channel");
            fixture.Press(Keys.Enter);
            Assert.DoesNotContain(channel, Song.Channels);

            // The master row's menu offers no removal.
            Sequencer.CursY = 0;
            fixture.Press(Keys.I);
            Assert.DoesNotContain(Assert.IsType<ContextMenu>(ScreenManager.Top).Model.ContextMenuItems, x => x.Text == "Remove Channel");

            // I pressed with Down on the last row, or with Up on the first, opens the menu for a
            // row off the list: it offers no channel to remove or move.
            ScreenManager.RemoveAllMenus();
            fixture.AddChannel("DEMO_bass");
            foreach (var (key, row) in new[] { (Keys.Down, 1), (Keys.Up, 0) })
            {
                Sequencer.CursY = row;
                // Both keys go down in one frame. The empty frame after closing the menu releases
                // them before the next pair.
                fixture.Frame(new KeyboardState(key, Keys.I));
                var items = Assert.IsType<ContextMenu>(ScreenManager.Top).Model.ContextMenuItems.Select(x => x.Text);
                // Of the channel items, only Add Channel is left.
                Assert.Equal(new[] { "Add Channel" }, items.Where(x => x.Contains("Channel")));
                ScreenManager.RemoveAllMenus();
                fixture.Frame(new KeyboardState());
            }
        }

        [Fact]
        public void ChannelsMoveUpAndDownButNotAboveTheMaster()
        {
            var bass = fixture.AddChannel("DEMO_bass");
            var lead = fixture.AddChannel("DEMO_lead");
            // Row 1 is the first channel under the master, so its menu has no Move Channel Up.
            Sequencer.CursY = 1;
            fixture.Press(Keys.I);
            Assert.DoesNotContain(Assert.IsType<ContextMenu>(ScreenManager.Top).Model.ContextMenuItems, x => x.Text == "Move Channel Up");
            fixture.Choose("Move Channel Down");
            Assert.Equal(new[] { lead, bass }, Song.OrderedChannels.Skip(1));
            // The cursor follows the moved channel to row 2.
            Assert.Equal(2, Sequencer.CursY);
            fixture.Press(Keys.I);
            fixture.Choose("Move Channel Up");
            Assert.Equal(new[] { bass, lead }, Song.OrderedChannels.Skip(1));
            Assert.True(Song.OrderedChannels[0].IsMaster);
        }

        [Fact]
        public void MixerKeysMuteSoloAndSetFilters()
        {
            var bass = fixture.AddChannel("DEMO_bass");
            // These frames keep M held from step to step, so the mixer stays in use; M alone mutes
            // the cursor's channel.
            fixture.Frame(new KeyboardState(Keys.M));
            Assert.True(bass.IsMuted);
            Assert.True(Sequencer.InMixerMode);
            fixture.Frame(new KeyboardState(Keys.M, Keys.S));
            Assert.True(bass.IsSolo);
            fixture.Frame(new KeyboardState(Keys.M, Keys.R));
            // M with R opens the red filter menu, and M with B the blue one.
            fixture.Choose("BitCrush");
            Assert.Equal(FilterDo.BitCrush, bass.RedFilter);
            fixture.Frame(new KeyboardState(Keys.M, Keys.B));
            fixture.Choose("HighPass");
            Assert.Equal(FilterDo.HighPass, bass.BlueFilter);
            // Choose's Enter frames do not hold M, so mixer mode has ended.
            Assert.False(Sequencer.InMixerMode);

            // On the master row M only enters the mixer.
            Sequencer.CursY = 0;
            // On the master row a full M press leaves the master unmuted.
            fixture.Press(Keys.M);
            Assert.False(Song.OrderedChannels[0].IsMuted);
        }

        [Fact]
        public void HeaderButtonsFollowTheMouse()
        {
            var bass = fixture.AddChannel("DEMO_bass");
            var lead = fixture.AddChannel("DEMO_lead");
            // Header rectangles for row 2, where lead sits.
            var rects = Sequencer.GetChannelHeaderRectangles(2);
            // Moving lead above bass, then muting the row under the mouse mutes lead.
            Click(rects.Up.Center);
            Assert.Equal(new[] { lead, bass }, Song.OrderedChannels.Skip(1));
            // After the move lead is on row 1, so its rectangles are fetched again for that row.
            rects = Sequencer.GetChannelHeaderRectangles(1);
            Click(rects.MuteRectangle.Center);
            Assert.True(lead.IsMuted);
            Assert.False(bass.IsMuted);
            var volume = rects.VolumeRectangle;
            // A press a quarter of the height down the volume rectangle sets lead's Mixer to about
            // 0.75, checked to one decimal place.
            fixture.Frame(new KeyboardState(), new MouseState(volume.Center.X, volume.Y + volume.Height / 4, 0, ButtonState.Pressed, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            Assert.Equal(0.75f, lead.Mixer, 1);
        }

        [Fact]
        public void AClickOnAMenuItemActsOnTheMenuOnly()
        {
            fixture.AddChannel("DEMO_bass");
            Fill(1, 0, 1);
            Select(0, 1, 1, 1);
            // A right click on column 5 of the row opens the menu there.
            var cell = new Point(159 + 5 * 96 + 48, 36 + 68 + 30);
            // A right press and release at the cell opens the menu and moves the cursor to column
            // 5, row 1.
            fixture.Frame(new KeyboardState(), new MouseState(cell.X, cell.Y, 0, ButtonState.Released, ButtonState.Released, ButtonState.Pressed, ButtonState.Released, ButtonState.Released));
            fixture.Frame(new KeyboardState(), new MouseState(cell.X, cell.Y, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            var menu = Assert.IsType<ContextMenu>(ScreenManager.Top);
            Assert.Equal((5, 1), (Sequencer.CursX, Sequencer.CursY));

            // Its third item lies over column 7; the button is held there after the menu closes.
            var item = new Point(cell.X + 200, cell.Y + 26 * 2 + 13);
            Assert.Equal("Quick Copy and Duplicate", menu.Model.ContextMenuItems[2].Text);
            // The mouse first moves onto the item with no button down, so the first pressed frame
            // is a fresh press.
            fixture.Frame(new KeyboardState(), new MouseState(item.X, item.Y, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            for (var i = 0; i < 35; i++)
            {
                // The left button then stays down for 35 frames; after the menu closes these must
                // not act on the grid under the item.
                fixture.Frame(new KeyboardState(), new MouseState(item.X, item.Y, 0, ButtonState.Pressed, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            }
            fixture.Frame(new KeyboardState(), new MouseState(item.X, item.Y, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            Assert.Same(Sequencer, ScreenManager.Top);
            // The duplicate of the selected columns 0 and 1 lands at the cursor's column 5, and
            // neither the cursor nor the selection moved to column 7.
            Assert.Equal(new[] { 0, 1, 5, 6 }, Filled(1));
            Assert.Equal((5, 1), (Sequencer.CursX, Sequencer.CursY));
            Assert.Equal((new Vector2(0, 1), new Vector2(1, 1)), (Sequencer.SelectStart, Sequencer.SelectEnd));
        }

        /// <summary>
        /// Bright pixels in the status bar's line of text, drawn with no present after it.
        /// </summary>
        private int StatusTextPixels()
        {
            // Clearing to black makes only drawn pixels count as bright.
            game.GraphicsDevice.Clear(Color.Black);
            game.SpriteBatch.Begin();
            // The finally block always calls End, so a throw while drawing does not leave the
            // SpriteBatch begun for later frames.
            try
            {
                ScreenManager.Draw(new GameTime(), game);
            }
            finally
            {
                game.SpriteBatch.End();
            }
            // Reads a 400 by 20 strip of the back buffer just above the bottom edge and counts
            // pixels above 200 on all three colour channels.
            var line = new Rectangle(0, game.bottomEdge - 27, 400, 20);
            var pixels = new Color[line.Width * line.Height];
            game.GraphicsDevice.GetBackBufferData(line, pixels, 0, pixels.Length);
            return pixels.Count(p => p.R > 200 && p.G > 200 && p.B > 200);
        }

        [Fact]
        public void TheStatusBarNamesTheSongInEveryMode()
        {
            // A channel with no format, as a song file may hold, under the cursor with a loop.
            fixture.AddChannel(null);
            Fill(1, 0);
            // More than 100 bright pixels means the status text was drawn; F2 and F3 repeat the
            // check in the other two modes.
            Assert.True(StatusTextPixels() > 100);
            foreach (var key in new[] { Keys.F2, Keys.F3 })
            {
                fixture.Press(key);
                Assert.True(StatusTextPixels() > 100);
            }
        }

        private void Click(Point point)
        {
            // The first frame puts the mouse at the point before the press, so the press is a
            // fresh click there.
            fixture.Frame(new KeyboardState(), new MouseState(point.X, point.Y, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            fixture.Frame(new KeyboardState(), new MouseState(point.X, point.Y, 0, ButtonState.Pressed, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            fixture.Frame(new KeyboardState(), new MouseState(point.X, point.Y, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
        }

        [Fact]
        public void WheelScrollsAndZoomsPageKeysScroll()
        {
            // Twelve channels give YScrollOffset room to move.
            for (var i = 0; i < 12; i++) fixture.AddChannel("DEMO_bass");
            Sequencer.CursY = 0;
            game.RunOneFrame();
            var mouse = new MouseState(600, 300, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
            // A frame at wheel 0 sets the baseline for the notches below.
            fixture.Frame(new KeyboardState(), mouse);
            // Ctrl with the wheel going from 0 to 120, one notch up, sets VerticalZoom to 1.1.
            fixture.Frame(new KeyboardState(Keys.LeftControl), new MouseState(600, 300, 120, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            Assert.Equal(1.1f, Sequencer.VerticalZoom, 3);
            // Alt with the wheel going from 120 back to 0, one notch down, sets HorizontalZoom to
            // 0.9.
            fixture.Frame(new KeyboardState(Keys.LeftAlt), new MouseState(600, 300, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            Assert.Equal(0.9f, Sequencer.HorizontalZoom, 3);
            // Shift with a notch from 0 to −120 leaves XScrollOffset at 0.
            fixture.Frame(new KeyboardState(Keys.LeftShift), new MouseState(600, 300, -120, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            Assert.Equal(0, Sequencer.XScrollOffset);
            // A plain notch from −120 to −240 moves YScrollOffset to 1.
            fixture.Frame(new KeyboardState(), new MouseState(600, 300, -240, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            Assert.Equal(1, Sequencer.YScrollOffset);

            // End moves XScrollOffset to 1, and PageDown moves YScrollOffset from 1 to 2.
            fixture.Press(Keys.End);
            Assert.Equal(1, Sequencer.XScrollOffset);
            fixture.Press(Keys.PageDown);
            Assert.Equal(2, Sequencer.YScrollOffset);
        }
    }
}
