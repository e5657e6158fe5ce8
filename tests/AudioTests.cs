/*
 * Drives the shared game through xUnit to check playback, rendering and the audio effects. The
 * test collection shares one GameFixture, which each constructor resets. Put lays loop blocks onto
 * channels. Render writes the song through AudioCore to a temporary PCM file and reads it back as
 * interleaved 16-bit samples. Rms, Frequency and SignChanges turn those samples into numbers the
 * asserts can bound, and Automate runs one block's automation pass alone on a chosen input.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using dorvezo.AudioEngine;
using dorvezo.Helpers;
using dorvezo.NGPackStorage;
using dorvezo.Screens;
using Microsoft.Xna.Framework.Input;
using NVorbis;
using selbevex;
using Xunit;

namespace selbevex.Tests
{
    [Collection("Game")]
    public class AudioTests
    {
        private readonly GameFixture fixture;
        private readonly Game1 game;
        private SongData Song => game.MasterSong;
        /// <summary>
        /// The sample count MathHelpers gives for 98 BPM, used as the length of one block per
        /// channel.
        /// </summary>
        private static readonly int Block = MathHelpers.BpmToSamples(98);

        public AudioTests(GameFixture fixture)
        {
            this.fixture = fixture;
            game = fixture.Game;
            // xUnit makes a new instance for each test, so this reset runs before every test.
            fixture.Reset();
        }

        private NGPackModel Pack(string type) => game.NGPackStorage.ChannelTypes.First(x => x.Name == type).Packs[0];

        private SongData.Channel Put(string type, params int[] columns)
        {
            // An existing channel of the type is reused, so calling Put twice for one type fills
            // more columns of the same row.
            var channel = Song.Channels.FirstOrDefault(x => x.ChannelFormat == type) ?? fixture.AddChannel(type);
            var row = Song.OrderedChannels.IndexOf(channel);
            foreach (var x in columns)
            {
                // Slice cycles with the column: column 5 gets slice 1.
                Song.SafeSetBlock(x, row, new SongData.BlockData { Pack = Pack(type).PackId, Loop = Pack(type).Loops[0].Id, Slice = x % 4 });
            }
            return channel;
        }

        /// <summary>
        /// The song rendered as the export renders it: interleaved stereo.
        /// </summary>
        private short[] Render(out AudioCore audioCore)
        {
            var file = Path.GetTempFileName();
            audioCore = new AudioCore(game, 0, doNotPlay: true);
            audioCore.RenderSongToPCM(file);
            var bytes = File.ReadAllBytes(file);
            File.Delete(file);
            var samples = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
            return samples;
        }

        private short[] Render() => Render(out _);

        /// <summary>
        /// Linq's Average throws on an empty sequence, so from must lie inside the array.
        /// </summary>
        private static double Rms(short[] samples, int from, int count) => Math.Sqrt(samples.Skip(from).Take(count).Average(x => (double)x * x));

        /// <summary>
        /// The strongest frequency, to the nearest 1.35 Hz.
        /// </summary>
        private static double Frequency(short[] samples)
        {
            // FftSharp's forward FFT needs a power-of-two length, hence 32768 samples after
            // skipping the first 4096. Each bin is 44100 / 32768, about 1.35 Hz, so a 440 Hz tone
            // peaks in bin 327 and reads as 440.08 Hz.
            var power = FftSharp.FFT.Power(FftSharp.FFT.ForwardReal(samples.Skip(4096).Take(32768).Select(x => (double)x).ToArray()));
            return Array.IndexOf(power, power.Max()) * 44100.0 / 32768;
        }

        /// <summary>
        /// Only a step from strictly negative to strictly positive, or back, counts: the run -5, 0,
        /// 5 counts none.
        /// </summary>
        private static int SignChanges(short[] samples) => Enumerable.Range(1, samples.Length - 1).Count(i => samples[i - 1] < 0 && samples[i] > 0 || samples[i - 1] > 0 && samples[i] < 0);

        private static short[] Sine(double frequency, int amplitude = 10000) =>
            Enumerable.Range(0, Block).Select(i => (short)(amplitude * Math.Sin(2 * Math.PI * frequency * i / 44100))).ToArray();

        private static void SetLane(SongData.BlockData block, int lane, float value)
        {
            // Setting Start and End alike on every point makes the lane flat at value.
            foreach (var automation in block.AutomationSystem[lane].Automation)
            {
                automation.Start = automation.End = value;
            }
            block.AutomationSystem[lane].VertexValid = false;
        }

        [Fact]
        public void SpacePlaysFromTheCursorAndStopsAgain()
        {
            fixture.Press(Keys.Space);
            // Space on an empty song only posts a message and creates no player.
            Assert.Contains(Messaging.Messages, m => m.Title == "Cannot play" && m.Body == "Song is empty");
            Assert.Null(game.AudioCore);

            Put("DEMO_bass", 0, 1, 2, 3);
            fixture.Sequencer.CursX = 2;
            fixture.Press(Keys.Space);
            Assert.Equal(SequencerMode.PlayBack, fixture.Sequencer.Mode);
            var audioCore = game.AudioCore;
            Assert.True(game.playMode);
            Assert.Equal(Microsoft.Xna.Framework.Audio.SoundState.Playing, audioCore.dse.State);
            // Played from cursor column 2, RenderPosition has already reached at least 3.
            Assert.True(audioCore.RenderPosition >= 3);
            // Row 1 is taken to be the bass channel; its column-2 block must be audible.
            var playing = audioCore.GetLoop(Song, Song.OrderedChannels[1], 2, Song.OrderedChannels[1], NGLoopModel.ChannelRequired.Left);
            Assert.True(Rms(playing, 0, playing.Length) > 1000);
            game.RunOneFrame();

            fixture.Press(Keys.Space);
            Assert.Null(game.AudioCore);
            Assert.Equal(SequencerMode.LoopEditor, fixture.Sequencer.Mode);
        }

        [Fact]
        public void PlaybackStopsAtTheEndUnlessLooping()
        {
            // The 1.1-second wait must outlast the single block at 240 BPM; a frame and a key-free
            // Press then let the sequencer see the end.
            Song.BPM = 240;
            Put("DEMO_bass", 0);
            fixture.Press(Keys.Space);
            Thread.Sleep(1100);
            game.RunOneFrame();
            fixture.Press();
            Assert.Null(game.AudioCore);
            Assert.Equal(SequencerMode.LoopEditor, fixture.Sequencer.Mode);

            game.Settings.LoopSong = true;
            fixture.Press(Keys.Space);
            Thread.Sleep(1100);
            game.RunOneFrame();
            Assert.NotNull(game.AudioCore);
            // Settings belong to the shared game, so the flag is put back and the player stopped
            // for later tests.
            game.Settings.LoopSong = false;
            game.StopSong();
        }

        [Fact]
        public void RenderAndEncodeTheSong()
        {
            Put("DEMO_lead", 0, 2);
            var pcm = Render();
            // Columns 0 to 2 give three stereo blocks, 3 * Block * 2 shorts. The 705600 bytes add
            // 352800 shorts, which is four seconds of stereo at 44100 Hz.
            Assert.Equal(3 * Block * 2 + 705600 / 2, pcm.Length);
            Assert.True(Rms(pcm, 0, Block * 2) > 500);
            // Column 1 is empty; 20000 shorts are skipped so the end of column 0's sound does not
            // count.
            Assert.True(Rms(pcm, Block * 2 + 20000, Block) < 50);
            Assert.True(Rms(pcm, Block * 4, Block * 2) > 500);
            // A player made around a given sound instance also renders one block a buffer.
            var given = Path.GetTempFileName();
            new AudioCore(new Microsoft.Xna.Framework.Audio.DynamicSoundEffectInstance(44100, Microsoft.Xna.Framework.Audio.AudioChannels.Stereo), game, doNotPlay: true).RenderSongToPCM(given);
            Assert.Equal(pcm.Length * 2, new FileInfo(given).Length);
            File.Delete(given);

            var raw = Path.GetTempFileName();
            var ogg = Path.GetTempFileName();
            File.WriteAllBytes(raw, pcm.SelectMany(BitConverter.GetBytes).ToArray());
            new AudioCore(game, 0, doNotPlay: true).ConvertPCMToOgg(raw, ogg);
            using (var reader = new VorbisReader(ogg))
            {
                Assert.Equal(2, reader.Channels);
                // TotalSamples counts per-channel frames, so 176400 is the four-second tail, with
                // 2000 frames of tolerance either way.
                Assert.InRange(reader.TotalSamples, 3 * Block + 176400 - 2000, 3 * Block + 176400 + 2000);
            }
            File.Delete(raw);
            File.Delete(ogg);
        }

        [Fact]
        public void MuteAndSoloDecideWhoIsHeard()
        {
            Put("DEMO_bass", 0);
            var lead = Put("DEMO_lead", 0);
            var both = Render();
            lead.IsMuted = true;
            var bassOnly = Render();
            lead.IsMuted = false;
            // Soloing the bass row alone must equal muting the lead, and soloing both rows must
            // equal the unaltered mix.
            Song.OrderedChannels[1].IsSolo = true;
            Assert.Equal(bassOnly, Render());
            Assert.NotEqual(both, bassOnly);
            lead.IsSolo = true;
            Assert.Equal(both, Render());
        }

        [Fact]
        public void MixerAndMasterLevelsScale()
        {
            var bass = Put("DEMO_bass", 0);
            var full = Rms(Render(), 0, Block * 2);
            // Each level counts once: half the level is half the sound.
            bass.Mixer = 0.375f;
            // 0.375 is half of the 0.75 the bass is set back to below; the RMS ratio is compared
            // to two decimal places.
            Assert.Equal(0.5, Rms(Render(), 0, Block * 2) / full, 2);
            bass.Mixer = 0.75f;
            Song.OrderedChannels[0].Mixer = 0.375f;
            Assert.Equal(0.5, Rms(Render(), 0, Block * 2) / full, 2);
        }

        /// <summary>
        /// A block with a loop, its lane set, run through the channel's automation pass.
        /// </summary>
        private short[] Automate(FilterDo red, FilterDo blue, int lane, float value, short[] input)
        {
            var channel = Put("DEMO_bass", 0);
            channel.RedFilter = red;
            channel.BlueFilter = blue;
            SetLane(Song.SafeGetBlock(0, 1), lane, value);
            // A clone goes in so the caller's input array stays unchanged, whatever the pass does
            // to it.
            return new AudioCore(game, 0, doNotPlay: true).GetAutomatedShortArray(Song, 0, channel, false, NGLoopModel.ChannelRequired.Left, (short[])input.Clone());
        }

        [Fact]
        public void EachFilterChangesTheSoundAsItsLaneOpens()
        {
            var high = Sine(5000);
            var low = Sine(100);
            var open = 0.2f;
            var plain = Rms(Automate(FilterDo.LowPass, FilterDo.LowPass, 1, 1, high), 0, Block);

            // Red filter on lane 1, blue on lane 2: both slots are heard.
            Assert.True(Rms(Automate(FilterDo.LowPass, FilterDo.LowPass, 1, open, high), 2000, Block - 2000) < plain / 4);
            // With bit crushing in the red slot, the blue low-pass on lane 2 alone must cut the
            // high tone; each of these checks skips the first 2000 output samples.
            Assert.True(Rms(Automate(FilterDo.BitCrush, FilterDo.LowPass, 2, open, high), 2000, Block - 2000) < plain / 4);
            Assert.True(Rms(Automate(FilterDo.LowPass, FilterDo.LowPass, 1, open, low), 2000, Block - 2000) > plain / 2);
            Assert.True(Rms(Automate(FilterDo.HighPass, FilterDo.LowPass, 1, open, low), 2000, Block - 2000) < plain / 4);

            // Each held sample is read back from the output already written, so a hold fades
            // without crossing zero: one sign change in 31 samples at most.
            var crushed = Automate(FilterDo.RateCrush, FilterDo.LowPass, 1, open, high);
            Assert.True(SignChanges(crushed) < Block / 31 + 10);
            // A 5000 Hz sine changes sign 10000 times a second, about 0.23 per sample, well over
            // Block / 10.
            Assert.True(SignChanges(high) > Block / 10);

            var quantised = Automate(FilterDo.BitCrush, FilterDo.LowPass, 1, open, high);
            Assert.All(quantised.Skip(1000), x => Assert.Equal(0, x % 3968));

            // The clipper restores the clipped block to full scale: at the default mixer the
            // channel's level keeps its flattened peaks inside the short range.
            var channel = Put("DEMO_bass", 0);
            Automate(FilterDo.Clipper, FilterDo.LowPass, 1, open, high);
            // The Automate call above only set up the block's filter and lane; GetLoop now plays
            // the block through the channel, mixer included.
            var played = new AudioCore(game, 0, doNotPlay: true).GetLoop(Song, channel, 0, channel, NGLoopModel.ChannelRequired.Left);
            // 32767 * 0.75 is 24575.25, so the peak must land within 50 below it. Over a quarter
            // of the samples must also sit within 1 of that peak, which are the flattened tops.
            Assert.InRange(played.Max(), 32767 * 0.75 - 50, 32767 * 0.75);
            Assert.True(played.Count(x => x >= played.Max() - 1) > Block / 4);
        }

        [Fact]
        public void TheEchoLaneAddsEcho()
        {
            var impulse = new short[Block];
            impulse[10] = 20000;
            var dry = Automate(FilterDo.LowPass, FilterDo.LowPass, 3, 0, (short[])impulse.Clone());
            var wet = Automate(FilterDo.LowPass, FilterDo.LowPass, 3, 1, (short[])impulse.Clone());
            // Three-sixteenths of a block; multiplying first keeps the integer division to one
            // truncation.
            var delay = Block * 3 / 16;
            // With the echo lane at 0, nothing arrives one delay after the impulse; at 1, an echo
            // above 1000 does.
            Assert.Equal(0, dry[10 + delay]);
            Assert.True(wet[10 + delay] > 1000);
        }

        [Fact]
        public void ResamplingMovesThePitchStretchingKeepsIt()
        {
            var loop = Pack("DEMO_lead").Loops[0];
            var actions = game.NGPackStorage.NonDrawActions;
            short[] Slice(int bpm, bool stretch, bool fft) => loop.GetSliceAsShortArray(0, bpm, game.GraphicsDevice, stretch, fft, false, game.pixel, ref actions, NGLoopModel.ChannelRequired.Left);
            // At half the tempo a resampled slice plays at half pitch: 440 Hz becomes 220 Hz,
            // within 3 Hz, about two FFT bins.
            Assert.InRange(Frequency(Slice(120, false, false)), 440 - 3, 440 + 3);
            Assert.InRange(Frequency(Slice(60, false, false)), 220 - 3, 220 + 3);
            // Stretching instead gives the slice the 60 BPM length while keeping 440 Hz, with the
            // fft flag off or on.
            Assert.Equal(MathHelpers.BpmToSamples(60), Slice(60, true, false).Length);
            Assert.InRange(Frequency(Slice(60, true, false)), 440 - 3, 440 + 3);
            Assert.InRange(Frequency(Slice(60, true, true)), 440 - 3, 440 + 3);
        }

        [Fact]
        public void NormalizeRaisesThePeakToFullScale()
        {
            var loop = Pack("DEMO_lead").Loops[0];
            var actions = game.NGPackStorage.NonDrawActions;
            var plain = loop.GetSliceAsShortArray(0, 120, game.GraphicsDevice, false, false, false, game.pixel, ref actions, NGLoopModel.ChannelRequired.Left);
            var normal = loop.GetSliceAsShortArray(0, 120, game.GraphicsDevice, false, false, true, game.pixel, ref actions, NGLoopModel.ChannelRequired.Left);
            var loopPeak = loop.Left.Concat(loop.Right).Max(x => Math.Abs((int)x));
            Assert.InRange(loopPeak, 15000, 25000);
            // Normalising scales by 32767 / peak: a loop peak of 20000 makes the two maxima differ
            // by a factor near 1.64.
            Assert.Equal(32767.0 / loopPeak, (double)normal.Max() / plain.Max(), 2);
        }

        [Fact]
        public void TheLimiterTakesOverloadWithoutWrapping()
        {
            foreach (var type in new[] { "DEMO_bass", "DEMO_lead", "DEMO_drums" })
            {
                var channel = Put(type, 0, 1);
                // Three channels at mixer 1, with lane 0 at 1 in both blocks, must drive the
                // limiter below 1.
                channel.Mixer = 1;
                SetLane(Song.SafeGetBlock(0, Song.OrderedChannels.IndexOf(channel)), 0, 1);
                SetLane(Song.SafeGetBlock(1, Song.OrderedChannels.IndexOf(channel)), 0, 1);
            }
            var pcm = Render(out var audioCore);
            Assert.True(audioCore.Limiter < 1);
            // Samples two apart are on the same stereo side. A sum wrapped past 32767 would jump
            // by about 65535, so every step over the first two blocks must stay under 30000.
            var jumps = Enumerable.Range(2, Block * 4 - 2).Max(i => Math.Abs(pcm[i] - pcm[i - 2]));
            Assert.True(jumps < 30000, "jump " + jumps);
        }
    }
}
