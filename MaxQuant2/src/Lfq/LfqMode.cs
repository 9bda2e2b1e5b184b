/*
 * Declares LfqMode with None, Lfq and Hybrid, and the MrqminFunc2 delegate.
 */
using BasicLib.Util;
using MaxQuant2.Enums;
using MaxQuant2.Search;

namespace MaxQuant2.Lfq
{
    public enum LfqMode
    {
        None,
        Lfq,
        Hybrid
    }

    public delegate void MrqminFunc2(int ind, double[] a, out double y, double[] dyda, int na, out double sig);
}
