/*
 * Lists filter effects, a parallel set of two-letter short names in matching order, and a menu
 * callback delegate.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace selbevex
{
    public enum FilterDo {LowPass, HighPass, RateCrush, BitCrush, Clipper}
    public enum FilterShort{LP, HP, RC, BC, CL}
    public delegate void MenuAction(int actionArg);
}
