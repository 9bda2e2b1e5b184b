using System;
using System.Collections.Generic;
using System.Linq;
using MaxQuant2.Data;

namespace MaxQuant2.Features
{
    /// <summary>
    /// Ratios between the labeled forms of a peptide. Each form is turned into a sparse vector of
    /// intensities keyed by (isotope number, MS1 scan index); the isotope axis is convolved with
    /// the isotope pattern of the atoms the other labels add, so that the forms describe equal
    /// compositions. The ratio of form j to form k is the least-squares factor that maps the
    /// vector of k onto that of j.
    /// </summary>
    public static class RatioCalculation
    {
        private const double isotopeSpacing = 1.0033548378;

        /// <summary>
        /// The vectors of the forms given by their isotope masses (neutral), intensity profiles and
        /// scan indices; npoints[k] receives the number of points that went into vector k.
        /// </summary>
        public static Dictionary<Tuple<int, int>, double>[] Vectorize(double[][] masses, float[][][] intensities,
            int[][][] scanIndices, int charge, double[][][] diffDistrs, int[] npoints)
        {
            var result = new Dictionary<Tuple<int, int>, double>[masses.Length];
            for (int k = 0; k < masses.Length; k++)
            {
                var v = new Dictionary<Tuple<int, int>, double>();
                int n = 0;
                if (masses[k] != null && masses[k].Length > 0)
                {
                    double m0 = masses[k].Min();
                    for (int i = 0; i < masses[k].Length; i++)
                    {
                        int iso = (int)Math.Round((masses[k][i] - m0) / isotopeSpacing);
                        for (int j = 0; j < intensities[k][i].Length; j++)
                        {
                            Add(v, iso, scanIndices[k][i][j], intensities[k][i][j]);
                            n++;
                        }
                    }
                }
                if (npoints != null && k < npoints.Length)
                {
                    npoints[k] = n;
                }
                result[k] = Convolute(v, diffDistrs != null && k < diffDistrs.Length ? diffDistrs[k] : null, 0);
            }
            return result;
        }

        /// <summary>The ratio of the second to the first cluster of a labeling pair, and the scan shift used.</summary>
        public static void CalcRatiosDoublets(int[] inds, double[][][] addPatterns, int scanIndexOffset, out double ratio,
            out int scanShift, IPeakListLayer peakList, IList<IsotopeCluster> isotopeClusters, double[] centerMz, bool rtShift)
        {
            var v0 = GetVector(inds[0], addPatterns[0], 0, peakList, isotopeClusters);
            CalcRatio(v0, inds[1], addPatterns[1], scanIndexOffset, rtShift, peakList, isotopeClusters, out ratio, out scanShift);
        }

        /// <summary>The ratios 1/0, 2/0 and 2/1 of a triplet; NaN where a form is missing.</summary>
        public static void CalcRatiosTriplets(int[] inds, double[][][] addPatterns, IList<int> scanIndexOffsets,
            out double ratio01, out double ratio02, out double ratio12, out int scanShift01, out int scanShift02,
            out int scanShift12, IPeakListLayer peakList, IList<IsotopeCluster> isotopeClusters, double[] centerMz, bool rtShift)
        {
            CalcPair(inds, addPatterns, 1, 0, scanIndexOffsets[0], rtShift, peakList, isotopeClusters, out ratio01, out scanShift01);
            CalcPair(inds, addPatterns, 2, 0, scanIndexOffsets[1], rtShift, peakList, isotopeClusters, out ratio02, out scanShift02);
            CalcPair(inds, addPatterns, 2, 1, scanIndexOffsets[2], rtShift, peakList, isotopeClusters, out ratio12, out scanShift12);
        }

        /// <summary>
        /// The ratios[j][k] of form j to form k for all k &lt; j; offsets[j][k] is the scan shift
        /// found when the pair was formed, int.MaxValue where there was no pair.
        /// </summary>
        public static void CalcRatiosNplets(int[] inds, double[][][] addPatterns, IList<int[]> offsets, out double[][] ratios,
            out int[][] scanShifts, IPeakListLayer peakList, IList<IsotopeCluster> isotopeClusters, double[] centerMz, bool rtShift)
        {
            int n = inds.Length;
            ratios = new double[n][];
            scanShifts = new int[n][];
            for (int j = 0; j < n; j++)
            {
                ratios[j] = new double[j];
                scanShifts[j] = new int[j];
                for (int k = 0; k < j; k++)
                {
                    int offset = offsets[j][k] == int.MaxValue ? 0 : offsets[j][k];
                    CalcPair(inds, addPatterns, j, k, offset, rtShift, peakList, isotopeClusters, out ratios[j][k], out scanShifts[j][k]);
                }
            }
        }

        private static void CalcPair(int[] inds, double[][][] addPatterns, int j, int k, int offset, bool rtShift,
            IPeakListLayer peakList, IList<IsotopeCluster> isotopeClusters, out double ratio, out int scanShift)
        {
            scanShift = 0;
            ratio = double.NaN;
            if (inds[j] < 0 || inds[k] < 0)
            {
                return;
            }
            var vk = GetVector(inds[k], addPatterns[k], 0, peakList, isotopeClusters);
            CalcRatio(vk, inds[j], addPatterns[j], offset, rtShift, peakList, isotopeClusters, out ratio, out scanShift);
        }

        /// <summary>
        /// The ratio of cluster ind to the reference vector. With rtShift the scans of the cluster
        /// are moved by up to two scans around the given offset and the best-matching shift is
        /// taken; otherwise the given offset is used.
        /// </summary>
        private static void CalcRatio(Dictionary<Tuple<int, int>, double> reference, int ind, double[][] addPattern,
            int offset, bool rtShift, IPeakListLayer peakList, IList<IsotopeCluster> isotopeClusters, out double ratio, out int scanShift)
        {
            scanShift = offset;
            double best = double.NegativeInfinity;
            ratio = double.NaN;
            int from = rtShift ? offset - 2 : offset;
            int to = rtShift ? offset + 2 : offset;
            for (int s = from; s <= to; s++)
            {
                var v = GetVector(ind, addPattern, -s, peakList, isotopeClusters);
                double r = Ratio(v, reference, out double cosine);
                if (cosine > best)
                {
                    best = cosine;
                    ratio = r;
                    scanShift = s;
                }
            }
        }

        /// <summary>
        /// The least-squares factor r with v ≈ r · reference, and the cosine of the two vectors.
        /// </summary>
        public static double Ratio(Dictionary<Tuple<int, int>, double> v, Dictionary<Tuple<int, int>, double> reference,
            out double cosine)
        {
            double vr = 0, rr = 0, vv = 0;
            foreach (var e in reference)
            {
                rr += e.Value * e.Value;
                if (v.TryGetValue(e.Key, out double x))
                {
                    vr += x * e.Value;
                }
            }
            foreach (double x in v.Values)
            {
                vv += x * x;
            }
            cosine = rr > 0 && vv > 0 ? vr / Math.Sqrt(rr * vv) : 0;
            return rr > 0 ? vr / rr : double.NaN;
        }

        private static Dictionary<Tuple<int, int>, double> GetVector(int clusterIndex, double[][] addPattern, int scanShift,
            IPeakListLayer peakList, IList<IsotopeCluster> isotopeClusters)
        {
            var v = new Dictionary<Tuple<int, int>, double>();
            int[] members = isotopeClusters[clusterIndex].Members;
            for (int i = 0; i < members.Length; i++)
            {
                Peak p = peakList.GetPeak(members[i]);
                for (int j = 0; j < p.Count; j++)
                {
                    Add(v, i, p.ScanIndex[j], p.OrigIntensityProfile[j]);
                }
            }
            return Convolute(v, addPattern, scanShift);
        }

        /// <summary>
        /// Spreads each point over the following isotopes with the normalized abundances of the
        /// pattern, and moves it by scanShift scans.
        /// </summary>
        private static Dictionary<Tuple<int, int>, double> Convolute(Dictionary<Tuple<int, int>, double> v,
            double[][] pattern, int scanShift)
        {
            double[] w = pattern != null && pattern.Length > 1 && pattern[1].Length > 0 ? pattern[1] : new[] { 1.0 };
            double sum = w.Sum();
            var result = new Dictionary<Tuple<int, int>, double>();
            foreach (var e in v)
            {
                for (int d = 0; d < w.Length; d++)
                {
                    Add(result, e.Key.Item1 + d, e.Key.Item2 + scanShift, e.Value * w[d] / sum);
                }
            }
            return result;
        }

        private static void Add(Dictionary<Tuple<int, int>, double> v, int iso, int scan, double value)
        {
            var key = Tuple.Create(iso, scan);
            v.TryGetValue(key, out double old);
            v[key] = old + value;
        }
    }
}
