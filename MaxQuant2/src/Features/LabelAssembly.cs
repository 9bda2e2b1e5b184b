/*
 * Groups isotope clusters of the same charge that are one peptide carrying different isotope
 * labels into doublets, triplets or larger multiplets, then computes each multiplet's properties.
 * FindLabelPartners either wraps every cluster in a one-member Multiplet or calls FindDoublets,
 * FindTriplets or FindNplets. Those run once per charge: FindPairs scores cluster pairs by m/z and
 * time overlap, elution-profile cosine and a label-aware isotope-pattern match, and a greedy step
 * then keeps a non-overlapping set. A HashSet of claimed cluster indices and pair arrays passed by
 * ref are shared, and both are pruned in place between steps. Afterwards the per-peak arrays are
 * released, mass errors are set from peaks read in chunks from a temp file, and ratios, retention
 * times and profiles are derived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Mol;
using Utils.Num;
using Utils.Util;
using BasicLib.Num;
using BasicLib.Util;

namespace MaxQuant2.Features
{
    /// <summary>
    /// Stateless helpers: every method takes its inputs as arguments and writes results into the
    /// passed peak list, multiplets or ref and out parameters.
    /// </summary>
    public static class LabelAssembly
    {
        /// <summary>
        /// Builds two aligned value lists over the keys present in both maps, in v1's enumeration
        /// order, and returns their ArrayUtils.Correlation; keys found in only one map are ignored.
        /// </summary>
        public static double Correlate(Dictionary<Tuple<int, int>, double> v1, IDictionary<Tuple<int, int>, double> v2)
        {
            var x = new List<double>();
            var y = new List<double>();

            // Filtering v1's keys by v2.ContainsKey makes both indexers below safe.
            foreach (Tuple<int, int> t in v1.Keys.Where(v2.ContainsKey))
            {
                x.Add(v1[t]);
                y.Add(v2[t]);
            }

            return ArrayUtils.Correlation(x.ToArray(), y.ToArray());
        }

        //see http://www.nature.com/nmeth/journal/v5/n7/supinfo/nmeth.1222_S1.html (page 3, methods)
        public static double CalcRatio(double[] masses1, double[] weights1, double[] masses2, double[] weights2)
        {
            //map indices
            double minMass = Math.Min(masses1[0], masses2[0]);
            // Both mass arrays are taken to be sorted ascending, so the first element is each
            // minimum and the last each maximum.
            double maxMass = Math.Max(masses1[masses1.Length - 1], masses2[masses2.Length - 1]);
            // One slot per 1 Da step. Example: masses1 = {1000.0, 1001.0, 1002.0}, masses2 =
            // {1004.0, 1005.0} gives minMass 1000, maxMass 1005 and n = 6; masses1 fill slots 0 to
            // 2 of w1, masses2 fill slots 4 and 5 of w2, and every other slot stays 0.
            var n = (int) Math.Round(maxMass - minMass) + 1;
            var w1 = new double[n];
            var w2 = new double[n];
            // If two masses round to the same slot, the later weight overwrites the earlier one
            // instead of adding to it.
            for (int i = 0; i < masses1.Length; i++)
            {
                int j = (int) Math.Round(masses1[i] - minMass); //index for mass1[i] in merged masses array
                w1[j] = weights1[i];
            }

            for (int i = 0; i < masses2.Length; i++)
            {
                int j = (int) Math.Round(masses2[i] - minMass); //index for mass2[i] in merged masses array
                w2[j] = weights2[i];
            }

            // Both weight vectors now share one mass axis, with zeros where only the other pattern
            // has a peak.
            return FitOrigin(w1, w2);
        }

        /// <summary>
        /// Fit v2 to v1 with linear function going through origin.
        /// </summary>
        private static double FitOrigin(double[] w1, double[] w2)
        {
            //Wikipedia, http://en.wikipedia.org/wiki/Ordinary_least_squares#Simple_regression_model:
            //    w1 = alpha * w2 <=>
            // <=> minimize sum((w1(i) - alpha * w2(i))^2)
            // <=> alpha = sum(w1(i) * w2(i)) / sum(w2(i)^2)
            double v12 = FitOriginImpl(w1, w2);
            // The fit is done in both directions. Swapping the inputs turns sqrt(v12 / v21) into
            // its reciprocal, so the result does not depend on which pattern is fitted onto which.
            // Example: v12 = 2 and v21 = 0.5 give sqrt(4) = 2.
            double v21 = FitOriginImpl(w2, w1); //needed for collinearity
            // A zero v21 follows IEEE division: a nonzero v12 gives infinity, and 0 / 0 gives NaN.
            return Math.Sqrt(v12 / v21);
        }

        /// <summary>
        /// Only the value returned through the r2 out parameter is used; the other three outputs
        /// are discarded, and no weights are passed.
        /// </summary>
        private static double FitOriginImpl(double[] w1, double[] w2)
        {
            double tmp1, tmp2, tmp3, r2;
            NumUtil.FitOrigin(w1, w2, null, out r2, out tmp1, out tmp2, out tmp3);
            return r2;
        }

        /// <summary>
        /// masses1, weights1 have to be sorted!
        /// </summary>
        public static bool IsotopePatternsMatch(double[] masses1, double[] weights1, double[] masses2, double[] weights2,
            double correlationThreshold, out double isotopeCorrelation, Tolerance tolerance)
        {
            // NaN stays the reported correlation for every early rejection below; only a pair that
            // reaches the cosine step gets a real value.
            isotopeCorrelation = double.NaN;

            // An empty pattern can never match.
            if (masses1.Length == 0 || masses2.Length == 0)
            {
                return false;
            }

            // masses2 is treated as sorted too: its first and last entries are read as its minimum
            // and maximum.
            double minMass1 = masses1[0];
            double minMass2 = masses2[0];
            double maxMass1 = masses1[masses1.Length - 1];
            double maxMass2 = masses2[masses2.Length - 1];

            // The mass ranges must overlap within 0.1 Da slack. Example: masses1 spanning 1000 to
            // 1003 and masses2 starting at 1003.05 still pass, because 1003.05 is not above
            // 1003.1.
            const double tol2 = 0.1; //Da
            if (minMass1 > maxMass2 + tol2)
            {
                return false;
            }

            if (minMass2 > maxMass1 + tol2)
            {
                return false;
            }

            // The most intense peak of at least one pattern must fall within tolerance of some
            // peak of the other pattern; failing both directions rejects the pair.
            int maxWeightInd1 = ArrayUtils.MaxInd(weights1);
            int maxWeightInd2 = ArrayUtils.MaxInd(weights2);
            bool b1 = MassMatch(masses1[maxWeightInd1], masses2, tolerance);
            bool b2 = MassMatch(masses2[maxWeightInd2], masses1, tolerance);
            if (!b1 && !b2)
            {
                return false;
            }

            // Shifts the caller's arrays in place so the lowest mass of the two patterns becomes
            // 0. The arrays stay shifted whatever this method returns. Because all later values
            // are non-negative, the rounded bins below are never negative.
            double minMass = Math.Min(minMass1, minMass2);
            for (int i = 0; i < masses1.Length; i++)
            {
                masses1[i] -= minMass;
            }

            for (int i = 0; i < masses2.Length; i++)
            {
                masses2[i] -= minMass;
            }

            // Rounds each offset to a whole-dalton bin so that isotope peaks of the two patterns
            // line up by nominal mass difference.
            int[] ms1 = new int[masses1.Length];
            for (int i = 0; i < masses1.Length; i++)
            {
                ms1[i] = (int) Math.Round(masses1[i]);
            }

            int[] ms2 = new int[masses2.Length];
            for (int i = 0; i < masses2.Length; i++)
            {
                ms2[i] = (int) Math.Round(masses2[i]);
            }

            // Example: ms1 = {0, 1, 2} and ms2 = {1, 2, 3} give maxMass 4 and arrays of length 6.
            // w1 fills slots 1 to 3, w2 fills slots 2 to 4, and slot 0 and the last slot stay
            // zero.
            int maxMass = Math.Max(ms1[ms1.Length - 1], ms2[ms2.Length - 1]) + 1;
            var w1 = new double[maxMass + 2];
            for (int i = 0; i < weights1.Length; i++)
            {
                // The +1 leaves slot 0 as a zero pad. Zeros add nothing to a cosine, so the pad
                // does not change the score.
                w1[ms1[i] + 1] = weights1[i];
            }

            var w2 = new double[maxMass + 2];
            for (int i = 0; i < weights2.Length; i++)
            {
                w2[ms2[i] + 1] = weights2[i];
            }

            // Cosine similarity of the binned weights: the dot product divided by the product of
            // the norms. With non-negative weights it lies between 0 and 1.
            isotopeCorrelation = ArrayUtils.Cosine(w1, w2);
            return isotopeCorrelation >= correlationThreshold;
        }

        /// <summary>
        /// Expands a sparse index/value series into a dense one covering every integer index from
        /// the first to the last, filling gaps by straight-line interpolation. Indices must be
        /// ascending and distinct, and at least one index must be present. Example: indices {5, 7,
        /// 8} with values {2, 4, 1} become {5, 6, 7, 8} with {2, 3, 4, 1}.
        /// </summary>
        public static void Interpolate(ref int[] indices, ref double[] values)
        {
            // The dense length comes from the first and last index only, which is why the indices
            // must be sorted.
            int n = indices[indices.Length - 1] - indices[0] + 1;
            var indices2 = new int[n];
            var values2 = new double[n];
            for (int i = 0; i < n; i++)
            {
                indices2[i] = indices[0] + i;
            }

            // curNew is overwritten on every pass before it is read, so its start value does not
            // matter.
            int curOld = 0; //cur in indices array before interpolation
            int curNew = 0; //cur in indices2 array before interpolation
            for (; curOld < indices.Length; curOld++)
            {
                // Known points are copied straight to their offset in the dense array.
                curNew = indices[curOld] - indices[0];
                values2[curNew] = values[curOld];
                // The last known point has no right neighbour, so nothing follows it.
                if (curOld == indices.Length - 1)
                {
                    continue;
                }

                int indNext = indices[curOld + 1] - indices[0];
                double valueNext = values[curOld + 1];
                double valueCur = values[curOld];
                // Slope per index step between two known points. In the example, from index 5
                // (value 2) to index 7 (value 4), d = 1 and index 6 gets 3.
                double d = (valueNext - valueCur) / (indNext - curNew);
                for (int j = curNew + 1; j < indNext; j++)
                {
                    values2[j] = d * (j - curNew) + valueCur;
                }
            }

            // Both ref arguments are replaced with the dense arrays, so the caller's variables
            // change.
            indices = indices2;
            values = values2;
        }

        /// <summary>
        /// Slides profile2 against profile1 by every whole-scan shift from -tol to +tol, and
        /// returns the best cosine along with the shift that gave it.
        /// </summary>
        public static double Correlate(float[] profile1, int start1, float[] profile2, int start2, int tol,
            out int scanIndexOffset)
        {
            // A negative tolerance is treated like its absolute value. With tol = 2 the loop tries
            // five shifts.
            tol = Math.Abs(tol);
            scanIndexOffset = 0;
            double max = double.MinValue;
            // The shift 0 is always tried, so max always ends as a real correlation and never as
            // double.MinValue.
            for (int i = -tol; i <= tol; i++)
            {
                double h = Correlate(profile1, start1, profile2, start2 + i);
                // Strict > keeps the first shift on ties, which is the most negative one tried.
                if (h > max)
                {
                    max = h;
                    scanIndexOffset = i;
                }
            }

            return max;
        }

        /// <summary>
        /// Collects label triplets where only two of the three pairwise links were found, ignoring
        /// clusters already claimed in isotopeIndices. It adds the accepted clusters to that set
        /// and removes, through the ref arrays, every pair that touches a claimed cluster. Across
        /// the three lists, Index1 of a pair is the cluster of the first label named in the list
        /// and Index2 the cluster of the second.
        /// </summary>
        public static LabelPair[,] FindTwoSidedTriangles(ref LabelPair[] pairs01, ref LabelPair[] pairs02,
            ref LabelPair[] pairs12, HashSet<int> isotopeIndices)
        {
            // Each candidate holds indices into pairs01, pairs02 and pairs12 in that order, with
            // -1 for the link that is missing.
            var candidates = new List<int[]>();
            // First pass: a 0–1 link and a 0–2 link that share the label-0 cluster.
            for (int i = 0; i < pairs01.Length; i++)
            {
                for (int j = 0; j < pairs02.Length; j++)
                {
                    int ind1 = pairs01[i].Index1;
                    if (ind1 != pairs02[j].Index1)
                    {
                        continue;
                    }

                    int ind0_1 = pairs01[i].Index2;
                    int ind0_2 = pairs02[j].Index2;
                    // A candidate is skipped if any of its three clusters already belongs to a
                    // triangle accepted earlier.
                    if (isotopeIndices.Contains(ind1) || isotopeIndices.Contains(ind0_1) || isotopeIndices.Contains(ind0_2))
                    {
                        continue; //cluster belongs to triangle already accepted
                    }

                    // Both links must agree on the labeled amino-acid counts, or they cannot
                    // describe the same peptide.
                    if (!pairs01[i].EqualLabeledAaCounts(pairs02[j]))
                    {
                        continue; //same peptide
                    }

                    candidates.Add(new[] {i, j, -1});
                }
            }

            // Second pass: a 0–1 link and a 1–2 link that share the label-1 cluster.
            for (int i = 0; i < pairs01.Length; i++)
            {
                for (int j = 0; j < pairs12.Length; j++)
                {
                    int ind0_1 = pairs01[i].Index2;
                    if (ind0_1 != pairs12[j].Index1)
                    {
                        continue;
                    }

                    int ind1 = pairs01[i].Index1;
                    int ind0_2 = pairs12[j].Index2;
                    if (isotopeIndices.Contains(ind1) || isotopeIndices.Contains(ind0_1) || isotopeIndices.Contains(ind0_2))
                    {
                        continue; //cluster belongs to triangle already accepted
                    }

                    if (!pairs01[i].EqualLabeledAaCounts(pairs12[j]))
                    {
                        continue; //same peptide
                    }

                    candidates.Add(new[] {i, -1, j});
                }
            }

            // Third pass: a 0–2 link and a 1–2 link that share the label-2 cluster.
            for (int i = 0; i < pairs02.Length; i++)
            {
                for (int j = 0; j < pairs12.Length; j++)
                {
                    int ind0_2 = pairs02[i].Index2;
                    if (ind0_2 != pairs12[j].Index2)
                    {
                        continue;
                    }

                    int ind1 = pairs02[i].Index1;
                    int ind0_1 = pairs12[j].Index1;
                    if (isotopeIndices.Contains(ind1) || isotopeIndices.Contains(ind0_1) || isotopeIndices.Contains(ind0_2))
                    {
                        continue; //cluster belongs to triangle already accepted
                    }

                    if (!pairs02[i].EqualLabeledAaCounts(pairs12[j]))
                    {
                        continue; //same peptide
                    }

                    candidates.Add(new[] {-1, i, j});
                }
            }

            // Candidates may overlap on clusters. MakeConsistent keeps a non-overlapping subset,
            // preferring candidates whose ratios are closest to 1.
            candidates = MakeConsistent(candidates, pairs01, pairs02, pairs12);
            // Any two links fix all three clusters, so every accepted candidate adds three cluster
            // indices; when two links name the same vertex, they give the same value.
            foreach (int[] inds in candidates)
            {
                int ind0 = -1;
                int ind1 = -1;
                int ind2 = -1;
                if (inds[0] >= 0)
                {
                    ind0 = pairs01[inds[0]].Index1;
                    ind1 = pairs01[inds[0]].Index2;
                }

                if (inds[1] >= 0)
                {
                    ind0 = pairs02[inds[1]].Index1;
                    ind2 = pairs02[inds[1]].Index2;
                }

                if (inds[2] >= 0)
                {
                    ind1 = pairs12[inds[2]].Index1;
                    ind2 = pairs12[inds[2]].Index2;
                }

                isotopeIndices.Add(ind0);
                isotopeIndices.Add(ind1);
                isotopeIndices.Add(ind2);
            }

            // One row per accepted candidate. The column for the missing link holds null, and the
            // caller must handle that.
            var pairs012 = new LabelPair[candidates.Count, 3];
            for (int i = 0; i < candidates.Count; i++)
            {
                int[] t = candidates[i];
                pairs012[i, 0] = t[0] == -1 ? null : pairs01[t[0]];
                pairs012[i, 1] = t[1] == -1 ? null : pairs02[t[1]];
                pairs012[i, 2] = t[2] == -1 ? null : pairs12[t[2]];
            }

            // Pairs that touch any claimed cluster are removed from all three lists, so later
            // steps see only unclaimed clusters.
            var passedPairs01 = new List<LabelPair>();
            foreach (LabelPair p01 in pairs01)
            {
                LabelPair p = p01;
                if (isotopeIndices.Contains(p.Index1) || isotopeIndices.Contains(p.Index2))
                {
                    continue;
                }

                passedPairs01.Add(p);
            }

            pairs01 = passedPairs01.ToArray();
            var passedPairs02 = new List<LabelPair>();
            foreach (LabelPair p02 in pairs02)
            {
                LabelPair p = p02;
                if (isotopeIndices.Contains(p.Index1) || isotopeIndices.Contains(p.Index2))
                {
                    continue;
                }

                passedPairs02.Add(p);
            }

            pairs02 = passedPairs02.ToArray();
            var passedPairs12 = new List<LabelPair>();
            foreach (LabelPair p12 in pairs12)
            {
                LabelPair p = p12;
                if (isotopeIndices.Contains(p.Index1) || isotopeIndices.Contains(p.Index2))
                {
                    continue;
                }

                passedPairs12.Add(p);
            }

            pairs12 = passedPairs12.ToArray();
            return pairs012;
        }

        /// <summary>
        /// Collects label triplets where all three pairwise links exist and agree on labeled
        /// amino-acid counts. Like FindTwoSidedTriangles, it records the accepted clusters in
        /// isotopeIndices and prunes the ref pair arrays. It is run before the two-sided search so
        /// that complete triangles claim clusters first.
        /// </summary>
        public static LabelPair[,] FindFullTriangles(ref LabelPair[] pairs01, ref LabelPair[] pairs02,
            ref LabelPair[] pairs12, HashSet<int> isotopeIndices)
        {
            // First step: join 0–1 and 0–2 links that share the label-0 cluster.
            var candidates = new List<int[]>();
            for (int i = 0; i < pairs01.Length; i++)
            {
                for (int j = 0; j < pairs02.Length; j++)
                {
                    if (pairs01[i].Index1 != pairs02[j].Index1)
                    {
                        continue;
                    }

                    if (!pairs01[i].EqualLabeledAaCounts(pairs02[j]))
                    {
                        continue; //same peptide
                    }

                    candidates.Add(new[] {i, j});
                }
            }

            // Second step: find a 1–2 link that connects the label-1 end of the 0–1 link to the
            // label-2 end of the 0–2 link. The worst case tries every combination of the three
            // lists.
            var candidates2 = new List<int[]>();
            foreach (int[] candidate in candidates)
            {
                for (int j = 0; j < pairs12.Length; j++)
                {
                    if (pairs01[candidate[0]].Index2 != pairs12[j].Index1)
                    {
                        continue;
                    }

                    if (!pairs01[candidate[0]].EqualLabeledAaCounts(pairs12[j]))
                    {
                        continue; //same peptide
                    }

                    if (pairs02[candidate[1]].Index2 != pairs12[j].Index2)
                    {
                        continue;
                    }

                    if (!pairs02[candidate[1]].EqualLabeledAaCounts(pairs12[j]))
                    {
                        continue; //same peptide
                    }

                    //see if distinct:
                    int ind0 = pairs01[candidate[0]].Index1;
                    int ind1 = pairs01[candidate[0]].Index2;
                    int ind2 = pairs02[candidate[1]].Index2;
                    // The three vertices must be three different clusters.
                    if (ind0 == ind1 || ind0 == ind2 || ind1 == ind2)
                    {
                        continue;
                    }

                    candidates2.Add(new[] {candidate[0], candidate[1], j});
                }
            }

            // Overlapping triangles are reduced greedily to a set in which each cluster appears at
            // most once.
            candidates2 = MakeConsistent(candidates2, pairs01, pairs02, pairs12);
            foreach (int[] inds in candidates2)
            {
                // Vertex order is label 0, label 1, label 2, taken from the 0–1 and 0–2 links.
                isotopeIndices.Add(pairs01[inds[0]].Index1);
                isotopeIndices.Add(pairs01[inds[0]].Index2);
                isotopeIndices.Add(pairs02[inds[1]].Index2);
            }

            // Unlike the two-sided case, every column is filled here.
            var pairs012 = new LabelPair[candidates2.Count, 3];
            for (int i = 0; i < candidates2.Count; i++)
            {
                pairs012[i, 0] = pairs01[candidates2[i][0]];
                pairs012[i, 1] = pairs02[candidates2[i][1]];
                pairs012[i, 2] = pairs12[candidates2[i][2]];
            }

            // Same pruning as in FindTwoSidedTriangles, so the two-sided search that follows works
            // only with leftover clusters.
            var passedPairs01 = new List<LabelPair>();
            foreach (LabelPair p01 in pairs01)
            {
                LabelPair p = p01;
                if (isotopeIndices.Contains(p.Index1) || isotopeIndices.Contains(p.Index2))
                {
                    continue;
                }

                passedPairs01.Add(p);
            }

            pairs01 = passedPairs01.ToArray();
            var passedPairs02 = new List<LabelPair>();
            foreach (LabelPair p02 in pairs02)
            {
                LabelPair p = p02;
                if (isotopeIndices.Contains(p.Index1) || isotopeIndices.Contains(p.Index2))
                {
                    continue;
                }

                passedPairs02.Add(p);
            }

            pairs02 = passedPairs02.ToArray();
            var passedPairs12 = new List<LabelPair>();
            foreach (LabelPair p12 in pairs12)
            {
                LabelPair p = p12;
                if (isotopeIndices.Contains(p.Index1) || isotopeIndices.Contains(p.Index2))
                {
                    continue;
                }

                passedPairs12.Add(p);
            }

            pairs12 = passedPairs12.ToArray();
            return pairs012;
        }

        /// <summary>
        /// Convenience overload that reads members and charge from the cluster.
        /// </summary>
        public static double[][] GetIsotopePattern(IsotopeCluster c, double[] centerMz, float[] intensities)
        {
            return GetIsotopePattern(c.Members, c.Charge, centerMz, intensities);
        }

        /// <summary>
        /// Returns a two-row array: row 0 holds the neutral mass of each member peak and row 1 its
        /// intensity, in member order.
        /// </summary>
        public static double[][] GetIsotopePattern(int[] members, int charge, double[] centerMz, float[] intensities)
        {
            var distr = new double[2][];
            distr[0] = new double[members.Length];
            distr[1] = new double[members.Length];
            for (int i = 0; i < members.Length; i++)
            {
                // Converts m/z to neutral mass by removing one proton per charge and multiplying
                // by the charge. Example: m/z 501.0 at charge 2 gives 2 · (501.0 − MassProton).
                distr[0][i] = charge * (centerMz[members[i]] - MolUtil.MassProton);
                distr[1][i] = intensities[members[i]];
            }

            return distr;
        }

        /// <summary>
        /// Adds several mass/weight distributions onto one shared 1 Da grid. Null entries are
        /// skipped. offsets[i] gives the grid slot of distribution i's first peak, or 0 for a null
        /// entry. Example: masses {1000, 1001} and {1004, 1005, 1006} give a grid of 7 slots and
        /// offsets {0, 4}.
        /// </summary>
        public static double[] SumWeights(double[][][] distr, out int[] offsets)
        {
            double min = double.MaxValue;
            double max = double.MinValue;
            foreach (double[][] d in distr)
            {
                // Only the first and last masses are read, so each distribution must be sorted by
                // mass.
                if (d != null && d[0][0] < min)
                {
                    min = d[0][0];
                }

                if (d != null && d[0][d[0].Length - 1] > max)
                {
                    max = d[0][d[0].Length - 1];
                }
            }

            // Peaks from different distributions that round to the same slot are added together.
            var n = (int) Math.Round(max - min) + 1;
            var w = new double[n];
            offsets = new int[distr.Length];
            for (int i = 0; i < distr.Length; i++)
            {
                if (distr[i] == null)
                {
                    continue;
                }

                for (int j = 0; j < distr[i][0].Length; j++)
                {
                    int index = (int) Math.Round(distr[i][0][j] - min);
                    if (j == 0)
                    {
                        offsets[i] = index;
                    }

                    // Weights that land in the same slot add up, unlike CalcRatio, where they
                    // overwrite.
                    w[index] += distr[i][1][j];
                }
            }

            return w;
        }

        /// <summary>
        /// Greedily picks pairs so that no isotope cluster is used twice, taking pairs whose ratio
        /// is closest to 1 first. Example: two pairs that share a cluster, with ratios 1.1 (|ln| ≈
        /// 0.095) and 3.0 (|ln| ≈ 1.10); the 1.1 pair is kept and the other dropped.
        /// </summary>
        public static LabelPair[] MakeConsistent(LabelPair[] pairs)
        {
            var absLogRatios = new double[pairs.Length];
            for (int i = 0; i < pairs.Length; i++)
            {
                double ratio = pairs[i].Ratio;
                // A zero, negative or NaN ratio gets double.MaxValue, so it is tried last.
                absLogRatios[i] = ratio > 0d ? Math.Abs(Math.Log(ratio)) : double.MaxValue;
            }

            // The score order sends the pairs nearest ratio 1 to the front.
            int[] indices = ArrayUtils.Order(absLogRatios);
            var isotopeIndices = new HashSet<int>();
            var addedPairs = new List<LabelPair>();
            for (int i = 0; i < pairs.Length; i++)
            {
                LabelPair p = pairs[indices[i]];
                int ind1 = p.Index1;
                int ind2 = p.Index2;
                // A pair is skipped as soon as either of its clusters belongs to a pair already
                // accepted.
                if (isotopeIndices.Contains(ind1) || isotopeIndices.Contains(ind2))
                {
                    continue;
                }

                addedPairs.Add(p);
                isotopeIndices.Add(ind1);
                isotopeIndices.Add(ind2);
            }

            return addedPairs.ToArray();
        }

        /// <summary>
        /// Two masses match when they are within the tolerance computed at m1, or within 3 mDa when
        /// that is larger. Comparing squared values avoids an absolute-value call. Example: a Delta
        /// of 0.001 at m1 still gives a window of ±0.003.
        /// </summary>
        private static bool MassMatch(double m1, double m2, Tolerance tolerance)
        {
            double dist = m1 - m2;
            double mm2 = tolerance.Delta(m1);
            const double abs = 3e-3; //take the bigger filter
            return dist * dist <= Math.Max(mm2 * mm2, abs * abs);
        }

        /// <summary>
        /// True when any mass in the list matches; it stops at the first match.
        /// </summary>
        private static bool MassMatch(double mass, IEnumerable<double> masses, Tolerance tolerance)
        {
            foreach (double t in masses)
            {
                double m = t;
                if (MassMatch(mass, m, tolerance))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tests one ordered cluster pair against every labeled amino-acid partition and keeps the
        /// partition whose adjusted patterns correlate best. For partition j, each observed pattern
        /// is convolved with the other label's isotope distribution. The two results are trimmed
        /// and compared with IsotopePatternsMatch. On success it returns that partition's counts,
        /// the correlation and a CalcRatio estimate; otherwise counts is null and the two numbers
        /// are NaN.
        /// </summary>
        private static bool IsLabelPair(IList<double[]> pattern1, IList<double[]> pattern2,
            LabelCombinations labelCombinations, double isotopeCorrelationThreshold, out int[] counts, out double isotopeCorrelation,
            out double ratio, Tolerance tolerance)
        {
            // Starting at double.MinValue lets the first passing partition always replace it.
            double maxIsotopeCorrelation = double.MinValue;
            var indexOfMaxIsoCorr = -1;
            double[] masses1Max = null,
                weights1Max = null,
                masses2Max = null,
                weights2Max = null;
            double[] masses1 = null,
                weights1 = null,
                masses2 = null,
                weights2 = null;
            // Every partition is tried; there is no early exit on a good match.
            for (int j = 0; j < labelCombinations.PartitionCount; j++)
            {
                double[][] pattern1Max = labelCombinations.GetIsotopeDistribution1(j);
                double[][] pattern2Max = labelCombinations.GetIsotopeDistribution2(j);
                int count1 = pattern1[0].Length;
                int count2 = pattern2[0].Length;
                // The ref arrays are handed back to the convolution on every pass, and the results
                // are reassigned by the SubArray calls below.
                Molecule.ConvoluteWithoutErrors(pattern1[0], pattern1[1], pattern2Max[0], pattern2Max[1], 1.0, 1.0,
                    ref masses1, ref weights1);
                Molecule.ConvoluteWithoutErrors(pattern2[0], pattern2[1], pattern1Max[0], pattern1Max[1], 1.0, 1.0,
                    ref masses2, ref weights2);
                // Keeps as many of the most intense convolved peaks as the observed pattern has.
                // The indices are then sorted back into mass order, because IsotopePatternsMatch
                // needs sorted masses.
                int[] indices = ArrayUtil.GetTopN(weights1, count1);
                Array.Sort(indices);
                masses1 = ArrayUtils.SubArray(masses1, indices);
                weights1 = ArrayUtils.SubArray(weights1, indices);
                int[] indices1 = ArrayUtil.GetTopN(weights2, count2);
                Array.Sort(indices1);
                masses2 = ArrayUtils.SubArray(masses2, indices1);
                weights2 = ArrayUtils.SubArray(weights2, indices1);
                double isotopeCorrelationTmp;
                // This call also shifts masses1 and masses2 in place. CalcRatio uses only mass
                // differences, so the stored arrays still give the same ratio.
                if (!IsotopePatternsMatch(masses1, weights1, masses2, weights2, isotopeCorrelationThreshold, out isotopeCorrelationTmp,
                    tolerance))
                {
                    continue;
                }

                // Only a strictly higher correlation replaces the best one, so ties keep the
                // earlier partition. The negated comparison also skips NaN.
                if (isotopeCorrelationTmp < isotopeCorrelationThreshold || !(isotopeCorrelationTmp > maxIsotopeCorrelation))
                {
                    continue;
                }

                maxIsotopeCorrelation = isotopeCorrelationTmp;
                indexOfMaxIsoCorr = j;
                masses1Max = masses1;
                weights1Max = weights1;
                masses2Max = masses2;
                weights2Max = weights2;
            }

            // -1 means no partition passed the threshold.
            if (indexOfMaxIsoCorr != -1)
            {
                counts = labelCombinations.GetPartition(indexOfMaxIsoCorr);
                ratio = CalcRatio(masses1Max, weights1Max, masses2Max, weights2Max);
                isotopeCorrelation = maxIsotopeCorrelation;
                return true;
            }

            counts = null;
            isotopeCorrelation = double.NaN;
            ratio = double.NaN;
            return false;
        }

        /// <summary>
        /// Returns a cluster's m/z range, its retention-time range across members, and an m/z tied
        /// to its most intense member.
        /// </summary>
        private static void GetBoundingBox(IsotopeCluster c, IList<double> centerMz, IList<float> minTimes,
            IList<float> maxTimes, IList<float> intensities, out double minMz, out double maxMz, out double maxIntensMz,
            out float minRt, out float maxRt)
        {
            int[] mmbrIsos = c.Members;
            // The first and last member are read as the low and high m/z, which takes members to
            // be ordered by m/z.
            minMz = centerMz[mmbrIsos[0]];
            maxMz = centerMz[mmbrIsos[mmbrIsos.Length - 1]];
            int idx = ArrayUtils.MaxInd(ArrayUtils.SubArray(intensities, mmbrIsos));
            maxIntensMz = centerMz[idx];

            // The time range is the union of every member peak's start and end times.
            minRt = float.MaxValue;
            maxRt = float.MinValue;
            foreach (int cur in mmbrIsos)
            {
                if (minTimes[cur] < minRt)
                {
                    minRt = minTimes[cur];
                }

                if (maxTimes[cur] > maxRt)
                {
                    maxRt = maxTimes[cur];
                }
            }
        }

        /// <summary>
        /// Profiles are linearly interpolated over gaps.
        /// </summary>
        public static float[] CalcIsotopeClusterProfile(IsotopeCluster cl, out int minIndex,
            IPeakListLayer peakList, bool smooth)
        {
            // Sums the elution profiles of all member peaks over a scan axis that runs from the
            // earliest start scan to the latest end scan. Gaps inside each peak are filled by
            // interpolation.
            int[] inds = cl.Members;
            int count = inds.Length;
            var peaks = new Peak[count];
            var scanInds = new int[count][];
            var startScans = new int[count];
            var endScans = new int[count];
            for (int i = 0; i < count; i++)
            {
                peaks[i] = peakList.GetPeak(inds[i]);
                scanInds[i] = peaks[i].ScanIndex;
                startScans[i] = scanInds[i][0];
                endScans[i] = scanInds[i][scanInds[i].Length - 1];
            }

            // Example: members covering scans 10–12 and 11–14 give minIndex 10, maxIndex 14 and n
            // = 5.
            minIndex = ArrayUtils.Min(startScans);
            int maxIndex = ArrayUtils.Max(endScans);
            int n = maxIndex - minIndex + 1;
            // Two extra zero slots, one before and one after, mark the profile's edges; in the
            // example the length is 7.
            var profile = new float[n + 2];
            for (int i = 0; i < count; i++)
            {
                int[] scanInds1 = scanInds[i];
                var ints = new double[scanInds1.Length];
                for (int j = 0; j < ints.Length; j++)
                {
                    ints[j] = smooth ? peaks[i].GetSmoothIntensity(j) : peaks[i].GetOriginalIntensity(j);
                }

                // Interpolate replaces scanInds1 and ints with dense arrays that cover every scan
                // between the peak's first and last.
                Interpolate(ref scanInds1, ref ints);
                for (int j = 0; j < scanInds1.Length; j++)
                {
                    // The +1 skips the leading zero pad, so scan 10 in the example goes to slot 1.
                    profile[scanInds1[j] - minIndex + 1] += (float) ints[j];
                }
            }

            // After the decrement, slot k stands for scan minIndex + k, counting the zero pad; in
            // the example slot 0 is scan 9.
            minIndex -= 1;
            return profile;
        }

        /// <summary>
        /// Same layout as CalcIsotopeClusterProfile for a single peak: interpolated intensities, a
        /// zero pad on each side, and minIndex moved back by one.
        /// </summary>
        public static float[] CalcPeakProfile(Peak p, out int minIndex, bool smooth)
        {
            var peaks = new[] {p};
            var scanInds = new int[1][];
            var startScans = new int[1];
            var endScans = new int[1];
            for (int i = 0; i < 1; i++)
            {
                scanInds[i] = peaks[i].ScanIndex;
                startScans[i] = scanInds[i][0];
                endScans[i] = scanInds[i][scanInds[i].Length - 1];
            }

            // With one peak, the range is simply that peak's first to last scan.
            minIndex = ArrayUtils.Min(startScans);
            int maxIndex = ArrayUtils.Max(endScans);
            int n = maxIndex - minIndex + 1;
            var profile = new float[n + 2];
            for (int i = 0; i < 1; i++)
            {
                int[] scanInds1 = scanInds[i];
                var ints = new double[scanInds1.Length];
                for (int j = 0; j < ints.Length; j++)
                {
                    ints[j] = smooth ? peaks[i].GetSmoothIntensity(j) : peaks[i].GetOriginalIntensity(j);
                }

                Interpolate(ref scanInds1, ref ints);
                for (int j = 0; j < scanInds1.Length; j++)
                {
                    profile[scanInds1[j] - minIndex + 1] += (float) ints[j];
                }
            }

            minIndex -= 1;
            return profile;
        }

        /// <summary>
        /// Places two profiles, each with its own start scan, into one shared window and returns
        /// their cosine. Example: start1 = 10 with length 5 and start2 = 12 with length 4 give a
        /// window of 6 slots, with profile1 in slots 0–4 and profile2 in slots 2–5.
        /// </summary>
        public static double Correlate(float[] profile1, int start1, float[] profile2, int start2)
        {
            int endIndex1 = start1 + profile1.Length;
            int endIndex2 = start2 + profile2.Length;
            // Profiles whose ranges do not meet return 0 without being placed. Ranges that only
            // touch go on to the cosine, which is 0 when no nonzero values overlap.
            if (start2 > endIndex1 || start1 > endIndex2)
            {
                return 0.0;
            }

            // The window spans from the earlier start to the later end, so each profile keeps its
            // offset from start.
            int start = Math.Min(start1, start2);
            int end = Math.Max(endIndex1, endIndex2);
            int n = end - start;
            var profile1New = new double[n];
            var profile2New = new double[n];
            int profile1Count = profile1.Length;
            int profile2Count = profile2.Length;
            // The two branches only split the copying by the shorter length; either way each
            // profile is copied in full.
            if (profile2Count > profile1Count)
            {
                for (int i = 0; i < profile1Count; i++)
                {
                    profile1New[start1 - start + i] = profile1[i];
                    profile2New[start2 - start + i] = profile2[i];
                }

                for (int i = profile1Count; i < profile2Count; i++)
                {
                    profile2New[start2 - start + i] = profile2[i];
                }
            }
            else
            {
                for (int i = 0; i < profile2Count; i++)
                {
                    profile1New[start1 - start + i] = profile1[i];
                    profile2New[start2 - start + i] = profile2[i];
                }

                for (int i = profile2Count; i < profile1Count; i++)
                {
                    profile1New[start1 - start + i] = profile1[i];
                }
            }

            // Slots where only one profile has data add to that profile's norm but not to the dot
            // product, which lowers the score.
            return ArrayUtils.Cosine(profile1New, profile2New);
        }

        /// <summary>
        /// Finds every ordered pair of same-charge isotope clusters that could be one peptide under
        /// the two labels of labelCombinations. A pair must pass, in order: a same scan region, m/z
        /// ranges close enough, overlapping retention times, an elution-profile cosine at or above
        /// the threshold, and IsLabelPair. Both (i, j) and (j, i) are tested, because the label
        /// order makes the test one-directional.
        /// </summary>
        private static LabelPair[] FindPairs(int charge, int minCharge, LabelCombinations labelCombinations,
            double timeCorrelationThreshold, double isotopeCorrelationThreshold, int maxTolerance, IPeakListLayer peakList,
            IList<IsotopeCluster> isotopeClusters, double[] centerMz, IList<int[]> isotopeClusterIdsByCharge,
            IList<float> minTimes, IList<float> maxTimes, float[] intensities, Tolerance tolerance,
            IRawFileLayer rawFile)
        {
            // Clusters are grouped by charge with minCharge at index 0, so this list holds the
            // cluster ids for this charge only.
            int[] inds = isotopeClusterIdsByCharge[charge - minCharge];
            var regions = new int[inds.Length];
            var isotopePatterns = new double[inds.Length][][];
            for (int i = 0; i < inds.Length; i++)
            {
                // Without SIM data every region is -1, so the region check never rejects anything.
                // Otherwise each cluster takes the region of its first member's first scan.
                regions[i] = -1;
                if (!MaxQuantConstants.SimNone)
                {
                    IsotopeCluster cl = isotopeClusters[inds[i]];
                    Peak p = peakList.GetPeak(cl.Members[0]);
                    regions[i] = rawFile.GetRegionIndex(p.ScanIndex[0]);
                }

                // Patterns, bounding boxes and profiles are computed once per cluster here, not
                // once per pair inside the double loop.
                isotopePatterns[i] = GetIsotopePattern(isotopeClusters[inds[i]], centerMz, intensities);
            }

            var minMzs = new double[inds.Length];
            var maxMzs = new double[inds.Length];
            var maxMzsIntensity = new double[inds.Length];
            var minRts = new float[inds.Length];
            var maxRts = new float[inds.Length];
            for (int i = 0; i < inds.Length; i++)
            {
                GetBoundingBox(isotopeClusters[inds[i]], centerMz, minTimes, maxTimes, intensities,
                    out minMzs[i], out maxMzs[i], out maxMzsIntensity[i], out minRts[i], out maxRts[i]);
            }

            var profiles = new float[inds.Length][];
            var startPoints = new int[inds.Length];
            var hasPolyMers = new bool[inds.Length];
            for (int i = 0; i < inds.Length; i++)
            {
                IsotopeCluster ic = isotopeClusters[inds[i]];
                profiles[i] = CalcIsotopeClusterProfile(ic, out startPoints[i], peakList, true);
                // Clusters flagged as polymer or contaminant are not paired.
                hasPolyMers[i] = ic.PolymerIndex != -1 || ic.ContaminantIndex != -1;
            }

            // The largest allowed m/z gap, converted from mass by the charge. Example: a
            // MaxMassDiff of 8 Da at charge 2 gives (8 + 1) / 2 = 4.5 m/z.
            double maxDist = (labelCombinations.MaxMassDiff + 1d) / charge;
            var labelPairs = new List<LabelPair>();
            for (int i = 0; i < inds.Length; i++)
            {
                double minMz = minMzs[i];
                double maxMz = maxMzs[i];
                double minRt = minRts[i];
                double maxRt = maxRts[i];
                // The cheap range checks come before the costly correlations so that most pairs
                // are rejected early.
                for (int j = 0; j < inds.Length; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }

                    if (hasPolyMers[i] || hasPolyMers[j])
                    {
                        continue;
                    }

                    int region = regions[i];
                    if (region != regions[j])
                    {
                        continue;
                    }

                    double minMz2 = minMzs[j];
                    double maxMz2 = maxMzs[j];
                    // The m/z ranges may be up to maxDist apart in either direction.
                    if (minMz > maxMz2 + maxDist)
                    {
                        continue;
                    }

                    if (minMz2 > maxMz + maxDist)
                    {
                        continue;
                    }

                    // The retention-time ranges must overlap; touching ends still count.
                    double minRt2 = minRts[j];
                    if (minRt2 > maxRt)
                    {
                        continue;
                    }

                    double maxRt2 = maxRts[j];
                    if (minRt > maxRt2)
                    {
                        continue;
                    }

                    // The profiles may be shifted by up to maxTolerance scans. The best shift is
                    // kept with the pair for the later ratio step.
                    double corr = Correlate(profiles[i], startPoints[i], profiles[j], startPoints[j], maxTolerance,
                        out int scanShift);
                    if (corr < timeCorrelationThreshold)
                    {
                        continue;
                    }

                    //see http://www.nature.com/nmeth/journal/v5/n7/supinfo/nmeth.1222_S1.html (page 5, methods)
                    bool isLabelPair = IsLabelPair(isotopePatterns[i], isotopePatterns[j], labelCombinations,
                        isotopeCorrelationThreshold, out int[] counts, out double isotopeCorrelation,
                        out double ratio, tolerance);
                    if (isLabelPair)
                    {
                        // The LabelPair stores global cluster ids, not positions within this
                        // charge's list, so the triangle code and multiplets can use them
                        // directly.
                        labelPairs.Add(new LabelPair(inds[i], inds[j], counts, isotopeCorrelation, corr,
                            ratio, scanShift));
                    }
                }
            }

            return labelPairs.ToArray();
        }

        /// <summary>
        /// Uses simple heuristics to find the best combination of candidates.
        /// </summary>
        private static List<int[]> MakeConsistent(IList<int[]> candidates, IList<LabelPair> pairs01,
            IList<LabelPair> pairs02, IList<LabelPair> pairs12)
        {
            // Scores each candidate by summing |ln ratio| over the links it has, with missing
            // links adding 0. Candidates are then accepted greedily in score order, and any
            // candidate that shares a cluster with an accepted one is dropped. Example: ratios 1
            // and 2 score 0.69, while three ratios of 1.5 score 1.22, so the first wins a shared
            // cluster.
            var absLogRatios = new double[candidates.Count];
            for (int i = 0; i < absLogRatios.Length; i++)
            {
                int[] t = candidates[i];
                absLogRatios[i] = (t[0] == -1 ? 0d : AbsLogRatio(pairs01[t[0]])) +
                                  (t[1] == -1 ? 0d : AbsLogRatio(pairs02[t[1]])) +
                                  (t[2] == -1 ? 0d : AbsLogRatio(pairs12[t[2]]));
            }

            int[] indices = ArrayUtils.Order(absLogRatios);
            var isotopeIndices = new HashSet<int>();
            var addedCandidates = new List<int[]>();
            foreach (int ind in indices)
            {
                int[] current = candidates[ind];
                int ind0 = -1;
                int ind1 = -1;
                int ind2 = -1;
                // Each present link fills in its two vertices; a link that is missing leaves its
                // slots to the other links.
                if (current[0] >= 0)
                {
                    ind0 = pairs01[current[0]].Index1;
                    ind1 = pairs01[current[0]].Index2;
                }

                if (current[1] >= 0)
                {
                    ind0 = pairs02[current[1]].Index1;
                    ind2 = pairs02[current[1]].Index2;
                }

                if (current[2] >= 0)
                {
                    ind1 = pairs12[current[2]].Index1;
                    ind2 = pairs12[current[2]].Index2;
                }

                // -1 is never added to the set, so a vertex left at -1 never blocks a candidate.
                if (isotopeIndices.Contains(ind0) || isotopeIndices.Contains(ind1) || isotopeIndices.Contains(ind2))
                {
                    continue;
                }

                addedCandidates.Add(current);
                // Only real cluster indices are recorded as claimed.
                if (ind0 >= 0)
                {
                    isotopeIndices.Add(ind0);
                }

                if (ind1 >= 0)
                {
                    isotopeIndices.Add(ind1);
                }

                if (ind2 >= 0)
                {
                    isotopeIndices.Add(ind2);
                }
            }

            return addedCandidates;
        }

        /// <summary>
        /// The same score as in MakeConsistent(LabelPair[]): a zero, negative or NaN ratio gives
        /// double.MaxValue.
        /// </summary>
        private static double AbsLogRatio(LabelPair pair)
        {
            double ratio = pair.Ratio;
            return ratio > 0d ? Math.Abs(Math.Log(ratio)) : double.MaxValue;
        }

        /// <summary>
        /// Estimates a cluster's total intensity from one scan: the apex scan of its most intense
        /// member peak. Each member's intensity at that scan is read, and CalcIntensity scales the
        /// sum up to the full theoretical pattern.
        /// </summary>
        public static float GetIsotopeClusterIntensity(IsotopeCluster ic, float[] intensities, IPeakListLayer layer)
        {
            float[] ints = ArrayUtils.SubArray(intensities, ic.Members);
            // MaxInd gives a position inside the member subset, so it is mapped back through
            // Members to get the peak index.
            Peak p = layer.GetPeak(ic.Members[ArrayUtils.MaxInd(ints)]);
            int ind = p.GetMaxIntensityScanIndex();
            GetProfiles(ic.Members, layer, ind, ic.Charge, ic.IsotopePatternStart, out double[] masses, out float[] intens,
                out int[] pInds);
            return CalcIntensity(masses, intens, pInds);
        }

        /// <summary>
        /// Sums the observed intensities of members whose pattern position falls inside the
        /// theoretical pattern, then divides by the share of the theoretical pattern those
        /// positions cover. Example: theoretical {0.5, 0.3, 0.2} with positions 0 and 1 observed at
        /// 100 and 60 gives 1.0 / 0.8 · 160 = 200. At least one member must have a value at the
        /// scan.
        /// </summary>
        private static float CalcIntensity(IList<double> masses, IList<float> intensities, IList<int> patternInd)
        {
            // The reference pattern is built from the lowest mass, which is the first entry after
            // GetProfiles sorts the masses.
            double[][] intensityDistr = MolUtil.GetAverageIsotopePattern(masses[0], true);
            double[] isoInts = intensityDistr[1];
            double retVal1 = 0;
            double retVal2 = 0;
            // Positions outside the theoretical pattern are left out of both sums, so they do not
            // distort the scale factor.
            for (int i = 0; i < patternInd.Count; i++)
            {
                int ind = patternInd[i];
                if (ind >= 0 && ind < isoInts.Length)
                {
                    retVal1 += intensities[i];
                    retVal2 += isoInts[patternInd[i]];
                }
            }


            return (float) (isoInts.Sum() / retVal2 * retVal1);
        }

        private static float CalcIntensityOld(double[] masses, IList<float> intensities)
        {
            return (float) intensities.Sum();
        }

        /// <summary>
        /// Reads each member's intensity and m/z at one scan and turns the m/z into a neutral mass.
        /// It also records the member's isotope position, counted from the cluster's pattern start.
        /// </summary>
        private static void GetProfiles(IList<int> members, IPeakListLayer layer, int scanInd, int charge,
            int isoPaternStart, out double[] massesx, out float[] intensx, out int[] patternInd)
        {
            var massesL = new List<double>();
            var intensL = new List<float>();
            var patternIndL = new List<int>();
            for (int i = 0; i < members.Count; i++)
            {
                int ind = members[i];
                Peak p = layer.GetPeak(ind);
                float inte = p.GetIntensityAtScanIndex(scanInd, out double mass);
                // NaN means the peak has no value at this scan, so the member is left out.
                if (float.IsNaN(inte))
                {
                    continue;
                }

                massesL.Add((mass - MolUtil.MassProton) * charge);
                intensL.Add(inte);
                // The isotope position is the member's order in the cluster plus the offset where
                // the cluster's pattern starts.
                patternIndL.Add(i + isoPaternStart);
            }

            massesx = massesL.ToArray(); //keep sorted by mz
            intensx = intensL.ToArray();
            // Masses and intensities are reordered together by ascending mass.
            int[] order = ArrayUtils.Order(massesx);
            massesx = ArrayUtils.SubArray(massesx, order);
            intensx = ArrayUtils.SubArray(intensx, order);
            patternInd = patternIndL.ToArray();
        }

        /// <summary>
        /// Finds two-label multiplets for every charge from minCharge to maxCharge and returns them
        /// as one array, in charge order. Label mass shifts are split into per-residue deltas and a
        /// constant per-peptide term, which are later used to compute each multiplet's mass
        /// differences.
        /// </summary>
        public static Multiplet[] FindDoublets(int minCharge, int maxCharge, string[] labels0, string[] labels1,
            int maxLabeledAas, double silacTimeCorrelationThreshold, double silacIsotopeCorrelationThreshold,
            int maxTolerance, IPeakListLayer peakList, IsotopeCluster[] isotopeClusters, double[] centerMz,
            int[][] isotopeClusterIdsByCharge, float[] minTimes, float[] maxTimes, float[] intensities,
            AminoAcid[] allAas, Tolerance tolerance, bool rtShift, IRawFileLayer rawFile)
        {
            // For each label, a per-residue delta is stored when the modification is internal.
            // Other modifications add to the constant term, and their slot is set to NaN.
            var deltaMass0 = new double[labels0.Length];
            double deltaMass0Term = 0d;
            for (int i = 0; i < labels0.Length; i++)
            {
                Modification mod0 = Tables.Modifications[labels0[i]];
                if (mod0.IsInternal)
                {
                    deltaMass0[i] = mod0.DeltaMass;
                }
                else
                {
                    deltaMass0[i] = double.NaN;
                    deltaMass0Term += mod0.DeltaMass;
                }
            }

            var deltaMass1 = new double[labels1.Length];
            double deltaMass1Term = 0d;
            for (int i = 0; i < labels1.Length; i++)
            {
                Modification mod1 = Tables.Modifications[labels1[i]];
                if (mod1.IsInternal)
                {
                    deltaMass1[i] = mod1.DeltaMass;
                }
                else
                {
                    deltaMass1[i] = double.NaN;
                    deltaMass1Term += mod1.DeltaMass;
                }

                deltaMass1[i] = mod1.DeltaMass;
            }

            int chargeCount = maxCharge - minCharge + 1;
            var clusters = new Multiplet[chargeCount][];
            char[] aaChars = AminoAcid.GetSingleLetters(allAas);
            // One LabelCombinations object describes every allowed labeled-residue partition
            // between the two labels, and all charges share it.
            var lc = new LabelCombinations(labels0, labels1, maxLabeledAas, aaChars);
            // Index i is a charge offset: the charge handled is minCharge + i.
            for (int i = 0; i < chargeCount; i++)
            {
                clusters[i] = CalcByCharge2(i, minCharge, lc, silacTimeCorrelationThreshold,
                    silacIsotopeCorrelationThreshold, maxTolerance, peakList, isotopeClusters, centerMz,
                    isotopeClusterIdsByCharge, minTimes, maxTimes, intensities, tolerance, deltaMass0Term,
                    deltaMass1Term, labels0, labels1, deltaMass0, deltaMass1, aaChars, rtShift, rawFile);
            }

            return ArrayUtils.Concat(clusters);
        }

        /// <summary>
        /// For one charge: finds label pairs, keeps a non-overlapping set, and turns each pair into
        /// a doublet Multiplet. Each doublet gets its mass differences, its ratio and scan shift
        /// from RatioCalculation, a fit against a theoretical pattern giving an isotope start and
        /// correlation, per-cluster intensities, and an apex scan.
        /// </summary>
        private static Multiplet[] CalcByCharge2(int i, int minCharge, LabelCombinations labelCombinations1,
            double silacTimeCorrelationThreshold, double silacIsotopeCorrelationThreshold, int maxTolerance,
            IPeakListLayer peakList, IList<IsotopeCluster> isotopeClusters, double[] centerMz,
            IList<int[]> isotopeClusterIdsByCharge, IList<float> minTimes, IList<float> maxTimes, float[] intensities,
            Tolerance tolerance, double deltaMass0Term, double deltaMass1Term, IList<string> labels0,
            IList<string> labels1, IList<double> deltaMass0, IList<double> deltaMass1, IList<char> allAaLetts,
            bool rtShift, IRawFileLayer rawFile)
        {
            var clusters = new List<Multiplet>();
            LabelPair[] candidates = FindPairs(minCharge + i, minCharge, labelCombinations1, silacTimeCorrelationThreshold,
                silacIsotopeCorrelationThreshold, maxTolerance, peakList, isotopeClusters, centerMz, isotopeClusterIdsByCharge,
                minTimes, maxTimes, intensities, tolerance, rawFile);
            // Greedy selection ensures no isotope cluster belongs to two doublets.
            candidates = MakeConsistent(candidates);
            foreach (LabelPair candidate in candidates)
            {
                var cl = new Multiplet(candidate);
                // The two molecules come from the pair's labeled amino-acid counts and are used
                // below to even out the two compositions.
                Molecule diff1 = labelCombinations1.CalcDiff1(cl.AaCounts);
                Molecule diff2 = labelCombinations1.CalcDiff2(cl.AaCounts);
                // Mass difference = constant term + for each residue label, its delta × the number
                // of that residue in the pair's counts. Example: a delta of 8.0 with 2 matching
                // residues and no constant term gives 16.0.
                double massDiff0 = deltaMass0Term;
                for (int j = 0; j < labels0.Count; j++)
                {
                    AminoAcid aa = LabelModification.GetAminoAcidFromLabel(labels0[j]);
                    if (aa != null)
                    {
                        char single = aa.Letter;
                        int count = GetCount(cl.AaCounts, single, allAaLetts);
                        massDiff0 += deltaMass0[j] * count;
                    }
                }

                double massDiff1 = deltaMass1Term;
                for (int j = 0; j < labels1.Count; j++)
                {
                    AminoAcid aa = LabelModification.GetAminoAcidFromLabel(labels1[j]);
                    if (aa != null)
                    {
                        char single = aa.Letter;
                        int count = GetCount(cl.AaCounts, single, allAaLetts);
                        massDiff1 += deltaMass1[j] * count;
                    }
                }

                // Index 0 is the first cluster of the pair and index 1 the second.
                double[][] pattern1 = GetIsotopePattern(isotopeClusters[cl.IsotopeClusterIndices[0]], centerMz, intensities);
                double[][] pattern2 = GetIsotopePattern(isotopeClusters[cl.IsotopeClusterIndices[1]], centerMz, intensities);
                // Each observed pattern is convolved with the other label's difference, so both
                // describe the same overall composition and can be summed on one grid.
                double[][] pattern12 = diff2.GetIsotopeDistribution(0.2);
                double[][] pattern22 = diff1.GetIsotopeDistribution(0.2);
                double monoMass = pattern1[0][0];
                double[][] cluster1Distr = Molecule.Convolute(pattern1, pattern12, 0.2, 1.0);
                double[][] cluster2Distr = Molecule.Convolute(pattern2, pattern22, 0.2, 1.0);
                double[][][] sum = {cluster1Distr, cluster2Distr};
                // offsets give where each convolved pattern starts on the shared grid, and they
                // turn the fitted position into per-cluster isotope starts.
                double[] sumWeight = SumWeights(sum, out int[] offsets);
                int[] inds = cl.IsotopeClusterIndices;
                // The elution shift found during pairing is passed in as the starting offset for
                // the ratio calculation.
                RatioCalculation.CalcRatiosDoublets(inds, new[] {pattern12, pattern22}, candidate.ScanIndexOffset,
                    out double ratio, out int scanShift, peakList, isotopeClusters, centerMz, rtShift);
                // A theoretical pattern for the first cluster's lowest mass, convolved the same
                // way as the first cluster, is fitted against the summed weights. The fit gives
                // the best start position and its correlation.
                double[][] dis = MolUtil.GetAverageIsotopePattern(monoMass, true);
                dis = Molecule.Convolute(dis, pattern12, 0.2, 1e-6);
                int pos = NumUtils.Fit(dis[1], sumWeight, out double corr);
                cl.TheorIsotopeCorr = (float) corr;
                // Both clusters share one fitted position; each adds its own grid offset.
                cl.IsotopePatternStarts[0] = pos + offsets[0];
                cl.IsotopePatternStarts[1] = pos + offsets[1];
                cl.SetRatio(1, 0, (float) ratio);
                cl.SetShift(1, 0, scanShift);
                // Intensities come from the per-peak arrays, so this has to run before those
                // arrays are released in FindLabelPartnersMulti.
                cl.Intensities[0] = GetIsotopeClusterIntensity(isotopeClusters[cl.IsotopeClusterIndices[0]],
                    intensities, peakList);
                cl.Intensities[1] = GetIsotopeClusterIntensity(isotopeClusters[cl.IsotopeClusterIndices[1]],
                    intensities, peakList);
                // The apex scan of the first cluster's most intense peak stands for the whole
                // doublet.
                cl.ScanIndex0 = GetScanIndex(peakList.IsotopeClusters[cl.IsotopeClusterIndices[0]],
                    peakList.Intensities, peakList);
                cl.MassDiffs[0] = massDiff0;
                cl.MassDiffs[1] = massDiff1;
                clusters.Add(cl);
            }

            return clusters.ToArray();
        }

        /// <summary>
        /// Finds the letter's position in allAaLetts and returns the count at that position in
        /// counts; the first match wins.
        /// </summary>
        private static int GetCount(IList<int> counts, char aa, IList<char> allAaLetts)
        {
            for (int i = 0; i < allAaLetts.Count; i++)
            {
                if (aa == allAaLetts[i])
                {
                    return counts[i];
                }
            }

            // Reached only when the letter is missing from the list, which raises an exception.
            throw new Exception("Never get here.");
        }
        
        /// <summary>
        /// Three-label version of FindDoublets. It builds label combinations for the pairs 0–1, 0–2
        /// and 1–2 and one per-label table of residue deltas and constant terms, then runs
        /// CalcByCharge3 for each charge.
        /// </summary>
        public static Multiplet[] FindTriplets(int minCharge, int maxCharge, string[][] labels, int maxLabeledAas,
            double silacTimeCorrelationThreshold, double silacIsotopeCorrelationThreshold, int maxTolerance,
            IPeakListLayer peakList, IsotopeCluster[] isotopeClusters, double[] centerMz, int[][] isotopeClusterIdsByCharge,
            float[] minTimes, float[] maxTimes, float[] intensities, AminoAcid[] allAas, Tolerance tolerance,
            bool rtShift, IRawFileLayer rawFile)
        {
            int chargeCount = maxCharge - minCharge + 1;
            var clusters = new Multiplet[chargeCount][];
            char[] aaLetters = AminoAcid.GetSingleLetters(allAas);
            // Each combination pairs an earlier label, as first, with a later one, as second,
            // matching the 01, 02 and 12 pair lists.
            var labelCombinations01 = new LabelCombinations(labels[0], labels[1], maxLabeledAas, aaLetters);
            var labelCombinations02 = new LabelCombinations(labels[0], labels[2], maxLabeledAas, aaLetters);
            var labelCombinations12 = new LabelCombinations(labels[1], labels[2], maxLabeledAas, aaLetters);
            // deltaMass[i][j] is the per-residue delta of label j in channel i, or NaN for a
            // non-internal modification; deltaMassTerm[i] adds up those non-internal deltas.
            var deltaMass = new double[labels.Length][];
            var deltaMassTerm = new double[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                deltaMass[i] = new double[labels[i].Length];
                deltaMassTerm[i] = 0d;
                for (int j = 0; j < labels[i].Length; j++)
                {
                    Modification mod = Tables.Modifications[labels[i][j]];
                    if (mod.IsInternal)
                    {
                        deltaMass[i][j] = mod.DeltaMass;
                    }
                    else
                    {
                        deltaMass[i][j] = double.NaN;
                        deltaMassTerm[i] += mod.DeltaMass;
                    }
                }
            }

            for (int i = 0; i < chargeCount; i++)
            {
                clusters[i] = CalcByCharge3(i, minCharge, labels, silacTimeCorrelationThreshold, silacIsotopeCorrelationThreshold,
                    maxTolerance, peakList, isotopeClusters, centerMz, isotopeClusterIdsByCharge, minTimes, maxTimes,
                    intensities, tolerance, labelCombinations01, labelCombinations02, labelCombinations12, deltaMass,
                    deltaMassTerm, aaLetters, rtShift, rawFile);
            }

            return ArrayUtils.Concat(clusters);
        }

        /// <summary>
        /// Version for any number of labels. It builds a LabelCombinations for every label pair j
        /// &lt; i and the same per-channel delta tables, then runs CalcByChargeN for each charge.
        /// </summary>
        public static Multiplet[] FindNplets(int minCharge, int maxCharge, string[][] labels, int maxLabeledAas,
            double silacTimeCorrelationThreshold, double silacIsotopeCorrelationThreshold, int maxTolerance, IPeakListLayer peakList,
            IsotopeCluster[] isotopeClusters, double[] centerMz, int[][] isotopeClusterIdsByCharge,
            float[] minTimes, float[] maxTimes, float[] intensities, AminoAcid[] allAas, Tolerance tolerance,
            bool rtShift, IRawFileLayer rawFile)
        {
            int chargeCount = maxCharge - minCharge + 1;
            var clusters = new Multiplet[chargeCount][];
            char[] aaLetters = AminoAcid.GetSingleLetters(allAas);
            // Lower-triangular layout: row i has one entry for each earlier label j, so row 0 is
            // empty. Example: 4 labels give rows of length 0, 1, 2 and 3, 6 combinations in all.
            var labelCombinations = new LabelCombinations[labels.Length][];
            for (int i = 0; i < labelCombinations.Length; i++)
            {
                // Row i has length i, so only j < i can be used.
                labelCombinations[i] = new LabelCombinations[i];
                for (int j = 0; j < i; j++)
                {
                    labelCombinations[i][j] = new LabelCombinations(labels[j], labels[i], maxLabeledAas, aaLetters);
                }
            }

            // Same split as in FindTriplets: residue deltas per label, with NaN for terminal ones,
            // plus a constant term per channel.
            var deltaMass = new double[labels.Length][];
            var deltaMassTerm = new double[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                deltaMass[i] = new double[labels[i].Length];
                deltaMassTerm[i] = 0d;
                for (int j = 0; j < labels[i].Length; j++)
                {
                    Modification mod = Tables.Modifications[labels[i][j]];
                    if (mod.IsInternal)
                    {
                        deltaMass[i][j] = mod.DeltaMass;
                    }
                    else
                    {
                        deltaMass[i][j] = double.NaN;
                        deltaMassTerm[i] += mod.DeltaMass;
                    }
                }
            }

            for (int i = 0; i < chargeCount; i++)
            {
                clusters[i] = CalcByChargeN(i, minCharge, labels, silacTimeCorrelationThreshold, silacIsotopeCorrelationThreshold,
                    maxTolerance, peakList, isotopeClusters, centerMz, isotopeClusterIdsByCharge, minTimes, maxTimes,
                    intensities, tolerance, labelCombinations, deltaMass, deltaMassTerm, aaLetters, rtShift, rawFile);
            }

            return ArrayUtils.Concat(clusters);
        }

        /// <summary>
        /// For one charge and n labels: finds pairs for every label pair, then repeatedly groups
        /// them into connected label clusters. Clusters with more links are accepted first, and
        /// clusters already claimed are excluded from later rounds. Each accepted set becomes a
        /// Multiplet whose properties come from CalcNpletProperties.
        /// </summary>
        private static Multiplet[] CalcByChargeN(int i, int minCharge, IList<string[]> labels,
            double silacTimeCorrelationThreshold, double silacIsotopeCorrelationThreshold, int maxTolerance,
            IPeakListLayer peakList, IList<IsotopeCluster> isotopeClusters, double[] centerMz,
            IList<int[]> isotopeClusterIdsByCharge, IList<float> minTimes, IList<float> maxTimes, float[] intensities,
            Tolerance tolerance, IList<LabelCombinations[]> labelCombinations, IList<double[]> deltaMass,
            IList<double> deltaMassTerm, IList<char> allAaLetts, bool rtShift, IRawFileLayer rawFile)
        {
            // globalCombinations[j] is the label 0 to label j combination; slot 0 stays null,
            // which is why GetMax2 starts at index 1.
            int n = labelCombinations.Count;
            LabelCombinations[] globalCombinations = new LabelCombinations[n];
            for (int j = 1; j < n; j++)
            {
                globalCombinations[j] = labelCombinations[j][0];
            }

            // pairs[j][k] holds the pairs between label k as first and label j as second,
            // following labelCombinations.
            var pairs = new LabelPair[n][][];
            for (int j = 0; j < pairs.Length; j++)
            {
                pairs[j] = new LabelPair[labelCombinations[j].Length][];
                for (int k = 0; k < pairs[j].Length; k++)
                {
                    pairs[j][k] = FindPairs(minCharge + i, minCharge, labelCombinations[j][k], silacTimeCorrelationThreshold,
                        silacIsotopeCorrelationThreshold, maxTolerance, peakList, isotopeClusters, centerMz,
                        isotopeClusterIdsByCharge, minTimes, maxTimes, intensities, tolerance, rawFile);
                }
            }

            // n labels allow at most n(n-1)/2 links. Rounds run from that count down to n.
            // Example: n = 4 gives rounds needing 6, 5 and then 4 links.
            int max = n * (n - 1) / 2; //max number of edges
            int min = n;
            var clusters = new List<Multiplet>();
            // Shared across rounds: clusters claimed in one round are excluded in every later
            // round, and FindTriangles also removes their pairs from pairs.
            var triangleIsotopeIndices = new HashSet<int>();
            // Running from the highest link count down lets the best-supported groups claim
            // clusters first.
            for (int l = max; l >= min; l--)
            {
                IEnumerable<LabelPair[][]> sets = FindTriangles(pairs, triangleIsotopeIndices, l);
                foreach (LabelPair[][] set in sets)
                {
                    var cl = new Multiplet(set);
                    // Lower-triangular offsets matching set's layout; int.MaxValue marks a link
                    // that is absent.
                    var scanIndexOffsets = new int[set.Length][];
                    for (int k = 0; k < scanIndexOffsets.Length; k++)
                    {
                        scanIndexOffsets[k] = new int[k];
                        for (int j = 0; j < scanIndexOffsets[k].Length; j++)
                        {
                            scanIndexOffsets[k][j] = set[k][j] != null ? set[k][j].ScanIndexOffset : int.MaxValue;
                        }
                    }

                    CalcNpletProperties(cl, globalCombinations, isotopeClusters, centerMz, intensities, peakList, labels,
                        allAaLetts, deltaMass, deltaMassTerm, scanIndexOffsets, rtShift, rawFile);
                    clusters.Add(cl);
                }
            }

            return clusters.ToArray();
        }

        /// <summary>
        /// Builds label clusters from the pairs that remain and keeps those with at least nedge
        /// links that are connected. Each one that claims no already-claimed cluster is accepted,
        /// with its clusters added to isotopeIndices at once. Clusters later in the list that share
        /// a vertex with an accepted one are therefore skipped. At the end, every pair list in
        /// pairs is pruned in place.
        /// </summary>
        private static IEnumerable<LabelPair[][]> FindTriangles(IList<LabelPair[][]> pairs,
            HashSet<int> isotopeIndices, int nedge)
        {
            // Pairs touching clusters claimed in earlier rounds are already ignored while clusters
            // are built.
            LabelCluster[] lcp = CalcClusters(pairs, isotopeIndices);
            lcp = FilterEdgeCount(lcp, nedge);
            lcp = FilterConnectivity(lcp);
            var sets = new List<LabelPair[][]>();
            // Order follows CalcClusters' output, and isotopeIndices grows during the loop, so
            // earlier clusters take precedence.
            foreach (LabelCluster lc in lcp.Where(lc => !lc.CollidesWith(isotopeIndices)))
            {
                foreach (int ind in lc.IsotopeIndices)
                {
                    isotopeIndices.Add(ind);
                }

                sets.Add(lc.GetPairs());
            }

            // Writing through allPairs[i] changes the caller's jagged array, so later rounds see
            // only pairs between unclaimed clusters.
            foreach (LabelPair[][] allPairs in pairs)
            {
                for (int i = 0; i < allPairs.Length; i++)
                {
                    allPairs[i] = Filter(allPairs[i], isotopeIndices);
                }
            }

            return sets.ToArray();
        }

        /// <summary>
        /// Keeps only pairs whose two clusters are both absent from isotopeIndices.
        /// </summary>
        private static LabelPair[] Filter(IEnumerable<LabelPair> labelPairs, ICollection<int> isotopeIndices)
        {
            var retval = new List<LabelPair>();
            foreach (LabelPair pair in labelPairs)
            {
                if (isotopeIndices.Contains(pair.Index1) || isotopeIndices.Contains(pair.Index2))
                {
                    continue;
                }

                retval.Add(pair);
            }

            return retval.ToArray();
        }

        /// <summary>
        /// Remmove all clusters which can have no chance to ever get connected.
        /// </summary>
        private static LabelCluster[] FilterConnectivity(IEnumerable<LabelCluster> lcs)
        {
            // Keeps clusters whose IsConnected is true.
            var list = new List<LabelCluster>();
            foreach (LabelCluster lc in lcs)
            {
                if (!lc.IsConnected)
                {
                    continue;
                }

                list.Add(lc);
            }

            return list.ToArray();
        }

        /// <summary>
        /// Keeps clusters with at least nedge links.
        /// </summary>
        private static LabelCluster[] FilterEdgeCount(IEnumerable<LabelCluster> lcs, int nedge)
        {
            var list = new List<LabelCluster>();
            foreach (LabelCluster lc in lcs)
            {
                if (lc.LinkCount < nedge)
                {
                    continue;
                }

                list.Add(lc);
            }

            return list.ToArray();
        }

        /// <summary>
        /// Builds label clusters one pair at a time. pairIndices maps each isotope cluster index to
        /// the ids of the label clusters that contain it. Ids come from lcCount, which only
        /// increases, so an id is never reused after its cluster is removed.
        /// </summary>
        private static LabelCluster[] CalcClusters(IList<LabelPair[][]> pairs, ICollection<int> isotopeIndices)
        {
            var pairIndices = new Dictionary<int, HashSet<int>>();
            var labelClusters = new Dictionary<int, LabelCluster>();
            int lcCount = 0;
            for (int j = 0; j < pairs.Count; j++)
            {
                for (int k = 0; k < pairs[j].Length; k++)
                {
                    for (int l = 0; l < pairs[j][k].Length; l++)
                    {
                        LabelPair lp = pairs[j][k][l];
                        // Pairs touching an already claimed cluster do not take part.
                        if (isotopeIndices.Contains(lp.Index1) || isotopeIndices.Contains(lp.Index2))
                        {
                            continue;
                        }

                        // Finds the label clusters already attached to each end of the pair;
                        // ToArray takes a snapshot because the sets are changed further down.
                        int[] clusterIds1 = pairIndices.ContainsKey(lp.Index1)
                            ? pairIndices[lp.Index1].ToArray()
                            : new int[0];
                        int[] clusterIds2 = pairIndices.ContainsKey(lp.Index2)
                            ? pairIndices[lp.Index2].ToArray()
                            : new int[0];
                        // Only clusters whose label counts equal the pair's can take the pair,
                        // since otherwise they describe a different peptide.
                        clusterIds1 = ReduceClusters(clusterIds1, lp, labelClusters);
                        clusterIds2 = ReduceClusters(clusterIds2, lp, labelClusters);
                        int no1 = clusterIds1.Length;
                        int no2 = clusterIds2.Length;
                        // No fitting cluster at either end: the pair starts a new cluster, and
                        // both its ends are registered under the new id.
                        if (no1 == 0 && no2 == 0)
                        {
                            var c1 = new LabelCluster(lp, j, k, pairs.Count);
                            labelClusters.Add(lcCount, c1);
                            if (!pairIndices.ContainsKey(lp.Index1))
                            {
                                pairIndices.Add(lp.Index1, new HashSet<int>());
                            }

                            pairIndices[lp.Index1].Add(lcCount);
                            if (!pairIndices.ContainsKey(lp.Index2))
                            {
                                pairIndices.Add(lp.Index2, new HashSet<int>());
                            }

                            pairIndices[lp.Index2].Add(lcCount);
                            lcCount++;
                            continue;
                        }

                        // Only the first end touches fitting clusters: the pair is offered to each
                        // of them, so it can join several. Each cluster that accepts it gets both
                        // ends registered.
                        if (no2 == 0)
                        {
                            foreach (int index1 in clusterIds1)
                            {
                                int ind = index1;
                                LabelCluster c = labelClusters[ind];
                                // TryAdd decides whether the pair fits that cluster; a refusal
                                // leaves the cluster and the index map as they were.
                                bool added = c.TryAdd(lp, j, k);
                                if (!added)
                                {
                                    continue;
                                }

                                if (!pairIndices.ContainsKey(lp.Index1))
                                {
                                    pairIndices.Add(lp.Index1, new HashSet<int>());
                                }

                                pairIndices[lp.Index1].Add(ind);
                                if (!pairIndices.ContainsKey(lp.Index2))
                                {
                                    pairIndices.Add(lp.Index2, new HashSet<int>());
                                }

                                pairIndices[lp.Index2].Add(ind);
                            }

                            continue;
                        }

                        // Mirror case: only the second end touches fitting clusters.
                        if (no1 == 0)
                        {
                            foreach (int index2 in clusterIds2)
                            {
                                int ind = index2;
                                LabelCluster c = labelClusters[ind];
                                bool added = c.TryAdd(lp, j, k);
                                if (!added)
                                {
                                    continue;
                                }

                                if (!pairIndices.ContainsKey(lp.Index1))
                                {
                                    pairIndices.Add(lp.Index1, new HashSet<int>());
                                }

                                pairIndices[lp.Index1].Add(ind);
                                if (!pairIndices.ContainsKey(lp.Index2))
                                {
                                    pairIndices.Add(lp.Index2, new HashSet<int>());
                                }

                                pairIndices[lp.Index2].Add(ind);
                            }

                            continue;
                        }

                        // Both ends touch fitting clusters: each combination that CheckIfFits
                        // accepts is joined into a new cluster through this pair. A combination
                        // may use the same cluster on both sides. If no combination fits, the pair
                        // is dropped and no cluster changes.
                        var goodCombinations = new List<Tuple<int, int>>();
                        foreach (Tuple<int, int> combination in GetClusterIndexCombinations(clusterIds1, clusterIds2))
                        {
                            LabelCluster c1 = labelClusters[combination.Item1];
                            LabelCluster c2 = labelClusters[combination.Item2];
                            bool fits = c1.CheckIfFits(c2, lp, j, k);
                            if (fits)
                            {
                                goodCombinations.Add(combination);
                            }
                        }

                        var allIds = new List<int>();
                        foreach (Tuple<int, int> goodCombination in goodCombinations)
                        {
                            allIds.Add(goodCombination.Item1);
                            allIds.Add(goodCombination.Item2);
                        }

                        // A cluster used in several good combinations is removed only once, but it
                        // adds to every joined cluster built from it.
                        int[] remove = ArrayUtils.UniqueValues(allIds);
                        var newClusters = new Dictionary<int, LabelCluster>();
                        // New ids are assigned before the old clusters are removed, so they never
                        // clash with ids still in use.
                        foreach (Tuple<int, int> goodCombination in goodCombinations)
                        {
                            LabelCluster c1 = JoinClusters(labelClusters[goodCombination.Item1],
                                labelClusters[goodCombination.Item2], lp, j, k, pairs.Count);
                            newClusters.Add(lcCount, c1);
                            lcCount++;
                        }

                        // Unregisters the old clusters from the index map first, while they can
                        // still be looked up to list their isotope indices.
                        foreach (int r in remove)
                        {
                            int ind = r;
                            LabelCluster c = labelClusters[ind];
                            foreach (int ind1 in c.IsotopeIndices)
                            {
                                pairIndices[ind1].Remove(ind);
                            }
                        }

                        foreach (int r in remove)
                        {
                            int ind = r;
                            labelClusters.Remove(ind);
                        }

                        // Each joined cluster is registered under every isotope cluster it
                        // contains.
                        foreach (KeyValuePair<int, LabelCluster> newCluster in newClusters)
                        {
                            labelClusters.Add(newCluster.Key, newCluster.Value);
                            foreach (int ind in newCluster.Value.IsotopeIndices)
                            {
                                pairIndices[ind].Add(newCluster.Key);
                            }
                        }
                    }
                }
            }

            return ArrayUtils.GetValues(labelClusters);
        }

        /// <summary>
        /// Builds a new cluster from the two given clusters plus the connecting pair at label slots
        /// j and k.
        /// </summary>
        private static LabelCluster JoinClusters(LabelCluster labelCluster, LabelCluster labelCluster1,
            LabelPair lp, int j, int k, int nlabels)
        {
            return new LabelCluster(labelCluster, labelCluster1, lp, j, k, nlabels);
        }

        /// <summary>
        /// All pairings of an id from the first list with an id from the second (a Cartesian
        /// product).
        /// </summary>
        private static IEnumerable<Tuple<int, int>> GetClusterIndexCombinations(IEnumerable<int> clusterIds1,
            IEnumerable<int> clusterIds2)
        {
            var retval = new List<Tuple<int, int>>();
            foreach (int index1 in clusterIds1)
            {
                foreach (int index2 in clusterIds2)
                {
                    retval.Add(new Tuple<int, int>(index1, index2));
                }
            }

            return retval.ToArray();
        }

        /// <summary>
        /// Keeps the ids of clusters whose label counts equal the pair's, element by element.
        /// </summary>
        private static int[] ReduceClusters(IEnumerable<int> clusterIds1, LabelPair lp,
            IDictionary<int, LabelCluster> clusters)
        {
            var retval = new List<int>();
            foreach (int index1 in clusterIds1)
            {
                LabelCluster c = clusters[index1];
                if (ArrayUtils.EqualArrays(lp.LabelCounts, c.LabelCounts))
                {
                    retval.Add(index1);
                }
            }

            return retval.ToArray();
        }
        
        /// <summary>
        /// For one charge with three labels: finds the 0–1, 0–2 and 1–2 pairs, takes complete
        /// triangles first, then two-link triangles from the clusters left over, and turns each
        /// into a triplet Multiplet with CalcTripletProperties.
        /// </summary>
        private static Multiplet[] CalcByCharge3(int i, int minCharge, IList<string[]> labels, double silacTimeCorrelationThreshold,
            double silacIsotopeCorrelationThreshold, int maxTolerance, IPeakListLayer peakList,
            IList<IsotopeCluster> isotopeClusters, double[] centerMz, IList<int[]> isotopeClusterIdsByCharge,
            IList<float> minTimes, IList<float> maxTimes, float[] intensities, Tolerance tolerance,
            LabelCombinations labelCombinations01, LabelCombinations labelCombinations02, LabelCombinations labelCombinations12,
            IList<double[]> deltaMass, IList<double> deltaMassTerm, IList<char> allAaLetts, bool rtShift,
            IRawFileLayer rawFile)
        {
            LabelPair[] pairs01 = FindPairs(minCharge + i, minCharge, labelCombinations01, silacTimeCorrelationThreshold,
                silacIsotopeCorrelationThreshold, maxTolerance, peakList, isotopeClusters, centerMz, isotopeClusterIdsByCharge,
                minTimes, maxTimes, intensities, tolerance, rawFile);
            LabelPair[] pairs02 = FindPairs(minCharge + i, minCharge, labelCombinations02, silacTimeCorrelationThreshold,
                silacIsotopeCorrelationThreshold, maxTolerance, peakList, isotopeClusters, centerMz, isotopeClusterIdsByCharge,
                minTimes, maxTimes, intensities, tolerance, rawFile);
            LabelPair[] pairs12 = FindPairs(minCharge + i, minCharge, labelCombinations12, silacTimeCorrelationThreshold,
                silacIsotopeCorrelationThreshold, maxTolerance, peakList, isotopeClusters, centerMz, isotopeClusterIdsByCharge,
                minTimes, maxTimes, intensities, tolerance, rawFile);
            // Complete and two-sided triplets end up in the same list, complete ones first.
            var candidates = new List<Multiplet>();
            // Shared by both triangle searches, so a cluster in a complete triangle can never join
            // a two-link one.
            var isotopeClusterIndicesInTriangles = new HashSet<int>();
            // The ref arrays come back without pairs that touch claimed clusters, and
            // FindTwoSidedTriangles works on those reduced lists.
            LabelPair[,] triangles = FindFullTriangles(ref pairs01, ref pairs02, ref pairs12,
                isotopeClusterIndicesInTriangles);
            for (int j = 0; j < triangles.GetLength(0); j++)
            {
                var cl = new Multiplet(triangles[j, 0], triangles[j, 1], triangles[j, 2]);
                // A missing link gets offset 0 here, while CalcByChargeN uses int.MaxValue.
                var scanIndexOffsets = new[]
                {
                    triangles[j, 0] != null ? triangles[j, 0].ScanIndexOffset : 0,
                    triangles[j, 1] != null ? triangles[j, 1].ScanIndexOffset : 0,
                    triangles[j, 2] != null ? triangles[j, 2].ScanIndexOffset : 0
                };
                CalcTripletProperties(cl, labelCombinations01, labelCombinations02, isotopeClusters, centerMz, intensities,
                    peakList, labels, allAaLetts, deltaMass, deltaMassTerm, scanIndexOffsets, rtShift, rawFile);
                candidates.Add(cl);
            }

            // Called second, because it depends on the clusters and pruned lists left by
            // FindFullTriangles.
            LabelPair[,] fourPointTriangles = FindTwoSidedTriangles(ref pairs01, ref pairs02, ref pairs12,
                isotopeClusterIndicesInTriangles);
            for (int j = 0; j < fourPointTriangles.GetLength(0); j++)
            {
                var cl = new Multiplet(fourPointTriangles[j, 0], fourPointTriangles[j, 1], fourPointTriangles[j, 2]);
                var scanIndexOffsets = new[]
                {
                    fourPointTriangles[j, 0] != null ? fourPointTriangles[j, 0].ScanIndexOffset : 0,
                    fourPointTriangles[j, 1] != null ? fourPointTriangles[j, 1].ScanIndexOffset : 0,
                    fourPointTriangles[j, 2] != null ? fourPointTriangles[j, 2].ScanIndexOffset : 0
                };
                CalcTripletProperties(cl, labelCombinations01, labelCombinations02, isotopeClusters, centerMz, intensities,
                    peakList, labels, allAaLetts, deltaMass, deltaMassTerm, scanIndexOffsets, rtShift, rawFile);
                candidates.Add(cl);
            }

            return candidates.ToArray();
        }

        /// <summary>
        /// Fills in an n-label multiplet. It sets per-label mass differences, evens out every
        /// label's composition, and sums the adjusted observed patterns on one grid. It then gets
        /// ratios and shifts from RatioCalculation and fits a theoretical pattern for the isotope
        /// start and correlation. Intensities and the apex scan are set last.
        /// </summary>
        private static void CalcNpletProperties(Multiplet c, IList<LabelCombinations> labelCombinations0X,
            IList<IsotopeCluster> isotopeClusters, double[] centerMz, float[] intensities, IPeakListLayer peakList,
            IList<string[]> labels, IList<char> allAaLetts, IList<double[]> deltaMass, IList<double> deltaMassTerm,
            IList<int[]> offs, bool rtShift, IRawFileLayer rawFile)
        {
            // Each channel's mass difference is its constant term plus its residue deltas times
            // the multiplet's residue counts.
            int nclLabels = labels.Count;
            for (int j = 0; j < nclLabels; j++)
            {
                double massDiffTerm = deltaMassTerm[j];
                for (int l = 0; l < labels[j].Length; l++)
                {
                    AminoAcid aa = LabelModification.GetAminoAcidFromLabel(labels[j][l]);
                    if (aa != null)
                    {
                        char single = aa.Letter;
                        int count = GetCount(c.AaCounts, single, allAaLetts);
                        massDiffTerm += deltaMass[j][l] * count;
                    }
                }

                c.MassDiffs[j] = massDiffTerm;
            }

            // diffs1[j] and diffs2[j] come from the label 0 to label j combination; slot 0 stays
            // null.
            var diffs1 = new Molecule[nclLabels];
            var diffs2 = new Molecule[nclLabels];
            for (int j = 1; j < nclLabels; j++)
            {
                diffs1[j] = labelCombinations0X[j].CalcDiff1(c.AaCounts);
                diffs2[j] = labelCombinations0X[j].CalcDiff2(c.AaCounts);
            }

            // Combines the label-0-side differences over all j into one with Molecule.Max.
            Molecule max1 = GetMax2(diffs1);
            var diffsN = new Molecule[nclLabels];
            // diffsN[j] is Item1 of GetDifferences(max1, diffs1[j]), the part of max1 that pairing
            // j lacks, as in the triplet code.
            for (int j = 1; j < nclLabels; j++)
            {
                diffsN[j] = Molecule.GetDifferences(max1, diffs1[j]).Item1;
            }

            // Channel 0 gets max1, and every other channel gets its own difference plus the part
            // it lacks, before the second equalisation.
            var diffs3 = new Molecule[nclLabels];
            diffs3[0] = max1;
            for (int j = 1; j < nclLabels; j++)
            {
                diffs3[j] = Molecule.Sum(diffs2[j], diffsN[j]);
            }

            // Second equalisation: each channel's final add-on is what it lacks compared with the
            // Max of all channels.
            Molecule max2 = GetMax1(diffs3);
            for (int j = 0; j < nclLabels; j++)
            {
                diffs3[j] = Molecule.GetDifferences(max2, diffs3[j]).Item1;
            }

            // Patterns are built only for labels that have a cluster; an absent label leaves a
            // null that SumWeights skips.
            var patterns = new double[nclLabels][][];
            for (int j = 0; j < nclLabels; j++)
            {
                if (c.IsotopeClusterIndices[j] >= 0)
                {
                    patterns[j] = GetIsotopePattern(isotopeClusters[c.IsotopeClusterIndices[j]], centerMz, intensities);
                }
            }

            // Isotope distributions of the add-on molecules at the 0.2 setting, as used throughout
            // this file.
            var addPatterns = new double[nclLabels][][];
            for (int j = 0; j < nclLabels; j++)
            {
                addPatterns[j] = diffs3[j].GetIsotopeDistribution(0.2);
            }

            var finalDistr = new double[nclLabels][][];
            for (int j = 0; j < nclLabels; j++)
            {
                if (patterns[j] != null)
                {
                    finalDistr[j] = Molecule.Convolute(patterns[j], addPatterns[j], 0.2, 1.0);
                }
            }

            // offsets[j] is where channel j's convolved pattern starts on the shared grid.
            double[] collectedWeights = SumWeights(finalDistr, out int[] offsets);
            // offs holds the scan shifts from pairing, with int.MaxValue where no link exists.
            RatioCalculation.CalcRatiosNplets(c.IsotopeClusterIndices, addPatterns, offs, out double[][] ratios,
                out int[][] scanShifts, peakList, isotopeClusters, centerMz, rtShift);
            // The loop keeps overwriting, so the reference mass comes from the present label with
            // the highest index.
            double monoMass = double.NaN;
            for (int j = 0; j < nclLabels; j++)
            {
                if (patterns[j] != null)
                {
                    monoMass = patterns[j][0][0];
                }
            }

            // The theoretical pattern is convolved with channel 0's add-on and then fitted against
            // the summed weights.
            double[][] dis = MolUtil.GetAverageIsotopePattern(monoMass, true);
            dis = Molecule.Convolute(dis, addPatterns[0], 0.2, 1e-6);
            int pos = NumUtils.Fit(dis[1], collectedWeights, out double corr);
            c.TheorIsotopeCorr = (float) corr;
            for (int j = 0; j < nclLabels; j++)
            {
                // int.MaxValue marks channels that have no isotope cluster.
                c.IsotopePatternStarts[j] = c.IsotopeClusterIndices[j] >= 0 ? pos + offsets[j] : int.MaxValue;
            }

            // Only pairs with j > k are set, matching the lower-triangular ratio layout.
            for (int j = 0; j < nclLabels; j++)
            {
                for (int k = 0; k < j; k++)
                {
                    c.SetRatio(j, k, (float) ratios[j][k]);
                    c.SetShift(j, k, scanShifts[j][k]);
                }
            }

            for (int j = 0; j < nclLabels; j++)
            {
                c.Intensities[j] = GetIsotopeClusterIntensity(isotopeClusters[c.IsotopeClusterIndices[j]], intensities,
                    peakList);
            }

            // The apex scan of channel 0's most intense peak stands for the whole multiplet.
            c.ScanIndex0 = GetScanIndex(peakList.IsotopeClusters[c.IsotopeClusterIndices[0]], peakList.Intensities,
                peakList);
        }

        /// <summary>
        /// Combines entries from index 1 on with Molecule.Max, skipping the null slot 0; the list
        /// needs at least two entries.
        /// </summary>
        private static Molecule GetMax2(IList<Molecule> m1)
        {
            Molecule retVal = m1[1];
            for (int i = 2; i < m1.Count; i++)
            {
                retVal = Molecule.Max(retVal, m1[i]);
            }

            return retVal;
        }

        /// <summary>
        /// Combines every entry, starting at index 0, with Molecule.Max.
        /// </summary>
        private static Molecule GetMax1(IList<Molecule> m1)
        {
            Molecule retVal = m1[0];
            for (int i = 1; i < m1.Count; i++)
            {
                retVal = Molecule.Max(retVal, m1[i]);
            }

            return retVal;
        }

        /// <summary>
        /// Three-label version of CalcNpletProperties. It evens out the three compositions from the
        /// 0–1 and 0–2 label combinations, sums the adjusted observed patterns, and gets the three
        /// ratios and shifts from RatioCalculation. It also fits the theoretical pattern that gives
        /// the shared isotope start.
        /// </summary>
        private static void CalcTripletProperties(Multiplet mu, LabelCombinations labelCombinations01,
            LabelCombinations labelCombinations02, IList<IsotopeCluster> isotopeClusters, double[] centerMz, float[] intensities,
            IPeakListLayer peakList, IList<string[]> labels, IList<char> allAaLetts, IList<double[]> deltaMass,
            IList<double> deltaMassTerm, IList<int> scanIndexOffset, bool rtShift, IRawFileLayer rawFile)
        {
            // Same mass-difference formula as for doublets, applied to each of the three channels.
            for (int i = 0; i < labels.Count; i++)
            {
                //mass diff
                double diffTerm = deltaMassTerm[i];
                for (int j = 0; j < labels[i].Length; j++)
                {
                    AminoAcid aa = LabelModification.GetAminoAcidFromLabel(labels[i][j]);
                    if (aa != null)
                    {
                        char single = aa.Letter;
                        int count = GetCount(mu.AaCounts, single, allAaLetts);
                        diffTerm += deltaMass[i][j] * count;
                    }
                }

                mu.MassDiffs[i] = diffTerm;
            }

            // diff01/diff02 come from the 0–1 combination and diff03/diff04 from the 0–2
            // combination; all four are built from the multiplet's residue counts.
            Molecule diff01 = labelCombinations01.CalcDiff1(mu.AaCounts);
            Molecule diff02 = labelCombinations01.CalcDiff2(mu.AaCounts);
            Molecule diff03 = labelCombinations02.CalcDiff1(mu.AaCounts);
            Molecule diff04 = labelCombinations02.CalcDiff2(mu.AaCounts);
            // Both label-0-side differences are first combined into one with Molecule.Max.
            Molecule max = Molecule.Max(diff01, diff03);
            Molecule diff21 = Molecule.GetDifferences(max, diff01).Item1; //missing mass between diff01 and max
            Molecule diff23 = Molecule.GetDifferences(max, diff03).Item1; //missing mass between diff03 and max
            Molecule diff1 = max;
            Molecule diff2 = Molecule.Sum(diff02, diff21); //make equal for pair 12
            Molecule diff3 = Molecule.Sum(diff04, diff23); //make equal for pair 12
            // A second Max over the three channels, followed by subtraction, gives the add-on each
            // channel's pattern needs.
            Molecule max2 = Molecule.Max(Molecule.Max(diff1, diff2), diff3);
            // Each channel's add-on is Item1 of GetDifferences against max2.
            diff1 = Molecule.GetDifferences(max2, diff1).Item1;
            diff2 = Molecule.GetDifferences(max2, diff2).Item1;
            diff3 = Molecule.GetDifferences(max2, diff3).Item1;
            double[][] cluster1Pattern = null,
                cluster2Pattern = null,
                cluster3Pattern = null; //do not use all 0-indexed isotopeClusters, as they may not exist
            // A two-link triplet can lack a cluster, shown by a negative index; its pattern stays
            // null and SumWeights skips it.
            if (mu.IsotopeClusterIndices[0] >= 0)
            {
                cluster1Pattern = GetIsotopePattern(isotopeClusters[mu.IsotopeClusterIndices[0]], centerMz, intensities);
            }

            if (mu.IsotopeClusterIndices[1] >= 0)
            {
                cluster2Pattern = GetIsotopePattern(isotopeClusters[mu.IsotopeClusterIndices[1]], centerMz, intensities);
            }

            if (mu.IsotopeClusterIndices[2] >= 0)
            {
                cluster3Pattern = GetIsotopePattern(isotopeClusters[mu.IsotopeClusterIndices[2]], centerMz, intensities);
            }

            // Add-ons are computed for all three channels, even a channel with no cluster, because
            // RatioCalculation receives all three.
            double[][] addPattern1 = diff1.GetIsotopeDistribution(0.2);
            double[][] addPattern2 = diff2.GetIsotopeDistribution(0.2);
            double[][] addPattern3 = diff3.GetIsotopeDistribution(0.2);
            double[][] finalDistr1 = null,
                finalDistr2 = null,
                finalDistr3 = null;
            if (cluster1Pattern != null)
            {
                finalDistr1 = Molecule.Convolute(cluster1Pattern, addPattern1, 0.2, 1.0);
            }

            if (cluster2Pattern != null)
            {
                finalDistr2 = Molecule.Convolute(cluster2Pattern, addPattern2, 0.2, 1.0);
            }

            if (cluster3Pattern != null)
            {
                finalDistr3 = Molecule.Convolute(cluster3Pattern, addPattern3, 0.2, 1.0);
            }

            // The null distributions of absent clusters get offset 0 and add no weight.
            double[] collectedWeights = SumWeights(new[] {finalDistr1, finalDistr2, finalDistr3}, out int[] offsets);
            RatioCalculation.CalcRatiosTriplets(mu.IsotopeClusterIndices, new[] {addPattern1, addPattern2, addPattern3},
                scanIndexOffset, out double ratio01, out double ratio02, out double ratio12, out int scanShift01,
                out int scanShift02, out int scanShift12, peakList, isotopeClusters, centerMz, rtShift);
            // The reference mass comes from the first present cluster, trying channels 0, 1 and 2
            // in that order.
            double monoMass = double.NaN;
            if (cluster1Pattern != null)
            {
                monoMass = cluster1Pattern[0][0];
            }
            else if (cluster2Pattern != null)
            {
                monoMass = cluster2Pattern[0][0];
            }
            else if (cluster3Pattern != null)
            {
                monoMass = cluster3Pattern[0][0];
            }

            // Convolved with channel 0's add-on to match the composition the channels were brought
            // to.
            double[][] dis = MolUtil.GetAverageIsotopePattern(monoMass, true);
            dis = Molecule.Convolute(dis, addPattern1, 0.2, 1e-6);
            int pos = NumUtils.Fit(dis[1], collectedWeights, out double corr);
            mu.TheorIsotopeCorr = (float) corr;
            // Every present channel adds its grid offset to the shared fitted position; an absent
            // channel gets int.MaxValue.
            mu.IsotopePatternStarts[0] = mu.IsotopeClusterIndices[0] >= 0 ? pos + offsets[0] : int.MaxValue;
            mu.IsotopePatternStarts[1] = mu.IsotopeClusterIndices[1] >= 0 ? pos + offsets[1] : int.MaxValue;
            mu.IsotopePatternStarts[2] = mu.IsotopeClusterIndices[2] >= 0 ? pos + offsets[2] : int.MaxValue;
            // The ratio and shift slots are ordered (higher channel, lower channel).
            mu.SetRatio(1, 0, (float) ratio01);
            mu.SetRatio(2, 0, (float) ratio02);
            mu.SetRatio(2, 1, (float) ratio12);
            mu.SetShift(1, 0, scanShift01);
            mu.SetShift(2, 0, scanShift02);
            mu.SetShift(2, 1, scanShift12);
            mu.Intensities[0] = GetIsotopeClusterIntensity(isotopeClusters[mu.IsotopeClusterIndices[0]], intensities,
                peakList);
            mu.Intensities[1] = GetIsotopeClusterIntensity(isotopeClusters[mu.IsotopeClusterIndices[1]], intensities,
                peakList);
            mu.Intensities[2] = GetIsotopeClusterIntensity(isotopeClusters[mu.IsotopeClusterIndices[2]], intensities,
                peakList);
            // Apex scan of channel 0's most intense peak.
            mu.ScanIndex0 = GetScanIndex(peakList.IsotopeClusters[mu.IsotopeClusterIndices[0]], peakList.Intensities,
                peakList);
        }

        /// <summary>
        /// Keeps the multiplets whose theoretical isotope correlation is at or above the threshold,
        /// in their original order.
        /// </summary>
        public static Multiplet[] ExtractIsotopeCorrelation(IEnumerable<Multiplet> clusters, double threshold)
        {
            var retVal = new List<Multiplet>();
            foreach (Multiplet ch in clusters)
            {
                // A NaN correlation fails the < test, so such multiplets are kept.
                if (ch.TheorIsotopeCorr < threshold)
                {
                    continue;
                }

                retVal.Add(ch);
            }

            return retVal.ToArray();
        }

        /// <summary>
        /// Normalizes the log(ratios) values. nbins=-1 means automatic computation of nbins.
        /// </summary>
        private static void Normalize(IList<double> values, IList<double> controlValues, IList<int[]> counts,
            out double[] normalizedValues, int nbins, out Dictionary<int, LinearInterpolator> medians, int naa, int nbase)
        {
            // Corrects log ratios for their dependence on the control value (log intensity here).
            // Multiplets are grouped by labeled-residue composition, each group with 10 or more
            // values gets its own median curve, and a global curve is stored under key -1. Each
            // value then has the curve value at its control value subtracted.
            int n = values.Count;
            normalizedValues = new double[n];
            medians = new Dictionary<int, LinearInterpolator>();
            // An empty input returns an empty result and no curves.
            if (n == 0)
            {
                return;
            }

            // CountsToIndex turns each composition into an integer group key.
            var dic = new Dictionary<int, List<int>>();
            for (int i = 0; i < values.Count; i++)
            {
                int ind = CountsToIndex(counts[i], nbase);
                if (!dic.ContainsKey(ind))
                {
                    dic.Add(ind, new List<int>());
                }

                dic[ind].Add(i);
            }

            foreach (int key in dic.Keys)
            {
                int[] inds1 = dic[key].ToArray();
                // Groups with fewer than 10 values get no curve of their own and fall back to the
                // global one.
                if (inds1.Length < 10)
                {
                    continue;
                }

                LinearInterpolator med1 = Normalize(ArrayUtils.SubArray(values, inds1),
                    ArrayUtils.SubArray(controlValues, inds1), nbins, naa);
                medians.Add(key, med1);
            }

            //for all clusters:
            LinearInterpolator med = Normalize(values, controlValues, nbins, naa);
            // The global curve uses key -1, which no composition key can take while counts are
            // non-negative.
            medians.Add(-1, med);
            for (int i = 0; i < n; i++)
            {
                int[] count = counts[i];
                double value = controlValues[i];
                int ind = CountsToIndex(count, nbase);
                // Example: a value whose group had only 8 members is corrected with the global
                // curve.
                med = medians.ContainsKey(ind) ? medians[ind] : medians[-1];
                double v2 = med.Get(value);
                // Subtracting in log space divides the ratio by the curve's ratio at that
                // intensity.
                normalizedValues[i] = values[i] - v2;
            }
        }

        /// <summary>
        /// Builds a median curve of values against controlValues: the points are sorted by control
        /// value and split into nbins bins of equal count. Each bin becomes one point at (median
        /// control, median of the trimmed values), and the points are smoothed before being wrapped
        /// in a LinearInterpolator.
        /// </summary>
        private static LinearInterpolator Normalize(IList<double> values, IList<double> controlValues, int nbins, int naa)
        {
            int n = values.Count;
            // With no data the curve is constant 0, so the values are left unchanged.
            if (n == 0)
            {
                return new LinearInterpolator(new[] {0.0}, new[] {0.0});
            }

            // Automatic bin count = max(1, round(n / (150 · naa))); an explicit count is capped at
            // 1 + n/4. Example: n = 3000 and naa = 2 give round(3000 / 300) = 10 bins.
            nbins = nbins < 0 ? Math.Max(1, (int) Math.Round(n / (150.0 * naa))) : Math.Min(nbins, 1 + n / 4);
            // Bin boundaries in sorted order. With 10 bins and n = 3000 they are 0, 300, …, 3000,
            // and the last is always n.
            var inds = new int[nbins + 1];
            for (int i = 0; i < nbins + 1; i++)
            {
                inds[i] = (int) Math.Round((double) i / nbins * n);
            }

            var xvals = new double[nbins];
            // Sorting by control value lets the bins follow the intensity axis.
            int[] order = ArrayUtils.Order(controlValues);
            var oinds = new int[nbins][];
            // oinds[i] holds the original indices of the points that fall in bin i.
            for (int i = 0; i < nbins; i++)
            {
                oinds[i] = new int[inds[i + 1] - inds[i]];
                Array.Copy(order, inds[i], oinds[i], 0, inds[i + 1] - inds[i]);
            }

            var yvals = new double[nbins];
            for (int i = 0; i < nbins; i++)
            {
                double[] sep = ArrayUtils.SubArray(values, oinds[i]);
                // Shrink trims outliers before the median is taken, so one-sided tails move the
                // bin's level less.
                sep = Shrink(sep);
                yvals[i] = ArrayUtils.Median(sep);
                xvals[i] = ArrayUtils.Median(ArrayUtils.SubArray(controlValues, oinds[i]));
            }

            // Smoothing with window 1 is done first with medians and then with means.
            yvals = ArrayUtils.SmoothMedian(yvals, 1);
            yvals = ArrayUtils.SmoothMean(yvals, 1);
            return new LinearInterpolator(xvals, yvals);
        }

        /// <summary>
        /// Trims a sample to its central part. It finds the tallest histogram bin and cuts each
        /// side at the first low, local-minimum bin beyond it. It then keeps the values of a lying
        /// between the 15.87 % and 84.13 % points of what is left, in their original order.
        /// </summary>
        private static double[] Shrink(double[] a)
        {
            // Fewer than three values are returned unchanged.
            if (a.Length < 3)
            {
                return a;
            }

            // counts holds the histogram bin heights and edges their boundaries; maxInd is the
            // tallest bin.
            ArrayUtils.Histogram(a, out double[] edges, out double[] counts, true, false);
            int maxInd = ArrayUtils.MaxInd(counts);
            // aFilt is the sorted copy that the cuts and quantiles are read from.
            int[] order = ArrayUtils.Order(a);
            double[] aFilt = ArrayUtils.SubArray(a, order);
            if (aFilt.Length == 0)
            {
                return a;
            }

            // Scans to the right of the mode for the first bin below half the mode's height that
            // is no higher than either neighbour. The loop stops one bin before the end so that i
            // + 1 stays in range.
            for (int i = maxInd + 1; i < counts.Length - 1; i++)
            {
                // Bins at half the mode's height or more, or higher than a neighbour, are not cut
                // points.
                if (counts[i] >= counts[maxInd] / 2 || counts[i] > counts[i - 1] || counts[i] > counts[i + 1])
                {
                    continue;
                }

                // The cut position comes from NumUtil.CalcMaxPos at that bin; everything from the
                // nearest sorted value upward is dropped.
                double pos = NumUtil.CalcMaxPos(edges, counts, i);
                int index = ArrayUtils.ClosestIndex(aFilt, pos);
                // Resizing to index keeps the values below the cut.
                Array.Resize(ref aFilt, index);
                break;
            }

            if (aFilt.Length == 0)
            {
                return a;
            }

            // Same search to the left; i > 0 keeps i − 1 in range.
            for (int i = maxInd - 1; i > 0; i--)
            {
                if (counts[i] >= counts[maxInd] / 2 || counts[i] > counts[i - 1] || counts[i] > counts[i + 1])
                {
                    continue;
                }

                double pos = NumUtil.CalcMaxPos(edges, counts, i);
                int index = ArrayUtils.ClosestIndex(aFilt, pos);
                // Drops the values below the left cut, keeping the rest up to the end.
                aFilt = ArrayUtils.SubArray(aFilt, index, aFilt.Length);
                break;
            }

            if (aFilt.Length == 0)
            {
                return a;
            }

            // 0.1587 and 0.8413 are the normal-distribution points one standard deviation below
            // and above the mean. Example: with 101 values left, entries 16 and 84 of the sorted
            // list become the limits.
            double newMin = aFilt[(int) Math.Round(0.1587 * (aFilt.Length - 1))];
            double newMax = aFilt[(int) Math.Round(0.8413 * (aFilt.Length - 1))];
            var retVal = new List<double>();
            // Filtering the original a, not aFilt, keeps the input order and keeps every value
            // within the limits.
            foreach (double d in a)
            {
                if (d < newMin || d > newMax)
                {
                    continue;
                }

                retVal.Add(d);
            }

            return retVal.ToArray();
        }

        /// <summary>
        /// Reads the counts as digits in base nbase, most significant first. Example: {2, 1} with
        /// nbase 4 gives 2·4 + 1 = 9. Keys are unique while every count is below nbase;
        /// CalcNormalizedRatios passes maxLabeledAa + 1 for this.
        /// </summary>
        public static int CountsToIndex(int[] counts, int nbase)
        {
            int ind = 0;
            foreach (int c in counts)
            {
                // Shift the previous digits up one place and add the next count.
                ind = nbase * ind + c;
            }

            return ind;
        }

        /// <summary>
        /// Entry point. Parameters that are not MaxQuantParams, and multiplicity 1, go to the
        /// single-cluster path; every other multiplicity is assembled into labeled multiplets.
        /// </summary>
        public static void FindLabelPartners(BasicParams mqpar, BasicGroupParams param, int maxTolerance,
            IRawFileLayer rawFile, IPeakListLayer peakList, bool sim, string tmpFile)
        {
            // Only MaxQuantParams can be cast below, so any other parameter type goes straight to
            // the single path.
            if (!(mqpar is MaxQuantParams))
            {
                InitLabelPartnersSingle(mqpar, param, maxTolerance, rawFile, peakList, sim, tmpFile);
                return;
            }

            var mqPar = (MaxQuantParams) mqpar;
            var par = (GroupParams) param;
            if (par.multiplicity == 1)
            {
                InitLabelPartnersSingle(mqpar, param, maxTolerance, rawFile, peakList, sim, tmpFile);
            }
            else
            {
                FindLabelPartnersMulti(mqPar, par, maxTolerance, rawFile, peakList, sim, tmpFile);
            }
        }

        /// <summary>
        /// Wraps every isotope cluster in a one-cluster Multiplet and fits the theoretical pattern
        /// for its start and correlation. Multiplets below the instrument's correlation threshold
        /// are dropped. The per-peak arrays are then released, and the same follow-up steps as the
        /// multiplet path run.
        /// </summary>
        public static void InitLabelPartnersSingle(BasicParams mqpar, BasicGroupParams param, int maxTolerance,
            IRawFileLayer rawFile, IPeakListLayer peakList, bool sim, string tmpFile)
        {
            //wrap peaks of the isotope clusters into 'trivial' multiplet
            var clusters = new List<Multiplet>();
            // The loop index is the isotope cluster index given to each Multiplet.
            for (int i = 0; i < peakList.IsotopeClusters.Length; i++)
            {
                var c = new Multiplet(i);
                double[][] pattern = GetIsotopePattern(peakList.IsotopeClusters[c.IsotopeClusterIndices[0]],
                    peakList.CenterMz, peakList.Intensities);
                double[] intens = pattern[1];
                double mass0 = pattern[0][0];
                double[][] dis = MolUtil.GetAverageIsotopePattern(mass0, true);
                // The theoretical pattern for the cluster's lowest mass is fitted to its observed
                // intensities, and the best position becomes the isotope pattern start.
                int start = NumUtils.Fit(dis[1], intens, out double corr);
                c.TheorIsotopeCorr = (float) corr;
                c.IsotopePatternStarts[0] = start;
                c.Intensities[0] = GetIsotopeClusterIntensity(peakList.IsotopeClusters[c.IsotopeClusterIndices[0]],
                    peakList.Intensities, peakList);
                c.ScanIndex0 = GetScanIndex(peakList.IsotopeClusters[c.IsotopeClusterIndices[0]], peakList.Intensities,
                    peakList);
                clusters.Add(c);
            }

            // Filtering after building changes multiplet numbering, so multiplet indices are only
            // valid after this step.
            peakList.Multiplets = clusters.ToArray();
            peakList.Multiplets = ExtractIsotopeCorrelation(peakList.Multiplets,
                param.msInstrument.TheorIsotopeCorrelation);
            // The per-peak arrays are cleared only after every step that reads them has run.
            // SetMassErrors reads peaks from tmpFile instead.
            peakList.CenterMz = null;
            peakList.Intensities = null;
            peakList.MinTimes = null;
            peakList.MaxTimes = null;
            GC.Collect();
            // Mass errors need peak data, and that data is loaded from tmpFile.
            SetMassErrors(peakList, tmpFile);
            CalcMultipletProperties1(peakList);
            CalcMultipletRetentionTimes(peakList, mqpar.calcPeakProperties, rawFile);
            CalcMultipletSingleProfiles(rawFile, 1, peakList, !MaxQuantConstants.SimNone);
        }

        /// <summary>
        /// Returns the apex scan of the cluster's most intense member peak.
        /// </summary>
        private static int GetScanIndex(IsotopeCluster ic, IList<float> intensities, IPeakListLayer peakList)
        {
            float[] ints = ArrayUtils.SubArray(intensities, ic.Members);
            int ind = ic.Members[ArrayUtils.MaxInd(ints)];
            Peak p = peakList.GetPeak(ind);
            return p.GetMaxIntensityScanIndex();
        }

        /// <summary>
        /// Assembles multiplets for multiplicity 2, 3 or more, with an isotope tolerance in ppm. It
        /// then releases the per-peak arrays and runs mass errors, ratio normalization, retention
        /// times and profiles, in that order.
        /// </summary>
        public static void FindLabelPartnersMulti(MaxQuantParams mqpar, GroupParams param, int maxTolerance,
            IRawFileLayer rawFile, IPeakListLayer peakList, bool sim, string tmpFile)
        {
            // SIM scans use a fixed isotope tolerance of 2 ppm (simPpm).
            var tolerance = new Tolerance(sim ? MaxQuantConstants.simPpm : param.msInstrument.IsotopePpmTol, Unit.Ppm);
            // 2 and 3 have dedicated code; every other value goes to the general n-label search.
            switch (param.multiplicity)
            {
                case 2:
                    peakList.Multiplets = FindDoublets(MaxQuantConstants.minCharge, param.maxCharge, param.labels[0], param.labels[1], param.maxLabeledAa,
                        MaxQuantConstants.multipletTimeCorrelation, MaxQuantConstants.multipletIsotopeCorrelation, maxTolerance, peakList,
                        peakList.IsotopeClusters, peakList.CenterMz, peakList.IsoClusterIdsByCharge, peakList.MinTimes,
                        peakList.MaxTimes, peakList.Intensities, param.GetAllAas(), tolerance, mqpar.rtShift, rawFile);
                    break;
                case 3:
                    peakList.Multiplets = FindTriplets(MaxQuantConstants.minCharge, param.maxCharge, param.labels, param.maxLabeledAa,
                        MaxQuantConstants.multipletTimeCorrelation, MaxQuantConstants.multipletIsotopeCorrelation, maxTolerance, peakList,
                        peakList.IsotopeClusters, peakList.CenterMz, peakList.IsoClusterIdsByCharge, peakList.MinTimes,
                        peakList.MaxTimes, peakList.Intensities, param.GetAllAas(), tolerance, mqpar.rtShift, rawFile);
                    break;
                default:
                    peakList.Multiplets = FindNplets(MaxQuantConstants.minCharge, param.maxCharge, param.labels, param.maxLabeledAa,
                        MaxQuantConstants.multipletTimeCorrelation, MaxQuantConstants.multipletIsotopeCorrelation, maxTolerance, peakList,
                        peakList.IsotopeClusters, peakList.CenterMz, peakList.IsoClusterIdsByCharge, peakList.MinTimes,
                        peakList.MaxTimes, peakList.Intensities, param.GetAllAas(), tolerance, mqpar.rtShift, rawFile);
                    break;
            }

            // Everything below works from the multiplets, the isotope clusters and tmpFile.
            peakList.CenterMz = null;
            peakList.Intensities = null;
            peakList.MinTimes = null;
            peakList.MaxTimes = null;
            GC.Collect();
            SetMassErrors(peakList, tmpFile);
            CalcMultipletProperties2(peakList, param);
            CalcMultipletRetentionTimes(peakList, mqpar.calcPeakProperties, rawFile);
            CalcMultipletSingleProfiles(rawFile, param.multiplicity, peakList, !MaxQuantConstants.SimNone);
        }

        /// <summary>
        /// Sets mass errors for every multiplet in order. Peak data is loaded from the file in
        /// chunks holding the peaks of the next run of multiplets, with each chunk aiming for
        /// 1,000,000 peak indices. A new chunk is loaded each time the loop reaches the first
        /// multiplet it does not cover.
        /// </summary>
        private static void SetMassErrors(IPeakListLayer peakList, string file)
        {
            // Peak cache keyed by peak index; it is cleared before each new chunk to bound memory
            // use.
            var cache = new Dictionary<int, SlimPeak2>();
            int cacheEnd = 0;
            for (int i = 0; i < peakList.MultipletCount; i++)
            {
                // cacheEnd is the first multiplet outside the loaded chunk, so reaching it means
                // the cache must be refilled.
                if (i == cacheEnd)
                {
                    cache.Clear();
                    GC.Collect();
                    // GetNextPeakInds moves cacheEnd forward past every multiplet whose peaks it
                    // collects.
                    int[] inds = GetNextPeakInds(ref cacheEnd, 1000000, peakList);
                    ReadPeaks(cache, inds, peakList, file);
                }

                MassCalc.SetMassError(peakList.GetMultiplet(i), peakList, cache);
            }
        }

        /// <summary>
        /// Adds whole multiplets' peak lists until at least maxPeaks indices are gathered or the
        /// multiplets run out. The last multiplet can push the total above maxPeaks, because
        /// multiplets are never split. Example: 10 peaks per multiplet means 100,000 multiplets per
        /// chunk.
        /// </summary>
        private static int[] GetNextPeakInds(ref int cacheEnd, int maxPeaks, IPeakListLayer peakList)
        {
            var inds = new List<int>();
            // At least one multiplet is always taken when any remain, so the caller's current
            // multiplet is covered.
            while (inds.Count < maxPeaks && cacheEnd < peakList.MultipletCount)
            {
                IEnumerable<int> curInds = GetPeakIndis(cacheEnd, peakList);
                inds.AddRange(curInds);
                cacheEnd++;
            }

            int[] retVal = inds.ToArray();
            // Sorted so that ReadPeaks can use binary search.
            Array.Sort(retVal);
            return retVal;
        }

        /// <summary>
        /// Collects every member peak index of every isotope cluster in the multiplet.
        /// </summary>
        private static IEnumerable<int> GetPeakIndis(int ind, IPeakListLayer peakList)
        {
            var indis = new List<int>();
            Multiplet c = peakList.GetMultiplet(ind);
            foreach (int clInd in c.IsotopeClusterIndices)
            {
                IsotopeCluster cl = peakList.GetIsotopeCluster(clInd);
                indis.AddRange(cl.Members);
            }

            return indis.ToArray();
        }

        /// <summary>
        /// The file holds one SlimPeak2 record per peak, in peak-index order. Each record is read
        /// so the reader moves forward, but only the requested indices are kept.
        /// </summary>
        private static void ReadPeaks(IDictionary<int, SlimPeak2> peakCache, int[] peakInds, IPeakListLayer peakList,
            string filename)
        {
            BinaryReader reader = FileUtils.GetBinaryReader(filename);
            // Reading continues to the last peak even after every requested peak is found.
            for (int i = 0; i < peakList.Count; i++)
            {
                var tmp = new SlimPeak2(reader);
                // BinarySearch needs peakInds to be sorted; repeated indices in it are harmless
                // because each peak is added only once.
                if (Array.BinarySearch(peakInds, i) < 0)
                {
                    continue;
                }

                peakCache.Add(i, tmp);
            }

            reader.Close();
        }

        /// <summary>
        /// Links each single cluster back to its multiplet, sets empty ratio-median tables because
        /// there are no ratios, and writes the quartiles.
        /// </summary>
        private static void CalcMultipletProperties1(IPeakListLayer peakList)
        {
            // Clusters are read back first if they are not in memory.
            if (peakList.IsotopeClusters == null)
            {
                peakList.ReadIsotopeClusters();
            }

            // Only slot 0 exists in a single-cluster multiplet.
            for (int i = 0; i < peakList.Multiplets.Length; i++)
            {
                Multiplet c = peakList.Multiplets[i];
                for (int j = 0; j < 1; j++)
                {
                    int clInd = c.IsotopeClusterIndices[j];
                    if (clInd == -1)
                    {
                        continue;
                    }

                    peakList.IsotopeClusters[clInd].MultipletIndex = i;
                }
            }

            // The median tables are set to empty, not left unset.
            peakList.Medians10 = new Dictionary<int, LinearInterpolator>();
            peakList.Medians20 = new Dictionary<int, LinearInterpolator>();
            peakList.Medians21 = new Dictionary<int, LinearInterpolator>();
            peakList.WriteQuartiles();
        }

        /// <summary>
        /// Links every cluster to its multiplet. For more than one label it then normalizes ratios
        /// before writing the quartiles.
        /// </summary>
        private static void CalcMultipletProperties2(IPeakListLayer peakList, GroupParams param)
        {
            if (peakList.IsotopeClusters == null)
            {
                peakList.ReadIsotopeClusters();
            }

            for (int i = 0; i < peakList.Multiplets.Length; i++)
            {
                Multiplet c = peakList.Multiplets[i];
                for (int j = 0; j < param.multiplicity; j++)
                {
                    int clInd = c.IsotopeClusterIndices[j];
                    if (clInd == -1)
                    {
                        continue;
                    }

                    peakList.IsotopeClusters[clInd].MultipletIndex = i;
                }
            }

            // Normalization needs ratios, which exist only with two or more labels.
            if (param.multiplicity != 1)
            {
                CalcNormalizedRatios(param, param.maxLabeledAa + 1, peakList);
                CalcRatioSignificance(param.multiplicity, peakList);
            }
            else
            {
                peakList.Medians10 = new Dictionary<int, LinearInterpolator>();
                peakList.Medians20 = new Dictionary<int, LinearInterpolator>();
                peakList.Medians21 = new Dictionary<int, LinearInterpolator>();
            }
            
            peakList.WriteQuartiles();
        }

        /// <summary>
        /// For each multiplet, sets the intensity-weighted mean retention time of its clusters and
        /// the time span covering all of them, the mixture value at that time, and optionally the
        /// FWHM. Example: clusters at times 10 and 12 with intensities 3 and 1 give (30 + 12) / 4 =
        /// 10.5.
        /// </summary>
        internal static void CalcMultipletRetentionTimes(IPeakListLayer peakList, bool calcPeakProperties, IRawFileLayer rawFile)
        {
            for (int i = 0; i < peakList.MultipletCount; ++i)
            {
                Multiplet c = peakList.GetMultiplet(i);
                // Intensities of zero in every cluster give 0 / 0, so the result is NaN.
                double curRt = 0d;
                double normSum = 0d;
                double minRt = double.MaxValue;
                double maxRt = double.MinValue;
                foreach (IsotopeCluster ic in c.IsotopeClusterIndices.Select(peakList.GetIsotopeCluster))
                {
                    curRt += ic.Intensity * ic.RetentionTime;
                    normSum += ic.Intensity;
                    if (ic.RetentionTimeMin < minRt)
                    {
                        minRt = ic.RetentionTimeMin;
                    }

                    if (ic.RetentionTimeMax > maxRt)
                    {
                        maxRt = ic.RetentionTimeMax;
                    }
                }

                curRt /= normSum;
                c.RetentionTime = (float) curRt;
                // The mixture value is read at the weighted mean time just computed.
                c.MixtureB = rawFile.GetMixtureBFromRt(c.RetentionTime);
                c.RetentionTimeMax = (float) maxRt;
                c.RetentionTimeMin = (float) minRt;
                // The FWHM step builds profiles, so it is skipped unless peak properties are
                // requested.
                if (calcPeakProperties)
                {
                    c.RetentionTimeFwhm = CalcFwhm(c, peakList.IsotopeClusters, peakList, rawFile);
                }
            }
        }

        /// <summary>
        /// Builds the multiplet's unsmoothed profile and looks up the MS1 time for each scan in it;
        /// the FWHM then uses those times.
        /// </summary>
        private static float CalcFwhm(Multiplet cl, IsotopeCluster[] isotopeClusters, IPeakListLayer peakList,
            IRawFileLayer rawFile)
        {
            float[] ints = ChargePairDetection.CalcMultipletProfileNoSmooth(cl, out int curind, isotopeClusters, peakList);
            var times = new float[ints.Length];
            for (int i = 0; i < times.Length; i++)
            {
                // curind is the scan of profile slot 0, so slot i is scan curind + i.
                times[i] = rawFile.GetMs1Time(curind + i);
            }

            return CalcFwhm(times, ints);
        }

        /// <summary>
        /// Walks out from the apex in both directions while intensities stay at or above half the
        /// maximum. Each walk stops at the first point below half, or at the end of the data.
        /// Example: ints {1, 4, 10, 6, 2} at times 0–4 stop at indices 1 and 4, giving a width of
        /// 3.
        /// </summary>
        private static float CalcFwhm(IList<float> times, IList<float> ints)
        {
            // One point or none has no width.
            if (times.Count < 2)
            {
                return 0f;
            }

            // With two points, the whole time span is returned.
            if (times.Count == 2)
            {
                return times[1] - times[0];
            }

            int i = ArrayUtils.MaxInd(ints);
            float half = ints[i] / 2f;
            int minInd = i;
            // The width includes the first point below half on each side, not an interpolated
            // crossing.
            while (minInd > 0 && ints[minInd] >= half)
            {
                minInd--;
            }

            int maxInd = i;
            while (maxInd < ints.Count - 1 && ints[maxInd] >= half)
            {
                maxInd++;
            }

            // Times are expected to increase along the profile, which gives a non-negative width.
            return times[maxInd] - times[minInd];
        }

        /// <summary>
        /// Stores per-channel profiles on each multiplet. Without calcProfiles every channel gets
        /// an empty array.
        /// </summary>
        internal static void CalcMultipletSingleProfiles(IRawFileLayer rawFile, byte multiplicity, IPeakListLayer peakList, bool calcProfiles)
        {
            for (int i = 0; i < peakList.MultipletCount; ++i)
            {
                Multiplet c = peakList.GetMultiplet(i);
                float[][] profiles;
                if (calcProfiles)
                {
                    profiles = ChargePairDetection.CalcMultipletProfilesSeparate(c, out int curInd, multiplicity,
                        peakList.IsotopeClusters, peakList, peakList.Intensities, false);
                }
                else
                {
                    // The empty set has 1, 2 or 3 entries; any multiplicity of 3 or more gets 3.
                    int n = multiplicity == 1 ? 1 : (multiplicity == 2 ? 2 : 3);
                    profiles = new float[n][];
                    for (int j = 0; j < profiles.Length; j++)
                    {
                        profiles[j] = new float[0];
                    }
                }

                c.Profiles = profiles;
            }
        }

        private static void CalcRatioSignificance(byte multiplicity, IPeakListLayer peakList)
        {
            var logRatiosList = new List<double>();
            var logIntensitiesList = new List<double>();
            var indList = new List<int>();
            for (int i = 0; i < peakList.MultipletCount; i++)
            {
                Multiplet c = peakList.GetMultiplet(i);
                // Only positive, finite normalized ratios are gathered; the negated comparison
                // also rejects NaN.
                if (!(c.GetNormalizedRatio(1, 0) > 0) || double.IsInfinity(c.GetNormalizedRatio(1, 0)))
                {
                    continue;
                }

                logRatiosList.Add(Math.Log(c.GetNormalizedRatio(1, 0)));
                logIntensitiesList.Add(Math.Log(peakList.GetMultipletIntensity(i)));
                indList.Add(i);
            }

            if (multiplicity == 3)
            {
                logRatiosList = new List<double>();
                logIntensitiesList = new List<double>();
                indList = new List<int>();
                for (int i = 0; i < peakList.MultipletCount; i++)
                {
                    Multiplet c = peakList.GetMultiplet(i);
                    if (!(c.GetNormalizedRatio(2, 0) > 0) || double.IsInfinity(c.GetNormalizedRatio(2, 0)))
                    {
                        continue;
                    }

                    logRatiosList.Add(Math.Log(c.GetNormalizedRatio(2, 0)));
                    logIntensitiesList.Add(Math.Log(peakList.GetMultipletIntensity(i)));
                    indList.Add(i);
                }

                logRatiosList = new List<double>();
                logIntensitiesList = new List<double>();
                indList = new List<int>();
                for (int i = 0; i < peakList.MultipletCount; i++)
                {
                    Multiplet c = peakList.GetMultiplet(i);
                    if (!(c.GetNormalizedRatio(2, 1) > 0) || double.IsInfinity(c.GetNormalizedRatio(2, 1)))
                    {
                        continue;
                    }

                    logRatiosList.Add(Math.Log(c.GetNormalizedRatio(2, 1)));
                    logIntensitiesList.Add(Math.Log(peakList.GetMultipletIntensity(i)));
                    indList.Add(i);
                }
            }
            else
            {
                peakList.Medians20 = new Dictionary<int, LinearInterpolator>();
                peakList.Medians21 = new Dictionary<int, LinearInterpolator>();
            }
        }

        /// <summary>
        /// Normalizes the 1/0 ratio, and for three labels also the 2/0 and 2/1 ratios, against log
        /// intensity. Curves are built per labeled-residue composition. Each ratio is first set to
        /// its raw value, and ratios that took part are then replaced by their normalized value.
        /// The curves go to the peak list's median tables.
        /// </summary>
        private static void CalcNormalizedRatios(GroupParams param, int nbase, IPeakListLayer peakList)
        {
            // When labels and variable modifications overlap, every multiplet is given a
            // composition of all zeros, which puts them in one group.
            bool overlaps = param.LabelsAndVarModsOverlap();

            // naa sets the automatic bin count in Normalize; with no multiplets it is 0 and
            // nothing is normalized.
            int naa = peakList.MultipletCount > 0 ? peakList.GetMultiplet(0).AaCounts.Length : 0;

            var logRatiosList = new List<double>();
            var logIntensitiesList = new List<double>();
            var aaCountsList = new List<int[]>();
            var indList = new List<int>();
            for (int i = 0; i < peakList.MultipletCount; i++)
            {
                Multiplet c = peakList.GetMultiplet(i);
                // Only positive, finite ratios go in; the negated comparison also excludes NaN.
                if (!(c.GetRatio(1, 0) > 0) || double.IsInfinity(c.GetRatio(1, 0)))
                {
                    continue;
                }

                logRatiosList.Add(Math.Log(c.GetRatio(1, 0)));
                logIntensitiesList.Add(Math.Log(peakList.GetMultipletIntensity(i)));
                int[] counts = c.AaCounts;
                // A new zero array of the same length keeps CountsToIndex working while merging
                // all compositions.
                aaCountsList.Add(overlaps ? new int[counts.Length] : counts);
                indList.Add(i);
            }

            // nbins = -1 asks for the automatic bin count.
            Normalize(logRatiosList.ToArray(), logIntensitiesList.ToArray(), aaCountsList.ToArray(),
                out double[] logRatios, -1, out Dictionary<int, LinearInterpolator> medians, naa, nbase);
            peakList.Medians10 = medians;
            // Every multiplet starts with its raw ratio, so those skipped above keep that value.
            for (int i = 0; i < peakList.MultipletCount; i++)
            {
                Multiplet c = peakList.GetMultiplet(i);
                c.SetNormalizedRatio(1, 0, c.GetRatio(1, 0));
            }

            // Example: a raw ratio of 2.0 (log 0.693) whose curve value is 0.1 becomes exp(0.593)
            // ≈ 1.81.
            for (int i = 0; i < indList.Count; i++)
            {
                Multiplet c = peakList.GetMultiplet(indList[i]);
                c.SetNormalizedRatio(1, 0, (float) Math.Exp(logRatios[i]));
            }

            // Three labels repeat the same steps for the 2/0 and 2/1 ratios, each with its own
            // median table.
            if (param.multiplicity == 3)
            {
                logRatiosList = new List<double>();
                logIntensitiesList = new List<double>();
                aaCountsList = new List<int[]>();
                indList = new List<int>();
                for (int i = 0; i < peakList.MultipletCount; i++)
                {
                    Multiplet c = peakList.GetMultiplet(i);
                    if (!(c.GetRatio(2, 0) > 0) || double.IsInfinity(c.GetRatio(2, 0)))
                    {
                        continue;
                    }

                    logRatiosList.Add(Math.Log(c.GetRatio(2, 0)));
                    logIntensitiesList.Add(Math.Log(peakList.GetMultipletIntensity(i)));
                    int[] counts = c.AaCounts;
                    aaCountsList.Add(overlaps ? new int[counts.Length] : counts);
                    indList.Add(i);
                }

                Normalize(logRatiosList.ToArray(), logIntensitiesList.ToArray(), aaCountsList.ToArray(),
                    out logRatios, -1, out Dictionary<int, LinearInterpolator> medians20, naa, nbase);
                peakList.Medians20 = medians20;
                for (int i = 0; i < peakList.MultipletCount; i++)
                {
                    Multiplet c = peakList.GetMultiplet(i);
                    c.SetNormalizedRatio(2, 0, c.GetRatio(2, 0));
                }

                for (int i = 0; i < indList.Count; i++)
                {
                    Multiplet c = peakList.GetMultiplet(indList[i]);
                    c.SetNormalizedRatio(2, 0, (float) Math.Exp(logRatios[i]));
                }

                logRatiosList = new List<double>();
                logIntensitiesList = new List<double>();
                aaCountsList = new List<int[]>();
                indList = new List<int>();
                for (int i = 0; i < peakList.MultipletCount; i++)
                {
                    Multiplet c = peakList.GetMultiplet(i);
                    if (!(c.GetRatio(2, 1) > 0) || double.IsInfinity(c.GetRatio(2, 1)))
                    {
                        continue;
                    }

                    logRatiosList.Add(Math.Log(c.GetRatio(2, 1)));
                    logIntensitiesList.Add(Math.Log(peakList.GetMultipletIntensity(i)));
                    int[] counts = c.AaCounts;
                    aaCountsList.Add(overlaps ? new int[counts.Length] : counts);
                    indList.Add(i);
                }

                Normalize(logRatiosList.ToArray(), logIntensitiesList.ToArray(), aaCountsList.ToArray(),
                    out logRatios, -1, out Dictionary<int, LinearInterpolator> medians21, naa, nbase);
                peakList.Medians21 = medians21;
                for (int i = 0; i < peakList.MultipletCount; i++)
                {
                    Multiplet c = peakList.GetMultiplet(i);
                    c.SetNormalizedRatio(2, 1, c.GetRatio(2, 1));
                }

                for (int i = 0; i < indList.Count; i++)
                {
                    Multiplet c = peakList.GetMultiplet(indList[i]);
                    c.SetNormalizedRatio(2, 1, (float) Math.Exp(logRatios[i]));
                }
            }
            else
            {
                // With two labels, the 2/0 and 2/1 tables are left empty.
                peakList.Medians20 = new Dictionary<int, LinearInterpolator>();
                peakList.Medians21 = new Dictionary<int, LinearInterpolator>();
            }
        }
    }
}
