/*
 * Records which isotope clusters form one labelled set. Cluster indices and label counts are fixed
 * when one of the three constructors runs. Pattern start offsets and the theoretical correlation
 * are set later through properties. Callers then read indices or offsets as arrays sized by
 * multiplicity. RealTimePeakList.AddSilac stores AaCounts for each cluster it adds, and an empty
 * array there is written to its file as an empty line.
 */
using MaxQuant2.Features;

namespace MaxQuant2.Realtime
{
    /// <summary>
    /// Links up to three isotope clusters, given by index, that form one labelled set, together
    /// with their label counts and correlation scores. Cluster indices not set stay -1.
    /// </summary>
    public class RealTimeSilacCluster
    {
        /// <summary>
        /// Holds the counts of the last pair applied. The single-index constructor sets it to an
        /// empty array.
        /// </summary>
        private readonly int[] aaCounts;
        /// <summary>
        /// Slot 0 is the first-second pair, slot 1 the first-third pair and slot 2 the second-third
        /// pair. It stays null when built from a single index.
        /// </summary>
        private readonly int[][] _aaCountsAll;

        /// <summary>
        /// Kept as a float, so the double setter rounds its value. No constructor sets it, so it
        /// reads 0 until assigned.
        /// </summary>
        private float theorIsotopeCorr;
        private float silacTimeCorr;

        /// <summary>
        /// These offsets stay 0 until the properties set them.
        /// </summary>
        private int isotopePatternStart1;
        private int isotopePatternStart2;
        private int isotopePatternStart3;

        private readonly int isotopeClusterIndex1 = -1;
        private readonly int isotopeClusterIndex2 = -1;
        private readonly int isotopeClusterIndex3 = -1;
        
        // Constructor
        public RealTimeSilacCluster(LabelPair pair)
        {
            this._aaCountsAll = new int[3][];
            this.isotopeClusterIndex1 = pair.Index1;
            this.isotopeClusterIndex2 = pair.Index2;
            this.aaCounts = pair.LabelCounts;
            // A single pair of the first and second clusters stores its counts in slot 0 of
            // _aaCountsAll, as in the three-pair constructor. The other slots stay null.
            _aaCountsAll[0] = pair.LabelCounts;
            this.silacTimeCorr = (float)pair.TimeCorrelation;
        }

        // Constructor
        public RealTimeSilacCluster(LabelPair pair01, LabelPair pair02, LabelPair pair12)
        {
            this._aaCountsAll = new int[3][];
            // Pairs are applied in the order 01, 02, 12, so the last non-null pair decides
            // aaCounts and silacTimeCorr. With pair01 and pair12 both given, aaCounts comes from
            // pair12 and index2 is pair12.Index1. If all three are null, aaCounts stays null and
            // every index stays -1.
            if (pair01 != null)
            {
                this.isotopeClusterIndex1 = pair01.Index1;
                this.isotopeClusterIndex2 = pair01.Index2;
                this.aaCounts = pair01.LabelCounts;
                _aaCountsAll[0] = pair01.LabelCounts;
                this.silacTimeCorr = (float)pair01.TimeCorrelation;
            }
            if (pair02 != null)
            {
                this.isotopeClusterIndex1 = pair02.Index1;
                this.isotopeClusterIndex3 = pair02.Index2;
                this.aaCounts = pair02.LabelCounts;
                _aaCountsAll[1] = pair02.LabelCounts;
                this.silacTimeCorr = (float)pair02.TimeCorrelation;
            }
            if (pair12 != null)
            {
                this.isotopeClusterIndex2 = pair12.Index1;
                this.isotopeClusterIndex3 = pair12.Index2;
                this.aaCounts = pair12.LabelCounts;
                _aaCountsAll[2] = pair12.LabelCounts;
                this.silacTimeCorr = (float)pair12.TimeCorrelation;
            }
        }

        // Constructor
        public RealTimeSilacCluster(int index1)
        {
            // _aaCountsAll stays null here, and index2 and index3 stay -1.
            this.isotopeClusterIndex1 = index1;
            this.aaCounts = new int[0];
        }

        public int IsotopePatternStart1 { get => isotopePatternStart1; set => isotopePatternStart1 = value; }
        public int IsotopePatternStart2 { get => isotopePatternStart2; set => isotopePatternStart2 = value; }
        public int IsotopePatternStart3 { get => isotopePatternStart3; set => isotopePatternStart3 = value; }
       
        /// <summary>
        /// A multiplicity other than 2 or 3 returns only the first index.
        /// </summary>
        public int[] GetIsotopeClusterIndices(byte multiplicity)
        {
            // Multiplicity 3 returns index3 even when no pair set it, in which case it is -1.
            if (multiplicity == 3)
                return new int[3]{
                        this.isotopeClusterIndex1,
                        this.isotopeClusterIndex2,
                        this.isotopeClusterIndex3
                    };

            if (multiplicity == 2)
                return new int[2] { this.isotopeClusterIndex1, this.isotopeClusterIndex2 };

            return new int[1] { this.isotopeClusterIndex1 };
        }


        /// <summary>
        /// Follows the same multiplicity rule as GetIsotopeClusterIndices. Offsets that were never
        /// set come back as 0.
        /// </summary>
        public int[] GetIsotopePatternStart(byte multiplicity)
        {
            if (multiplicity == 3)
                return new int[3] { isotopePatternStart1, isotopePatternStart2, isotopePatternStart3 };

            if (multiplicity == 2)
                return new int[2] { isotopePatternStart1, isotopePatternStart2 };

            return new int[1] { isotopePatternStart1 };
        }

        public int IsotopeClusterindex1 => isotopeClusterIndex1;

        public int IsotopeClusterindex2 => isotopeClusterIndex2;

        public int IsotopeClusterindex3 => isotopeClusterIndex3;

        public double TheorIsotopeCorr { get => theorIsotopeCorr; set => theorIsotopeCorr = (float)value; }

        public double SilacTimeCorr { get => silacTimeCorr; set => silacTimeCorr = (float)value; }

        public int[] AaCounts => aaCounts;

        public int[][] AaCountsAll => _aaCountsAll;
    }
}
