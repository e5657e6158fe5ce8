using System;
using System.Collections.Generic;

namespace selbevex
{
    /// <summary>
    /// The automation slots of a block, in the order the defaults are given.
    /// </summary>
    public enum AutomationTypes
    {
        Filter,
        Volume,
        PortaTime,
        Pan
    }

    /// <summary>
    /// Tricks are repeating shapes laid over an automation lane: each maps a phase 0..1 to -1..1.
    /// </summary>
    public static class ATSManager
    {
        public class Trick
        {
            public string Name;
            public int Index;
            public Func<float, float> Process;
        }

        public static readonly List<Trick> Tricks = new List<Trick>
        {
            new Trick { Name = "None", Index = 0, Process = p => 0 },
            new Trick { Name = "Sine", Index = 1, Process = p => (float)Math.Sin(p * Math.PI * 2) },
            new Trick { Name = "Triangle", Index = 2, Process = p => p < 0.5f ? p * 4 - 1 : 3 - p * 4 },
            new Trick { Name = "Saw", Index = 3, Process = p => p * 2 - 1 },
            new Trick { Name = "Square", Index = 4, Process = p => p < 0.5f ? 1 : -1 }
        };
    }
}
