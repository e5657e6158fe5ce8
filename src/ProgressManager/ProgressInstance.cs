using System;
using System.Collections.Generic;

namespace ProgressManager
{
    /// <summary>
    /// A long job's progress: shown on screen while it lives, and on the console, since the main
    /// loop does not draw while the job runs on it.
    /// </summary>
    public class ProgressInstance : IDisposable
    {
        public static readonly List<ProgressInstance> Live = new List<ProgressInstance>();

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

        public ProgressInstance()
        {
            lock (Live) Live.Add(this);
        }

        public void Dispose()
        {
            lock (Live) Live.Remove(this);
        }
    }
}
