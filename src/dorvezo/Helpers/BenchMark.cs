using System;
using System.Diagnostics;

namespace dorvezo.Helpers
{
    /// <summary>
    /// Times the block it wraps and writes the time to the debug output when disposed.
    /// </summary>
    public class BenchMark : IDisposable
    {
        private readonly string category;
        private readonly string name;
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public BenchMark(string category, string name)
        {
            this.category = category;
            this.name = name;
        }

        public void Dispose()
        {
            Debug.WriteLine($"{category} {name}: {stopwatch.Elapsed.TotalMilliseconds:0.00} ms");
        }
    }
}
