/*
 * Estimates a false discovery rate for matching features between runs, in four stages that
 * communicate only through files. CalcFdr pairs one run with a partner run and greedily matches
 * their multiplets by mass, charge and time. It writes each match's time difference and log
 * intensity to a ".match_fdr" file beside the run. FinishFdr pools and thins those files, fits a
 * density model, and stores a log-intensity interpolator as "mbrfdr". CollectMbrFdr applies that
 * interpolator to one file's mass lists and writes "mbrfdr_<index>", and FinalizeFdr merges those
 * into "mbrfdr_result". Each stage reads what the previous one wrote, so they must run in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BasicLib.Util;
using MaxQuant2.Data;
using System.IO;
using BasicLib.Num;
using MaxQuant2.Basic;
using Utils.Num;
using Utils.Num.Voronoi;

namespace MaxQuant2.Matching
{
    /// <summary>
    /// Holds only static methods; every piece of state passes between stages through files in the
    /// run folders or in combinedFolder.
    /// </summary>
    public class BetweenRunsMatchingFdr
    {
        #region Compute FDR 

        /// <summary>
        /// Runs CalcFdr in this process when ncores is below 2; otherwise it starts a worker for nc
        /// files from index on. nc is clipped so the block ends at nfiles: with nfiles=10, index=8
        /// and ncores=4, nc becomes 2.
        /// </summary>
        public static void CalcFdrMain(string mqparFile, string combinedFolder, int index, string infoFolder, bool runOnCluster,
            int ncores, int nfiles)
        {
            // The random pause of 0 to 299 ms is seeded by index, so callers with different
            // indices tend to start at different moments.
            Random r = new Random(index);
            System.Threading.Thread.Sleep(r.Next(300));
            if (ncores < 2)
            {
                CalcFdr(mqparFile, index);
            }
            else
            {
                int nf = nfiles;
                int nc = ncores;
                if (index + nc > nf) nc = nf - index;
                Worker.MatchBetweenRunsFdr2 mbr = new Worker.MatchBetweenRunsFdr2(mqparFile, index, nc,
                    infoFolder, runOnCluster);
                mbr.Start();
            }
        }

        /// <summary>
        /// Limit on the multiplet total of the two runs compared in CalcFdr; above it, PrecalcData
        /// thins each run by the factor nreduce.
        /// </summary>
        public const long maxCount = 52428800; // 50 megapeaks

        /// <summary>
        /// The run at index is the query side and one partner run is the match side; only the query
        /// run's ".match_fdr" file is written.
        /// </summary>
        public static void CalcFdr(string mqparFile, int index)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string[] rawFiles = mqpar.FilePaths;
            // fractions stays null when the parameters have none, which makes GetMatchIndices
            // offer every other run as a partner.
            short[] fractions = null;
            if (mqpar.HasFractions)
            {
                fractions = new short[rawFiles.Length];
                for (int i = 0; i < rawFiles.Length; i++)
                    fractions[i] = mqpar.Fractions[i];
            }
            int[] matchIndices = GetMatchIndices(index, fractions, rawFiles.Length);
            // With no eligible partner the method returns before writing anything; GetTotalCounts
            // and FinishFdr skip runs whose file is missing.
            int index2 = GetIndex2(matchIndices);
            if (index2 < 0)
                return;
            double[][] masses;
            int[][] charges;
            float[][] massErrors;
            float[][] times;
            float[][] intensities;
            string[] filenames;
            // Position 0 of every array from PrecalcData is the query run and position 1 the
            // partner, so filenames[0] is the query run's output path.
            List<string> reducedFilesList = new List<string> { rawFiles[index], rawFiles[index2] };
            PrecalcData(reducedFilesList, out masses, out charges, out massErrors, out times, out intensities,
                out filenames);

            double[] q_masses = masses[0];
            double[] m_masses = masses[1];
            int[] q_charges = charges[0];
            int[] m_charges = charges[1];
            float[] q_massErrors = massErrors[0];
            float[] m_massErrors = massErrors[1];
            float[] q_times = times[0];
            float[] m_times = times[1];
            float[] q_intensities = intensities[0];
            float[] m_intensities = intensities[1];

            // A partner multiplet whose m_free entry is true has already been taken and is
            // skipped. Each partner multiplet can therefore pair with at most one query multiplet,
            // claimed first-come in the query's ascending mass order.
            bool[] m_free = new bool[m_masses.Length];

            int nq = q_masses.Length;


            List<float> dt_obs = new List<float>();
            List<float> lni_obs = new List<float>();
            for (int i = 0; i < nq; i++)
            {
                double qm = q_masses[i];
                double qt = q_times[i];
                float qr = q_massErrors[i];
                int qc = q_charges[i];
                // The two indices bound the slice of the mass-sorted partner array inside
                // ±matchPpm of qm; if matchPpm were 10 and qm 1000, the window is 999.99 to
                // 1000.01. The check below treats -1 from either call as no bound found.
                int i_min = ArrayUtils.CeilIndex(m_masses, qm - MaxQuantConstants.matchPpm * qm * 1e-6);
                int i_max = ArrayUtils.FloorIndex(m_masses, qm + MaxQuantConstants.matchPpm * qm * 1e-6);
                List<int> indexList = new List<int>();
                if (i_min != -1 && i_max != -1)
                    for (int j = i_min; j <= i_max; j++)
                    {
                        if (m_free[j]) continue;
                        if (qc != m_charges[j]) continue;
                        // Candidates must also share the charge and lie within 8 calibrated time
                        // units.
                        if (Math.Abs(qt - m_times[j]) > 8) continue;
                        // Accepts only when the squared mass difference is at most 9 times the
                        // summed squared mass errors, i.e. within 3 combined standard deviations.
                        // A difference of 0.003 with errors 0.001 and 0.001 gives 9e-6/2e-6 = 4.5,
                        // which is accepted.
                        if (((qm - m_masses[j]) * (qm - m_masses[j]) / (qr * qr + m_massErrors[j] * m_massErrors[j])) <= 9)
                            indexList.Add(j);
                    }
                if (indexList.Count == 0) continue;
                int index3 = -1;
                // With several candidates the one closest in mass wins.
                if (indexList.Count == 1)
                    index3 = indexList[0];
                else
                {
                    double[] diff = new double[indexList.Count];
                    for (int j = 0; j < diff.Length; j++)
                        diff[j] = Math.Abs(qm - m_masses[indexList[j]]);
                    int ind = ArrayUtils.MinInd(diff);
                    index3 = indexList[ind];
                }
                m_free[index3] = true;
                float dt = (float)Math.Abs(qt - m_times[index3]);
                // The pair's intensity is the smaller of the two summed intensities, taken as a
                // natural logarithm; CollectMbrFdr later also uses a minimum of two intensities.
                float lni = (float)Math.Log(Math.Min(q_intensities[i], m_intensities[index3]));

                dt_obs.Add(dt);
                lni_obs.Add(lni);
            }
            // Layout: the match count on the first line, then one "dt<TAB>lni" line per match.
            // GetTotalCounts reads only the first line, and FinishFdr skips it.
            StreamWriter sw = new StreamWriter(filenames[0]);
            sw.WriteLine(dt_obs.Count);
            for (int i = 0; i < dt_obs.Count; i++)
                sw.WriteLine(dt_obs[i] + "\t" + lni_obs[i]);
            sw.Close();
        }

        /// <summary>
        /// Thinning factor: nreduce = ceil(total / maxCount). For example, 120,000,000 multiplets
        /// gives 120e6 / 52,428,800 ≈ 2.29, so nreduce is 3; below the limit it stays 1.
        /// </summary>
        private static void PrecalcData(IList<string> rawFiles, out double[][] masses, out int[][] charges,
            out float[][] massErrors, out float[][] times, out float[][] intensities, out string[] filenames)
        {
            int n = rawFiles.Count;
            long count = GetTotalCount(rawFiles);
            int nreduce = 1;
            if (count > maxCount)
                nreduce = (int)Math.Ceiling(count / (double)maxCount);
            double[][] q_masses = new double[n][];
            int[][] q_charges = new int[n][];
            float[][] q_massErrors = new float[n][];
            float[][] q_times = new float[n][];
            float[][] q_intensities = new float[n][];
            string[] q_filenames = new string[n];
            for (int i = 0; i < rawFiles.Count; i++)
                PrecalcData(i, rawFiles, nreduce, out q_masses[i], out q_charges[i], out q_massErrors[i], out q_times[i],
                    out q_intensities[i], out q_filenames[i]);
            masses = q_masses;
            charges = q_charges;
            massErrors = q_massErrors;
            times = q_times;
            intensities = q_intensities;
            filenames = q_filenames;
        }

        /// <summary>
        /// Opens each run's positive layer only to read its multiplet count, then disposes it;
        /// PrecalcData opens the runs again for the data.
        /// </summary>
        private static long GetTotalCount(IList<string> rawFiles)
        {
            int n = rawFiles.Count;
            long allCount = 0;
            for (int i = 0; i < n; i++)
            {
                RunLayer runLayer = new Run(rawFiles[i]).GetPosLayer();
                PeakListLayer peaklistLayer = runLayer.PeakListLayer;
                int count = peaklistLayer.MultipletCount;
                allCount += count;
                runLayer.Dispose();
            }
            return allCount;
        }

        /// <summary>
        /// Fills five parallel arrays for one run, one entry per multiplet, and returns the run's
        /// ".match_fdr" path.
        /// </summary>
        private static void PrecalcData(int i, IList<string> rawFiles, int nreduce,
            out double[] q_masses, out int[] q_charges, out float[] q_massErrors, out float[] q_times, out float[] q_intensities,
            out string q_filename
            )
        {
            RunLayer runLayer = new Run(rawFiles[i]).GetPosLayer();
            PeakListLayer peakListLayer = runLayer.PeakListLayer;
            q_filename = runLayer.BasePath + ".match_fdr";
            int count = peakListLayer.MultipletCount;
            q_masses = new double[count];
            q_charges = new int[count];
            q_massErrors = new float[count];
            q_times = new float[count];
            q_intensities = new float[count];
            for (int j = 0; j < count; j++)
            {
                Features.Multiplet multiplet = peakListLayer.GetMultiplet(j);
                q_masses[j] = multiplet.Mass;
                q_charges[j] = peakListLayer.GetMultipletCharge(j);
                double sigma = peakListLayer.GetMultipletMassError(j);
                q_massErrors[j] = (float)sigma;
                // Times are converted to calibrated retention time so that the 8-unit window in
                // CalcFdr compares runs on one scale.
                q_times[j] = peakListLayer.GetCalibratedRtFromRt(multiplet.RetentionTime);
                q_intensities[j] = (float)ArrayUtils.Sum(multiplet.Intensities);
            }
            // All five arrays are reordered by the same mass order so entries stay aligned. The
            // ascending masses are what the CeilIndex/FloorIndex window in CalcFdr relies on.
            int[] order = ArrayUtils.Order(q_masses);
            q_masses = ArrayUtils.SubArray(q_masses, order);
            q_charges = ArrayUtils.SubArray(q_charges, order);
            q_massErrors = ArrayUtils.SubArray(q_massErrors, order);
            q_times = ArrayUtils.SubArray(q_times, order);
            q_intensities = ArrayUtils.SubArray(q_intensities, order);

            // Thinning with step nreduce happens after sorting, so the kept multiplets span the
            // whole mass range.
            if (nreduce > 1)
            {
                q_masses = Utils.Util.ArrayUtil.EveryNth(q_masses, nreduce);
                q_charges = Utils.Util.ArrayUtil.EveryNth(q_charges, nreduce);
                q_massErrors = Utils.Util.ArrayUtil.EveryNth(q_massErrors, nreduce);
                q_times = Utils.Util.ArrayUtil.EveryNth(q_times, nreduce);
                q_intensities = Utils.Util.ArrayUtil.EveryNth(q_intensities, nreduce);
            }

            runLayer.Dispose();
        }


        /// <summary>
        /// Returns -1 for no candidates, the sole candidate, or one picked at random. The Random
        /// here is unseeded, so the partner can differ between executions.
        /// </summary>
        private static int GetIndex2(IList<int> indices)
        {
            if (indices.Count == 0) return -1;
            else if (indices.Count == 1) return indices[0];
            else
            {
                Random r = new Random();
                return indices[r.Next(indices.Count)];
            }
        }

        /// <summary>
        /// Without fractions, every index except index is returned; for len=4 and index=1 that is
        /// [0,2,3]. With fractions, a value of -1 yields no partners. Otherwise runs whose fraction
        /// differs by less than 2 qualify, so fraction 3 accepts partners in fractions 2, 3 and 4.
        /// </summary>
        private static int[] GetMatchIndices(int index, IList<short> preFractions, int len)
        {
            if (preFractions == null)
            {
                int[] result = new int[len - 1];
                for (int i = 0; i < index; i++) result[i] = i;
                for (int i = index + 1; i < len; i++) result[i - 1] = i;
                return result;
            }
            else
            {
                int f = (int)preFractions[index];
                if (f == -1) return new int[0];
                else
                {
                    List<int> indices = new List<int>();
                    for (int i = 0; i < len; i++)
                    {
                        if (i == index) continue;
                        int f2 = (int)preFractions[i];
                        if (Math.Abs(f2 - f) < 2) indices.Add(i);
                    }
                    return indices.ToArray();
                }
            }
        }

        #endregion
        #region Compute joint FDR

        /// <summary>
        /// Needs the ".match_fdr" files from CalcFdr and writes the interpolator that CollectMbrFdr
        /// reads.
        /// </summary>
        public static void FinishFdr(string combinedFolder, string mqparFile, int nthreads)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            IList<double> dt = new List<double>();
            IList<double> lni = new List<double>();

            long totalCount = GetTotalCounts(mqpar);

            long nmax = 10000;
            // Step for keeping every n-th line of each file, aiming at roughly 10000 pooled
            // points. For a total of 35000, n is 3; n never drops below 1, so small totals keep
            // every line. ind restarts for each file.
            int n = Math.Max((int)(totalCount / nmax), 1);

            string[] files = mqpar.FilePaths;
            foreach (string s in files)
            {
                Run run = new Run(s);
                RunLayer rl = run.GetPosLayer();
                string f_fdr = rl.BasePath + ".match_fdr";
                if (!File.Exists(f_fdr))
                {
                    continue;
                }

                StreamReader rd = new StreamReader(f_fdr);
                rd.ReadLine();
                string line;
                int ind = 0;
                while ((line = rd.ReadLine()) != null)
                {
                    string[] w = line.Split('\t');
                    float dtn = float.Parse(w[0]);
                    float lnin = float.Parse(w[1]);
                    if (ind % n == 0)
                    {
                        dt.Add(dtn);
                        lni.Add(lnin);
                    }
                    ind++;
                }
                rd.Close();
                run.DeepDispose();
            }

            // Both variables are standardized to zero mean and unit standard deviation before
            // density estimation and gridding.
            double stddt = 0;
            double mdt = ArrayUtils.MeanAndStddev(dt, ref stddt);
            double stdlni = 0;
            double mlni = ArrayUtils.MeanAndStddev(lni, ref stdlni);
            for (int i = 0; i < dt.Count; i++)
            {
                dt[i] = (dt[i] - mdt) / stddt;
                lni[i] = (lni[i] - mlni) / stdlni;
            }

            // Both lists are passed by reference. The fit below pairs densities[i] with dt[i] and
            // lni[i] as the lists stand after this call.
            double[] densities = FortuneAlg.GetDensities(ref dt, ref lni);
            int n_grid = densities.Length;


            // Quantile grids for each variable; GetGrid explains the node count.
            double[] dtGrid = GetGrid(dt, 60);
            double[] lniGrid = GetGrid(lni, 60);

            // observed[j] ends as the share of points whose standardized lni lies nearest grid
            // node j; it divides the result further down.
            double[] observed = new double[lniGrid.Length];
            for (int i = 0; i < dt.Count; i++)
            {
                int j = ArrayUtils.ClosestIndex(lniGrid, lni[i]);
                observed[j]++;
            }
            for (int i = 0; i < observed.Length; i++) observed[i] /= dt.Count;

            int ndt = dtGrid.Length;
            int nlni = lniGrid.Length;

            // xx holds only point indices, so the model function can fetch that point's dt and
            // lni; yy holds the densities to fit.
            double[] xx = new double[n_grid];
            double[] yy = new double[n_grid];
            for (int i = 0; i < n_grid; i++)
            {
                xx[i] = i;
                yy[i] = densities[i];
            }

            // Model: exp(aa[0]) keeps the constant positive. Each added curve is built from
            // squared increments summed from its right end, so it is non-negative, non-increasing
            // along its grid, and zero at the last node.
            Func<double, double[], double> func = (x1, aa) =>
            {
                int ii = (int)Math.Round(x1);
                double x = dt[ii];
                double y = lni[ii];
                double[] dtFunc = GetDtFunc(aa, ndt);
                double[] lniFunc = GetLniFunc(aa, nlni, ndt);
                double val1 = GetValue(dtGrid, dtFunc, x);
                double val2 = GetValue(lniGrid, lniFunc, y);
                return Math.Exp(aa[0]) + val1 + val2;
            };

            // Parameter layout: aa[0] is the constant, aa[1..ndt-1] are the dt increments, and
            // aa[ndt..ndt+nlni-2] are the lni increments, giving 1+(ndt-1)+(nlni-1) = ndt+nlni-1
            // values. All start at 0.0001.
            double[] obs = new double[ndt + nlni - 1];
            for (int i = 0; i < obs.Length; i++)
                obs[i] = 0.0001;

            double res;
            // Everything after this call reads the model parameters from obs.
            NumUtil.FitNonlin(xx, yy, null, obs, null, null, out res, func, 0.00005, nthreads);

            // extract probabilities
            double[] lniFunc = GetLniFunc(obs, nlni, ndt);
            // The lni curve on its own, with the constant added back, is what is kept; the dt
            // curve is not used here.
            for (int i = 0; i < lniFunc.Length; i++)
                lniFunc[i] += Math.Exp(obs[0]);
            int nlni2 = lniFunc.Length;
            double[] lniDeltas = new double[nlni2];
            for (int j = 0; j < nlni2; j++)
            {
                // Grid nodes return to natural-log intensity units. Dividing by stdlni*stddt moves
                // a density from standardized coordinates to original ones.
                lniGrid[j] = lniGrid[j] * stdlni + mlni;
                lniFunc[j] /= (stdlni * stddt);
            }
            // Width of the cell each node stands for: one-sided at the ends, and half the distance
            // between the neighbours inside. A grid of 1, 2, 4 gives widths 1, 1.5 and 2.
            for (int j = 0; j < nlni2; j++)
            {
                if (j == 0) lniDeltas[j] = (lniGrid[1] - lniGrid[0]);
                else if (j == nlni2 - 1) lniDeltas[j] = (lniGrid[nlni2 - 1] - lniGrid[nlni2 - 2]);
                else lniDeltas[j] = 0.5 * (lniGrid[j + 1] - lniGrid[j - 1]);
            }
            // Each node's value is scaled by its cell width and the matching time window, then
            // divided by the pooled point count and by that node's observed share.
            for (int ilni = 0; ilni < lniGrid.Length; ilni++)
                lniFunc[ilni] *= lniDeltas[ilni] * mqpar.matchingTimeWindow / dt.Count / observed[ilni];

            // The stored interpolator maps ln(intensity) to the scaled value; CollectMbrFdr reads
            // it from the same path.
            LinearInterpolator fcont = new LinearInterpolator(lniGrid, lniFunc);
            BinaryWriter bw = FileUtils.GetBinaryWriter(combinedFolder + "\\mbrfdr");
            fcont.Write(bw);
            bw.Close();
        }

        /// <summary>
        /// Sums the counts from the first line of every existing ".match_fdr" file.
        /// </summary>
        private static long GetTotalCounts(BasicParams mqpar)
        {
            long ret = 0;
            foreach (string raw in mqpar.FilePaths)
            {
                RunLayer rl = new Run(raw).GetPosLayer();
                string f_fdr = rl.BasePath + ".match_fdr";
                if (!File.Exists(f_fdr))
                    continue;
                StreamReader rd = new StreamReader(f_fdr);
                string line = rd.ReadLine();
                long n = long.Parse(line);
                ret += n;
                rd.Close();
                rl.DeepDispose();
            }
            return ret;
        }

        /// <summary>
        /// Clamps to the end values outside the grid and interpolates linearly inside. With xvals
        /// [0,1,2] and yvals [4,2,0], x=0.5 gives 3 and x=5 gives 0.
        /// </summary>
        private static double GetValue(double[] xvals, IList<double> yvals, double x)
        {
            if (x <= xvals[0]) return yvals[0];
            else if (x >= xvals[xvals.Length - 1]) return yvals[xvals.Length - 1];
            else
            {
                int lowerIndex = ArrayUtils.FloorIndex(xvals, x);
                return Interpolate(xvals[lowerIndex], xvals[lowerIndex + 1], yvals[lowerIndex], yvals[lowerIndex + 1], x);
            }
        }

        /// <summary>
        /// Weights fall linearly with distance: halfway between the two points each weight is 0.5.
        /// </summary>
        private static double Interpolate(double x1, double x2, double y1, double y2, double x)
        {
            double w1 = (x2 - x) / (x2 - x1);
            double w2 = (x - x1) / (x2 - x1);
            return (w1 * y1 + w2 * y2);
        }

        /// <summary>
        /// The last entry stays 0 and each earlier one adds a squared parameter. With nlni=3 the
        /// result is [aa[ndt]²+aa[ndt+1]², aa[ndt+1]², 0].
        /// </summary>
        private static double[] GetLniFunc(IList<double> aa, int nlni, int ndt)
        {
            double[] result = new double[nlni];
            for (int i = nlni - 2; i >= 0; i--)
            {
                double val = GetLniPar(aa, i, ndt);
                result[i] = result[i + 1] + val * val;
            }
            return result;
        }

        /// <summary>
        /// Same cumulative construction as GetLniFunc, using aa[1] to aa[ndt-1].
        /// </summary>
        private static double[] GetDtFunc(IList<double> aa, int ndt)
        {
            double[] result = new double[ndt];
            for (int i = ndt - 2; i >= 0; i--)
            {
                double val = GetDtPar(aa, i);
                result[i] = result[i + 1] + val * val;
            }
            return result;
        }

        private static double GetDtPar(IList<double> aa, int index)
        {
            return aa[index + 1];
        }

        private static double GetLniPar(IList<double> aa, int index, int ndt)
        {
            return aa[index + ndt];
        }

        /// <summary>
        /// Picks nn evenly spaced order statistics, with nn = round(count / n) but at least 25. For
        /// 3000 values and n=60 that is 50 nodes, the i-th at sorted position round(2999/49·i). An
        /// empty input gives an empty grid.
        /// </summary>
        private static double[] GetGrid(IList<double> x, int n)
        {
            if (x.Count == 0) return new double[] { };
            int[] order = ArrayUtils.Order(x);
            int nn = (int)Math.Round(x.Count / (float)n);
            nn = Math.Max(nn, 25);
            double[] result = new double[nn];
            for (int i = 0; i < nn; i++)
            {
                int index = (int)Math.Round((x.Count - 1) / (nn - 1.0) * i);
                result[i] = x[order[index]];
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Same staggered start and block clipping as CalcFdrMain, for the collection stage.
        /// </summary>
        public static void CollectMbrFdrMain(string mqparFile, string combinedFolder, int index, string infoFolder, bool runOnCluster, int ncores,
            int nfiles)
        {
            Random r = new Random(index);
            System.Threading.Thread.Sleep(r.Next(300));
            if (ncores < 2)
            {
                CollectMbrFdr(mqparFile, combinedFolder, index);
            }
            else
            {
                int nf = nfiles;
                int nc = ncores;
                if (index + nc > nf) nc = nf - index;
                Worker.MatchBetweenRunsFdrCollect2 mbr = new Worker.MatchBetweenRunsFdrCollect2(mqparFile, combinedFolder,
                    index, nc, infoFolder, runOnCluster);
                mbr.Start();
            }
        }

        /// <summary>
        /// Does nothing when matching between runs is off. Otherwise it reads the interpolator, the
        /// offsets of the mass lists, and the mass lists themselves from combinedFolder.
        /// </summary>
        public static void CollectMbrFdr(string mqparFile, string combinedFolder, int fileIndex)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            if (!mqpar.matchBetweenRuns) return;
            string rawFilepath = mqpar.FilePaths[fileIndex];
            RunLayer runLayer = new Run(rawFilepath).GetPosLayer();

            BinaryReader br1 = FileUtils.GetBinaryReader(combinedFolder + "\\mbrfdr");
            LinearInterpolator fcont = new LinearInterpolator(br1);
            br1.Close();
            double nMatches = 0;
            double nMatching = 0;
            List<double> lniMults = new List<double>();

            string mlFilePosFile = combinedFolder + "\\matchesFilePos";
            BinaryReader br = FileUtils.GetBinaryReader(mlFilePosFile);
            long[] matches = FileUtils.ReadInt64Array(br);
            br.Close();

            string massListsPath = combinedFolder + "\\tmpMassLists";
            BinaryReader br2 = FileUtils.GetBinaryReader(massListsPath);

            bool hasFractions = mqpar.HasFractions;
            // The fraction is only read when hasFractions is true.
            short fraction = short.MaxValue;
            if (hasFractions)
                fraction = mqpar.Fractions[fileIndex];

            foreach (long l in matches)
            {
                // Each offset from "matchesFilePos" positions the reader at the start of one
                // serialized MassList.
                br2.BaseStream.Seek(l, SeekOrigin.Begin);
                MassList ml = new MassList(br2);
                // Mass lists holding this file count toward both totals and add an interpolated
                // value. Other mass lists count only toward nMatches, and with fractions only when
                // MatchesSliceClose accepts this file's fraction.
                if (ml.ContainsFileIndex(fileIndex))
                {
                    nMatches++;
                    nMatching++;
                    int ind = ml.GetIndexFromFileIndex(fileIndex);
                    int mult = ml.GetMultipletIndex(ind);
                    Features.Multiplet multBest = runLayer.PeakListLayer.GetMultiplet(mult);
                    float intensity = (float)ArrayUtils.Sum(multBest.Intensities);
                    // As in CalcFdr, the smaller of this run's multiplet intensity and the mass
                    // list intensity is used, here before the log.
                    intensity = Math.Min(intensity, ml.Intensity);
                    double lni = fcont.Get(Math.Log(intensity));
                    lniMults.Add(lni);
                }
                else
                {
                    if (!hasFractions || ml.MatchesSliceClose(fraction))
                        nMatches++;
                }
            }
            // invPlus is the mean interpolated value times nMatches, and the rate is capped at 1.
            // A mean of 0.02, nMatches 500 and nMatching 300 give invPlus 10 and a rate of 10/300
            // ≈ 0.033. With no matching lists, both are 0.
            double invPlus = lniMults.Count == 0 ? 0 : ArrayUtils.Sum(lniMults) / lniMults.Count * nMatches;
            double fdrFinal = nMatching == 0 ? 0 : Math.Min(1, invPlus / nMatching);
            string filename2 = combinedFolder + "\\mbrfdr_" + fileIndex;
            StreamWriter sw2 = new StreamWriter(filename2);
            // One tab-separated line of four numbers, which FinalizeFdr reads in this order.
            sw2.WriteLine(fdrFinal + "\t" + invPlus + "\t" + nMatching + "\t" + nMatches);
            sw2.Close();
        }

        /// <summary>
        /// Expects an "mbrfdr_&lt;i&gt;" file for every i from 0 to the file count minus 1; a
        /// missing one makes the StreamReader constructor throw.
        /// </summary>
        public static void FinalizeFdr(string combinedFolder, string mqparFile)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            int nf = mqpar.FilePaths.Length;
            double[] invPlus = new double[nf];
            double[] nMatching = new double[nf];
            double[] nMatches = new double[nf];
            double[] fdrFinal = new double[nf];
            for (int i = 0; i < nf; i++)
            {
                string filename = combinedFolder + "\\mbrfdr_" + i;
                StreamReader sr = new StreamReader(filename);
                string line = sr.ReadLine();
                string[] w = line.Split('\t');
                fdrFinal[i] = double.Parse(w[0]);
                invPlus[i] = double.Parse(w[1]);
                nMatching[i] = double.Parse(w[2]);
                nMatches[i] = double.Parse(w[3]);
                sr.Close();
                // Deletion is retried every 300 ms, ignoring exceptions, and the loop only ends
                // once the file no longer exists.
                while (File.Exists(filename))
                {
                    try
                    {
                        File.Delete(filename);
                    }
                    catch (Exception)
                    {
                    }
                    System.Threading.Thread.Sleep(300);
                }
            }
            string filename2 = combinedFolder + "\\mbrfdr_result";
            StreamWriter sw2 = new StreamWriter(filename2);
            double totalInvPlus = 0;
            double totalNMatching = 0;
            double totalNMatches = 0;
            // Per-file lines are copied first, followed by one total line. The total rate comes
            // from the summed invPlus and nMatching, not from averaging per-file rates: invPlus 2
            // and 8 over 100 matching each gives 10/200 = 0.05.
            for (int i = 0; i < nf; i++)
            {
                sw2.WriteLine(fdrFinal[i] + "\t" + invPlus[i] + "\t" + nMatching[i] + "\t" + nMatches[i]);
                totalInvPlus += invPlus[i];
                totalNMatching += nMatching[i];
                totalNMatches += nMatches[i];
            }
            double totalFdrFinal = totalNMatching == 0 ? 0 : Math.Min(1, totalInvPlus / totalNMatching);
            sw2.WriteLine(totalFdrFinal + "\t" + totalInvPlus + "\t" + totalNMatching + "\t" + totalNMatches);
            sw2.Close();
        }
    }
}
