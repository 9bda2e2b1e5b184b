/*
 * Chooses which peaks to sequence next. It takes the best peak of each unsequenced SILAC cluster
 * and of each unsequenced isotope cluster, then merges the two candidate lists by the last
 * intensity of each peak until topx picks are made. The clusters used up by the merge are flagged
 * through SetSequenced, and the picked peaks are returned in merge order.
 */
using BasicLib.Util;

namespace MaxQuant2.Realtime
{
    public class IntensitySortedAnalyzer : RealTimeAnalyzer
    {
        public IntensitySortedAnalyzer(byte multiplicity, string[] labels1, string[] labels2) 
            : base(multiplicity, labels1, labels2)
        {
            
        }

        /// <summary>
        /// Worked example: SILAC last intensities [9, 5], isotope [7], topx 2. 9 beats 7, so SILAC
        /// 0 is taken; then 7 beats 5, so isotope 0 is taken and the loop stops with both counters
        /// at 1. The SILAC cluster of intensity 5 is left unsequenced.
        /// </summary>
        protected override RealTimePeak[] SequencingLogic(int topx)
        {
            // take care of SILAC
            RealTimeSilacCluster[] unsequencedSilacClusters = GetUnsequencedSilacClusters();
            RealTimeSilacCluster[] silacClusers;
            // Both arrays are passed by ref to SortCandidates, and the merge below relies on index
            // i still pairing cluster i with peak i.
            RealTimePeak[] silacPeaks = GetBestPeaks(unsequencedSilacClusters, out silacClusers);
            SortCandidates(ref silacClusers, ref silacPeaks);
            double[] silacIntesnities = new double[silacPeaks.Length];
            for (int i = 0; i < silacIntesnities.Length; i++)
                silacIntesnities[i] = silacPeaks[i].LastIntensity;


            // and then isotope clusters
            RealTimeIsotopeCluster[] unsequencedIsotopeClusters = GetUnsequencedIsotopeClusters();
            RealTimeIsotopeCluster[] isotopeClusters;
            RealTimePeak[] isotopePeaks = GetBestPeaks(unsequencedIsotopeClusters, out isotopeClusters);
            SortCandidates(ref isotopeClusters, ref isotopePeaks);
            double[] isotopeIntensities = new double[isotopePeaks.Length];
            for (int i = 0; i < isotopeIntensities.Length; i++)
                isotopeIntensities[i] = isotopePeaks[i].LastIntensity;
            
            // merge both lists by intensity
            int silacCounter = 0;
            int isotopeCounter = 0;
            System.Collections.Generic.List<int> silacInds = new System.Collections.Generic.List<int>();
            System.Collections.Generic.List<int> isotopeInds = new System.Collections.Generic.List<int>();

            while (silacCounter < silacPeaks.Length || isotopeCounter < isotopePeaks.Length)
            {
                // -1 marks an exhausted list, so the other list's head wins the comparison. Ties
                // go to the isotope candidate because the test is strict.
                double siCurr = -1, isoCurr = -1;
                if (silacCounter < silacPeaks.Length)
                    siCurr = silacIntesnities[silacCounter];
                if (isotopeCounter < isotopePeaks.Length)
                    isoCurr = isotopeIntensities[isotopeCounter];
                if (siCurr > isoCurr)
                {
                    silacInds.Add(silacCounter);
                    // silacInds and isotopeInds grow in step, one entry per pick, with -1 in the
                    // list that did not supply that pick.
                    isotopeInds.Add(-1);
                    silacCounter++;
                }
                else
                {
                    isotopeInds.Add(isotopeCounter);
                    silacInds.Add(-1);
                    isotopeCounter++;
                }

                // silacInds.Count is the total number of picks. The check follows the add, so one
                // peak is still taken when topx is zero or less, if any candidate exists.
                if (silacInds.Count >= topx)
                    break;
            }

            // set what's sequenced
            silacClusers = ArrayUtils.SubArray(silacClusers, silacCounter);
            SetSequenced(silacClusers);
            
            // Each counter is how many leading entries of its list the merge consumed, and that
            // count is what SubArray is given before marking clusters sequenced.
            isotopeClusters = ArrayUtils.SubArray(isotopeClusters, isotopeCounter);
            SetSequenced(isotopeClusters);
            
            // what was actually returned.
            RealTimePeak[] output = new RealTimePeak[silacInds.Count];
            for (int i = 0; i < output.Length; i++)
            {
                output[i] = silacInds[i] >= 0 ? silacPeaks[silacInds[i]] : isotopePeaks[isotopeInds[i]];
            }
            return output;
        }
    }
}
