using System;

namespace ProgressManager
{
    /// <summary>
    /// A long job's progress, written to the console: the job runs on the main loop, which does
    /// not draw meanwhile.
    /// </summary>
    public class ProgressInstance : IDisposable
    {
        private int currentValue;
        private int shownPercent = -1;

        public string Text { get; set; }
        public int MaxValue { get; set; }

        public int CurrentValue
        {
            get => currentValue;
            set
            {
                currentValue = value;
                var percent = Percent;
                if (percent / 10 != shownPercent / 10)
                {
                    shownPercent = percent;
                    Console.WriteLine($"{Text}: {percent}%");
                }
            }
        }

        public int Percent => MaxValue > 0 ? (int)(100L * currentValue / MaxValue) : 0;

        public void Dispose()
        {
        }
    }
}
