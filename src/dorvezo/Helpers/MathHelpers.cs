namespace dorvezo.Helpers
{
    public static class MathHelpers
    {
        /// <summary>
        /// Samples in one block of four beats at 44100 Hz: 98 BPM gives 108000.
        /// </summary>
        public static int BpmToSamples(int bpm)
        {
            return (int)(44100L * 60 * 4 / bpm);
        }
    }
}
