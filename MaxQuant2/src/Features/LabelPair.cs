namespace MaxQuant2.Features
{
    /// <summary>
    /// Two isotope clusters found to be the same peptide with different labels: the label counts
    /// that explain their mass difference, how well their isotope patterns and elution profiles
    /// agree, their intensity ratio, and the scan shift of the best profile match.
    /// </summary>
    public class LabelPair
    {
        public LabelPair(int index1, int index2, int[] labelCounts, double isotopeCorrelation, double timeCorrelation,
            double ratio, int scanIndexOffset)
        {
            Index1 = index1;
            Index2 = index2;
            LabelCounts = labelCounts;
            IsotopeCorrelation = isotopeCorrelation;
            TimeCorrelation = timeCorrelation;
            Ratio = ratio;
            ScanIndexOffset = scanIndexOffset;
        }

        /// <summary>Index of the first isotope cluster.</summary>
        public int Index1 { get; }
        /// <summary>Index of the second isotope cluster.</summary>
        public int Index2 { get; }
        /// <summary>How many of each labeled amino acid the peptide has.</summary>
        public int[] LabelCounts { get; }
        public double IsotopeCorrelation { get; }
        public double TimeCorrelation { get; }
        public double Ratio { get; }
        public int ScanIndexOffset { get; }

        /// <summary>
        /// True when both pairs explain their mass differences with the same counts of labeled
        /// amino acids.
        /// </summary>
        public bool EqualLabeledAaCounts(LabelPair other)
        {
            if (LabelCounts.Length != other.LabelCounts.Length)
            {
                return false;
            }
            for (int i = 0; i < LabelCounts.Length; i++)
            {
                if (LabelCounts[i] != other.LabelCounts[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
