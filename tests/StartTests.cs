/*
 * Checks the shared game's starting state and its basic handling: the sequencer as the only
 * screen, the default song, the installed packs, cursor keys, error messages, and closing menus.
 * The last test starts a second game from a remembered song that needs a missing pack, then
 * restores the shared settings folder and game shortcut.
 */
using System.IO;
using System.Linq;
using dorvezo.Screens;
using Microsoft.Xna.Framework.Input;
using selbevex;
using Xunit;

namespace selbevex.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        private readonly GameFixture fixture;

        public StartTests(GameFixture fixture)
        {
            this.fixture = fixture;
            fixture.Reset();
        }

        [Fact]
        public void StartsOnTheSequencerWithANewSongAndTheInstalledPacks()
        {
            var game = fixture.Game;
            Assert.IsType<SequencerScreen>(ScreenManager.Screens.Single());
            Assert.Equal(SequencerMode.LoopEditor, fixture.Sequencer.Mode);
            Assert.StartsWith("selbevex enhanced edition - 1.0.0.0 - ", game.Window.Title);
            Assert.Equal("Master", game.NGPackStorage.ChannelTypes[0].Name);
            // Master comes first, then the demo packs in exactly this order.
            Assert.Equal(new[] { "DEMO_drums", "DEMO_bass", "DEMO_lead" }, game.NGPackStorage.ChannelTypes.Skip(1).Select(x => x.Name));
            var master = Assert.Single(game.MasterSong.Channels);
            Assert.True(master.IsMaster);
            Assert.Equal(98, game.MasterSong.BPM);
            Assert.Equal("Untitled", game.MasterSong.Name);
            Assert.NotNull(game.Assets.esfont);
        }

        [Fact]
        public void ArrowKeysMoveTheCursor()
        {
            fixture.Press(Keys.Right);
            fixture.Press(Keys.Right);
            // Starting from column 0 after the reset, two Right presses give column 2.
            Assert.Equal(2, fixture.Sequencer.CursX);
            fixture.Press(Keys.Left);
            Assert.Equal(1, fixture.Sequencer.CursX);
        }

        [Fact]
        public void ErrorsAndMenusAreShownAndClosed()
        {
            Program.HandleError(new System.InvalidOperationException("broken"));
            Assert.Contains(Messaging.Messages, m => m.Title == "Error" && m.Body == "broken");
            fixture.Press(Keys.I);
            fixture.Choose("Add Channel");
            // The opened menu sits on top of the sequencer, so there are two screens.
            Assert.Equal(2, ScreenManager.Screens.Count);
            ScreenManager.RemoveAllMenus();
            Assert.Same(fixture.Sequencer, ScreenManager.Screens.Single());
            // One more frame checks that the game still updates after the menus are removed.
            fixture.Game.RunOneFrame();
        }

        [Fact]
        public void ARememberedSongThatNeedsAMissingPackShowsItsDialogAtTheStart()
        {
            var folder = Path.Combine(GameFixture.Folder, "remembered");
            Directory.CreateDirectory(folder);
            fixture.AddChannel("DEMO_bass");
            var song = Path.Combine(folder, "funk.eee");
            SongData.SaveSong(song, fixture.Game.MasterSong);
            File.WriteAllText(song, File.ReadAllText(song).Replace("DEMO_bass", "FUNK_bass"));
            // Pointing the settings at this folder makes the new game load the remembered song
            // when it starts.
            Settings.Folder = folder;
            new Settings { RememberSong = true, RememberFileName = song }.Save();
            try
            {
                // Not disposed: that would close the sound device that the run's other game uses.
                var game = new Game1();
                game.RunOneFrame();
                Assert.Contains("Funk Essentials", Assert.IsType<DialogScreen>(ScreenManager.Top).Params.Body);
                // The failed load leaves the new game with a song that has only the master
                // channel.
                Assert.True(game.MasterSong.Channels.Single().IsMaster);
            }
            finally
            {
                Settings.Folder = GameFixture.Folder;
                // Points the static shortcut back at the fixture's game so later tests use it.
                Game1.GameShortCut = fixture.Game;
            }
        }
    }
}
