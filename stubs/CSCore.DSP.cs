// Stand-in for the CSCore.DSP filters (CSCore is not served for .NET 8+): the two biquad filters
// AudioCore uses, handing the filtering on to NAudio.Core's BiQuadFilter.
using NAudio.Dsp;

namespace CSCore.DSP
{
    public abstract class BiQuad
    {
        protected readonly int SampleRate;
        private double frequency;
        private double q = 0.7071;
        protected BiQuadFilter Filter;

        protected BiQuad(int sampleRate, double frequency)
        {
            SampleRate = sampleRate;
            this.frequency = frequency;
            Filter = Create();
        }

        public double Frequency
        {
            get => frequency;
            set
            {
                if (frequency == value) return;
                frequency = value;
                Update();
            }
        }

        public double Q
        {
            get => q;
            set
            {
                if (q == value) return;
                q = value;
                Update();
            }
        }

        protected abstract BiQuadFilter Create();
        protected abstract void Update();

        public float Process(float input)
        {
            return Filter.Transform(input);
        }
    }

    public class LowpassFilter : BiQuad
    {
        public LowpassFilter(int sampleRate, double frequency) : base(sampleRate, frequency)
        {
        }

        protected override BiQuadFilter Create() => BiQuadFilter.LowPassFilter(SampleRate, (float)Frequency, (float)Q);
        protected override void Update() => Filter.SetLowPassFilter(SampleRate, (float)Frequency, (float)Q);
    }

    public class HighpassFilter : BiQuad
    {
        public HighpassFilter(int sampleRate, double frequency) : base(sampleRate, frequency)
        {
        }

        protected override BiQuadFilter Create() => BiQuadFilter.HighPassFilter(SampleRate, (float)Frequency, (float)Q);
        protected override void Update() => Filter.SetHighPassFilter(SampleRate, (float)Frequency, (float)Q);
    }
}
