/*
 * Decodes a whole Ogg Vorbis stream into memory, then splits the interleaved float samples into
 * two 16-bit byte arrays. The first channel becomes the left side and the last channel the right,
 * so a mono file gives both sides the same data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NVorbis;

namespace dorvezo.AudioDecoder
{
    /// <summary>
    /// Decodes Ogg Vorbis to 16-bit little-endian PCM, one array per side (mono gives both sides
    /// the same samples).
    /// </summary>
    public class OggVorbisDecoder : IAudioDecoder
    {
        public List<string> SupportedExtensions()
        {
            return new List<string> { ".ogg" };
        }

        public (byte[], byte[]) DecodeAudio(byte[] rawData)
        {
            using (var reader = new VorbisReader(new MemoryStream(rawData), true))
            {
                var channels = reader.Channels;
                var samples = new List<float>();
                // The buffer holds 4096 frames, with the channels of each frame interleaved.
                var buffer = new float[4096 * channels];
                int read;
                while ((read = reader.ReadSamples(buffer, 0, buffer.Length)) > 0)
                {
                    for (var i = 0; i < read; i++) samples.Add(buffer[i]);
                }
                // Integer division drops a trailing partial frame.
                var frames = samples.Count / channels;
                var left = new byte[frames * 2];
                var right = new byte[frames * 2];
                for (var f = 0; f < frames; f++)
                {
                    BitConverter.TryWriteBytes(new Span<byte>(left, f * 2, 2), ToShort(samples[f * channels]));
                    // Index channels - 1 is the second channel of a stereo file, the only channel
                    // of a mono one, and the last channel when there are more.
                    BitConverter.TryWriteBytes(new Span<byte>(right, f * 2, 2), ToShort(samples[f * channels + channels - 1]));
                }
                return (left, right);
            }
        }

        private static short ToShort(float sample)
        {
            // The sample is scaled to the short range and clamped before the cast, since Vorbis
            // floats can exceed ±1: 1.2 gives 39320.4 and is clamped to 32767. The cast truncates
            // toward zero, so 0.5 gives 16383.
            return (short)Math.Clamp(sample * 32767f, -32768f, 32767f);
        }
    }
}
