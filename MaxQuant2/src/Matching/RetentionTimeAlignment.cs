/*
 * Aligns retention times across raw files. Each file's multiplets (mass, charge, mass error,
 * retention time) are loaded, sorted by mass and thinned. The files are then clustered by how many
 * multiplets they share, and the resulting tree is walked one merge at a time. At each merge,
 * entries of the left subtree are matched to the right subtree by charge, mass and time. A shift
 * curve over time is fitted to the matched pairs and applied to the MS1 times of every file under
 * the left subtree and to the left entries carried forward. Merged sets pool matched pairs and
 * keep unmatched entries from both sides, so later merges compare one combined list per subtree;
 * Align finally writes the shifted MS1 times back to each file.
 */
using System;
using System.Collections.Generic;

using BasicLib.Util;

using Utils.Num.Clust;
using Utils.Util;

using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Features;

namespace MaxQuant2.Matching
{
    public static class RetentionTimeAlignment
    {
        /// <summary>
        /// Cap on the summed multiplet count of all files, which is 5,242,880; above it every file
        /// is thinned with the same stride.
        /// </summary>
        public const long maxCount = 5 * 1024 * 1024;

        /// <summary>
        /// Entry point. newRtMaps[i] belongs to rawFiles[i] because RtAlignImpl returns one array
        /// per file in the same order as the list it receives.
        /// </summary>
        public static void Align(string mqparFile, int nThreads)
        {
            MaxQuantParams p = MaxQuantParams.Read(mqparFile);
            double deltaRt = p.alignmentTimeWindow;
            string[] rawFiles = p.FilePaths;
            int n = rawFiles.Length;
            float[][] newRtMaps = RtAlignImpl(rawFiles, deltaRt, nThreads);
            for (int i = 0; i < n; i++)
            {
                RunLayer v = new Run(rawFiles[i]).GetPosLayer();
                PeakListLayer peakList = v.PeakListLayer;
                // The shifted times are set before WriteMzrtInfo is called on the same peak list;
                // the slot is then cleared, dropping this method's reference to the array.
                peakList.SetCalibratedRt(newRtMaps[i]);
                newRtMaps[i] = null;
                peakList.WriteMzrtInfo();
                v.Dispose();
            }
        }

        private static void PrecalcData(IList<string> rawFiles, out float[][] ms1Rts, out double[][] masses,
            out int[][] charges, out float[][] massErrors, out float[][] times, int nthreads)
        {
            int n = rawFiles.Count;
            // Each file is opened once here only to count multiplets, and again in the per-file
            // pass.
            long totalCount = GetTotalCount(rawFiles);
            int nreduce = 1;
            if (totalCount > maxCount)
            {
                // Example: 12,000,000 multiplets in total gives ceil(12,000,000 / 5,242,880) = 3,
                // so each file keeps every third mass-sorted entry.
                nreduce = (int)Math.Ceiling((double)totalCount / maxCount);
            }
            float[][] ms1Rts1 = new float[n][];
            double[][] masses1 = new double[n][];
            int[][] charges1 = new int[n][];
            float[][] massErrors1 = new float[n][];
            float[][] times1 = new float[n][];
            // Runs the per-file pass over the n files; each delegate writes only slot i of the
            // five shared output arrays, so slots never overlap.
            ThreadDistributor distributor = new ThreadDistributor(nthreads, n,
                delegate(int i)
                {
                    PrecalcData(i, rawFiles, nreduce, out ms1Rts1[i], out masses1[i], out charges1[i],
                        out massErrors1[i], out times1[i]);
                });
            distributor.Start();
            ms1Rts = ms1Rts1;
            masses = masses1;
            charges = charges1;
            massErrors = massErrors1;
            times = times1;
        }

        /// <summary>
        /// Loads one file's multiplets into four parallel arrays indexed alike. The MS1 time array
        /// is returned unthinned, because that is what gets shifted and written back.
        /// </summary>
        private static void PrecalcData(int i, IList<string> rawFiles, int nreduce,
            out float[] ms1Rt, out double[] masses, out int[] charges, out float[] massErrors, out float[] times)
        {
            RunLayer v = new Run(rawFiles[i]).GetPosLayer();
            PeakListLayer peakList = v.PeakListLayer;
            ms1Rt = v.Ms1Rt;
            int count = peakList.MultipletCount;
            masses = new double[count];
            charges = new int[count];
            massErrors = new float[count];
            times = new float[count];
            for (int j = 0; j < count; j++)
            {
                Multiplet multiplet = peakList.GetMultiplet(j);
                masses[j] = multiplet.Mass;
                charges[j] = peakList.GetMultipletCharge(j);
                double massError = peakList.GetMultipletMassError(j);
                massErrors[j] = (float)massError;
                times[j] = multiplet.RetentionTime;
            }
            // All four arrays are reordered by ascending mass with one permutation.
            // CountMassMatches and GetMassMatches binary-search the first mass array, so they
            // depend on this order.
            int[] order = ArrayUtils.Order(masses);
            masses = ArrayUtils.SubArray(masses, order);
            charges = ArrayUtils.SubArray(charges, order);
            massErrors = ArrayUtils.SubArray(massErrors, order);
            times = ArrayUtils.SubArray(times, order);
            // Thinning after sorting keeps entries spread over the whole mass range rather than
            // only its start.
            if (nreduce > 1)
            {
                masses = ArrayUtil.EveryNth(masses, nreduce);
                charges = ArrayUtil.EveryNth(charges, nreduce);
                massErrors = ArrayUtil.EveryNth(massErrors, nreduce);
                times = ArrayUtil.EveryNth(times, nreduce);
            }
            v.Dispose();
        }

        /// <summary>
        /// Returns the per-file MS1 time arrays after every merge in the clustering tree has
        /// shifted them.
        /// </summary>
        private static float[][] RtAlignImpl(IList<string> rawFiles, double deltaRt, int nThreads)
        {
            float[][] ms1Rts;
            double[][] masses;
            int[][] charges;
            float[][] massErrors;
            float[][] times;
            PrecalcData(rawFiles, out ms1Rts, out masses, out charges, out massErrors, out times, nThreads);
            // 7.5 is the mass window searched around each entry, and deltaRt is the largest time
            // difference a match may have.
            float[,] dist = CalcDistanceMatrix(masses, charges, massErrors, times, 7.5, deltaRt, nThreads);
            HierarchicalClustering hclust = new HierarchicalClustering();
            // The tree has n - 1 merge nodes. A child index of 0 or more names a raw file, and a
            // negative index -k-1 names the merged set built for tree[k].
            ClusterNode[] tree = hclust.TreeCluster(dist, Linkage.Average, false, false,
                Math.Min(nThreads, 2));
            // do the real retention time alignment
            int n = rawFiles.Count;
            // Slot k of these arrays holds the merged entry list of tree[k] and is filled at the
            // end of iteration k. Later nodes can read it through GetCorrect only if they refer to
            // earlier nodes.
            double[][] clusterMasses = new double[n - 1][];
            int[][] clusterCharges = new int[n - 1][];
            float[][] clusterMassErrors = new float[n - 1][];
            float[][] clusterTimes = new float[n - 1][];
            // Cap on entries per merged set, shrinking as files grow. For n = 4 it is
            // round(20,971,520 / 4) = 5,242,880.
            int clusterEntryCount = (int)Math.Round(1024 * 1024 * 20.0 / (double)n);
            for (int i = 0; i < n - 1; i++)
            {
                ClusterNode node = tree[i];
                double[] pm1 = GetCorrect(masses, clusterMasses, node.left);
                int[] pc1 = GetCorrect(charges, clusterCharges, node.left);
                float[] pme1 = GetCorrect(massErrors, clusterMassErrors, node.left);
                float[] ptime1 = GetCorrect(times, clusterTimes, node.left);
                double[] pm2 = GetCorrect(masses, clusterMasses, node.right);
                int[] pc2 = GetCorrect(charges, clusterCharges, node.right);
                float[] pme2 = GetCorrect(massErrors, clusterMassErrors, node.right);
                float[] ptime2 = GetCorrect(times, clusterTimes, node.right);
                float[] tlCurve;
                float[] deltaCurve;
                // Matches the left set against the right one with three-sigma mass tolerances. It
                // also returns the fitted curve: grid times in the left frame (tlCurve) and the
                // shift to add at each (deltaCurve).
                int[][] matches = GetFilteredMassMatches(pm1, pc1, pme1, ptime1, pm2, pc2, pme2, ptime2,
                    7.5, deltaRt, 3, out tlCurve, out deltaCurve);
                int[] match1 = matches[0];
                int[] match2 = matches[1];
                // Indices not in a match, in each side's own numbering, which are carried into the
                // merged set unchanged apart from the time shift.
                int[] rest1 = ArrayUtils.Complement(match1, pm1.Length);
                int[] rest2 = ArrayUtils.Complement(match2, pm2.Length);
                // Only files under the left child are shifted, so the right side acts as the
                // reference. A file is shifted once for every merge in which it lies on the left.
                // A file that is on the right at every merge it takes part in keeps its original
                // times.
                int[] children = GetChildren(tree, node.left);
                foreach (int child in children)
                {
                    ms1Rts[child] = Apply(tlCurve, deltaCurve, ms1Rts[child]);
                }
                int nc1 = match1.Length;
                double[] cmass = new double[nc1];
                float[] cmassErr = new float[nc1];
                float[] ctime = new float[nc1];
                for (int j = 0; j < nc1; j++)
                {
                    int e1 = match1[j];
                    int e2 = match2[j];
                    double err1 = pme1[e1] * pme1[e1];
                    double err2 = pme2[e2] * pme2[e2];
                    // Inverse-variance weighting, since each mass is weighted by the other's
                    // squared error. Example: masses 1000.000 and 1000.004 with squared errors 1
                    // and 4 give (1000.000·4 + 1000.004·1) / 5 = 1000.0008, closer to the more
                    // precise value.
                    cmass[j] = (pm1[e1] * err2 + pm2[e2] * err1) / (err1 + err2);
                    // Stores the square root of the product of the two squared errors over their
                    // sum. For variances 1 and 4 that is sqrt(0.8) ≈ 0.894.
                    cmassErr[j] = (float)Math.Sqrt(err1 * err2 / (err1 + err2));
                    // The left time is first moved into the right side's frame, so the average
                    // compares like with like.
                    ctime[j] = (Apply(tlCurve, deltaCurve, ptime1[e1]) + ptime2[e2]) * 0.5f;
                }
                // Matched entries come first, then the left leftovers, then the right ones.
                // Charges, masses, errors and times use this same order so their indices stay
                // aligned until the joint re-sort.
                int[] cch = ArrayUtils.Concat(new[]
                {
                    ArrayUtils.SubArray(pc1, match1), ArrayUtils.SubArray(pc1, rest1), ArrayUtils.SubArray(pc2, rest2)
                });
                cmass = ArrayUtils.Concat(new[]
                {
                    cmass, ArrayUtils.SubArray(pm1, rest1), ArrayUtils.SubArray(pm2, rest2)
                });
                cmassErr = ArrayUtils.Concat(new[]
                {
                    cmassErr, ArrayUtils.SubArray(pme1, rest1), ArrayUtils.SubArray(pme2, rest2)
                });
                // Unmatched left entries also need the shift, or later merges would compare them
                // in the old frame.
                float[] restTimes1 = ArrayUtils.SubArray(ptime1, rest1);
                for (int j = 0; j < restTimes1.Length; j++)
                {
                    restTimes1[j] = Apply(tlCurve, deltaCurve, restTimes1[j]);
                }
                ctime = ArrayUtils.Concat(new[] { ctime, restTimes1, ArrayUtils.SubArray(ptime2, rest2) });
                // Concatenation breaks mass order, and the binary searches at later merges need
                // it, so all four arrays are reordered by ascending mass.
                int[] order = ArrayUtils.Order(cmass);
                cmass = ArrayUtils.SubArray(cmass, order);
                cmassErr = ArrayUtils.SubArray(cmassErr, order);
                ctime = ArrayUtils.SubArray(ctime, order);
                cch = ArrayUtils.SubArray(cch, order);
                // Example: 12,000,000 merged entries against a cap of 5,242,880 gives a stride of
                // 3; a stride of 1 leaves the set as it is.
                int nOver = (int)Math.Ceiling(cmass.Length / (double)clusterEntryCount);
                if (nOver > 1)
                {
                    cmass = ArrayUtil.EveryNth(cmass, nOver);
                    cch = ArrayUtil.EveryNth(cch, nOver);
                    cmassErr = ArrayUtil.EveryNth(cmassErr, nOver);
                    ctime = ArrayUtil.EveryNth(ctime, nOver);
                }
                clusterMasses[i] = cmass;
                clusterMassErrors[i] = cmassErr;
                clusterTimes[i] = ctime;
                clusterCharges[i] = cch;
            }
            return ms1Rts; 
        }

        private static long GetTotalCount(IList<string> rawFiles)
        {
            int n = rawFiles.Count;
            long count = 0;
            for (int i = 0; i < n; i++)
            {
                RunLayer v = new Run(rawFiles[i]).GetPosLayer();
                PeakListLayer peakList = v.PeakListLayer;
                int nPeaks = peakList.MultipletCount;
                count += nPeaks;
                v.Dispose();
            }
            return count;
        }

        /// <summary>
        /// Builds an n-by-n matrix from pairwise match counts and turns those counts into
        /// distances. A higher count means the two files are more alike. Only the lower triangle (j
        /// &lt; i) is read and rewritten after counting.
        /// </summary>
        private static float[,] CalcDistanceMatrix(IList<double[]> masses, IList<int[]> charges,
            IList<float[]> massErrors, IList<float[]> times, double maxError, double deltaRt, int nThreads)
        {
            int n = masses.Count;
            float[,] dist = new float[n, n];
            ThreadDistributorTriangularMatrix distributor = new ThreadDistributorTriangularMatrix(nThreads, n,
                delegate(int i, int j)
                {
                    // Counts how many entries of file j find a partner in file i. Only this one
                    // direction is computed per pair.
                    dist[i, j] = CountMassMatches(
                        masses[i], charges[i], massErrors[i], times[i],
                        masses[j], charges[j], massErrors[j], times[j],
                        maxError, deltaRt, 3);
                });
            distributor.Start();
            // transform counting into distance
            float maxDist = 0;
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    if (dist[i, j] > maxDist)
                    {
                        maxDist = dist[i, j];
                    }
                }
            }
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    // The pair with the most matches gets distance 1 and others grow from there.
                    // Example: with counts 100 and 40, the distances are 1 and 61.
                    dist[i, j] = maxDist + 1 - dist[i, j];
                }
            }
            return dist;
        }

        /// <summary>
        /// Maps each time in oldTimes through the single-value overload below and returns a new
        /// array of the same length.
        /// </summary>
        private static float[] Apply(float[] t, IList<float> deltat, IList<float> oldTimes)
        {
            return ArrayUtils.FillArray(delegate(int i)
            {
                return Apply(t, deltat, oldTimes[i]);
            }, oldTimes.Count);
        }

        /// <summary>
        /// The shift is piecewise constant. A time takes the delta of the grid index ClosestIndex
        /// returns, with no interpolation; times past the ends get the end deltas. When the index
        /// is -1, the time is returned unshifted.
        /// </summary>
        private static float Apply(float[] t, IList<float> deltat, float oldTime)
        {
            int indx = ArrayUtils.ClosestIndex(t, oldTime);
            if (indx == -1)
            {
                return oldTime;
            }
            return oldTime + deltat[indx];
        }

        /// <summary>
        /// Collects the raw-file indices under a tree index. Example: -1 refers to tree[0]; if that
        /// node's children are 2 and 5, the result is [2, 5].
        /// </summary>
        private static int[] GetChildren(IList<ClusterNode> nodes, int top)
        {
            if (top >= 0)
            {
                return new int[1] { top };
            }
            int indx = -top - 1;
            ClusterNode node = nodes[indx];
            return ArrayUtils.Concat(GetChildren(nodes, node.left), GetChildren(nodes, node.right));
        }

        /// <summary>
        /// Picks a per-file array for an index of 0 or more and the merged array of tree[-index-1]
        /// for a negative one; the next two overloads do the same for float and int arrays.
        /// </summary>
        private static double[] GetCorrect(IList<double[]> x, IList<double[]> clusterX, int index)
        {
            return (index >= 0) ? x[index] : clusterX[-index - 1];
        }

        private static float[] GetCorrect(IList<float[]> x, IList<float[]> clusterX, int index)
        {
            return (index >= 0) ? x[index] : clusterX[-index - 1];
        }

        private static int[] GetCorrect(IList<int[]> x, IList<int[]> clusterX, int index)
        {
            return (index >= 0) ? x[index] : clusterX[-index - 1];
        }

        /// <summary>
        /// For each entry of set 2, searches the mass-sorted masses1 within ±maxError and counts
        /// the entry at most once if a same-charge partner passes both tests. Example: a difference
        /// of 0.003 with errors 0.001 each and sigmas 3 gives 9e-6 / (9e-6 + 9e-6) = 0.5, which is
        /// at most 1 and passes.
        /// </summary>
        private static int CountMassMatches(
            double[] masses1, IList<int> charges1, IList<float> massErrs1, IList<float> times1,
            IList<double> masses2, IList<int> charges2, IList<float> massErrs2, IList<float> times2,
            double maxError, double timeTol, double sigmas)
        {
            int count = 0;
            for (int i = 0; i < masses2.Count; i++)
            {
                double mass = masses2[i];
                double massErr = sigmas * massErrs2[i];
                double time = times2[i];
                int charge = charges2[i];
                int l = ArrayUtils.CeilIndex(masses1, mass - maxError);
                int h = ArrayUtils.FloorIndex(masses1, mass + maxError);
                // An empty window, or a bound the search could not place, means no candidate for
                // this entry.
                if (l > h || l == -1 || h == -1)
                {
                    continue;
                }
                for (int j = l; j <= h; j++)
                {
                    if (charges1[j] != charge)
                    {
                        continue;
                    }
                    double mass1 = masses1[j];
                    double massErr1 = sigmas * massErrs1[j];
                    double time1 = times1[j];
                    double scoreMass = ((mass - mass1) * (mass - mass1) / (massErr * massErr + massErr1 * massErr1));
                    if (scoreMass <= 1 && Math.Abs(time - time1) <= timeTol)
                    {
                        ++count;
                        // One partner is enough, so the count is at most the size of set 2.
                        break;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Pairs each set-2 entry with its lowest-scoring valid partner in set 1. The results are
        /// two parallel index arrays ordered by increasing set-2 index.
        /// </summary>
        private static int[][] GetMassMatches(
            double[] masses1, IList<int> charges1, IList<float> massErrs1, IList<float> times1,
            IList<double> masses2, IList<int> charges2, IList<float> massErrs2, IList<float> times2,
            double maxError, double timeTol, double sigmas)
        {
            List<int> match1 = new List<int>();
            List<int> match2 = new List<int>();
            HashSet<int> matchedSet = new HashSet<int>();
            for (int i = 0; i < masses2.Count; i++)
            {
                double mass = masses2[i];
                int charge = charges2[i];
                double massErr = sigmas * massErrs2[i];
                double time = times2[i];
                int l = ArrayUtils.CeilIndex(masses1, mass - maxError);
                int h = ArrayUtils.FloorIndex(masses1, mass + maxError);
                if (l > h || l == -1 || h == -1)
                {
                    continue;
                }
                double min = double.MaxValue;
                int minIndex = -1;
                for (int j = l; j <= h; j++)
                {
                    int charge1 = charges1[j];
                    if (charge1 != charge)
                    {
                        continue;
                    }
                    double mass1 = masses1[j];
                    double massErr1 = sigmas * massErrs1[j];
                    double time1 = times1[j];
                    double scoreMass = ((mass - mass1) * (mass - mass1) / (massErr * massErr + massErr1 * massErr1));
                    if (scoreMass > 1)
                    {
                        continue;
                    }
                    if (Math.Abs(time - time1) > timeTol)
                    {
                        continue;
                    }
                    if (scoreMass < min)
                    {
                        min = scoreMass;
                        minIndex = j;
                    }
                }
                if (minIndex == -1)
                {
                    continue;
                }
                // The first set-2 entry to claim a set-1 index keeps it. A later entry whose best
                // partner is already taken is dropped, not moved to its second-best partner.
                if (matchedSet.Contains(minIndex))
                {
                    continue;
                }
                match1.Add(minIndex);
                match2.Add(i);
                matchedSet.Add(minIndex);
            }
            return new int[2][] { match1.ToArray(), match2.ToArray() };
        }

        /// <summary>
        /// Fits a shift curve (set-2 time minus set-1 time) against set-1 time, trims the curve
        /// where it jumps, and keeps only matches lying near it.
        /// </summary>
        private static int[][] GetFilteredMassMatches(
            double[] masses1, IList<int> charges1, IList<float> massErrs1, IList<float> times1,
            IList<double> masses2, IList<int> charges2, IList<float> massErrs2, IList<float> times2,
            double maxError, double timeTol, double sigmas, out float[] tlCurve, out float[] deltaCurve)
        {
            int[][] result = GetMassMatches(masses1, charges1, massErrs1, times1, masses2, charges2, 
                massErrs2, times2, maxError, timeTol, sigmas);
            int[] match1 = result[0];
            int[] match2 = result[1];
            // Matches are reordered by set-1 time so that deltas, matchTimes1 and both index
            // arrays line up.
            float[] matchTimes1 = ArrayUtils.SubArray(times1, match1);
            int[] order = ArrayUtils.Order(matchTimes1);
            matchTimes1 = ArrayUtils.SubArray(matchTimes1, order);
            match1 = ArrayUtils.SubArray(match1, order);
            match2 = ArrayUtils.SubArray(match2, order);
            float[] matchTimes2 = ArrayUtils.SubArray(times2, match2);
            double[] deltas = new double[matchTimes1.Length];
            for (int i = 0; i < matchTimes1.Length; i++)
            {
                deltas[i] = matchTimes2[i] - matchTimes1[i];
            }
            double dmin, dmax;
            ArrayUtils.MinMax(deltas, out dmin, out dmax);
            double tlmin = 0, tlmax = 0;
            ArrayUtils.MinMax(matchTimes1, ref tlmin, ref tlmax);
            // 100 evenly spaced grid times span the matched set-1 times. At each, the best shift
            // is searched among 400 values spanning the observed deltas.
            tlCurve = new float[100];
            deltaCurve = new float[100];
            for (int count = 0; count < 100; count++)
            {
                double tl = tlmin + (tlmax - tlmin) / 99 * count;
                tlCurve[count] = (float)tl;
                double max = double.MinValue;
                int maxDeltaIndex = -1;
                for (int j = 0; j < 400; j++)
                {
                    double dt = dmin + (dmax - dmin) / 399 * j;
                    double sum = 0;
                    for (int i = 0; i < deltas.Length; i++)
                    {
                        // A Gaussian kernel with width 4 in time and 0.4 in shift (next step)
                        // scores each candidate. Terms beyond 5 widths (a squared ratio over 25)
                        // are skipped.
                        double d1 = (tl - matchTimes1[i]) * (tl - matchTimes1[i]) / 4 / 4;
                        if (d1 > 25)
                        {
                            continue;
                        }
                        double d2 = (dt - deltas[i]) * (dt - deltas[i]) / 0.4 / 0.4;
                        if (d2 > 25)
                        {
                            continue;
                        }
                        sum += Math.Exp(-0.5 * (d1 + d2));
                    }
                    // Ties keep the first candidate, so a grid time with no nearby matches ends up
                    // with the sum 0 of candidate 0, which is dmin.
                    if (sum > max)
                    {
                        max = sum;
                        maxDeltaIndex = j;
                    }
                }
                deltaCurve[count] = (float)(dmin + (dmax - dmin) / 399 * maxDeltaIndex);
            }
            // Removes single-point spikes before the jump search.
            deltaCurve = WindowMedian(deltaCurve);
            int ll = -1;
            // Scans leftward from the middle for the first step of at least 0.9 × (tlmax − tlmin)
            // / 100 between neighbours and drops everything before it. Example: with a time range
            // of 100, a step of 0.9 or more cuts.
            for (int i = deltaCurve.Length / 2; i >= 1; i--)
            {
                if (Math.Abs(deltaCurve[i] - deltaCurve[i - 1]) >= 0.9 * (tlmax - tlmin) / 100)
                {
                    ll = i;
                    break;
                }
            }
            if (ll != -1)
            {
                int le = deltaCurve.Length;
                deltaCurve = ArrayUtils.SubArray(deltaCurve, ll, le);
                tlCurve = ArrayUtils.SubArray(tlCurve, ll, le);
            }
            ll = -1;
            // The same search runs rightward from the middle of the already trimmed curve,
            // dropping everything after the jump; both trims leave at least one point.
            for (int i = deltaCurve.Length / 2; i < deltaCurve.Length - 1; i++)
            {
                if (Math.Abs(deltaCurve[i] - deltaCurve[i + 1]) >= 0.9 * (tlmax - tlmin) / 100)
                {
                    ll = i + 1;
                    break;
                }
            }
            if (ll != -1)
            {
                deltaCurve = ArrayUtils.SubArray(deltaCurve, 0, ll);
                tlCurve = ArrayUtils.SubArray(tlCurve, 0, ll);
            }
            List<int> keepIndices = new List<int>();
            for (int i = 0; i < deltas.Length; i++)
            {
                float t1 = matchTimes1[i];
                double d1 = deltas[i];
                int idel = ArrayUtils.ClosestIndex(tlCurve, t1);
                double d0 = deltaCurve[idel];
                // A match is kept only if its delta lies within 0.8 of the curve value at its
                // set-1 time. The returned pairs stay in set-1 time order.
                if (Math.Abs(d0 - d1) >= 0.8)
                {
                    continue;
                }
                keepIndices.Add(i);
            }
            int[] kis = keepIndices.ToArray();
            return new int[2][] { ArrayUtils.SubArray(match1, kis), ArrayUtils.SubArray(match2, kis) };
        }

        /// <summary>
        /// A three-point running median. Each end point becomes the mean of itself and its
        /// neighbour, and a curve shorter than 2 is returned as the same array. Example: 1, 5, 2 in
        /// a row gives 2 at the middle position.
        /// </summary>
        private static float[] WindowMedian(float[] curve)
        {
            int n = curve.Length;
            if (n < 2)
            {
                return curve;
            }
            float[] result = new float[n];
            result[0] = 0.5f * (curve[0] + curve[1]);
            result[n - 1] = 0.5f * (curve[n - 2] + curve[n - 1]);
            for (int i = 1; i < n - 1; i++)
            {
                float before = curve[i - 1];
                float center = curve[i];
                float after = curve[i + 1];
                if (before <= center && center <= after)
                {
                    result[i] = center;
                    continue;
                }
                if (before <= after && after <= center)
                {
                    result[i] = after;
                    continue;
                }
                if (center <= after && after <= before)
                {
                    result[i] = after;
                    continue;
                }
                if (center <= before && before <= after)
                {
                    result[i] = before;
                    continue;
                }
                if (after <= before && before <= center)
                {
                    result[i] = before;
                    continue;
                }
                if (after <= center && center <= before)
                {
                    result[i] = center;
                    continue;
                }
            }
            return result;
        }
    }
}
