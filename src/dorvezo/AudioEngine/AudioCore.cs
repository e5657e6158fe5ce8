/*
 * Renders a song block by block into 16-bit interleaved stereo PCM, either streamed to an XNA
 * DynamicSoundEffectInstance or written to a file, and can encode such a file to Ogg Vorbis.
 * PopulateBuffer asks GetLoop for the master channel's left and right sides. For the master,
 * GetLoop calls GetBuffer, which renders, in parallel, each non-master channel that has a pack and
 * loop at that block, through GetLoop, GetAutomatedShortArray and GetAutomationValue, and sums
 * them with MixDown. A background loop started by a constructor keeps four buffers pending, with
 * RenderPosition as the shared block counter. Rendering also mutates shared state that GetPeaks
 * later reads by wall-clock time: the Limiter gain and each channel's filters, echo caches and
 * peak dictionaries.
 */
using CSCore.DSP;
using selbevex;
using dorvezo.Helpers;
using dorvezo.NGPackStorage;
using MoreLinq;
using OggVorbisEncoder;
using ProgressManager;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MathHelper = Microsoft.Xna.Framework.MathHelper;

namespace dorvezo.AudioEngine
{
    public class AudioCore
    {
        private const int RequiredBufferSize = 32768;
        /// <summary>
        /// ManageThreadsCore renders new blocks while fewer than this many buffers are queued on
        /// the sound instance.
        /// </summary>
        private const int SubBuffers = 4;
        private int loopSize;
        /// <summary>
        /// GetPeaks turns the time since this moment into a block position. The second constructor
        /// moves it back when playback starts mid-song.
        /// </summary>
        public DateTime PlaybackStartedTime { get; private set; }
        #region SafeArea
        public readonly Microsoft.Xna.Framework.Audio.DynamicSoundEffectInstance dse;
        /// <summary>
        /// Every sample in GetAutomatedShortArray is multiplied by this before volume automation
        /// and filters are applied.
        /// </summary>
        public float GlobalAmp = 0.6f;
        /// <summary>
        /// Both constructors overwrite this with four times the block's per-side sample count, so
        /// the 8192 initializer never reaches MixDown.
        /// </summary>
        private readonly int bufferSize = 1024 * 8;
        /// <summary>
        /// Cleared by Stop, or when PopulateBuffer returns an empty buffer. It ends the refill loop
        /// in ManageThreadsCore.
        /// </summary>
        private bool running = true;
        /// <summary>
        /// Shared gain applied to every sum in MixDown and carried from one call to the next. Each
        /// overload lowers it and each clean block raises it back toward 1.
        /// </summary>
        public float Limiter = 1;
        /// <summary>
        /// Index of the next block PopulateBuffer renders. Every read takes it modulo SongLength,
        /// so it can keep growing while the song loops.
        /// </summary>
        public int RenderPosition = 0;
        private SongData MasterSong;
        private NGPackStorage.NGPackStorage NGPackStorage;
        /// <summary>
        /// True only while ManageThreadsCore's loop is running.
        /// </summary>
        public bool RenderThreadRunning = false;
        private selbevex.Game1 game;
        /// <summary>
        /// Number of peak values stored per block and side in each channel's Peaks dictionary.
        /// GetPeaks indexes into these arrays.
        /// </summary>
        private static int peaksPerLoop = 4096;

        /// <summary>
        /// Uses a sound instance supplied by the caller. Unlike the other constructor, it leaves
        /// the channels' peaks, filters and echo caches as they are and starts rendering from the
        /// current RenderPosition.
        /// </summary>
        public AudioCore(
            Microsoft.Xna.Framework.Audio.DynamicSoundEffectInstance dynamicSoundEffectInstance,
            selbevex.Game1 game,
            bool doNotPlay = false
        )
        {
            this.game = game;
            MasterSong = game.MasterSong;
            NGPackStorage = game.NGPackStorage;
            // Four times the block's sample count. MixDown makes bufferSize/2 interleaved shorts,
            // which is one block of stereo frames.
            bufferSize = MathHelpers.BpmToSamples(MasterSong.BPM) * 4;
            this.dse = dynamicSoundEffectInstance;
            if (!doNotPlay)
            {
                // One block is queued before the engine task starts and Play is called, so
                // playback has data from the first moment.
                this.dse.SubmitBuffer(PopulateBuffer());
                Task.Factory.StartNew(this.RunEngine, TaskCreationOptions.LongRunning);
                dse.Play();
                PlaybackStartedTime = DateTime.Now;
            }
        }

        public void RenderSongToWav(string fileName)
        {

        }

        public class StereoSample
        {
            public byte[] Left;
            public byte[] Right;
        }

        /// <summary>
        /// Renders SongLength blocks from block 0 through the same PopulateBuffer used for
        /// playback, so Limiter, the filter states and the echo caches carry over between blocks
        /// just as they do live. The bytes are raw interleaved 16-bit stereo with no header, the
        /// form ConvertPCMToOgg reads.
        /// </summary>
        public void RenderSongToPCM(string fileName)
        {
            RenderPosition = 0;
            MasterSong.DoSongEnd();
            using (var fs = File.Create(fileName))
            {
                using (var pb = new ProgressInstance {Text = "Rendering Song", MaxValue = MasterSong.SongLength})
                {
                    // Each PopulateBuffer call advances RenderPosition, so iteration i writes
                    // block i.
                    for (var i = 0; i < MasterSong.SongLength; i++)
                    {
                        pb.CurrentValue = i;
                        var buffer = PopulateBuffer();
                        fs.Write(buffer, 0, buffer.Length);
                    }
                }

                // 705600 zero bytes at 4 bytes per frame and 44100 frames per second is 4 seconds
                // of trailing silence.
                var silence = new byte[705600];
                fs.Write(silence, 0, silence.Length);
            }
        }

        /// <summary>
        /// Reads the raw interleaved 16-bit stereo file from RenderSongToPCM and writes an Ogg
        /// Vorbis stream. The loop runs until the Ogg stream reports Finished, which follows the
        /// end-of-stream call made once the input is exhausted.
        /// </summary>
        public void ConvertPCMToOgg(string pcm, string ogg)
        {
            using (new ProgressInstance {Text = "Converting to Ogg", MaxValue = 100})
            {
                var nsamples = 1024;
                using var fs=new FileStream(pcm,FileMode.Open,FileAccess.Read );
                using var os=new FileStream(ogg,FileMode.Create,FileAccess.Write );
                // Two channels at 44100 Hz, variable bit rate at base quality 0.1.
                var info=VorbisInfo.InitVariableBitRate(2,44100,0.1f);
                // Each output file gets a random Ogg stream serial number.
                var os2 = new OggStream(new Random().Next());
                var com=new Comments();
                com.AddTag("ARTIST","TEST");
                var piPacket = HeaderPacketBuilder.BuildInfoPacket(info);
                var pcPacket = HeaderPacketBuilder.BuildCommentsPacket(com);
                var pbPacket = HeaderPacketBuilder.BuildBooksPacket(info);
                os2.PacketIn(piPacket);
                os2.PacketIn(pcPacket);
                os2.PacketIn(pbPacket);
                OggPage page;
                // Forcing these page flushes puts the three header packets on their own pages,
                // ahead of any audio data.
                while (os2.PageOut(out page, true))
                {
                    os.Write(page.Header, 0, page.Header.Length);
                    os.Write(page.Body, 0, page.Body.Length);
                }
                var enc = ProcessingState.Create(info);

                // One float array per channel, each holding up to 1024 frames.
                var buf = new float[info.Channels][];
                buf[0]=new float[nsamples];
                buf[1]=new float[nsamples];
                // 1024 frames × 2 channels × 2 bytes per sample.
                var input = new byte[nsamples * 4];
                while (!os2.Finished)
                {
                    // A read shorter than the buffer is handled by nread below. Any trailing bytes
                    // that don't complete a 4-byte frame are dropped.
                    var rsize = fs.Read(input, 0, input.Length);
                    OggPacket packet;
                    if (rsize == 0)
                    {
                        // Once the input is empty, the encoder is told the stream has ended. It
                        // then emits its last packets, the stream becomes Finished, and the outer
                        // loop stops.
                        enc.WriteEndOfStream();
                    }
                    else
                    {
                        
                        int nread = rsize/4,i;
                        for(i=0;i<nread;i++){
                            // Little-endian: the high byte is shifted over the masked low byte,
                            // and the short cast restores the sign. For example, bytes 0x00,0x80
                            // give -32768, which maps to -1.0, and 0xFF,0x7F gives 32767, just
                            // under 1.0.
                            buf[0][i]=(short)(input[i*4+1]<<8|0x00ff&input[i*4+0])/32768.0f;
                            buf[1][i]=(short)(input[i*4+3]<<8|0x00ff&input[i*4+2])/32768.0f;
                        }
                        enc.WriteData(buf,nread);
                    }

                    // Drains every packet the encoder has ready after each write, stopping early
                    // once the stream is Finished.
                    while (!os2.Finished && enc.PacketOut(out packet))
                    {
                        os2.PacketIn(packet);

                        // Once the last packet is in, the pages still held are forced out.
                        while (os2.PageOut(out page, os2.Finished))
                        {
                            os.Write(page.Header, 0, page.Header.Length);
                            os.Write(page.Body, 0, page.Body.Length);
                        }
                    }
                }
                fs.Close();
                os.Close();
            }
        }
        #endregion

        /// <summary>
        /// Creates its own 44100 Hz stereo sound instance and resets each channel's render state
        /// first. renderPosition lets playback start mid-song. With doNotPlay set, nothing is
        /// queued, no engine task starts and dse stays null.
        /// </summary>
        public AudioCore(selbevex.Game1 game, float renderPosition = 0f, bool doNotPlay = false)
        {
            this.game = game;
            MasterSong = game.MasterSong;
            NGPackStorage = game.NGPackStorage;
            // New peak dictionaries, fresh filters and empty echo caches, so no filter memory or
            // echo tail from an earlier render leaks into this one.
            foreach (var channel in MasterSong.Channels)
            {
                channel.Peaks = new Dictionary<string, short[]>();
                // The cutoff starts at 22050 Hz, half the 44100 Hz rate. GetAutomatedShortArray
                // sets the real cutoff and Q whenever a filter is active.
                channel.LowpassFilter = new LowpassFilter(44100, 22050d);
                channel.HighpassFilter = new HighpassFilter(44100, 22050d);
                channel.EchoCacheLeft = null;
                channel.EchoCacheRight = null;
            }
            bufferSize = MathHelpers.BpmToSamples(MasterSong.BPM) * 4;
            if (!doNotPlay)
            {
                dse = new Microsoft.Xna.Framework.Audio.DynamicSoundEffectInstance(44100, Microsoft.Xna.Framework.Audio.AudioChannels.Stereo);
                var priorTime = TimeSpan.Zero;
                // Each block is four beats, so the offset is 4 × position / BPM minutes. For
                // example, position 8 at 120 BPM is 32 beats, about 0.267 minutes or 16 seconds.
                if (renderPosition > 0)
                {
                    RenderPosition = (int)renderPosition;
                    priorTime = TimeSpan.FromMinutes((4 * (renderPosition / game.MasterSong.BPM)));
                }


                dse.Volume = 1.0f;
                Microsoft.Xna.Framework.Audio.SoundEffect.MasterVolume = 1.0f;
                // The first block is queued before the engine task starts, as in the other
                // constructor.
                this.dse.SubmitBuffer(PopulateBuffer());
                Task.Factory.StartNew(this.RunEngine, TaskCreationOptions.LongRunning);
                dse.Play();
                dse.Volume = 1.0f;
                // Setting the start time back by priorTime makes GetPeaks compute the same block
                // that rendering starts from.
                PlaybackStartedTime = DateTime.Now - priorTime;
            }
        }

        /// <summary>
        /// Clearing running ends the refill loop at its next check. dse is null when the second
        /// constructor ran with doNotPlay.
        /// </summary>
        public void Stop()
        {
            running = false;
            dse?.Stop();
        }

        /// <summary>
        /// Entry point for the LongRunning task the constructors start.
        /// </summary>
        public void RunEngine()
        {
            ManageThreads();
        }

        /// <summary>
        /// If ErrorPopUp is set, exceptions from the render loop go to Program.HandleError.
        /// Otherwise they aren't caught here and escape this async void method.
        /// </summary>
        public async void ManageThreads()
        {
            if (this.game.ErrorPopUp)
            {
                try
                {
                    await this.ManageThreadsCore();

                    Debug.WriteLine("engine task killed");
                }
                catch (Exception e)
                {
                    Program.HandleError(e);
                }
            }
            else
            {
                await this.ManageThreadsCore();

                Debug.WriteLine("engine task killed");
            }
        }

        /// <summary>
        /// One block's left and right samples. A side that wasn't requested stays null. Volume is a
        /// per-buffer gain that MixDown applies while summing.
        /// </summary>
        public class StereoBuffer
        {
            public short[] Left;
            public short[] Right;

            public float Volume = 0f;
        }

        /// <summary>
        /// There is no await in this method, so the whole loop runs synchronously on the thread
        /// that called RunEngine.
        /// </summary>
        public async Task ManageThreadsCore()
        {
            RenderThreadRunning = true;
            // Without LoopSong, rendering stops once RenderPosition reaches SongLength. With it,
            // the loop runs until Stop is called.
            while (running && (RenderPosition < this.game.MasterSong.SongLength || this.game.Settings.LoopSong))
            {
                if (this.dse != null)
                {
                    // Keeps rendering and queuing blocks until four are pending, so playback never
                    // waits on a block that hasn't been made.
                    while (dse.PendingBufferCount < SubBuffers && this.running)
                    {
                        var buffer = PopulateBuffer();
                        if (buffer.Length > 0)
                        {
                            dse.SubmitBuffer(buffer);
                        }
                        else
                        {
                            // An empty buffer means there is no master channel. Rendering stops
                            // rather than queuing nothing over and over.
                            running = false;
                            Debug.WriteLine("aborting, length was 0");
                        }
                    }
                }
                // Yields the rest of the time slice between checks of the pending count.
                System.Threading.Thread.Sleep(0);
            }
            RenderThreadRunning = false;
        }

        /// <summary>
        /// Resets to block 0 and stores each non-master channel's left and right block 0 in its
        /// PreRenderBuffer. This goes through GetLoop, so echo caches and peak dictionaries are
        /// updated as a side effect.
        /// </summary>
        private void Prime()
        {
            RenderPosition = 0;
            foreach (var channel in this.MasterSong.Channels.Where(x => !x.IsMaster))
            {
                channel.PreRenderBuffer = new StereoBuffer
                {
                    Left = GetLoop(MasterSong, channel, RenderPosition % MasterSong.SongLength, channel,
                        NGLoopModel.ChannelRequired.Left),
                    Right = GetLoop(MasterSong, channel, RenderPosition % MasterSong.SongLength, channel,
                        NGLoopModel.ChannelRequired.Right),
                    Volume = channel.Mixer
                };
            }
        }

        /// <summary>
        /// position is the block index. For the master channel, the source is GetBuffer's mix of
        /// every other channel for this side, so this call recurses into GetLoop once per channel.
        /// </summary>
        public short[] GetLoop(SongData song, SongData.Channel channel, int position, SongData.Channel blockChannel, NGLoopModel.ChannelRequired channelRequired)
        {
            using (new BenchMark("", "GetLoop"))
            {
                if (!channel.IsMuted)
                {
                    // The output always has the block's per-side sample count, whatever length the
                    // source slice or trigger effects produce.
                    short[] sample = new short[MathHelpers.BpmToSamples(song.BPM)];
                    // Mixer block data
                    var mixerBlockData = song.SafeGetBlock(position, blockChannel);
                    short[] loop;
                    if (channel.IsMaster)
                    {
                        loop = GetBuffer(position, channelRequired);
                    }
                    else
                    {
                        if (mixerBlockData != null)
                        {
                            // Fetches the slice of the block's pack and loop as samples for this
                            // side, stretched to the song's BPM. A null result passes through as
                            // null, and GetAutomatedShortArray then replaces it with silence.
                            loop = NGPackStorage.GetLoop(MasterSong, channel, mixerBlockData.Pack,
                                mixerBlockData.Loop)
                                ?.GetSliceAsShortArray(mixerBlockData.Slice, MasterSong.BPM, game.GraphicsDevice,
                                    MasterSong.TimeStretch, MasterSong.FFT, MasterSong.Normalize, game.pixel,
                                    ref NGPackStorage.NonDrawActions, channelRequired);
                        }
                        else
                        {
                            // No block at this position, so the source is silence of block length.
                            // Automation and echo still run over it.
                            loop = new short[sample.Length];
                        }
                    }

                    // Applies trigger effects, automation, filters and echo, and updates the
                    // channel's echo cache for this side.
                    var newData = GetAutomatedShortArray(song, position, channel, false, channelRequired, loop);

                    if (newData != null && newData.Length > 1)
                    {
                        var len = newData.Length;
                        // Channel level times the game's static boost. Because this is applied
                        // here, GetBuffer and PopulateBuffer mix with Volume 1.
                        var vol = channel.Mixer;
                        vol *= game.StaticVolumeBoost;
                        for (var j = 0; j < len; j++)
                        {
                            var samp = (short)(newData[j] * vol);
                            if (j < sample.Length) // so one is a little bit larger??
                            {
                                sample[j] = samp;
                            }
                        }
                    }

                    try
                    {
                        // One peak array per block and side, for example "3_Left". A block is
                        // analysed only the first time it is rendered, and the key is never
                        // refreshed afterwards.
                        var key = position + "_" + channelRequired.ToString();
                        if (!channel.Peaks.ContainsKey(key))
                        {
                            // Samples per peak, rounded down to even. For example, 88200 samples
                            // gives 21, then 20, so the 4096 peaks cover the first 81920 samples.
                            // Below 8192 samples the step is 0, Max throws on the empty slice, and
                            // the catch leaves the key uncached.
                            var bufferIncrement = sample.Length / peaksPerLoop;
                            bufferIncrement -= bufferIncrement % 2;
                            short[] bufferSlice = new short[bufferIncrement];
                            short[] peaksArray = new short[peaksPerLoop];
                            for (int i = 0; i < peaksPerLoop; i++)
                            {
                                var loc = i * bufferIncrement;
                                Buffer.BlockCopy(sample, loc * 2, bufferSlice, 0, bufferIncrement * 2);
                                // Each peak is the largest absolute value in its slice, whichever
                                // sign it has.
                                var cursor = bufferSlice.Max();
                                if (Math.Abs(bufferSlice.Min()) > cursor)
                                {
                                    cursor = Math.Abs(bufferSlice.Min());
                                }
                                peaksArray[i] = (short)Math.Abs(cursor);
                            }

                            if (!channel.Peaks.ContainsKey(key))
                            {
                                channel.Peaks.Add(key, peaksArray);
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        // Any failure in the peak analysis is logged and dropped. The rendered
                        // sample is still returned.
                        Debug.WriteLine("tried to add cache that already exists: " + e.Message);
                    }

                    return sample;
                }
                else
                {
                    // A muted channel yields a zeroed array and skips filtering, echo and the peak
                    // cache.
                    return new short[MathHelpers.BpmToSamples(MasterSong.BPM) * 2];
                }
            }
        }

        /// <summary>
        /// Processes one block and one side in place. First trigger effects run per quarter-block
        /// slice. Then each sample is scaled by GlobalAmp and volume automation, passed through the
        /// red and blue filter slots, and mixed with echo. The processed array is stored as this
        /// side's echo cache and returned. The MasterSong parameter hides the field of the same
        /// name here.
        /// </summary>
        public short[] GetAutomatedShortArray(SongData MasterSong, int x, SongData.Channel channel, bool echo,
            NGLoopModel.ChannelRequired channelRequired, short[] sample)
        {
            var samples = MathHelpers.BpmToSamples(MasterSong.BPM);
            var totalWindowPerChannel = samples / 16;
            var echoWindow = totalWindowPerChannel * 6;
            var echoOffset = 0;
            // The echo delay is 3/16 of a block. For example, 88200 samples per block gives 16537
            // samples.
            var echoDecaySamples = (int)((samples / 16f) * 3);
            var redFilter = channel.RedFilter;
            var blueFilter = channel.BlueFilter;
            var blockData = MasterSong.SafeGetBlock(x, channel);
            // The previous block decides below whether red and blue glide or jump to their
            // targets.
            var lastBlockData = MasterSong.SafeGetBlock(x - 1, channel);
            if (blockData != null)
            {
                if (sample != null)
                {
                    // Each effect receives this untouched copy alongside the running result.
                    var original = new short[sample.Length];
                    Buffer.BlockCopy(sample, 0, original, 0, sample.Length * 2);
                    // must force 4 here because sample array can change length
                    for (var j = 0; j < 4; j++)
                    {
                        // Aggregate runs at once, so the lambda sees the current j. Effects are
                        // folded in list order for each of the four slices.
                        sample = blockData.SliceModel[j].TriggerFx.Aggregate(sample,
                            (current, data) => game.TriggerFXManager.RunFX(data.Id, data.Param, j, current, original));
                    }
                }
            }


            // A missing or dropped source becomes one block of silence.
            if (sample == null) sample = new short[samples];
            var sampleLen = sample.Length;
            var timestamp = -1;
            float autoVolume = 0f;
            float autoEcho = 0f;
            float autoBlue = 0f;
            float autoRed = 0f;
            var stepVolume = float.MinValue;
            var stepEcho = float.MinValue;
            var stepBlue = float.MinValue;
            var stepRed = float.MinValue;
            var nextStepVolume = float.MinValue;
            var nextStepEcho = float.MinValue;
            var nextStepBlue = float.MinValue;
            var nextStepRed = float.MinValue;
            for (var i = 0; i < sampleLen; i++)
            {
                var samplePosition = i;
                var rawSample = sample[i];
                var calcSample = (short)(sample[samplePosition] * GlobalAmp);
                // Automation has 128 steps per block. For example, with 88200 samples, i = 44789
                // falls in step 64 with interp about 0.999, almost at step 65's value.
                var newtimestamp = (int)Math.Floor(128 * ((float)i / sampleLen));
                float _pos = 128 * ((float)i / sampleLen);
                float interp = _pos - newtimestamp;
                if (newtimestamp != timestamp)
                {
                    timestamp = newtimestamp;
                    stepVolume = GetAutomationValue(blockData, newtimestamp, 0);
                    stepEcho = GetAutomationValue(blockData, newtimestamp, 3);
                    // Red (lane 1) and blue (lane 2) are used inverted: an automation level of 0
                    // means full effect and 1 means none.
                    stepBlue = 1 - GetAutomationValue(blockData, newtimestamp, 2);
                    stepRed = 1 - GetAutomationValue(blockData, newtimestamp, 1);
                    // At step 127 the next index is 128, and GetAutomationValue clamps it back to
                    // 127, so the last step is flat.
                    var next = newtimestamp + 1;
                    if (next > 128)
                        next = 128;
                    nextStepVolume = GetAutomationValue(blockData, next, 0);
                    nextStepEcho = GetAutomationValue(blockData, next, 3);
                    nextStepBlue = 1 - GetAutomationValue(blockData, next, 2);
                    nextStepRed = 1 - GetAutomationValue(blockData, next, 1);
                    // The auto* values are locals starting at 0. Snapping them at step 0 stops
                    // the smoothed values from gliding up from 0 each block.
                    if (newtimestamp == 0)
                    {
                        autoVolume = stepVolume;
                        autoEcho = stepEcho;
                        autoBlue = stepBlue;
                        autoRed = stepRed;
                    }
                }
                var lerpParam = .0025f;
                // After a block with no loop the glide is off. Otherwise red and blue move
                // 0.25% toward their target per sample, a time constant of about 400 samples.
                if (lastBlockData?.Loop == null) lerpParam = 1f;
                // Volume and echo follow the step interpolation directly, with no extra smoothing.
                autoVolume = MathHelper.Lerp(stepVolume, nextStepVolume, interp);
                autoRed = MathHelper.Lerp(autoRed, MathHelper.Lerp(stepRed, nextStepRed, interp), lerpParam);
                autoBlue = MathHelper.Lerp(autoBlue, MathHelper.Lerp(stepBlue, nextStepBlue, interp), lerpParam);
                autoEcho = MathHelper.Lerp(stepEcho, nextStepEcho, interp);

                float LowPassMaxVolume = 1f;
                float HighPassMaxVolume = 1f;
                // Filters run when the block has a loop, when echo, red or blue is above 0,
                // at step 0, or in step 127. Otherwise only GlobalAmp is applied.
                if (!((blockData?.Loop == null) && !(autoEcho > 0 || autoRed > 0 || autoBlue > 0) && newtimestamp != 0) || newtimestamp > 126)
                {
                    for (var j = 0; j < 2; j++)
                    {
                        var mod = redFilter;
                        var mVal = autoRed;
                        if (j == 1)
                        {
                            mod = blueFilter;
                            mVal = autoBlue;
                        }
                        // This pass only sets the filter parameters and the rate-crush read index,
                        // so both slots have them before any sample is read. Red uses lane 1
                        // and blue lane 2. A closed slot leaves a filter it shares with the other
                        // slot alone.
                        if (mVal <= 0) continue;
                        switch (mod)
                        {
                            case FilterDo.LowPass:
                                // Cutoff as a fraction of 11025 Hz, falling as the fifth power of
                                // mVal rises. For example, mVal 0.5 gives 1 − 0.03125 = 0.96875,
                                // about 10680 Hz.
                                double cutOffP2 = 1 - (mVal * mVal * mVal * mVal * mVal);
                                channel.LowpassFilter.Q = 2f; // resonance

                                // Near full effect (cutoff under 0.025, mVal above about 0.995),
                                // the level ramps linearly toward silence instead of the filter
                                // going unstable.
                                if (cutOffP2 < .025f)
                                {
                                    // fade out
                                    LowPassMaxVolume = ((float)cutOffP2) * 40f;
                                }
                                // Clamped to 0.001–0.99 of 11025 Hz, roughly 11 Hz to 10915 Hz,
                                // while the fade above still uses the unclamped value.
                                if (cutOffP2 < .001f)
                                    cutOffP2 = .001f;
                                if (cutOffP2 > .99f)
                                    cutOffP2 = .99f;

                                channel.LowpassFilter.Frequency = 11025d * cutOffP2;
                                break;
                            case FilterDo.HighPass:
                                // The highpass cutoff rises as mVal⁵. For example, mVal 0.5 gives
                                // 0.03125 × 11025, about 345 Hz. The fade uses 1 − mVal⁵, like the
                                // lowpass.
                                var cutOffP1 = mVal * mVal * mVal * mVal * mVal;
                                var cutOffP3 = 1 - cutOffP1;
                                if (cutOffP3 < .025f)
                                {
                                    // fade out
                                    HighPassMaxVolume = ((float)cutOffP3) * 40f;
                                }
                                if (cutOffP1 < .001f)
                                    cutOffP1 = .001f;
                                if (cutOffP1 > .99f)
                                    cutOffP1 = .99f;
                                channel.HighpassFilter.Q = 2f; // resonance
                                channel.HighpassFilter.Frequency = 11025f * cutOffP1;
                                break;
                            case FilterDo.RateCrush:
                                // Sample-and-hold factor from 0 to 32. For example, mVal 0.25
                                // gives 8, so i = 13 reads index 8. Below 1/32 the factor is 0 and
                                // nothing is held.
                                int sampleRate = (int)(32f * mVal);
                                if (sampleRate > 0)
                                {
                                    samplePosition = i / sampleRate;
                                    samplePosition *= sampleRate;
                                }
                                break;
                        }
                    }

                    // samplePosition is at most i. When a hold is active it can point at an index
                    // already overwritten with this block's output, and that value is processed
                    // again.
                    calcSample = (short)(sample[samplePosition] * GlobalAmp);
                    calcSample = (short)(calcSample * autoVolume);
                    for (var j = 0; j < 2; j++)
                    {
                        var mod = redFilter;
                        var mVal = autoRed;
                        if (j == 1)
                        {
                            mod = blueFilter;
                            mVal = autoBlue;
                        }
                        if (mVal > 0)
                        {
                            switch (mod)
                            {
                                case FilterDo.LowPass:
                                    // The fade factor scales both the filter input and its output,
                                    // so for a linear filter it counts squared. For example, 0.5
                                    // gives 0.25 overall.
                                    calcSample =
                                        (short)(channel.LowpassFilter.Process(calcSample *
                                            LowPassMaxVolume) * LowPassMaxVolume);
                                    break;
                                case FilterDo.HighPass:
                                    calcSample =
                                        (short)(channel.HighpassFilter.Process(calcSample *
                                            HighPassMaxVolume) * HighPassMaxVolume);
                                    break;
                                case FilterDo.BitCrush:
                                    // Rounds toward zero to multiples of bitDepth × 128. For
                                    // example, mVal 0.5 gives a step of 2048, and 5000 becomes
                                    // 4096. Higher mVal means coarser steps.
                                    int bitDepth = (int)(32f * mVal);
                                    if (bitDepth > 0)
                                    {
                                        calcSample = (short)(calcSample / (bitDepth * 128));
                                        calcSample = (short)(calcSample * (bitDepth * 128));
                                    }
                                    break;
                                case FilterDo.Clipper:
                                    // The clip level shrinks as mVal grows, and the division
                                    // afterwards brings the clipped signal back up. For example,
                                    // mVal 0.5 clips 20000 to 16383, which then becomes 32766.
                                    short maxVoltsPermitted = (short)(32767 * (1f - mVal));
                                    short minVoltsPermitted = (short)(-32768 * (1f - mVal));
                                    if (calcSample > maxVoltsPermitted)
                                    {
                                        calcSample = maxVoltsPermitted;
                                    }

                                    if (calcSample < minVoltsPermitted)
                                    {
                                        calcSample = minVoltsPermitted;
                                    }

                                    calcSample = (short)(calcSample / (1 - mVal));
                                    break;
                            }
                        }
                    }
                }
                if (autoEcho > 0f)
                {
                    short echoData = 0;
                    // Echo reaches echoDecaySamples back. Near the start of the block, that
                    // position lies in the previous block's cache for this side.
                    var echoPosition = i - echoDecaySamples;
                    if (echoPosition < 0)
                    {
                        if (channelRequired == NGLoopModel.ChannelRequired.Left)
                        {
                            if (channel.EchoCacheLeft != null)
                            {
                                // For example, with 88200 samples and a delay of 16537, i = 100
                                // reads index 71763 of the previous block. Without a cache,
                                // echoData stays 0. For a Stereo request there is no cache lookup.
                                echoPosition += samples;
                                echoData = channel.EchoCacheLeft[echoPosition];
                            }

                        }
                        if (channelRequired == NGLoopModel.ChannelRequired.Right)
                        {
                            if (channel.EchoCacheRight != null)
                            {
                                echoPosition += samples;
                                echoData = channel.EchoCacheRight[echoPosition];
                            }
                        }
                    }
                    else
                    {
                        // This reads output already written for this block, so repeats feed back
                        // and shrink by 0.8 × autoEcho each pass.
                        echoData = sample[echoPosition];
                    }
                    // Echo is scaled by its automation level times 0.8 and added to the processed
                    // sample.
                    calcSample += (short)(echoData * autoEcho * .8f);
                }
                sample[i] = calcSample;
            }
            // The cache holds this side's output before the channel's Mixer level, which GetLoop
            // applies afterwards.
            if (channelRequired == NGLoopModel.ChannelRequired.Left)
            {
                channel.EchoCacheLeft = sample;
            }
            if (channelRequired == NGLoopModel.ChannelRequired.Right)
            {
                channel.EchoCacheRight = sample;
            }
            return sample;
        }


        /// <summary>
        /// Returns automation lane automationType at step pos (clamped to 0–127) as level³, clamped
        /// to 0–1. For example, Y = 0.5 gives 0.125. Lane 0 (volume) is then multiplied by
        /// StaticVolumeBoost, so it can exceed 1.
        /// </summary>
        public float GetAutomationValue(SongData.BlockData block, int pos, int automationType)
        {
            if (pos < 0) pos = 0;
            if (pos > 127) pos = 127;

            // A missing block reads from a default BlockData, which is created here and not
            // stored.
            if (block == null) block = new SongData.BlockData();

            // The point curve is built by MasterSong.CalculateVertex only when marked invalid,
            // then cached on the block until something clears VertexValid.
            if (block.AutomationSystem[automationType].VertexValid == false)
            {
                block.AutomationSystem[automationType].AutomationPointData =
                    MasterSong.CalculateVertex(block, automationType);
                block.AutomationSystem[automationType].VertexValid = true;
            }
            var level = block.AutomationSystem[automationType].AutomationPointData[pos].Y;
            var shaped = level * level * level;
            if (shaped < 0) shaped = 0;
            if (shaped > 1) shaped = 1;
            if (automationType == 0)
            {
                shaped *= game.StaticVolumeBoost;
            }
            return shaped;
        }

        /// <summary>
        /// Sets each side's meter from the block's largest absolute sample, scaled to 0–1. A side
        /// left null keeps its previous meter value.
        /// </summary>
        private void SetPeaks(SongData.Channel aeChannel, StereoBuffer buffer)
        {
            if (buffer.Left != null)
            {

                int lmax = buffer.Left.Max();
                int lmin = buffer.Left.Min();
                // A minimum of -32768 gives 32768, which the next line caps at 32767, so the meter
                // never exceeds 1.
                if (-lmin > lmax)
                    lmax = -lmin;
                lmax = Math.Min(32767, lmax);
                aeChannel.LeftPeak = lmax / 32767f;

            }

            if (buffer.Right != null)
            {
                int rmax = buffer.Right.Max();
                int rmin = buffer.Right.Min();
                if (-rmin > rmax)
                    rmax = -rmin;
                rmax = Math.Min(32767, rmax);
                aeChannel.RightPeak = rmax / 32767f;
            }
        }

        /// <summary>
        /// Reads meter values from the peak cache for wherever playback should be now, by
        /// wall-clock time, rather than from the block being rendered, which runs ahead of it.
        /// </summary>
        public void GetPeaks(SongData.Channel channel)
        {
            var timeElapsed = DateTime.Now - PlaybackStartedTime;
            var minutes = timeElapsed.TotalMinutes;
            // Minutes times BPM gives beats, and four beats make one block. For example, 10
            // seconds at 120 BPM is 20 beats, so block 5 with interp 0.
            var currentSongPosition = minutes * game.MasterSong.BPM;
            var songProgressionPosition = currentSongPosition / 4;
            var songPosition = (int)Math.Floor(songProgressionPosition);
            var songPositionInterp = (float)(songProgressionPosition - songPosition);
            // Wraps to the song length, matching the modulo used when the peaks were stored.
            var currentPosition = songPosition % MasterSong.SongLength;
            // If either side hasn't been analysed yet for this block, the meters are left exactly
            // as they were.
            if (!channel.Peaks.ContainsKey(currentPosition + "_" + NGLoopModel.ChannelRequired.Left.ToString())) return;
            if (!channel.Peaks.ContainsKey(currentPosition + "_" + NGLoopModel.ChannelRequired.Right.ToString())) return;
            var peaksLeft = channel.Peaks[currentPosition + "_" + NGLoopModel.ChannelRequired.Left.ToString()];
            var peaksRight = channel.Peaks[currentPosition + "_" + NGLoopModel.ChannelRequired.Right.ToString()];
            // Fraction of the way through the block, as an index into the 4096 peaks, rounded down
            // to a multiple of 4.
            var lookAhead = (int)(peaksPerLoop * songPositionInterp);
            lookAhead -= lookAhead % 4;
            if (lookAhead < peaksLeft.Length && lookAhead < peaksRight.Length)
            {
                channel.LeftPeak = peaksLeft[lookAhead] / 32767f;
                channel.RightPeak = peaksRight[lookAhead] / 32767f;
            }
            // p·2 − p² equals 1 − (1 − p)², which lifts low levels and keeps 0 and 1 fixed. For
            // example, 0.25 becomes 0.4375. The curve also runs when the index was out of range,
            // reshaping whatever value was already there.
            channel.LeftPeak = channel.LeftPeak * 2 - (channel.LeftPeak * channel.LeftPeak);
            channel.RightPeak = channel.RightPeak * 2 - (channel.RightPeak * channel.RightPeak);
        }

        /// <summary>
        /// Produces one block as interleaved little-endian-ready bytes and advances RenderPosition.
        /// Returns an empty array when there is no master channel.
        /// </summary>
        private byte[] PopulateBuffer()
        {
            var masterChannel = game.MasterSong.Channels.FirstOrDefault(x => x.IsMaster);
            if (masterChannel == null) // no master channel
                return new byte[0]; // buffer empty, should not repeat empty
            // Each side goes through the master's GetLoop separately. Every call runs a full
            // GetBuffer pass over all channels for that side only.
            var buffer = new StereoBuffer
            {
                Left = GetLoop(MasterSong, masterChannel, RenderPosition % MasterSong.SongLength, masterChannel,
                    NGLoopModel.ChannelRequired.Left),
                Right = GetLoop(MasterSong, masterChannel, RenderPosition % MasterSong.SongLength, masterChannel,
                    NGLoopModel.ChannelRequired.Right),
                // The master's GetLoop has applied its level already.
                Volume = 1
            };
            // The single master buffer is mixed as Stereo, which interleaves left and right and
            // runs the limiter once more.
            var output = MixDown(new List<StereoBuffer> { buffer }, NGLoopModel.ChannelRequired.Stereo);
            var retBuffer = new byte[output.Length * 2];
            // BlockCopy keeps the host byte order. ConvertPCMToOgg reads the low byte first, so
            // the two agree on little-endian machines.
            Buffer.BlockCopy(output, 0, retBuffer, 0, retBuffer.Length);
            // Incremented only after a block is built, so the next call renders the following
            // block.
            RenderPosition++;
            return retBuffer;
        }

        /// <summary>
        /// Mixes every non-master channel for one side at one block. The result is mono, with one
        /// block's sample count, unless Stereo is requested.
        /// </summary>
        private short[] GetBuffer(int position, NGLoopModel.ChannelRequired channelRequired = NGLoopModel.ChannelRequired.Stereo)
        {
            MasterSong.DoSongEnd();
            // Goes through every channel and gets the sample, adds it to a list
            var buffers = new List<StereoBuffer>();
            // If any channel is solo, every channel that isn't solo is silenced in the mix.
            var soloMode = game.MasterSong.Channels.Any(x => x.IsSolo);
            var rawChannels = game.MasterSong.Channels.Where(x => !x.IsMaster).ToList();


            // Channels render concurrently. Each worker mutates only its own channel's filters,
            // echo caches and peaks, and the shared list is guarded by the lock below.
            Parallel.ForEach(rawChannels, (aeChannel) =>
            {

                // Only channels with both a pack and a loop at this block are rendered. The rest
                // add nothing and keep their previous meter values.
                if (MasterSong.SafeGetBlock(position % MasterSong.SongLength, aeChannel)?.Pack != null &&
                    MasterSong.SafeGetBlock(position % MasterSong.SongLength, aeChannel)?.Loop != null)
                {
                    try
                    {
                        var buffer = new StereoBuffer();
                        // Only the requested side is rendered, and the other stays null. MixDown
                        // never reads the unrequested side.
                        if (channelRequired != NGLoopModel.ChannelRequired.Right)
                            buffer.Left = GetLoop(MasterSong, aeChannel, position % MasterSong.SongLength, aeChannel, NGLoopModel.ChannelRequired.Left);
                        if (channelRequired != NGLoopModel.ChannelRequired.Left)
                            buffer.Right = GetLoop(MasterSong, aeChannel, position % MasterSong.SongLength, aeChannel, NGLoopModel.ChannelRequired.Right);
                        // GetLoop has applied the channel's level already.
                        buffer.Volume = 1;
                        // Solo and mute silence the buffer in the mix, but its samples were still
                        // rendered, so peaks and echo caches stay current.
                        if (soloMode && !aeChannel.IsSolo) // it was not coded to 'solo' in mode
                        {
                            buffer.Volume = 0;
                        }
                        if (aeChannel.IsMuted)
                        {
                            buffer.Volume = 0;
                        }
                        // List<T> isn't thread-safe, so parallel workers add under a lock. The
                        // order of entries varies, but the integer sum in MixDown doesn't depend
                        // on it.
                        lock (buffers)
                        {
                            buffers.Add(buffer);
                        }
                        SetPeaks(aeChannel, buffer);
                    }
                    catch (Exception e)
                    {
                        // A failing channel is reported as an alert and left out of this block's
                        // mix. The other channels still play.
                        game.EZSetAlert("Handled error:", e.Message, AlertTypes.exclamation);
                    }
                }
            });

            return MixDown(buffers, channelRequired);
        }

        /// <summary>
        /// Sums the buffers sample by sample into a mono or interleaved stereo array. Whenever a
        /// peak would overflow a short, it lowers the shared Limiter and redoes the whole block, so
        /// the output is only returned after a pass without overflow.
        /// </summary>
        private short[] MixDown(List<StereoBuffer> buffers, NGLoopModel.ChannelRequired channelRequired = NGLoopModel.ChannelRequired.Stereo)
        {


            // Stereo returns bufferSize/2 shorts, two per frame. A single side returns half that,
            // one per frame, which is the block's sample count.
            var length = bufferSize / 2;
            int numChannels = 2;
            if (channelRequired != NGLoopModel.ChannelRequired.Stereo)
            {
                length = length / 2;
                numChannels = 1;
            }

            var retVal = new short[length];
            // An empty song gives a silent block without touching Limiter.
            if (game.MasterSong.SongLength == 0) return retVal;
            var limiter = true;
            // Steps scale with block length. For example, a bufferSize of 352800 gives 0.215 off
            // per overloaded retry and 0.172 back per clean block.
            var limitDeck = (bufferSize / 8192f) * .005f;
            var limitFill = (bufferSize / 8192f) * .004f;
            // Check for headroom overload here

            while (limiter)
            {
                // maxL and maxR are reset on each retry, so only the pass that doesn't overflow
                // ends the loop. Once Limiter reaches 0 every sum is 0, so the loop always ends.
                var maxL = 0;
                var maxR = 0;
                var k = 0;
                // i walks the output in steps of one frame (1 or 2 shorts), and k is the matching
                // frame index in each source buffer.
                for (var i = 0; i < length; i += numChannels)
                {

                    retVal[i] = 0;
                    if (channelRequired == NGLoopModel.ChannelRequired.Stereo)
                    {
                        retVal[i + 1] = 0;
                    }
                    var cursorL = 0;
                    var cursorR = 0;
                    foreach (var buffer in buffers)
                    {
                        // The side is checked before the array is read, so a null unrequested side
                        // is never touched. A buffer shorter than the block adds nothing past its
                        // end.
                        if (channelRequired != NGLoopModel.ChannelRequired.Right)
                            if (buffer != null && k < buffer.Left.Length)
                                cursorL += (int)(buffer.Left[k] * Limiter * buffer.Volume);
                        if (channelRequired != NGLoopModel.ChannelRequired.Left)
                            if (buffer != null && k < buffer.Right.Length)
                                cursorR += (int)(buffer.Right[k] * Limiter * buffer.Volume);
                    }
                    // Sums are kept as int, so the true peak is tracked even when it exceeds the
                    // short range.
                    if (cursorL > maxL)
                        maxL = cursorL;
                    if (-cursorL > maxL)
                        maxL = -cursorL;
                    if (cursorR > maxR)
                        maxR = cursorR;
                    if (-cursorR > maxR)
                        maxR = -cursorR;
                    var lStep = i;
                    if (channelRequired != NGLoopModel.ChannelRequired.Right)
                    {
                        // In Stereo, left goes at i and right at i + 1. In a single-side mix only
                        // the requested side is written, at i.
                        retVal[lStep] = (short)cursorL;
                        lStep++;
                    }
                    if (channelRequired != NGLoopModel.ChannelRequired.Left)
                    {
                        retVal[lStep] = (short)cursorR;
                    }
                    k++;
                }
                // Any overload in either side lowers the gain for the retry, never going below 0.
                if (maxL > 32767 || maxR > 32767)
                {
                    Limiter -= limitDeck;
                    if (Limiter < 0) Limiter = 0;
                }
                else
                {
                    // After a clean block the gain rises by limitFill while under 1. Otherwise it
                    // is reset to 1.
                    if (Limiter < 1)
                    {
                        Limiter += limitFill;
                    }
                    else Limiter = 1;
                    limiter = false;
                }
            }
            return retVal;
        }

    }
}
