/*
 * Four RealTimeAnalyzer variants that pick topx peaks for sequencing by filling the slots from
 * tiers of candidates in a fixed order. In each tier, GetBestPeaks turns the unsequenced clusters
 * into parallel arrays of clusters and peaks, SortCandidates reorders both together, SubArray cuts
 * them to the free slots, and SetSequenced marks the chosen clusters before the next tier is
 * queried. SilacAnalyzer draws from SILAC clusters only, SilacIsotopeAnalyzer adds unsequenced
 * isotope clusters, SilacSilacAnalyzer adds isotope clusters inside SILAC clusters, and
 * SilacIsotopeSilacAnalyzer uses all three tiers. Peaks are returned in tier order.
 */
using BasicLib.Util;
using MaxQuant2.Features;

namespace MaxQuant2.Realtime
{
    public class SilacAnalyzer : RealTimeAnalyzer
    {
        public SilacAnalyzer(byte multiplicity, string[] labels1, string[] labels2)
            : base(multiplicity, labels1, labels2)
        {
        }

        /// <summary>
        /// Single tier: the first topx peaks from unsequenced SILAC clusters after sorting, with
        /// their clusters marked as sequenced.
        /// </summary>
        protected override RealTimePeak[] SequencingLogic(int topx)
        {
            RealTimeSilacCluster[] clusters = GetUnsequencedSilacClusters();
            RealTimeSilacCluster[] bestClusters;
            RealTimePeak[] bestPeaks = GetBestPeaks(clusters, out bestClusters);
            SortCandidates(ref bestClusters, ref bestPeaks);

            // Get seqeuncing topn
            bestClusters = bestClusters.SubArray(topx);
            bestPeaks = bestPeaks.SubArray(topx);

            SetSequenced(bestClusters);
            return bestPeaks;
        }
    }

    public class SilacIsotopeAnalyzer : RealTimeAnalyzer
    {
        public SilacIsotopeAnalyzer(byte multiplicity, string[] labels1, string[] labels2) : base(multiplicity, labels1, labels2)
        {
        }

        protected override RealTimePeak[] SequencingLogic(int topx)
        {
            RealTimeSilacCluster[] clusters = GetUnsequencedSilacClusters();
            RealTimeSilacCluster[] bestClusters;
            RealTimePeak[] bestPeaks = GetBestPeaks(clusters, out bestClusters);
            SortCandidates(ref bestClusters, ref bestPeaks);

            // Get seqeuncing topn
            bestClusters = bestClusters.SubArray(topx);
            bestPeaks = bestPeaks.SubArray(topx);

            SetSequenced(bestClusters);

            // Stops here when the SILAC tier filled every slot; otherwise isotope clusters fill
            // the rest.
            if (bestPeaks.Length == topx) return bestPeaks;

            RealTimeIsotopeCluster[] clusters2 = GetUnsequencedIsotopeClusters();
            RealTimeIsotopeCluster[] bestClusters2;
            RealTimePeak[] bestPeaks2 = GetBestPeaks(clusters2, out bestClusters2);
            SortCandidates(ref bestClusters2, ref bestPeaks2);

            // For example, topx 10 with 7 SILAC peaks leaves 3 slots for isotope clusters.
            int newTop = topx - bestPeaks.Length;

            // Get seqeuncing topn
            bestClusters2 = bestClusters2.SubArray(newTop);
            bestPeaks2 = bestPeaks2.SubArray(newTop);

            // Marks only the clusters chosen in this tier; the first tier's clusters were already
            // marked above.
            SetSequenced(bestClusters2);

            return ArrayUtils.Concat(bestPeaks, bestPeaks2);
        }
    }

    public class SilacIsotopeSilacAnalyzer : RealTimeAnalyzer
    {
        public SilacIsotopeSilacAnalyzer(byte multiplicity, string[] labels1, string[] labels2) : base(multiplicity, labels1, labels2)
        {
        }

        protected override RealTimePeak[] SequencingLogic(int topx)
        {
            RealTimeSilacCluster[] clusters = GetUnsequencedSilacClusters();
            RealTimeIsotopeCluster[] bestClusters;
            RealTimePeak[] bestPeaks = GetBestPeaks(clusters, out bestClusters);
            SortCandidates(ref bestClusters, ref bestPeaks);

            // Get seqeuncing topn
            bestClusters = bestClusters.SubArray(topx);
            bestPeaks = bestPeaks.SubArray(topx);

            SetSequenced(bestClusters);

            if (bestPeaks.Length == topx) return bestPeaks;

            RealTimeIsotopeCluster[] clusters2 = GetUnsequencedIsotopeClusters();
            RealTimeIsotopeCluster[] bestClusters2;
            RealTimePeak[] bestPeaks2 = GetBestPeaks(clusters2, out bestClusters2);
            SortCandidates(ref bestClusters2, ref bestPeaks2);

            // Get seqeuncing topn
            int newTop = topx - bestPeaks.Length;
            bestClusters2 = bestClusters2.SubArray(newTop);
            bestPeaks2 = bestPeaks2.SubArray(newTop);

            SetSequenced(bestClusters2);

            // The third tier, isotope clusters inside SILAC clusters, is queried only when the
            // first two tiers together left free slots.
            if (bestPeaks.Length + bestPeaks2.Length == topx) return ArrayUtils.Concat(bestPeaks, bestPeaks2);

            RealTimeIsotopeCluster[] clusters3 = GetUnsequencedIsotopeClustersInSilac();
            RealTimeIsotopeCluster[] bestClusters3;
            RealTimePeak[] bestPeaks3 = GetBestPeaks(clusters3, out bestClusters3);
            SortCandidates(ref bestClusters3, ref bestPeaks3);

            // Get seqeuncing topn
            newTop = topx - bestPeaks.Length - bestPeaks2.Length;

            // Slots left after two tiers: for example, topx 10 with 6 and then 2 peaks leaves 2.
            bestClusters3 = bestClusters3.SubArray(newTop);
            bestPeaks3 = bestPeaks3.SubArray(newTop);

            SetSequenced(bestClusters3);

            return ArrayUtils.Concat(ArrayUtils.Concat(bestPeaks, bestPeaks2), bestPeaks3);
        }
    }

    public class SilacSilacAnalyzer : RealTimeAnalyzer
    {
        public SilacSilacAnalyzer(byte multiplicity, string[] labels1, string[] labels2) : base(multiplicity, labels1, labels2)
        {
        }

        protected override RealTimePeak[] SequencingLogic(int topx)
        {
            RealTimeSilacCluster[] clusters = GetUnsequencedSilacClusters();
            RealTimeIsotopeCluster[] bestClusters;
            RealTimePeak[] bestPeaks = GetBestPeaks(clusters, out bestClusters);
            SortCandidates(ref bestClusters, ref bestPeaks);

            // Get seqeuncing topn
            bestClusters = bestClusters.SubArray(topx);
            bestPeaks = bestPeaks.SubArray(topx);

            SetSequenced(bestClusters);

            // Works as in SilacIsotopeAnalyzer, except that the second tier draws from isotope
            // clusters inside SILAC clusters.
            if (bestPeaks.Length == topx) return bestPeaks;

            RealTimeIsotopeCluster[] clusters2 = GetUnsequencedIsotopeClustersInSilac();
            RealTimeIsotopeCluster[] bestClusters2;
            RealTimePeak[] bestPeaks2 = GetBestPeaks(clusters2, out bestClusters2);
            SortCandidates(ref bestClusters2, ref bestPeaks2);

            int newTop = topx - bestPeaks.Length;

            // Get seqeuncing topn
            bestClusters2 = bestClusters2.SubArray(newTop);
            bestPeaks2 = bestPeaks2.SubArray(newTop);

            SetSequenced(bestClusters2);

            return ArrayUtils.Concat(bestPeaks, bestPeaks2);
        }
    }
}
