/*
 * Drives the song file menu flows of the shared game and checks the results: new, save, save as,
 * open, compressed open, failed opens, remembering the song file, Ogg export and listing a
 * folder's songs. Most tests build a song with MakeSong, work the main menu through Menu, which
 * feeds the file dialog's answer through standard input, and then inspect MasterSong, the top
 * screen or the written files. Render turns the engine's raw output into 16-bit samples so a
 * reopened song can be compared sample by sample with the original. Each test instance works in
 * its own new folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using dorvezo.AudioEngine;
using dorvezo.Screens;
using EZStorage;
using Microsoft.Xna.Framework.Input;
using NVorbis;
using selbevex;
using Xunit;

namespace selbevex.Tests
{
    /// <summary>
    /// Shares the single game fixture with the other "Game" collection classes, so xUnit runs them
    /// one after another and never in parallel.
    /// </summary>
    [Collection("Game")]
    public class SongFileTests
    {
        private readonly GameFixture fixture;
        private readonly Game1 game;
        /// <summary>
        /// Reads MasterSong on every access, so after New Song or Open Song it gives the replacing
        /// song, not the one held before.
        /// </summary>
        private SongData Song => game.MasterSong;
        /// <summary>
        /// A new GUID for each test instance keeps one test's files apart from another's.
        /// </summary>
        private readonly string folder = Path.Combine(GameFixture.Folder, Guid.NewGuid().ToString("N"));

        public SongFileTests(GameFixture fixture)
        {
            this.fixture = fixture;
            game = fixture.Game;
            fixture.Reset();
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Opens the main menu, picks the item and answers the file dialog.
        /// </summary>
        private void Menu(string item, string answer = null)
        {
            // An empty reader stands for no answer; otherwise the newline ends the line that the
            // dialog reads.
            Console.SetIn(new StringReader(answer == null ? "" : answer + "\n"));
            fixture.Press(Keys.Escape);
            fixture.Choose(item);
        }

        /// <summary>
        /// Bass in two blocks, with a level, filters, automation and an effect.
        /// </summary>
        private void MakeSong()
        {
            var bass = fixture.AddChannel("DEMO_bass");
            var pack = game.NGPackStorage.ChannelTypes.First(x => x.Name == "DEMO_bass").Packs[0];
            for (var x = 0; x < 2; x++)
            {
                // Two blocks, at (0,1) and (1,1), with slices 1 and 2, so the second block differs
                // from the first.
                Song.SafeSetBlock(x, 1, new SongData.BlockData { Pack = pack.PackId, Loop = pack.Loops[0].Id, Slice = x + 1 });
            }
            bass.Mixer = 0.5f;
            bass.RedFilter = FilterDo.HighPass;
            bass.BlueFilter = FilterDo.Clipper;
            // The automation and the trigger effect go on block (1,1), the block that
            // AssertSameSong checks.
            Song.SafeGetBlock(1, 1).AutomationSystem[1].Automation[2].Start = 0.25f;
            Song.SafeGetBlock(1, 1).SliceModel[3].TriggerFx.Add(new SongData.TriggerFXData { Id = 1, Param = 5 });
        }

        private short[] Render()
        {
            var file = Path.Combine(folder, "render.raw");
            new AudioCore(game, 0, doNotPlay: true).RenderSongToPCM(file);
            var bytes = File.ReadAllBytes(file);
            // Each pair of bytes becomes one sample, in machine byte order; for example, 8 bytes
            // give 4 samples.
            return Enumerable.Range(0, bytes.Length / 2).Select(i => BitConverter.ToInt16(bytes, i * 2)).ToArray();
        }

        private static void AssertSameSong(SongData expected, SongData actual)
        {
            // Compares the channels in order, so a reordered channel list also fails.
            Assert.Equal(expected.Channels.Select(c => (c.ChannelFormat, c.Mixer, c.RedFilter, c.BlueFilter)), actual.Channels.Select(c => (c.ChannelFormat, c.Mixer, c.RedFilter, c.BlueFilter)));
            var a = expected.SafeGetBlock(1, 1);
            var b = actual.SafeGetBlock(1, 1);
            Assert.Equal((a.Pack, a.Loop, a.Slice), (b.Pack, b.Loop, b.Slice));
            // The song is checked against the constants set in MakeSong, so this helper only fits
            // songs built by it.
            Assert.Equal(0.25f, b.AutomationSystem[1].Automation[2].Start);
            // Single throws unless there is exactly one effect, so a duplicated effect also fails.
            Assert.Equal((1, 5), (b.SliceModel[3].TriggerFx.Single().Id, b.SliceModel[3].TriggerFx.Single().Param));
        }

        [Fact]
        public void NewSongEmptiesTheGrid()
        {
            MakeSong();
            Menu("New Song");
            Assert.True(Song.Channels.Single().IsMaster);
            Assert.Equal(("Untitled", "Unknown Artist", 98), (Song.Name, Song.Author, Song.BPM));
        }

        [Fact]
        public void SaveAsThenOpenBringsTheSongBack()
        {
            MakeSong();
            // Keeping the pre-save object lets NotSame later prove that Open Song built a new
            // song.
            var saved = Song;
            // Rendered before saving, as the reference audio for the reopened song.
            var expected = Render();
            var path = Path.Combine(folder, "groove.eee");
            Menu("Save Song As", path);
            Assert.True(File.Exists(path));
            // The name comes from the file name without its extension: "groove.eee" gives
            // "groove".
            Assert.Equal("groove", Song.Name);
            Assert.Equal("selbevex enhanced edition - 1.0.0.0 - " + path, game.Window.Title);
            Assert.Same(fixture.Sequencer, ScreenManager.Top);

            Menu("New Song");
            Menu("Open Song", path);
            Assert.NotSame(saved, Song);
            AssertSameSong(saved, Song);
            Assert.Equal(expected, Render());

            // Save Song writes back to the song's own file.
            Song.BPM = 120;
            Menu("Save Song");
            // Read straight from the file, so this checks what was written, not the game's copy.
            Assert.Equal(120, SongData.GetSong(path).BPM);
        }

        [Fact]
        public void CompressedSongsOpenToo()
        {
            MakeSong();
            var saved = Song;
            var path = Path.Combine(folder, "groove.eee");
            // SaveSongAs reads its target path from standard input, the same way the dialog does.
            Console.SetIn(new StringReader(path + "\n"));
            SongData.SaveSongAs(Song);
            var eez = Path.Combine(folder, "groove.eez");
            // Builds the .eez form: the saved text, gzip-compressed and then written as Base64,
            // which Open Song must undo in reverse order.
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    var json = Encoding.UTF8.GetBytes(File.ReadAllText(path));
                    gzip.Write(json, 0, json.Length);
                }
                File.WriteAllText(eez, Convert.ToBase64String(output.ToArray()));
            }
            Menu("New Song");
            Menu("Open Song", eez);
            AssertSameSong(saved, Song);
            // GetSong reads the compressed form as well.
            Assert.Equal(Song.Name, SongData.GetSong(eez).Name);
        }

        [Fact]
        public void SongsThatCannotBeOpenedLeaveTheCurrentSong()
        {
            MakeSong();
            var current = Song;
            var missing = Path.Combine(folder, "funk.eee");
            // Renaming the channel type makes the song need a pack that is not installed, which
            // should bring up a dialog naming the product.
            File.WriteAllText(missing, File.ReadAllText(SaveTo("ok.eee")).Replace("DEMO_bass", "FUNK_bass"));
            Menu("Open Song", missing);
            Assert.Same(current, Song);
            var dialog = Assert.IsType<DialogScreen>(ScreenManager.Top);
            Assert.Contains("Funk Essentials", dialog.Params.Body);
            fixture.Press(Keys.Escape);

            // A prefix that matches no known product gets a different dialog.
            File.WriteAllText(missing, File.ReadAllText(SaveTo("ok.eee")).Replace("DEMO_bass", "ZZZZ_bass"));
            Menu("Open Song", missing);
            Assert.Contains("No product", Assert.IsType<DialogScreen>(ScreenManager.Top).Params.Body);
            fixture.Press(Keys.Escape);

            // Text that is not a song gives a failure message and leaves the song as it was.
            var notSong = Path.Combine(folder, "notes.eee");
            File.WriteAllText(notSong, "these are not the notes of a song");
            Menu("Open Song", notSong);
            Assert.Same(current, Song);
            Assert.Contains(Messaging.Messages, m => m.Title == "Failed to load song");

            // An empty answer cancels the dialog.
            Menu("Open Song", "");
            Assert.Same(current, Song);
        }

        /// <summary>
        /// Saves straight to a file in the test folder, with no dialog.
        /// </summary>
        private string SaveTo(string name)
        {
            var path = Path.Combine(folder, name);
            SongData.SaveSong(path, Song);
            return path;
        }

        [Fact]
        public void RememberSongKeepsTheFileName()
        {
            game.Settings.RememberSong = true;
            var path = SaveTo("kept.eee");
            // Settings.Load reads the file each time, so these checks see what was saved to disk.
            Assert.Equal(path, Settings.Load().RememberFileName);
            game.Settings.RememberSong = false;
            // Turning the option off does not clear the stored name, and later saves do not
            // overwrite it.
            Assert.Equal(path, Settings.Load().RememberFileName);
            SaveTo("other.eee");
            Assert.Equal(path, Settings.Load().RememberFileName);
        }

        [Fact]
        public void ExportWritesAnOggOfTheSongAndFourSeconds()
        {
            MakeSong();
            var path = Path.Combine(folder, "groove.ogg");
            Menu("Export Song", path);
            using (var reader = new VorbisReader(path))
            {
                // Two blocks at 98 BPM plus four seconds at 44100 samples a second (176400
                // samples), with a margin of 2000 samples either way.
                var expected = 2 * dorvezo.Helpers.MathHelpers.BpmToSamples(98) + 4 * 44100;
                Assert.InRange(reader.TotalSamples, expected - 2000, expected + 2000);
            }
        }

        [Fact]
        public void LoadFilesListsTheSongsOfAFolder()
        {
            File.WriteAllText(Path.Combine(folder, "a.EZ5"), "");
            File.WriteAllText(Path.Combine(folder, "b.txt"), "");
            var utilities = new SongUtilities();
            var device = new SaveDevice(folder);
            // Only the .EZ5 file is listed, whatever the case of its extension; the .txt file is
            // left out.
            Assert.Equal(new[] { "a.EZ5" }, utilities.LoadFiles(device).Select(x => x.Filename));
            Directory.CreateDirectory(Path.Combine(folder, "empty"));
            // An empty folder gives one placeholder entry instead of an empty list.
            Assert.Equal(new[] { "No Files..." }, utilities.LoadFiles(device, "empty").Select(x => x.Filename));
        }
    }
}
