/*
 * Registers the block effects under consecutive integer ids and applies one effect to one quarter
 * of a sample block. The constructor fills EffectsLib through Add in a fixed order, and RunFX
 * looks an effect up by id and writes a new array in which only that quarter differs. Pitch
 * effects read the quarter at a changed rate, time effects reverse or repeat it, and slice effects
 * copy a quarter of the untouched original block.
 */
using System;
using System.Collections.Generic;

namespace TriggerFX
{
    public enum TriggerFXCategory
    {
        Pitch,
        Time,
        Slice
    }

    public class TriggerEffect
    {
        public int Index;
        public TriggerFXCategory Category;
        public string TLA;
        public string TLALine2;
        public string FullName;
        public bool SupportsParams;
    }

    /// <summary>
    /// The effects that can be stacked on a quarter of a block. Each changes only its quarter.
    /// </summary>
    public class TriggerFXManager
    {
        /// <summary>
        /// Each key equals its effect's Index, because Add uses the current count as both.
        /// </summary>
        public IDictionary<int, TriggerEffect> EffectsLib = new Dictionary<int, TriggerEffect>();

        public TriggerFXManager()
        {
            // Ids 0 and 1 are the Pitch menu's (SequencerScreen.InsertPitch).
            Add(TriggerFXCategory.Pitch, "TNDN", "", "Pitch down", true);
            Add(TriggerFXCategory.Pitch, "TNUP", "", "Pitch up", true);
            Add(TriggerFXCategory.Time, "REV", "rev", "Reverse");
            Add(TriggerFXCategory.Time, "STU", "1/8", "Stutter");
            // The four slices get ids 4 to 7, and TLALine2 holds the slice number that RunFX
            // parses back.
            for (var i = 1; i <= 4; i++)
            {
                Add(TriggerFXCategory.Slice, "SLC", i.ToString(), "Slice " + i);
            }
        }

        private void Add(TriggerFXCategory category, string tla, string tlaLine2, string fullName, bool supportsParams = false)
        {
            // Ids follow the order of the Add calls, so reordering those calls renumbers the
            // effects.
            var index = EffectsLib.Count;
            EffectsLib.Add(index, new TriggerEffect { Index = index, Category = category, TLA = tla, TLALine2 = tlaLine2, FullName = fullName, SupportsParams = supportsParams });
        }

        /// <summary>
        /// Runs effect id over the quarter of current, returning a new block; original is the
        /// block before any effect ran.
        /// </summary>
        public short[] RunFX(int id, int param, int quarter, short[] current, short[] original)
        {
            var output = (short[])current.Clone();
            // The quarter length comes from integer division, so a remainder is never touched: a
            // block of 10 samples gives quarters of 2 and leaves the last 2 samples unchanged.
            var length = current.Length / 4;
            var start = quarter * length;
            var effect = EffectsLib[id];
            for (var i = 0; i < length; i++)
            {
                switch (effect.Category)
                {
                    case TriggerFXCategory.Pitch:
                        // Id 0 negates param so that the same value lowers the pitch. Param 12
                        // gives a ratio of 2, reading every second sample and wrapping modulo
                        // length so the quarter plays twice; -12 gives 0.5, reading each sample
                        // twice.
                        var ratio = Math.Pow(2, (id == 0 ? -param : param) / 12d);
                        output[start + i] = current[start + (int)(i * ratio) % length];
                        break;
                    case TriggerFXCategory.Time:
                        // Stutter repeats the first eighth of the quarter: with a length of 800,
                        // samples 0 to 99 play eight times. Max(1, …) keeps the modulo off zero
                        // when the quarter is shorter than 8.
                        output[start + i] = effect.TLA == "REV" ? current[start + length - 1 - i] : current[start + i % Math.Max(1, length / 8)];
                        break;
                    case TriggerFXCategory.Slice:
                        var slice = int.Parse(effect.TLALine2) - 1;
                        // Slice 3 reads original from 2 * length, using this block's quarter
                        // length, and Min holds the index at original's last sample when that runs
                        // past its end.
                        output[start + i] = original[Math.Min(original.Length - 1, slice * length + i)];
                        break;
                }
            }
            return output;
        }
    }
}
