/*
 * Plays a sound effect by reading a WAV file from a fixed folder, trimming fixed-size spans from
 * both ends, and submitting the rest as one buffer to a new 44100 Hz dynamic sound instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using selbevex;

namespace selbevex
{
    public static class AudioHelpers
    {
        /// <summary>
        /// Keyed by the lowercased path, so names that differ only in case share one cached buffer.
        /// </summary>
        public static Dictionary<string, byte[]> SoundEffectCache = new Dictionary<string, byte[]>();
        public static void PlaySoundSafe(string fileName, bool stereo = false, float volume = 0.5f)
        {
            var file = @$"NonPackContent\sfx\{fileName}.wav";
            var effect = new Microsoft.Xna.Framework.Audio.DynamicSoundEffectInstance(44100, stereo ? Microsoft.Xna.Framework.Audio.AudioChannels.Stereo : Microsoft.Xna.Framework.Audio.AudioChannels.Mono);
            effect.SubmitBuffer(GetSoundEffect(file));
            effect.Volume = volume;
            effect.Play();

        }
        public static byte[] GetSoundEffect(string file)
        {
            if (SoundEffectCache.ContainsKey(file.ToLower()))
            {
                return SoundEffectCache[file.ToLower()];
            }
            else
            {
                var bytes = File.ReadAllBytes(file);
                // For a 1000-byte file, 912 bytes are copied from offset 48, dropping 48 leading
                // and 40 trailing bytes; a file under 88 bytes gives a negative length and the
                // allocation throws.
                var samples = new byte[bytes.Length - 88];
                System.Buffer.BlockCopy(bytes, 48, samples, 0, samples.Length);
                SoundEffectCache.Add(file.ToLower(), samples);
                return samples;
            }
        }

    }
}
