/*
 * Estimates how uncertain a multiplet's neutral monoisotopic mass is by bootstrapping. Each
 * centroid point of every cluster member is turned into a neutral mass, moved back to the
 * monoisotope by its isotope number, and corrected by the cluster's mass shift. These masses are
 * averaged with intensity weights over a resampled set, and repeating this 150 times gives the
 * spread stored as the mass error. Peaks come either from a caller's SlimPeak2 map or from a Peak
 * map filled once from the peak list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MaxQuant2.Features {
    using BasicLib.Util;
    using MsLib;
    using MsLib.Mol;
    using MaxQuant2.Data;
    using Utils.Util;

    public static class MassCalc {
        /// <summary>
        /// The mass and intensity lists are rebuilt the same way on every call, so only the
        /// resampling makes the 150 estimates differ. The peaks map must hold every member of every
        /// referenced cluster, or the lookup throws.
        /// </summary>
        public static double GetMassErrorEstimate(int[] isoClusterIndices, int[] isotopePatternStart, double[] massShifts, IsotopeCluster[] isotopeClusters, IPeakListLayer peakList, Dictionary<int, SlimPeak2> peaks) {
            double[] massEstimate = new double[150];
            for (int j = 0; j < 150; j++) {
                massEstimate[j] = GetFullIsotopePatternMassEstimateBootstrap(isoClusterIndices, isotopePatternStart, massShifts, isotopeClusters, peaks);
            }
            double meanMassEstimate = 0;
            for (int j = 0; j < 150; j++) {
                meanMassEstimate += massEstimate[j];
            }
            meanMassEstimate /= 150;
            double varMassEstimate = 0;
            for (int j = 0; j < 150; j++) {
                varMassEstimate += (meanMassEstimate - massEstimate[j])*(meanMassEstimate - massEstimate[j]);
            }
            varMassEstimate /= 150;
            // The sum is divided by 150, not 149, so after the square root the value is the
            // population standard deviation of the estimates, not a variance.
            varMassEstimate = Math.Sqrt(varMassEstimate);
            return varMassEstimate;
        }

        public static double GetMassErrorEstimate(int[] isoClusterIndices, int[] isotopePatternStart, double[] massShifts, IsotopeCluster[] isotopeClusters, IPeakListLayer peakList) {
            double[] massEstimate = new double[150];
            // Fetching the peaks once here lets all 150 rounds read the same map instead of going
            // back to the peak list each time.
            Dictionary<int, Peak> peaks = GetPeaks(isoClusterIndices, isotopeClusters, isotopePatternStart, peakList);
            for (int j = 0; j < 150; j++) {
                massEstimate[j] = GetFullIsotopePatternMassEstimateBootstrap(isoClusterIndices, isotopePatternStart, massShifts, isotopeClusters, peaks);
            }
            double meanMassEstimate = 0;
            for (int j = 0; j < 150; j++) {
                meanMassEstimate += massEstimate[j];
            }
            meanMassEstimate /= 150;
            double varMassEstimate = 0;
            for (int j = 0; j < 150; j++) {
                varMassEstimate += (meanMassEstimate - massEstimate[j]) * (meanMassEstimate - massEstimate[j]);
            }
            varMassEstimate /= 150;
            varMassEstimate = Math.Sqrt(varMassEstimate);
            return varMassEstimate;
        }

        private static Dictionary<int, Peak> GetPeaks(IList<int> isoClusterIndices, IList<IsotopeCluster> isotopeClusters, IList<int> isotopePatternStart, IPeakListLayer peakList) {
            IEnumerable<int> allIndices = GetAllPeakIndices(isoClusterIndices, isotopeClusters, isotopePatternStart);
            Dictionary<int, Peak> peaksH = new Dictionary<int, Peak>();
            foreach (int index in allIndices) {
                // A peak index can appear in more than one cluster. The check keeps Dictionary.Add
                // from throwing on the repeat and fetches each peak only once.
                if (!peaksH.ContainsKey(index)) {
                    Peak peak = peakList.GetPeak(index);
                    peaksH.Add(index, peak);
                }
            }
            return peaksH;
        }
        /// <summary>
        /// Every member is taken, also those below the monoisotope, because the fallback pass uses
        /// them when no member lies at or above it.
        /// </summary>
        private static IEnumerable<int> GetAllPeakIndices(IList<int> isoClusterIndices, IList<IsotopeCluster> isotopeClusters, IList<int> isotopePatternStart) {
            List<int> peakIndices = new List<int>();
            for (int i = 0; i < isoClusterIndices.Count; i++) {
                // A negative entry marks a slot with no cluster and is skipped, as in the estimate
                // methods, so those slots add no peaks.
                if (isoClusterIndices[i] < 0) continue;
                IsotopeCluster clust = isotopeClusters[isoClusterIndices[i]];
                for (int j = 0; j < clust.Count; j++) { // j=0 is mono iso!!!                   
                    peakIndices.Add(clust.Members[j]);       
                }
            }
            return peakIndices.ToArray();
        }

        /// <summary>
        /// The three lists share the cluster position i: isoClusterIndices[i] picks the cluster,
        /// isotopePatternStart[i] is the isotope number of its first member, and massShifts[i] is
        /// subtracted from every mass of that cluster.
        /// </summary>
        internal static double GetFullIsotopePatternMassEstimateBootstrap(IList<int> isoClusterIndices, IList<int> isotopePatternStart, IList<double> massShifts, IList<IsotopeCluster> isotopeClusters, IDictionary<int, Peak> peaks) {
            List<double> allMasses = new List<double>();
            List<double> allIntensities = new List<double>();
            for (int i = 0; i < isoClusterIndices.Count; i++) {
                if (isoClusterIndices[i] < 0) continue;
                IsotopeCluster clust = isotopeClusters[isoClusterIndices[i]];
                int charge = clust.Charge;
                for (int j = 0; j < clust.Count; j++) { // j=0 is mono iso!!!
                    // A member whose isotope number j + start is negative lies below the
                    // monoisotope and is left out of this first pass.
                    if (j + isotopePatternStart[i] < 0) continue;
                    int index2Peak = clust.Members[j];
                    Peak curPeak = peaks[index2Peak];
                    for (int k = 0; k < curPeak.Count; k++) {
                        allIntensities.Add(curPeak.OrigIntensityProfile[k]);
                        double mz = curPeak.CenterMz[k];
                        // The proton mass is removed and the result multiplied by the charge. For
                        // m/z 500.5 at charge 2 this gives (500.5 - 1.00728) * 2 = 998.98544.
                        double m = (mz - MolUtil.MassProton) * charge;
                        // The average difference for isotope number j + start is subtracted, so
                        // points from every member estimate the same monoisotopic mass and can be
                        // averaged together.
                        allMasses.Add(m - MolUtil.GetAverageDifferenceToMonoisotope(m, j+isotopePatternStart[i]) - massShifts[i]);
                    }
                }
            }
            // The fallback below runs only when no point at or above the monoisotope was
            // collected, for example when every member has a negative isotope number.
            if (allMasses.Count > 0) {
                return BootstrapWeightedMean(allMasses.ToArray(), allIntensities.ToArray());
            } else {
                // no monisotope observed
                for (int i = 0; i < isoClusterIndices.Count; i++) {
                    if (isoClusterIndices[i] < 0) continue;
                    IsotopeCluster clust = isotopeClusters[isoClusterIndices[i]];
                    int charge = clust.Charge;
                    for (int j = 0; j < clust.Count; j++) { // j=0 is mono iso!!!
                        int index2Peak = clust.Members[j];
                        Peak curPeak = peaks[index2Peak];
                        for (int k = 0; k < curPeak.Count; k++) {
                            allIntensities.Add(curPeak.OrigIntensityProfile[k]);
                            double mz = curPeak.CenterMz[k];
                            double m = (mz - MolUtil.MassProton) * charge;
                            // Here the one-isotope difference is multiplied by j + start, so a
                            // member at isotope number -1 has one difference added instead of
                            // subtracted.
                            allMasses.Add(m-(j+isotopePatternStart[i])*MolUtil.GetAverageDifferenceToMonoisotope(m, 1) - massShifts[i]);
                        }
                    }
                }
                return BootstrapWeightedMean(allMasses.ToArray(), allIntensities.ToArray());
            }

        }

        /// <summary>
        /// Does the same work as the Peak overload but reads points through SlimPeak2.GetIntensity
        /// and GetMz. A change to one overload needs the matching change in the other so both give
        /// the same estimate.
        /// </summary>
        internal static double GetFullIsotopePatternMassEstimateBootstrap(IList<int> isoClusterIndices, IList<int> isotopePatternStart, IList<double> massShifts, IList<IsotopeCluster> isotopeClusters, IDictionary<int, SlimPeak2> peaks) {
            List<double> allMasses = new List<double>();
            List<double> allIntensities = new List<double>();
            for (int i = 0; i < isoClusterIndices.Count; i++) {
                if (isoClusterIndices[i] < 0) continue;
                IsotopeCluster clust = isotopeClusters[isoClusterIndices[i]];
                int charge = clust.Charge;
                for (int j = 0; j < clust.Count; j++) { // j=0 is mono iso!!!
                    // Same rule as the Peak overload: points below the monoisotope wait for the
                    // fallback pass.
                    if (j + isotopePatternStart[i] < 0) continue;
                    int index2Peak = clust.Members[j];
                    SlimPeak2 curPeak = peaks[index2Peak];
                    for (int k = 0; k < curPeak.Count; k++) {
                        allIntensities.Add(curPeak.GetIntensity(k));
                        double mz = curPeak.GetMz(k);
                        double m = (mz - MolUtil.MassProton) * charge;
                        allMasses.Add(m - MolUtil.GetAverageDifferenceToMonoisotope(m, j + isotopePatternStart[i]) - massShifts[i]);
                    }
                }
            }
            if (allMasses.Count > 0) {
                return BootstrapWeightedMean(allMasses.ToArray(), allIntensities.ToArray());
            } else {
                // no monisotope observed
                for (int i = 0; i < isoClusterIndices.Count; i++) {
                    if (isoClusterIndices[i] < 0) continue;
                    IsotopeCluster clust = isotopeClusters[isoClusterIndices[i]];
                    int charge = clust.Charge;
                    for (int j = 0; j < clust.Count; j++) { // j=0 is mono iso!!!
                        int index2Peak = clust.Members[j];
                        SlimPeak2 curPeak = peaks[index2Peak];
                        for (int k = 0; k < curPeak.Count; k++) {
                            allIntensities.Add(curPeak.GetIntensity(k));
                            double mz = curPeak.GetMz(k);
                            double m = (mz - MolUtil.MassProton) * charge;
                            // The fallback uses the same linear shift by j + start one-isotope
                            // differences as the Peak overload.
                            allMasses.Add(m - (j + isotopePatternStart[i]) * MolUtil.GetAverageDifferenceToMonoisotope(m, 1) - massShifts[i]);
                        }
                    }
                }
                return BootstrapWeightedMean(allMasses.ToArray(), allIntensities.ToArray());
            }
        }


        /// <summary>
        /// Writes the bootstrap standard deviation into c.MassError. It uses the multiplet's own
        /// cluster indices, pattern starts and mass differences as the parallel lists, and the
        /// clusters held by the peak list.
        /// </summary>
        internal static void SetMassError(Multiplet c, IPeakListLayer peakList, Dictionary<int, SlimPeak2> peaks) {
            c.MassError = GetMassErrorEstimate(c.IsotopeClusterIndices, c.IsotopePatternStarts, c.MassDiffs, peakList.IsotopeClusters, peakList, peaks);
        }

        private static double BootstrapWeightedMean(IList<double> x, IList<double> weights) {
            // The same index array is applied to both lists, so each resampled mass keeps its own
            // intensity as its weight.
            int[] boots = ArrayUtil.GetBootstrapIndices(x.Count);
            return WeightedMean(BasicLib.Util.ArrayUtils.SubArray(x, boots), BasicLib.Util.ArrayUtils.SubArray(weights, boots));
        }

        private static double WeightedMean(IList<double> x, IList<double> weights) {
            double sumW = 0;
            double mean = 0;
            for (int i = 0; i < x.Count; i++) {
                mean += x[i] * weights[i];
                sumW += weights[i];
            }
            // Masses 1000.0 and 1000.2 with weights 3 and 1 give (3000.0 + 1000.2) / 4 = 1000.05.
            // If the weights sum to zero, the division gives NaN or infinity rather than throwing.
            return mean / sumW;
        }

    }

}
