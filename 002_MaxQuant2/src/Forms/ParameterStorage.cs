using System;
using BasicLib.FastaParser;
using BasicLib.Forms;
using BasicLib.Forms.Edit;
using BasicLib.Forms.Support;
using MaxQuant2.Enums;
using MaxQuant2.Work;

namespace MaxQuant2.Forms
{
    /// <summary>
    /// Enums serialize as their integer value, so member order must stay fixed.
    /// </summary>
    [Serializable]
    public enum BoundUnit
    {
        amu,
        mmu,
        ppm
    }

    [Serializable]
    public enum NitrogenRule
    {
        none,
        odd,
        even,
        both
    }
}
