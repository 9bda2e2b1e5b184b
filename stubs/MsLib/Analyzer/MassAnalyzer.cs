// Stand-in for MsLib.Analyzer.MassAnalyzer (maker's library, not available): the kinds of mass
// analyzers that record MS/MS spectra, each with default settings for matching its fragment peaks.
using MsLib.Enums;

namespace MsLib.Analyzer
{
    public class MassAnalyzer
    {
        private MassAnalyzer(string name, int index, MassAnalyzerEnum? value, int topx, double tolerance, bool inPpm,
            bool deisotope, bool higherCharges, bool losses)
        {
            Name = name;
            Index = index;
            Value = value;
            TopxDefault = topx;
            ToleranceDefault = tolerance;
            InPpmDefault = inPpm;
            DeisotopeDefault = deisotope;
            HigherChargesDefault = higherCharges;
            WaterDefault = losses;
            AmmoniaDefault = losses;
            DependentLossesDefault = losses;
        }

        public static readonly MassAnalyzer ftms = new MassAnalyzer("FTMS", 0, MassAnalyzerEnum.FTMS, 12, 20, true, true, true, true);
        public static readonly MassAnalyzer itms = new MassAnalyzer("ITMS", 1, MassAnalyzerEnum.ITMS, 8, 0.5, false, false, true, true);
        public static readonly MassAnalyzer tof = new MassAnalyzer("TOF", 2, MassAnalyzerEnum.TOFMS, 10, 40, true, true, true, true);
        public static readonly MassAnalyzer unknown = new MassAnalyzer("Unknown", 3, null, 8, 0.5, false, false, true, true);

        /// <summary>
        /// Every analyzer, each at the position of its Index.
        /// </summary>
        public static readonly MassAnalyzer[] AllMassAnalyzers = {ftms, itms, tof, unknown};

        public string Name { get; }
        public int Index { get; }

        /// <summary>
        /// The analyzer as recorded in raw files; null for unknown.
        /// </summary>
        public MassAnalyzerEnum? Value { get; }

        public int TopxDefault { get; }
        public double ToleranceDefault { get; }
        public bool InPpmDefault { get; }
        public bool DeisotopeDefault { get; }
        public bool HigherChargesDefault { get; }
        public bool WaterDefault { get; }
        public bool AmmoniaDefault { get; }
        public bool DependentLossesDefault { get; }

        /// <summary>
        /// The analyzer that recorded a scan; FTICR counts as FTMS and others as unknown.
        /// </summary>
        public static MassAnalyzer FromEnum(MassAnalyzerEnum value)
        {
            if (value == MassAnalyzerEnum.FTICRMS) return ftms;
            foreach (MassAnalyzer a in AllMassAnalyzers)
            {
                if (a.Value == value) return a;
            }
            return unknown;
        }

        /// <summary>
        /// The analyzer of the name, in any case; unknown for other names.
        /// </summary>
        public static MassAnalyzer FromName(string name)
        {
            foreach (MassAnalyzer a in AllMassAnalyzers)
            {
                if (string.Equals(a.Name, name, System.StringComparison.OrdinalIgnoreCase)) return a;
            }
            return unknown;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
