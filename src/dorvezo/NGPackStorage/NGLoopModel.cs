/*
 * Describes one loop of a pack and produces its quarters fitted to a block at a given tempo.
 * GetSliceAsShortArray first has the storage decode the audio, then cuts one quarter, mixes the
 * requested side to floats, and fits it to the block length by linear resampling, a
 * correlation-aligned overlap-add, or a phase vocoder. Results are cached under a key made of
 * every setting. WaveImageData turns the decoded samples into pixel data, which the storage
 * uploads as a texture.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using dorvezo.Helpers;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using Color = Microsoft.Xna.Framework.Color;

namespace dorvezo.NGPackStorage
{
    /// <summary>
    /// One loop of a pack: sixteen beats, played a quarter (a slice) per block.
    /// </summary>
    public class NGLoopModel
    {
        public enum ChannelRequired
        {
            Left,
            Right,
            Stereo
        }

        public Guid Id;
        public string Name;
        public string File;

        /// <summary>
        /// NGPackStorage sets PackName, FilePath and Storage after reading pack.json, and sets
        /// Left, Right and the wave image when it decodes the loop.
        /// </summary>
        [JsonIgnore] public string PackName;
        [JsonIgnore] public string FilePath;
        [JsonIgnore] public NGPackStorage Storage;
        [JsonIgnore] public short[] Left;
        [JsonIgnore] public short[] Right;
        [JsonIgnore] public Texture2D HighResolutionWaveImage;

        /// <summary>
        /// Nothing here removes entries. The dictionary is concurrent, so slices can be built from
        /// several threads.
        /// </summary>
        private readonly ConcurrentDictionary<string, short[]> sliceCache = new ConcurrentDictionary<string, short[]>();

        /// <summary>
        /// The loop's four equal quarters.
        /// </summary>
        public Slice[] Slices => Enumerable.Range(0, 4).Select(i => new Slice { Start = i * (Left?.Length ?? 0) / 4, Length = (Left?.Length ?? 0) / 4 }).ToArray();

        /// <summary>
        /// The slice's samples for the side asked, fitted to one block at the BPM: resampled (the
        /// pitch follows the tempo), or stretched with the pitch kept, in the time domain or, with
        /// fft, by a phase vocoder. normalize scales the loop's peak to full scale.
        /// </summary>
        public short[] GetSliceAsShortArray(int slice, int bpm, GraphicsDevice device, bool timeStretch, bool fft, bool normalize, Texture2D pixel, ref ConcurrentQueue<Action> nonDrawActions, ChannelRequired side)
        {
            // LoadLoop returns at once when Left is already set, so only the first call decodes.
            Storage?.LoadLoop(this);
            // Every setting that changes the output is part of the key, for example
            // "2_98_True_False_True_Left".
            var key = $"{slice}_{bpm}_{timeStretch}_{fft}_{normalize}_{side}";
            var samples = sliceCache.GetOrAdd(key, _ =>
            {
                // Slice starts multiply before dividing; a loop of 100002 samples gives quarters
                // of 25000, and the last 2 samples fall in no slice.
                var part = Slices[slice];
                var source = new float[part.Length];
                var gain = 1f;
                if (normalize)
                {
                    // The peak covers the whole loop on both sides, so every slice of a loop gets
                    // the same gain; a peak of 16384 gives about 2.0. Casting to int first keeps
                    // Math.Abs from throwing on -32768.
                    var peak = Math.Max(Left.Max(x => Math.Abs((int)x)), Right.Max(x => Math.Abs((int)x)));
                    gain = peak > 0 ? 32767f / peak : 1f;
                }
                for (var i = 0; i < source.Length; i++)
                {
                    var l = Left[part.Start + i];
                    var r = Right[part.Start + i];
                    // Stereo is the average of the two sides.
                    source[i] = gain * (side == ChannelRequired.Left ? l : side == ChannelRequired.Right ? r : (l + r) / 2f);
                }
                var length = MathHelpers.BpmToSamples(bpm);
                var output = !timeStretch ? Resample(source, length) : fft ? PhaseVocoder(source, length) : OverlapAdd(source, length);
                // Clamping comes before the cast because gain and stretching can push values
                // outside the short range.
                return output.Select(x => (short)Math.Clamp(x, -32768f, 32767f)).ToArray();
            });
            // The copy lets callers change the returned samples without altering the cached array.
            return (short[])samples.Clone();
        }

        private static float[] Resample(float[] source, int length)
        {
            var output = new float[length];
            // This linear interpolation changes speed and pitch together. A 27000-sample quarter
            // fitted to 108000 samples gives a step of 0.25, so output[1] is source[0] plus a
            // quarter of the way to source[1].
            var step = (double)source.Length / length;
            for (var i = 0; i < length; i++)
            {
                var position = i * step;
                var index = (int)position;
                var next = Math.Min(index + 1, source.Length - 1);
                output[i] = (float)(source[index] + (source[next] - source[index]) * (position - index));
            }
            return output;
        }

        private const int Window = 2048;
        /// <summary>
        /// Frames of 2048 samples are laid down every 512, so each output sample is covered by up
        /// to four frames.
        /// </summary>
        private const int SynthesisHop = Window / 4;

        private static float[] Hann()
        {
            // Dividing by Window rather than Window - 1 gives the periodic Hann form, whose sum
            // over overlaps at a quarter-window hop is constant.
            return Enumerable.Range(0, Window).Select(i => (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / Window))).ToArray();
        }

        /// <summary>
        /// Windowed frames taken from the source at its own pace and laid down at the output's;
        /// each frame is moved by up to a quarter window to where it best continues the last one.
        /// </summary>
        private static float[] OverlapAdd(float[] source, int length)
        {
            var window = Hann();
            var output = new float[length];
            var weight = new float[length];
            // This is how far the source advances per frame: 27000 source samples over 108000
            // output samples gives 128 per 512-sample hop.
            var analysisHop = (double)SynthesisHop * source.Length / length;
            var previous = 0;
            for (var frame = 0; frame * SynthesisHop < length; frame++)
            {
                var inPos = (int)(frame * analysisHop);
                if (frame > 0)
                {
                    var best = double.MinValue;
                    var bestPos = inPos;
                    // Candidates within a quarter window of the nominal position, not below 0, are
                    // scored against the source that follows the previous frame one hop later.
                    // Every second sample over half a window is used, which keeps the cost down.
                    for (var candidate = Math.Max(0, inPos - Window / 4); candidate <= inPos + Window / 4; candidate++)
                    {
                        var correlation = 0.0;
                        for (var j = 0; j < Window / 2; j += 2)
                        {
                            correlation += At(source, candidate + j) * At(source, previous + SynthesisHop + j);
                        }
                        if (correlation > best)
                        {
                            best = correlation;
                            bestPos = candidate;
                        }
                    }
                    inPos = bestPos;
                }
                // The next frame's nominal position still comes from frame * analysisHop, so these
                // shifts never accumulate.
                previous = inPos;
                var outPos = frame * SynthesisHop;
                for (var j = 0; j < Window && outPos + j < length; j++)
                {
                    output[outPos + j] += At(source, inPos + j) * window[j];
                    weight[outPos + j] += window[j];
                }
            }
            // Dividing by the summed window undoes the overlap gain; Max covers output[0], where
            // the Hann window is 0.
            for (var i = 0; i < length; i++) output[i] /= Math.Max(weight[i], 0.001f);
            return output;
        }

        /// <summary>
        /// Reads past the end give silence, so frames near the end are zero-padded.
        /// </summary>
        private static float At(float[] source, int index) => index < source.Length ? source[index] : 0;

        /// <summary>
        /// Each frame's bins keep their magnitudes, and their phases advance at the measured
        /// frequency over the output's hop, so the pitch stays.
        /// </summary>
        private static float[] PhaseVocoder(float[] source, int length)
        {
            var window = Hann();
            var output = new float[length];
            var weight = new float[length];
            var analysisHop = (double)SynthesisHop * source.Length / length;
            var lastPhase = new double[Window];
            // These per-bin phases carry from frame to frame, so the frames must run in order.
            var sumPhase = new double[Window];
            var buffer = new Complex[Window];
            for (var frame = 0; frame * SynthesisHop < length; frame++)
            {
                var inPos = (int)(frame * analysisHop);
                var outPos = frame * SynthesisHop;
                for (var j = 0; j < Window; j++)
                {
                    buffer[j] = new Complex(At(source, inPos + j) * window[j], 0);
                }
                FftSharp.FFT.Forward(buffer);
                for (var b = 0; b < Window; b++)
                {
                    var phase = buffer[b].Phase;
                    // This is the phase advance expected over one analysis hop at the bin's centre
                    // frequency; the difference from the measured advance is the bin's frequency
                    // deviation.
                    var expected = 2 * Math.PI * b / Window * analysisHop;
                    var delta = phase - lastPhase[b] - expected;
                    // This wraps the deviation into -π..π before it is turned into a frequency.
                    delta -= 2 * Math.PI * Math.Round(delta / (2 * Math.PI));
                    lastPhase[b] = phase;
                    var frequency = 2 * Math.PI * b / Window + delta / analysisHop;
                    // The first frame keeps its measured phases. Later frames advance each bin at
                    // its measured frequency over the output hop, so the pitch holds while the
                    // spacing changes.
                    sumPhase[b] = frame == 0 ? phase : sumPhase[b] + frequency * SynthesisHop;
                    buffer[b] = Complex.FromPolarCoordinates(buffer[b].Magnitude, sumPhase[b]);
                }
                FftSharp.FFT.Inverse(buffer);
                for (var j = 0; j < Window && outPos + j < length; j++)
                {
                    output[outPos + j] += (float)buffer[j].Real * window[j];
                    // The window is applied both before the transform and after the inverse, so
                    // the weight is its square.
                    weight[outPos + j] += window[j] * window[j];
                }
            }
            for (var i = 0; i < length; i++) output[i] /= Math.Max(weight[i], 0.001f);
            return output;
        }

        /// <summary>
        /// The loop's waveform, white on clear, the whole loop across the width.
        /// </summary>
        public Color[] WaveImageData(out int width, out int height)
        {
            width = 1024;
            height = 64;
            var data = new Color[width * height];
            // Samples per column use integer division: 432000 samples give 421 per column, and the
            // leftover samples are not drawn. Max keeps at least 1 for loops shorter than the
            // width.
            var perColumn = Math.Max(1, Left.Length / width);
            for (var x = 0; x < width; x++)
            {
                var peak = 0;
                for (var i = x * perColumn; i < Math.Min(Left.Length, (x + 1) * perColumn); i++)
                {
                    peak = Math.Max(peak, Math.Max(Math.Abs((int)Left[i]), Math.Abs((int)Right[i])));
                }
                // A full-scale peak of 32767 gives 31 rows each side of the middle; a -32768
                // sample gives 32, and the y < height test keeps that bar inside the image.
                var half = peak * (height / 2) / 32768;
                for (var y = height / 2 - half; y <= height / 2 + half && y < height; y++)
                {
                    data[y * width + x] = Color.White;
                }
            }
            return data;
        }
    }
}
