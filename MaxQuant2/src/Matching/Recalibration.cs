/*
 * Recalibrates the masses of one raw file after the first search. Mass deviations read from the
 * file's recal.txt are matched to retention times and m/z values through the peak list. They are
 * fitted by a two-dimensional smoothing model with one outlier-removal pass and split into a
 * time-dependent part, applied per MS1 scan, and an m/z-dependent spline, both written into the
 * peak list. FirstSearchRecalibrationMain runs this for a single file, or hands a block of files
 * to MassRecalibration2 when several cores are given. GetVals and the InitParams helpers give
 * RecalibrationFit its knots and seeded starting values, and PrepareSearches separately builds the
 * search index files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using BasicLib.Util;
using BasicLib.Num;
using Rawfiles;
using MaxQuant2.Search;
using MaxQuant2.Basic;
using MaxQuant2.Work;
using MaxQuant2.Data;
using MaxQuant2.Features;
using MsLib.Mol;

namespace MaxQuant2.Matching
{
    public static class Recalibration
    {
        private const string classname = "Recalibration";
        
        public static void FirstSearchRecalibrationMain(int index, string combinedFolder,
            string mqparFile, string infoFolder, bool runOnCluster, int ncores, int nfiles)
        {
            Logger.Debug(classname, "Recalibration after FirstSearch");
            // The delay of 0 to 299 ms staggers calls started together; seeding with the index
            // makes the delay repeatable per file.
            Random randWait = new Random(index);
            Thread.Sleep(randWait.Next(300));
            if (ncores < 2)
            {
                FirstSearchRecalibration(index, combinedFolder, mqparFile);
            }
            else
            {
                // The block covers n files from index on, capped at nfiles; e.g. nfiles 10, index
                // 8, ncores 4 gives n = 2.
                var maxindex = nfiles;
                int n = ncores;
                if (index + n > maxindex)
                {
                    n = maxindex - index;
                }
                MassRecalibration2 ma = new MassRecalibration2(mqparFile, index, n,
                    infoFolder, combinedFolder, runOnCluster);
                ma.Start();
            }
        }

        public static void FirstSearchRecalibration(int fileIndex, string combinedFolder, string mqparFile)
        {
            MaxQuantParams pars = MaxQuantParams.Read(mqparFile);
            string rawFile = pars.FilePaths[fileIndex];
            GroupParams gpar = pars.GetGroupParamsForFile(fileIndex);
            bool isAif = gpar.lcmsRunType == LcmsRunType.AllIonFragmentation;
            Run run = new Run(rawFile);
            RunLayer runpos = run.GetPosLayer();
            PeakListLayer peakList = runpos.PeakListLayer;
            var calRt = new List<double>();
            var calDm = new List<double>();
            var calMz = new List<double>();
            // Recalibration data lives in the raw file path without its extension plus a p0
            // subfolder, joined with a backslash.
            string recalFolder = rawFile.Substring(0, rawFile.LastIndexOf('.')) + "\\p0";
            // Each tab-separated line holds a deviation, a neutral mass and an integer that is a
            // multiplet id for all-ion fragmentation runs and an MS/MS scan number otherwise.
            StreamReader r = new StreamReader(Path.Combine(recalFolder, "recal.txt"));
            string line;
            // Exact (deviation, time, m/z) triples already taken, used to drop duplicate points.
            var itemSet = new HashSet<Tuple<double, double, double>>();
            while ((line = r.ReadLine()) != null)
            {
                string[] spl = line.Split('\t');
                double d = double.Parse(spl[0]);
                double m = double.Parse(spl[1]);
                int t = int.Parse(spl[2]);
                double dm = d;
                double rt;
                int charge;
                if (isAif)
                {
                    rt = GetRtAif(peakList, t, out charge);
                }
                else
                {
                    rt = GetRt(peakList, t, 0, out charge);
                }
                // When no feature is found the charge is -1 and rt is NaN, so this m/z is
                // discarded by the next check.
                double mz = m / charge + MolUtil.MassProton;
                if (double.IsNaN(rt))
                {
                    continue;
                }
                var tup = new Tuple<double, double, double>(dm, rt, mz);
                if (itemSet.Contains(tup))
                {
                    continue;
                }
                // calRt receives the deviations and calDm the retention times, and the arrays
                // below keep that pairing: dmo and dma hold deviations, rto and rta hold times.
                calRt.Add(dm);
                calDm.Add(rt);
                calMz.Add(mz);
                itemSet.Add(tup);
            }
            double[] dmo = calRt.ToArray();
            double[] rto = calDm.ToArray();
            double[] mzo = calMz.ToArray();
            double[] dma;
            double[] rta;
            double[] mza;
            bool reduced = false;
            // Above 5000 points only an evenly spaced subset is fitted; the full dmo, rto and mzo
            // are kept for the time-dependent refit below.
            if (dmo.Length > 5000)
            {
                Reduce(5000, calRt, calDm, calMz, out dma, out rta, out mza);
                reduced = true;
            }
            else
            {
                dma = dmo;
                rta = rto;
                mza = mzo;
            }
            // With fewer than 10 points the calibration setters get empty arrays, which stores a
            // zero time-dependent correction, and the method returns without fitting.
            if (dma.Length < 10)
            {
                var emptyRawFileLayer = runpos.RawFileLayer;
                SetTimeDepCalibration(new double[0], new double[0], new RawFileFullScan(emptyRawFileLayer), peakList);
                SetMzDepCalibration(new double[0], new double[0], emptyRawFileLayer, peakList);
                run.DeepDispose(); 
                return; 
            }
            
            double[] relMzo;
            double[] relDmo;
            
            // Retention-time knots fall after more than 25 unique times; m/z knots after more than
            // 40 unique values and more than 20 beyond the previous knot.
            double[] xvalsMz = GetVals(rta, 25, 0);
            double[] yvalsMz = GetVals(mza, 40, 20);
            int nxMz = xvalsMz.Length;
            int nyMz = yvalsMz.Length;
            double[] initParamsMz = InitParams2D(nxMz, nyMz);
            LinearInterpolator interMz;
            LinearInterpolator interDm;
            // As used below, relDmo is each point's time-dependent part and relMzo its
            // m/z-dependent part; interMz is evaluated at retention times and interDm at m/z
            // values.
            RecalibrationFit.SmoothCurves2D(rta, mza, dma, out relDmo, out relMzo, out interMz, out interDm, 
                xvalsMz, yvalsMz, initParamsMz);
            List<int> inds = new List<int>();
            for (int i = 0; i < dma.Length; i++)
            {
                // Points whose residual after both fitted parts is 5 or more are dropped, and
                // knots and fit are recomputed from the rest.
                if (Math.Abs(dma[i] - relMzo[i] - relDmo[i]) < 5)
                {
                    inds.Add(i);
                }
            }
            dma = dma.SubArray(inds);
            rta = rta.SubArray(inds);
            mza = mza.SubArray(inds);

            xvalsMz = GetVals(rta, 25, 0);
            yvalsMz = GetVals(mza, 40, 20);
            nxMz = xvalsMz.Length;
            nyMz = yvalsMz.Length;
            initParamsMz = InitParams2D(nxMz, nyMz);
            
            RecalibrationFit.SmoothCurves2D(rta, mza, dma, out relDmo, out relMzo, out interMz, out interDm,
                xvalsMz, yvalsMz, initParamsMz);
            var rawFileLayer = runpos.RawFileLayer;
            // A reduced fit gets its time dependence refined on all points: the 2D model is
            // subtracted, residuals of 5 or more dropped, a 1D curve fitted to the remainder, and
            // the 2D time component added back.
            if (reduced)
            {
                for (int i = 0; i < dmo.Length; i++)
                {
                    dmo[i] -= interMz.Get(rto[i]) + interDm.Get(mzo[i]);
                }
                inds = new List<int>();
                for (int i = 0; i < dmo.Length; i++)
                {
                    if (Math.Abs(dmo[i]) < 5)
                    {
                        inds.Add(i);
                    }
                }
                dmo = dmo.SubArray(inds);
                rto = rto.SubArray(inds);
                xvalsMz = GetVals(rto, 10, 0);
                int nx = xvalsMz.Length;
                initParamsMz = InitParams1D(nx);
                double[] relDmt;
                LinearInterpolator interT;
                RecalibrationFit.SmoothCurves1D(rto, dmo, out relDmt, out interT, 
                    xvalsMz, initParamsMz);
                // relDmt then holds the full time-dependent deviation per kept original point,
                // like relDmo in the unreduced branch.
                for (int i = 0; i < relDmt.Length; i++)
                {
                    relDmt[i] += interMz.Get(rto[i]);
                }
                SetTimeDepCalibration(rto, relDmt, new RawFileFullScan(rawFileLayer), peakList);
            }
            else
            {
                SetTimeDepCalibration(rta, relDmo, new RawFileFullScan(rawFileLayer), peakList);
            }
            // The m/z-dependent part always comes from the points of the second 2D fit, reduced or
            // not.
            SetMzDepCalibration(mza, relMzo, rawFileLayer, peakList);
            run.DeepDispose();
            
        }

        /// <summary>
        /// Peptide files for both first and main search are registered before protein files and
        /// then the index files are created in the search folder.
        /// </summary>
        public static void PrepareSearches(string mqparFile, int nCores, string infoFolder,
            bool runOnCluster)
        {
            Logger.Debug(classname, "Create Search Index for peptides, proteins and modified peptides");
            MaxQuantParams pars = MaxQuantParams.Read(mqparFile);
            PeptideWishList wishList = new PeptideWishList();
            wishList.AddPeptideFilesFirstSearch(pars);
            wishList.AddPeptideFilesMainSearch(pars);
            wishList.CreateProteinFiles(pars.GetSearchFolder(), mqparFile, nCores, infoFolder, runOnCluster);
            wishList.CreateFiles(pars.GetSearchFolder(), pars, nCores, infoFolder, runOnCluster);
        }

        /// <summary>
        /// Takes maxPoints samples at evenly spaced, rounded indices; e.g. 5000 from 9999 points
        /// takes indices 0, 2, 4, ..., 9998.
        /// </summary>
        private static void Reduce(int maxPoints, IList<double> dm1, IList<double> rt1, IList<double> mz1,
            out double[] dm, out double[] rt, out double[] mz)
        {
            int num = dm1.Count;
            dm = new double[maxPoints];
            rt = new double[maxPoints];
            mz = new double[maxPoints];
            for (int i = 0; i < maxPoints; i++)
            {
                int index = (int)Math.Round(i / (maxPoints - 1.0) * (num - 1.0));
                dm[i] = dm1[index];
                rt[i] = rt1[index];
                mz[i] = mz1[index];
            }
        }

        private static void SetMzDepCalibration(double[] mz, double[] dmmz, Rawfiles.RawFileLayer rawFile,
            PeakListLayer peakList)
        {
            // Repeated m/z values are merged to their median deviation and the pairs sorted by m/z
            // before building the spline.
            RemoveRedundancy(out dmmz, out mz, dmmz, mz);
            
            int massRange = rawFile.Ms1MassRangeCount;
            int[] indm = ArrayUtils.Order(mz);

            dmmz = dmmz.SubArray(indm);
            mz = mz.SubArray(indm);
            for (int i = 0; i < dmmz.Length; i++)
            {
                // Negated so the spline holds the opposite of the fitted deviation.
                dmmz[i] = -dmmz[i];
            }
            peakList.Recalibrate2(massRange, PeakListLayer.GetSpline(mz, dmmz));
        }

        private static void SetTimeDepCalibration(double[] rt, double[] dmrt, IRawFileLayer rawFile, PeakListLayer peakList)
        {
            RemoveRedundancy(out dmrt, out rt, dmrt, rt);
            
            int[] indT = ArrayUtils.Order(rt);
            dmrt = dmrt.SubArray(indT);
            rt = rt.SubArray(indT);
            // With two or more distinct times the curve is interpolated linearly, flattened at the
            // ends, at each MS1 scan's time, stored and applied to the masses; otherwise a zero
            // correction per scan is stored and masses are left unchanged.
            if (dmrt.Length > 1)
            {
                var linIntT = new LinearInterpolator(rt, dmrt);
                linIntT.FlattenEnds();
                double[] rttimes = new double[rawFile.Ms1Count];
                for (int i = 0; i < rttimes.Length; i++)
                {
                    rttimes[i] = linIntT.Get(rawFile.GetMs1Time(i));
                }
                peakList.SetTimeDependentMassCorrection(rttimes);

                peakList.CorrectMasses(rttimes, rawFile);
                peakList.WriteCalibration();
            }
            else
            {
                double[] rttimes = new double[rawFile.Ms1Count];
                peakList.SetTimeDependentMassCorrection(rttimes);
                peakList.WriteCalibration();
            }
        }

        /// <summary>
        /// Groups rtIn by exact value and returns each distinct value with the median of its dmIn
        /// entries; e.g. rtIn {1,1,2}, dmIn {3,5,4} gives rt {1,2}, dm {4,4}. Output order follows
        /// the dictionary keys, so callers sort afterwards.
        /// </summary>
        internal static void RemoveRedundancy(out double[] dm, out double[] rt, double[] dmIn, double[] rtIn)
        {
            var tempDict = new Dictionary<double, List<double>>();
            for (int i = 0; i < rtIn.Length; i++)
            {
                if (!tempDict.ContainsKey(rtIn[i]))
                {
                    tempDict.Add(rtIn[i], new List<double>());
                }
                tempDict[rtIn[i]].Add(dmIn[i]);
            }
            rt = tempDict.GetKeys();
            dm = new double[rt.Length];
            for (int i = 0; i < rt.Length; i++)
            {
                dm[i] = tempDict[rt[i]].Median();
            }
        }

        /// <summary>
        /// Starting parameters are nx + ny - 1 standard normal draws from fixed seed 7, so every
        /// call with the same sizes starts alike; empty if either axis has no knots.
        /// </summary>
        private static double[] InitParams2D(int nx, int ny)
        {
            if (nx == 0 || ny == 0)
            {
                return new double[0];
            }
            Random2 rand = new Random2(7);
            double[] vals = new double[nx + ny - 1];
            for (int i = 0; i < vals.Length; i++)
            {
                vals[i] = rand.NextGaussian();
            }
            return vals;
        }

        /// <summary>
        /// Same as InitParams2D but one draw per knot.
        /// </summary>
        private static double[] InitParams1D(int nx)
        {
            if (nx == 0)
            {
                return new double[0];
            }
            Random2 rand = new Random2(7);
            double[] vals = new double[nx];
            for (int i = 0; i < vals.Length; i++)
            {
                vals[i] = rand.NextGaussian();
            }
            return vals;
        }

        /// <summary>
        /// Picks knots among the unique values: a new knot follows once more than len values have
        /// passed and the gap from the last knot exceeds dx. E.g. values 0..99, len 25, dx 0 give
        /// 0, 25, 51, 77; the last is then replaced by 99, giving 0, 25, 51, 99.
        /// </summary>
        internal static double[] GetVals(IList<double> x, int len, double dx)
        {
            x = x.UniqueValues();
            if (x.Count == 0)
            {
                return new double[0];
            }
            var vals = new List<double>();
            int count = 0;
            vals.Add(x[0]);
            foreach (double x0 in x)
            {
                count++;
                if (count > len && x0 - vals[vals.Count - 1] > dx)
                {
                    vals.Add(x0);
                    count = 0;
                }
            }
            // Replacing the last knot makes the grid end at the final value; a single unique value
            // yields just that value.
            vals.RemoveAt(vals.Count - 1);
            vals.Add(x[x.Count - 1]);
            return vals.ToArray();
        }


        public static void EnsureFolder(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// For all-ion fragmentation the recal id is the multiplet id itself.
        /// </summary>
        private static double GetRtAif(PeakListLayer peakList, int multipletId, out int charge)
        {
            charge = peakList.GetMultipletCharge(multipletId);
            return peakList.GetMultiplet(multipletId).RetentionTime;
        }

        /// <summary>
        /// Looks up the feature for an MS/MS scan, first as a multiplet, then as an isotope
        /// cluster; if neither exists, returns NaN with charge -1 so the caller skips the point.
        /// </summary>
        private static double GetRt(PeakListLayer peakList, int scanNumber, int precursor, out int charge)
        {
            int[] ind = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber, precursor);
            if (ind != null)
            {
                int m = ind[0];
                Multiplet multiplet = peakList.GetMultiplet(m);
                charge = peakList.GetMultipletCharge(m);
                return multiplet.RetentionTime;
            }
            int index = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber, precursor);
            if (index != -1)
            {
                IsotopeCluster isoCluster = peakList.GetIsotopeCluster(index);
                charge = isoCluster.Charge;
                return isoCluster.RetentionTime;
            }
            charge = -1;
            return double.NaN;
        }
    }

}
