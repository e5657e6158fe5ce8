/*
 * Drives the sequencer's automation and trigger-effect editors through the shared GameFixture.
 * Each test gets a fresh song and sequencer from Reset in the constructor, then feeds key and
 * mouse frames and checks the song data, the cursor and the screen stack. The helpers Lane,
 * SelectQuarters and SelectCells read automation entries on row 1 and build selections by holding
 * Shift while stepping the cursor. Two tests go below the screens: one runs an AudioCore over a
 * sample ramp to see a reverse effect in the output, and one calls RunFX directly for every effect
 * in the library.
 */
using System;
using System.Linq;
using dorvezo.AudioEngine;
using dorvezo.NGPackStorage;
using dorvezo.Screens;
using dorvezo.Screens.Menus;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using selbevex;
using TriggerFX;
using Xunit;

namespace selbevex.Tests
{
    /// <summary>
    /// Joins the Game collection, so every class in it shares one GameFixture and, with
    /// parallelization turned off for the assembly, no two tests drive the same Game1 at once.
    /// </summary>
    [Collection("Game")]
    public class EditorTests
    {
        private readonly GameFixture fixture;
        private readonly Game1 game;
        /// <summary>
        /// Read through game.MasterSong on every use, because Reset and the New Song menu item both
        /// replace the song; a cached reference would point at the old one.
        /// </summary>
        private SongData Song => game.MasterSong;
        /// <summary>
        /// Also read live, since Reset puts a new SequencerScreen into Game.Sequencer before each
        /// test.
        /// </summary>
        private SequencerScreen Sequencer => fixture.Sequencer;

        public EditorTests(GameFixture fixture)
        {
            this.fixture = fixture;
            game = fixture.Game;
            // xUnit builds a new instance for each test, so this Reset gives every test an empty
            // song, no menus and fresh input state.
            fixture.Reset();
        }

        /// <summary>
        /// Maps a quarter index to its automation entry on row 1. The block column is quarter / 4
        /// and the entry inside the block is quarter % 4, so quarter 5 reads block column 1, entry
        /// 1. The lane argument picks the AutomationSystem entry: 0 by default, 2 for the lane F10
        /// selects.
        /// </summary>
        private SongData.AutomationDataClass Lane(int quarter, int lane = 0) => Song.SafeGetBlock(quarter / 4, 1).AutomationSystem[lane].Automation[quarter % 4];

        /// <summary>
        /// Holds Shift on the bass row from the first quarter and moves right to the given quarter.
        /// </summary>
        private void SelectQuarters(int to)
        {
            fixture.AddChannel("DEMO_bass");
            // F3 switches the sequencer to the automation editor, as the first test asserts.
            fixture.Press(Keys.F3);
            var shift = new KeyboardState(Keys.LeftShift);
            for (var i = 0; i < 31; i++) fixture.Frame(shift);
            for (var i = 0; i < to; i++)
            {
                // Each Shift+Right frame is followed by a Shift-only frame, so Right is released
                // in between and the next Right frame counts as a fresh press while Shift stays
                // down.
                fixture.Frame(new KeyboardState(Keys.LeftShift, Keys.Right));
                fixture.Frame(shift);
            }
            // The empty frame releases Shift and ends the selection gesture.
            fixture.Frame(new KeyboardState());
        }

        [Fact]
        public void AutomationRangeIsSelectedAndLerpedBetweenItsEnds()
        {
            // The selection ends on quarter 3; the edits below change quarters 0 to 2 and use
            // quarter 3's start as the far end of the range.
            SelectQuarters(3);
            Assert.Equal(SequencerMode.AutomationEditor, Sequencer.Mode);
            Assert.Equal(0, Sequencer.AutomationSelectStart.VirtualizedX);
            Assert.Equal(3, Sequencer.AutomationSelectEnd.VirtualizedX);
            Assert.Equal(1, Sequencer.AutomationSelectStart.Y);

            // Q raises the range's start from the default 0.75 by an eighth to 0.875, and the
            // quarters in between are lerped toward the 0.75 held at quarter 3. Each quarter drops
            // by 0.125 / 3 ≈ 0.0417, so quarter 0 runs from 0.875 to 0.8333 and quarter 2 ends at
            // 0.75.
            fixture.Press(Keys.Q);
            Assert.Equal(new[] { 0.875f, 0.8333f, 0.7917f }, Enumerable.Range(0, 3).Select(q => (float)Math.Round(Lane(q).Start, 4)));
            Assert.Equal(new[] { 0.8333f, 0.7917f, 0.75f }, Enumerable.Range(0, 3).Select(q => (float)Math.Round(Lane(q).End, 4)));
            Assert.Equal(0.75f, Lane(3).Start);

            // Q steps by an eighth and wraps to 0 after the top.
            fixture.Press(Keys.Q);
            // From 0.875 the previous press reached 1, so this one wraps to 0.
            fixture.Press(Keys.Q);
            Assert.Equal(0f, Lane(0).Start);
            fixture.Press(Keys.Q);
            Assert.Equal(0.125f, Lane(0).Start);

            // F10 picks the blue filter lane, at 1 by default: E wraps its end to 0.
            fixture.Press(Keys.F10);
            // The blue lane keeps its start at 1, and its end wraps to 0. Over three quarters,
            // quarter 1 therefore ends at 1 − 2/3 ≈ 0.333, while lane 0 keeps its end of 0.75.
            fixture.Press(Keys.E);
            Assert.Equal(0.75f, Lane(2, 0).End);
            Assert.Equal(0f, Lane(2, 2).End);
            Assert.Equal(0.333f, Lane(1, 2).End, 3);
            // Runs one full update and draw on the edited state, so the test also fails if drawing
            // these values throws.
            game.RunOneFrame();
        }

        /// <summary>
        /// Holds Shift on the cursor's row and moves right, then down, so many cells.
        /// </summary>
        private void SelectCells(int right, int down)
        {
            var shift = new KeyboardState(Keys.LeftShift);
            for (var i = 0; i < 31; i++) fixture.Frame(shift);
            foreach (var key in Enumerable.Repeat(Keys.Right, right).Concat(Enumerable.Repeat(Keys.Down, down)))
            {
                // Rights come before Downs, so the selection grows along the row first and then
                // over the rows below. Each key frame is followed by a Shift-only frame so the
                // next one is a fresh press.
                fixture.Frame(new KeyboardState(Keys.LeftShift, key));
                fixture.Frame(shift);
            }
            fixture.Frame(new KeyboardState());
        }

        [Fact]
        public void ANewSongTakesTheSelectionOffRowsThatAreGone()
        {
            fixture.AddChannel("DEMO_bass");
            // One Right from the first cell leaves the selection on row 1, a row the new song will
            // not have.
            SelectCells(1, 0);
            Assert.Equal(1, Sequencer.SelectEnd.Y);
            fixture.Press(Keys.Escape);
            // Escape opens a context menu that offers New Song; afterwards only the master row
            // remains, so a selection still on row 1 would name a row that no longer exists.
            fixture.Choose("New Song");
            fixture.Press(Keys.F3);
            fixture.Press(Keys.Q);
            // Both the cursor and the automation selection fall back to row 0, and Q's edit shows
            // up in block column 1 of that row, raised from 0.75 to 0.875.
            Assert.Equal((0, 0), (Sequencer.CursY, Sequencer.AutomationSelectStart.Y));
            Assert.Equal(0.875f, Song.SafeGetBlock(1, 0).AutomationSystem[0].Automation[0].Start);
        }

        [Fact]
        public void RemovingAChannelTakesTheSelectionAndCopyOffIt()
        {
            var bass = fixture.AddChannel("DEMO_bass");
            fixture.AddChannel("DEMO_lead");
            var pack = game.NGPackStorage.ChannelTypes.First(x => x.Name == "DEMO_bass").Packs[0];
            // Two bass blocks fill row 1 at columns 0 and 1, so the cut at the end can show which
            // of them the clamped selection still covers.
            Song.SafeSetBlock(0, 1, new SongData.BlockData { Pack = pack.PackId, Loop = pack.Loops[0].Id });
            Song.SafeSetBlock(1, 1, new SongData.BlockData { Pack = pack.PackId, Loop = pack.Loops[0].Id, Slice = 1 });
            Sequencer.CursY = 1;
            SelectCells(1, 1);
            fixture.Press(Keys.LeftControl, Keys.C);
            fixture.Press(Keys.I);
            fixture.Choose("Remove Channel");
            // Enter confirms the dialog that Remove Channel opens.
            fixture.Press(Keys.Enter);
            Assert.Equal(new[] { bass }, Song.OrderedChannels.Skip(1));
            // The selection that spanned rows 1 and 2 is clamped to row 1, the last row left.
            Assert.Equal((1, 1), (Sequencer.SelectStart.Y, Sequencer.SelectEnd.Y));
            fixture.Press(Keys.LeftControl, Keys.V);
            // The copy included the removed row, so it is dropped and pasting reports an empty
            // buffer.
            Assert.Contains(Messaging.Messages, m => m.Title == "No copy Buffer");
            fixture.Press(Keys.LeftControl, Keys.X);
            // The cut empties (1,1) and leaves (0,1), so the clamped selection still acts on the
            // remaining row.
            Assert.Null(Song.SafeGetBlock(1, 1).Loop);
            Assert.NotNull(Song.SafeGetBlock(0, 1).Loop);
        }

        [Fact]
        public void TricksAndTheirSpeedAreSetOverTheRange()
        {
            SelectQuarters(2);
            // T opens the trick menu for the selected quarters 0 and 1; quarter 2, the selection
            // end, keeps type 0.
            fixture.Press(Keys.T);
            fixture.Choose("Sine");
            Assert.All(new[] { 0, 1 }, q => Assert.Equal(1, Lane(q).TrickSystem.Type));
            Assert.Equal(0, Lane(2).TrickSystem.Type);
            Assert.Equal(0.25f, Lane(0).AmpStart);
            // R opens the speed menu for the same range.
            fixture.Press(Keys.R);
            fixture.Choose("4x");
            Assert.Equal(4, Lane(1).TrickSystem.Speed);

            // The sine swings the lane around its level; None leaves it flat.
            var block = Song.SafeGetBlock(0, 1);
            // CalculateVertex gives the lane's curve for the block. With level 0.75 and amplitude
            // 0.25, the sine spans about 0.5 to 1, which the ranges below allow with some slack.
            // Vertices from 64 on are treated as the untricked quarter.
            var vertex = Song.CalculateVertex(block, 0);
            Assert.InRange(vertex.Take(32).Max(v => v.Y), 0.95f, 1f);
            Assert.InRange(vertex.Take(32).Min(v => v.Y), 0.5f, 0.55f);
            Assert.All(vertex.Skip(64), v => Assert.Equal(0.75f, v.Y, 3));
            Assert.NotNull(block.AutomationSystem[0].AutomationPoints);
        }

        [Fact]
        public void AutomationIsCopiedClearedAndPasted()
        {
            SelectQuarters(2);
            // E raises the range end, quarter 1's end, from 0.75 to 0.875, so quarter 0 ends
            // halfway at 0.8125.
            fixture.Press(Keys.E);
            fixture.Press(Keys.C);
            fixture.Choose("Copy Automation");
            fixture.Press(Keys.C);
            fixture.Choose("Clear Automation");
            // Clearing puts the end back to the default 0.75 and the amplitude end to 0, so the
            // paste below can only take its values from the copy.
            Assert.Equal(0.75f, Lane(1).End);
            Assert.Equal(0f, Lane(1).AmpEnd);

            // The raw selection fields are set straight to quarters 4 and 5 of row 1, with no key
            // gestures.
            Sequencer.rawAutomationSelectStart = new SequencerScreen.AutomationPackedPosition(4, 1);
            Sequencer.rawAutomationSelectEnd = new SequencerScreen.AutomationPackedPosition(5, 1);
            fixture.Press(Keys.C);
            fixture.Choose("Paste Automation");
            // The pasted ends repeat the copied 0.8125 and 0.875 one block later; quarter 6 lies
            // outside the pasted range and keeps 0.75.
            Assert.Equal(0.8125f, Lane(4).End);
            Assert.Equal(0.875f, Lane(5).End);
            Assert.Equal(0.75f, Lane(6).End);
        }

        [Fact]
        public void TriggerEffectsAreStackedPerQuarterAndRemovedOneAtATime()
        {
            fixture.AddChannel("DEMO_bass");
            // F2 switches to the trigger-effect editor, with the cursor on quarter 0 of the bass
            // row.
            fixture.Press(Keys.F2);
            Assert.Equal(SequencerMode.TriggerFxEditor, Sequencer.Mode);
            fixture.Press(Keys.P);
            fixture.Choose("Pitch +3");
            // Down moves within quarter 0's stack, so the second P adds a second effect there
            // instead of replacing the first.
            fixture.Press(Keys.Down);
            fixture.Press(Keys.P);
            fixture.Choose("Pitch -2");
            var quarter = Song.SafeGetBlock(0, 1).SliceModel[0].TriggerFx;
            // The stack keeps insertion order: Pitch +3 is stored as Id 1 with Param 3, and Pitch
            // -2 as Id 0 with Param 2.
            Assert.Equal(new[] { (1, 3), (0, 2) }, quarter.Select(x => (x.Id, x.Param)));

            fixture.Press(Keys.Right);
            fixture.Press(Keys.T);
            fixture.Choose("Slice 2");
            // The effect chosen on the next quarter is looked up by Id in EffectsLib, where its
            // TLA must read SLC.
            Assert.Equal("SLC", game.TriggerFXManager.EffectsLib[Song.SafeGetBlock(0, 1).SliceModel[1].TriggerFx.Single().Id].TLA);

            fixture.Press(Keys.Left);
            fixture.Press(Keys.Up);
            // Left and Up return to the first entry of quarter 0, so Delete removes Pitch +3 and
            // leaves Pitch -2.
            fixture.Press(Keys.Delete);
            Assert.Equal(new[] { (0, 2) }, Song.SafeGetBlock(0, 1).SliceModel[0].TriggerFx.Select(x => (x.Id, x.Param)));
            // Draws a frame with the edited stacks in place.
            game.RunOneFrame();

            // A click in the gap under an empty quarter takes its append row: Up leaves the row.
            var gap = new Point(159 + 3 * 24 + 12, 36 + 68 + 64 + 2);
            // Released, pressed, released: the first frame puts the mouse at the point, so the
            // press that follows is a fresh click there.
            foreach (var button in new[] { ButtonState.Released, ButtonState.Pressed, ButtonState.Released })
            {
                fixture.Frame(new KeyboardState(), new MouseState(gap.X, gap.Y, 0, button, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            }
            // The click sets column 0, sub-position 3 and row 1, with TriggerFxYCursor 0 on the
            // empty quarter.
            Assert.Equal((0, 3, 1, 0), (Sequencer.CursX, Sequencer.cursXSubPos, Sequencer.CursY, Sequencer.TriggerFxYCursor));
            fixture.Press(Keys.Up);
            Assert.Equal(0, Sequencer.CursY);

            // Playback runs the stack: a reverse on the third quarter turns a ramp round there.
            Song.SafeGetBlock(0, 1).SliceModel[0].TriggerFx.Clear();
            Song.SafeGetBlock(0, 1).SliceModel[1].TriggerFx.Clear();
            Song.SafeGetBlock(0, 1).SliceModel[2].TriggerFx.Add(new SongData.TriggerFXData { Id = game.TriggerFXManager.EffectsLib.Values.First(x => x.FullName == "Reverse").Index });
            Song.SafeGetBlock(0, 1).Loop = Guid.NewGuid();
            // The ramp rises by 50 per sample over 400 samples, so each quarter holds 100 samples
            // and the third quarter covers samples 200 to 299.
            var ramp = Enumerable.Range(0, 400).Select(i => (short)(i * 50)).ToArray();
            var played = new AudioCore(game, 0, doNotPlay: true).GetAutomatedShortArray(Song, 0, Song.OrderedChannels[1], false, NGLoopModel.ChannelRequired.Left, ramp);
            // Reversed, the third quarter falls from sample 200 to 299, while the unchanged second
            // quarter still rises from 100 to 199.
            Assert.True(played[200] > played[299]);
            Assert.True(played[100] < played[199]);
        }

        [Fact]
        public void APressThatOpensAMenuInTheTriggerEditorIsNoClickOnceItCloses()
        {
            fixture.Press(Keys.F2);
            // The column is set to 5 beforehand, so any other column afterwards would show that a
            // menu press reached the grid.
            Sequencer.CursX = 5;
            // The "+" under the one channel's header opens the add-channel menu at the mouse; its
            // first item opens the pack menu there, whose first item adds the channel.
            var plus = new Point(79, 36 + 68 + 32);
            // Each point gets a released, pressed and released frame: first the +, then the same
            // spot twice, once for the add-channel item and once for the pack menu's item that
            // opens there.
            foreach (var point in new[] { plus, new Point(plus.X + 20, plus.Y + 13), new Point(plus.X + 20, plus.Y + 13) })
            {
                fixture.Frame(new KeyboardState(), new MouseState(point.X, point.Y, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
                fixture.Frame(new KeyboardState(), new MouseState(point.X, point.Y, 0, ButtonState.Pressed, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
                fixture.Frame(new KeyboardState(), new MouseState(point.X, point.Y, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            }
            Assert.Equal(2, Song.Channels.Count);
            Assert.IsType<InsertLoopScreen>(ScreenManager.Top);
            fixture.Press(Keys.Escape);
            Assert.Same(Sequencer, ScreenManager.Top);
            // Row 1 is the added channel and column 5 is unchanged, so none of the presses that
            // opened or used a menu moved the cursor.
            Assert.Equal((5, 1), (Sequencer.CursX, Sequencer.CursY));
        }

        [Fact]
        public void EachEffectChangesOnlyItsQuarter()
        {
            // original counts 0 to 799 and current is original + 1000, so every output value shows
            // which array and which sample it came from. At 200 samples per quarter, the second
            // quarter covers samples 200 to 399.
            var original = Enumerable.Range(0, 800).Select(i => (short)i).ToArray();
            var current = original.Select(x => (short)(x + 1000)).ToArray();
            foreach (var effect in game.TriggerFXManager.EffectsLib.Values)
            {
                var output = game.TriggerFXManager.RunFX(effect.Index, 12, 1, current, original);
                // Samples before 200 and from 400 on must equal current unchanged.
                Assert.Equal(current.Take(200), output.Take(200));
                Assert.Equal(current.Skip(400), output.Skip(400));
                var part = output.Skip(200).Take(200).ToArray();
                switch (effect.FullName)
                {
                    // 1202 at index 1 means the quarter reads every second sample of current.
                    case "Pitch up": Assert.Equal(1202, part[1]); break;
                    // Pitch down yields 1200, 1200, 1201: each sample is repeated.
                    case "Pitch down": Assert.Equal(1200, part[1]); Assert.Equal(1201, part[2]); break;
                    // Reverse starts from the quarter's last sample of current, 1399.
                    case "Reverse": Assert.Equal(1399, part[0]); break;
                    // Stutter is back at the quarter's first sample, 1200, by index 25.
                    case "Stutter": Assert.Equal(1200, part[25]); break;
                    // The remaining effects copy from original. A quarter that starts at original
                    // sample 400 gives 400 / 200 + 1 = 3, which must equal TLALine2.
                    default: Assert.Equal(effect.TLALine2, (part[0] / 200 + 1).ToString()); break;
                }
            }
        }

        [Fact]
        public void SpeedMenuSwitchesTheEditor()
        {
            // Tab opens the speed menu; two Rights and Enter pick the automation editor and close
            // it.
            fixture.Press(Keys.Tab);
            Assert.IsType<SpeedMenuScreen>(ScreenManager.Top);
            fixture.Press(Keys.Right);
            fixture.Press(Keys.Right);
            fixture.Press(Keys.Enter);
            Assert.Same(Sequencer, ScreenManager.Top);
            Assert.Equal(SequencerMode.AutomationEditor, Sequencer.Mode);

            // Hovering near the bottom edge with no button pressed is enough to open the speed
            // menu.
            var bottom = new MouseState(300, game.bottomEdge - 10, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
            fixture.Frame(new KeyboardState(), bottom);
            Assert.IsType<SpeedMenuScreen>(ScreenManager.Top);
            // A press at the same spot switches to the trigger editor; moving the mouse away then
            // closes the menu.
            fixture.Frame(new KeyboardState(), new MouseState(300, game.bottomEdge - 10, 0, ButtonState.Pressed, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            Assert.Equal(SequencerMode.TriggerFxEditor, Sequencer.Mode);
            fixture.Frame(new KeyboardState(), new MouseState(300, 300, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            Assert.Same(Sequencer, ScreenManager.Top);
        }
    }
}
