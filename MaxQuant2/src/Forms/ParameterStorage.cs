/*
 * Declares the serializable BoundUnit enum (amu, mmu, ppm) and NitrogenRule enum (none, odd, even,
 * both).
 */
using System;
using BasicLib.Forms;
using MaxQuant2.Enums;
using MaxQuant2.Work;

namespace MaxQuant2.Forms
{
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
