/*
 * Declares spectrum-view types: the HighlightEvent delegate, which receives an Annotation, and the
 * PeakType, Property and SpectrumType enums.
 */
using System.Runtime.CompilerServices;
using MaxQuant2.Data;
using MsLib.Data;

namespace MaxQuant2.Forms.Ms2
{
    public delegate void HighlightEvent(Annotation pa);

    public enum PeakType
    {
        Normal,
        Filtered
    }

    public enum Property
    {
        Annotation,
        Mz,
        Tolerance
    }

    public enum SpectrumType
    {
        Raw,
        Filtered,
        Predicted,
        Aif
    }
}
