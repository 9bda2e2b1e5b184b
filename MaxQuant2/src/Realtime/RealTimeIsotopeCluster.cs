namespace MaxQuant2.Realtime
{
    /// <summary>
    /// The peaks (indices into the analyzer's current peaks, ordered by m/z) that form one isotope
    /// pattern of the given charge. SilacClusterIndex and Uid stay -1 until the cluster is part of
    /// a labelled set or sequenced.
    /// </summary>
    public class RealTimeIsotopeCluster
    {
        public RealTimeIsotopeCluster(int[] members, int charge)
        {
            Members = members;
            Charge = charge;
            SilacClusterIndex = -1;
            Uid = -1;
        }

        public int[] Members { get; }
        public int Charge { get; }
        public int SilacClusterIndex { get; set; }
        public int Uid { get; set; }

        /// <summary>
        /// How far the pattern is from the averagine pattern, as fitted; and the isotope the first
        /// member stands for.
        /// </summary>
        public double IsotopeCorrelation { get; set; }
        public int IsotopePatternStart { get; set; }
    }
}
