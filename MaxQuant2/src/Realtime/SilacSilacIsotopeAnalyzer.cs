/*
 * Picks up to topx peaks to sequence, filling slots in three tiers: unsequenced SILAC clusters
 * first, then unsequenced isotope clusters within SILAC, then the remaining isotope clusters. Each
 * tier gets a best peak per cluster plus a matching isotope cluster array, sorts both together,
 * and takes only the slots still open. The chosen clusters are marked sequenced before the next
 * tier is queried.
 */
using BasicLib.Util;

namespace MaxQuant2.Realtime
{
    public class SilacSilacIsotopeAnalyzer : RealTimeAnalyzer
    {
        public SilacSilacIsotopeAnalyzer(byte multiplicity, string[] labels1, string[] labels2)
            : base(multiplicity, labels1, labels2) { }

        /// <summary>
        /// The result lists tier-one peaks first, then tier two, then tier three.
        /// </summary>
        protected override RealTimePeak[] SequencingLogic(int topx)
        {
            //first sequence based on completeness: best silac cluster
            RealTimeSilacCluster[] silacClusters1 = GetUnsequencedSilacClusters();

            RealTimeIsotopeCluster[] icluster0;
            var peaks = GetBestPeaks(silacClusters1, out icluster0);
            // Both arrays go by ref together, so icluster0[i] stays paired with peaks[i] for the
            // matching SubArray calls.
            SortCandidates(ref icluster0, ref peaks);

            var topSilacIsos = ArrayUtils.SubArray(
                icluster0, topx);

            var topSilacPeaks = ArrayUtils.SubArray(
                peaks, topx);

            SetSequenced(topSilacIsos);

            // If tier one filled every slot, the later tiers are not queried.
            if (topSilacPeaks.Length == topx)
                return topSilacPeaks;

            var silacClusters2 = GetUnsequencedIsotopeClustersInSilac();

            RealTimeIsotopeCluster[] icluster2;
            var peptides2 = GetBestPeaks(silacClusters2, out icluster2);

            SortCandidates(ref icluster2, ref peptides2);

            // Only open slots are requested. For example, with topx 10 and 7 peaks from tier one,
            // up to 3 come from here.
            var topSilacIsos2 = ArrayUtils.SubArray(
                icluster2, topx - topSilacPeaks.Length);

            var topSilacPeaks2 = ArrayUtils.SubArray(
                peptides2, topx - topSilacPeaks.Length);

            SetSequenced(topSilacIsos2);

            if (topSilacPeaks.Length + topSilacPeaks2.Length == topx)
                return ArrayUtils.Concat(topSilacPeaks, topSilacPeaks2);

            var isoclusters = GetUnsequencedIsotopeClusters();

            RealTimeIsotopeCluster[] icluster1;
            var peptides1 = GetBestPeaks(isoclusters, out icluster1);

            SortCandidates(ref icluster1, ref peptides1);

            // With topx 10 and 7 plus 2 already taken, 1 slot is left.
            var topIsoPeptides = ArrayUtils.SubArray(
                icluster1, topx - topSilacPeaks.Length - topSilacPeaks2.Length);

            var topIsoPeaks = ArrayUtils.SubArray(
                peptides1, topx - topSilacPeaks.Length - topSilacPeaks2.Length);

            SetSequenced(topIsoPeptides);

            return ArrayUtils.Concat(ArrayUtils.Concat(
                topSilacPeaks, topSilacPeaks2), topIsoPeaks);
        }
    }
}
