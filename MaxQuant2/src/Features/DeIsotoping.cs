using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BasicLib.Util;
using MaxQuant2.Data;

namespace MaxQuant2.Features
{
    /// <summary>
    /// Groups the peaks of a peak list into isotope clusters: peaks that elute together and lie
    /// one isotope spacing (1.00335 Da divided by the charge) apart in m/z.
    /// </summary>
    public static class DeIsotoping
    {
        /// <summary>The mass difference between 13C and 12C.</summary>
        public const double isotopeSpacing = 1.0033548378;

        /// <summary>
        /// Finds the isotope clusters among the peaks whose apex lies between minTime and maxTime
        /// (NaN for no limit) and stores them in the peak list. Two peaks are neighbours in a
        /// cluster when their m/z differ by the isotope spacing for a charge within the
        /// tolerance given in ppm, their time ranges overlap and their intensity profiles
        /// correlate by at least the time correlation. Each cluster is a chain of neighbours of
        /// one charge, from the lowest m/z up, that ends where the intensity rises again by more
        /// than the valley factor after falling, and whose intensities agree with the isotope
        /// pattern of an average peptide of its mass at least by the theoretical isotope
        /// correlation.
        /// </summary>
        public static void FindIsotopeClusters(int minCharge, byte maxCharge, double timeCorrelation, double valleyFactor,
            IPeakListLayer peakList, string dataPath, ref BinaryReader dataReader, IRawFileLayer rawFile,
            int[] tmpFilePosArray, float[] tmpTimes, double ppmTol, double minTime, double maxTime,
            double theorIsotopeCorrelation)
        {
            int n = peakList.Count;
            double[] mz = peakList.CenterMz ?? new double[0];
            float[] intensities = peakList.Intensities ?? new float[0];
            float[] minTimes = peakList.MinTimes ?? new float[0];
            float[] maxTimes = peakList.MaxTimes ?? new float[0];
            n = Math.Min(n, mz.Length);
            int[] order = ArrayUtils.Order(mz.SubArray(0, n));
            var valid = new bool[n];
            for (int i = 0; i < n; i++)
            {
                float apex = tmpTimes != null && i < tmpTimes.Length ? tmpTimes[i] : (minTimes[i] + maxTimes[i]) / 2;
                valid[i] = (double.IsNaN(minTime) || apex >= minTime) && (double.IsNaN(maxTime) || apex <= maxTime);
            }
            var profiles = new Dictionary<int, Peak>();
            Func<int, Peak> peak = i =>
            {
                if (!profiles.TryGetValue(i, out Peak p))
                {
                    p = peakList.GetPeak(i);
                    profiles.Add(i, p);
                }
                return p;
            };
            var taken = new bool[n];
            var clusters = new List<int[]>();
            var charges = new List<byte>();
            for (int a = 0; a < order.Length; a++)
            {
                // Chains only run upwards in m/z, so the peak before this one is not needed again.
                if (a > 0 && profiles.TryGetValue(order[a - 1], out Peak done))
                {
                    done.Dispose();
                    profiles.Remove(order[a - 1]);
                }
                int start = order[a];
                if (!valid[start] || taken[start])
                {
                    continue;
                }
                int[] best = new[] { start };
                byte bestCharge = 0;
                for (int charge = maxCharge; charge >= minCharge; charge--)
                {
                    var chain = new List<int> { start };
                    int current = start;
                    bool falling = false;
                    for (int b = a + 1; b < order.Length; b++)
                    {
                        int next = order[b];
                        double target = mz[current] + isotopeSpacing / charge;
                        double tol = target * ppmTol * 1e-6;
                        if (mz[next] > target + tol)
                        {
                            break;
                        }
                        if (!valid[next] || taken[next] || mz[next] < target - tol)
                        {
                            continue;
                        }
                        if (minTimes[next] > maxTimes[current] || maxTimes[next] < minTimes[current])
                        {
                            continue;
                        }
                        if (Correlation(peak(current), peak(next)) < timeCorrelation)
                        {
                            continue;
                        }
                        if (intensities[next] < intensities[current])
                        {
                            falling = true;
                        }
                        else if (falling && intensities[next] > valleyFactor * intensities[current])
                        {
                            break;
                        }
                        chain.Add(next);
                        current = next;
                    }
                    if (chain.Count <= best.Length)
                    {
                        continue;
                    }
                    FitPattern(chain, charge, mz, intensities, out double corr);
                    if (corr >= theorIsotopeCorrelation)
                    {
                        best = chain.ToArray();
                        bestCharge = (byte)charge;
                    }
                }
                if (best.Length < 2)
                {
                    continue;
                }
                foreach (int i in best)
                {
                    taken[i] = true;
                }
                clusters.Add(best);
                charges.Add(bestCharge);
            }
            foreach (Peak p in profiles.Values)
            {
                p.Dispose();
            }
            RegisterIsotopeClusters(rawFile, minCharge, maxCharge, peakList, clusters, charges.ToArray(), tmpTimes);
        }

        /// <summary>
        /// Stores the clusters, given as peak indices, in the peak list: the cluster objects with
        /// their elution times and intensities, the cluster of every peak (-1 for none) and the
        /// clusters of each charge.
        /// </summary>
        public static void RegisterIsotopeClusters(IRawFileLayer rawFile, int minCharge, byte maxCharge, IPeakListLayer layer,
            IList<int[]> clusters, byte[] charges, float[] tmpTimes)
        {
            var result = new IsotopeCluster[clusters.Count];
            var peakToCluster = ArrayUtils.FillArray(-1, layer.Count);
            var byCharge = new List<int>[maxCharge + 1];
            for (int z = 0; z <= maxCharge; z++)
            {
                byCharge[z] = new List<int>();
            }
            for (int c = 0; c < clusters.Count; c++)
            {
                int[] members = clusters[c].OrderBy(i => layer.CenterMz[i]).ToArray();
                var ic = new IsotopeCluster(members, charges[c],
                    FitPattern(members, charges[c], layer.CenterMz, layer.Intensities, out double corr));
                double sum = 0;
                double rt = 0;
                float rtMin = float.MaxValue;
                float rtMax = float.MinValue;
                foreach (int m in members)
                {
                    float intensity = layer.Intensities[m];
                    float apex = tmpTimes != null && m < tmpTimes.Length
                        ? tmpTimes[m]
                        : (layer.MinTimes[m] + layer.MaxTimes[m]) / 2;
                    sum += intensity;
                    rt += intensity * apex;
                    rtMin = Math.Min(rtMin, layer.MinTimes[m]);
                    rtMax = Math.Max(rtMax, layer.MaxTimes[m]);
                    peakToCluster[m] = c;
                }
                ic.Intensity = (float)sum;
                ic.RetentionTime = sum > 0 ? (float)(rt / sum) : (rtMin + rtMax) / 2;
                ic.RetentionTimeMin = rtMin;
                ic.RetentionTimeMax = rtMax;
                ic.MixtureB = rawFile.GetMixtureBFromRt(ic.RetentionTime);
                result[c] = ic;
                if (charges[c] <= maxCharge)
                {
                    byCharge[charges[c]].Add(c);
                }
            }
            layer.IsotopeClusters = result;
            layer.IsotopeClusterIndices = peakToCluster;
            layer.IsoClusterIdsByCharge = byCharge.Select(l => l.ToArray()).ToArray();
        }

        /// <summary>
        /// Places the isotope pattern of an average peptide of the mass on the intensities of the
        /// peaks: the isotope number of the first peak (negative where it lies below the
        /// monoisotopic peak), and in corr how well the two agree.
        /// </summary>
        public static int FitPattern(IList<int> peaks, int charge, IList<double> mz, IList<float> intensities, out double corr)
        {
            double mass = (mz[peaks[0]] - MsLib.Mol.MolUtil.MassProton) * charge;
            double[][] pattern = MsLib.Mol.MolUtil.GetAverageIsotopePattern(mass, true);
            double[] measured = peaks.Select(i => (double)intensities[i]).ToArray();
            return BasicLib.Num.NumUtils.Fit(pattern[1], measured, out corr);
        }

        /// <summary>
        /// Whether an m/z difference is the isotope spacing for one of the charges, within the
        /// error whose square is given.
        /// </summary>
        public static bool FitsMassDifference(double delta, double errSquared, int minCharge, int maxCharge, double mz)
        {
            double err = Math.Sqrt(errSquared);
            for (int charge = minCharge; charge <= maxCharge; charge++)
            {
                if (Math.Abs(delta - isotopeSpacing / charge) <= err)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The chain of peaks, from peak i up in m/z, that are one isotope spacing apart for the
        /// charge within the tolerance in ppm and whose correlation with the previous link
        /// (cors[later][earlier]) reaches the threshold; it ends where the intensity rises again
        /// by more than the valley factor after falling.
        /// </summary>
        public static int[] GetMatches(int charge, int i, double correlationThreshold, float[][] cors, double[] mz,
            float[] intensities, double valleyFactor, double ppmTol)
        {
            var chain = new List<int> { i };
            int current = i;
            bool falling = false;
            for (int j = i + 1; j < mz.Length; j++)
            {
                double target = mz[current] + isotopeSpacing / charge;
                double tol = target * ppmTol * 1e-6;
                if (mz[j] > target + tol)
                {
                    break;
                }
                if (mz[j] < target - tol || cors[j][current] < correlationThreshold)
                {
                    continue;
                }
                if (intensities[j] < intensities[current])
                {
                    falling = true;
                }
                else if (falling && intensities[j] > valleyFactor * intensities[current])
                {
                    break;
                }
                chain.Add(j);
                current = j;
            }
            return chain.ToArray();
        }

        /// <summary>The Pearson correlation of the intensity profiles of two peaks over their common scans.</summary>
        public static double Correlation(Peak p1, Peak p2)
        {
            var x = new List<double>();
            var y = new List<double>();
            for (int i = 0; i < p1.Count; i++)
            {
                float other = p2.GetIntensityAtScanIndex(p1.ScanIndex[i], out double mz);
                if (!float.IsNaN(other))
                {
                    x.Add(p1.OrigIntensityProfile[i]);
                    y.Add(other);
                }
            }
            if (x.Count < 2)
            {
                return x.Count == 1 && p1.Count == 1 && p2.Count == 1 ? 1 : 0;
            }
            double mx = x.Average();
            double my = y.Average();
            double sxy = 0, sxx = 0, syy = 0;
            for (int i = 0; i < x.Count; i++)
            {
                sxy += (x[i] - mx) * (y[i] - my);
                sxx += (x[i] - mx) * (x[i] - mx);
                syy += (y[i] - my) * (y[i] - my);
            }
            return sxx > 0 && syy > 0 ? sxy / Math.Sqrt(sxx * syy) : 0;
        }
    }
}
