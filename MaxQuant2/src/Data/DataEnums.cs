/*
 * Declares data-layer choices: LcmsRunType with seven run kinds, QuantMode, RatioEstimation,
 * VisibleData for ms, msms and sim, and the RawFileInitializer delegate, which returns a RawFile.
 */
using Rawfiles;

namespace MaxQuant2.Data
{
    public enum LcmsRunType
    {
        Standard,
        QuantificationOnly,
        AllIonFragmentation,
        ReporterIon,
        Msms3D,
        PseudoMs3Full,
        PseudoMs3Fragmentation
    }

    public enum QuantMode
    {
        All,
        Razor,
        Unique
    }

    public enum RatioEstimation
    {
        Normal,
        LeaveOutIso,
        Linear,
        Plateau
    }

    public delegate RawFile RawFileInitializer();

    public enum VisibleData
    {
        ms,
        msms,
        sim
    }
}
