/*
 * Derives feature masses from isotope clusters and fits a normalization of their mass errors. The
 * mass routines turn each cluster peak's m/z into a neutral mass with (mz - proton mass) * charge
 * and shift it back to the monoisotopic position. They then average over peaks, and over the
 * clusters of a multiplet, with intensity weights, giving a calibrated and an uncalibrated value
 * side by side; the Precalc methods store these together with point, isotope, scan and resolution
 * figures on each multiplet. The scheme appears three times: for the regular peak list, which
 * reads peaks through a batched cache, and for the Sim and Aif peak lists, which read by index.
 * The error correction groups raw files by their first MS1 resolution value, collects charge-pair
 * mass errors from every run in a group, fits an AutocorrFitfunc over binned pairs, and writes the
 * result back into each run's peak list.
 */
using System;
using System.Collections.Generic;
using BasicLib.Data;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MsLib.Mol;
using Rawfiles;
using Utils.Num;
using Utils;
using BasicLib.Param;

namespace MaxQuant2.Features
{
    public static class MassCalculations
    {
        /// <summary>
        /// The error correction is performed separately for runs with different resolutions.
        /// For each resolution, calculate the autocorrelation of the errors.
        /// </summary>
        public static void CalcErrorCorrection(string mqparFile, int nthreads)
        {
            // Reads the parameter file only for its list of raw file paths; each resolution group
            // is then corrected on its own, so files of one group never influence another group's
            // fit.
            var mqpar = MaxQuantParams.Read(mqparFile);
            string[] rawFiles = mqpar.FilePaths;
            var res2raw = GetRes2Raw(rawFiles);
            // Each value is the list of files sharing one resolution key; it is converted to an
            // array and handled by the private overload, which opens every file in it twice more.
            foreach (var rawFilesWithSameRes in ArrayUtils.GetValues(res2raw))
            {
                CalcErrorCorrection(rawFilesWithSameRes.ToArray(), nthreads);
            }
        }

        /// <summary>
        /// Keys files by the first entry of their MS1 resolution array, opening the positive layer
        /// of each run only long enough to read it. Files with a null or empty array all share the
        /// key int.MaxValue, so they form one group of their own. Example: resolutions {60000},
        /// {60000}, {120000} and one null give three groups: 60000 with two files, and 120000 and
        /// int.MaxValue with one file each.
        /// </summary>
        private static Dictionary<int, List<string>> GetRes2Raw(IEnumerable<string> rawFiles)
        {
            Dictionary<int, List<string>> res2raw = new Dictionary<int, List<string>>();
            foreach (var rawFile in rawFiles)
            {
                RunLayer run = new Run(rawFile).GetPosLayer();
                RawFileLayer rfl = run.RawFileLayer;
                var res = rfl.Ms1Resolution;
                int maxRes = (res != null && res.Length > 0) ? res[0] : int.MaxValue;
                if (!res2raw.ContainsKey(maxRes)) res2raw.Add(maxRes, new List<string>());
                res2raw[maxRes].Add(rawFile);
                // Disposed at the end of each iteration, so only one run is open at a time during
                // this scan.
                run.Dispose();
            }

            return res2raw;
        }

        /// <summary>
        /// Fits one normalization function for runs of equal resolution in three steps. It gathers
        /// the mass errors and masses of both partners of every charge pair across all runs. It
        /// then fits the function so that normalized pair mass differences stay near one in every
        /// error bin, and finally stores the fitted function in each run's peak list. The four
        /// lists stay index-aligned: entry j of errs1, errs2, ms1 and ms2 always belongs to the
        /// same pair.
        /// </summary>
        private static void CalcErrorCorrection(string[] rawFiles, int nthreads)
        {
            var errs1 = new List<double>();
            var errs2 = new List<double>();
            var ms1 = new List<double>();
            var ms2 = new List<double>();
            foreach (var rawFile in rawFiles)
            {
                RunLayer run = new Run(rawFile).GetPosLayer();
                PeakListLayer pl = run.PeakListLayer;
                // Loads the stored normalization parameters before the charge pairs and multiplets
                // of this run are read.
                pl.ReadNormParams();
                var pairs = pl.ChargePairs;
                foreach (var pair in pairs)
                {
                    // Each pair holds two multiplet indices; both partners' absolute mass errors
                    // and masses are kept, so that relative errors can later be formed as error /
                    // mass.
                    int li1 = pair[0];
                    int li2 = pair[1];
                    var sc1 = pl.GetMultiplet(li1);
                    var sc2 = pl.GetMultiplet(li2);
                    double mdiff1 = sc1.MassError;
                    double mdiff2 = sc2.MassError;
                    double m1 = sc1.Mass;
                    double m2 = sc2.Mass;
                    errs1.Add(mdiff1);
                    errs2.Add(mdiff2);
                    ms1.Add(m1);
                    ms2.Add(m2);
                }

                // Garbage collection
                run.Dispose(); // Dispose before garbage collection to make sure that the run object is removed and all possible memory is freed for garbage collection.
                System.GC.Collect();
            }

            double[] errsum = new double[errs1.Count];
            // Combined squared relative error of a pair, used only to rank pairs. Example: errors
            // 0.002 and 0.001 at masses 1000 and 500 give (2e-6)^2 + (2e-6)^2 = 8e-12.
            for (int i = 0; i < errsum.Length; i++) errsum[i] = errs1[i] / ms1[i] * errs1[i] / ms1[i] + errs2[i] / ms2[i] * errs2[i] / ms2[i];

            var order = ArrayUtils.Order(errsum);
            // One bin per thousand pairs, at least one and at most 40. Example: 25,000 pairs give
            // 25 bins, 500 pairs a single bin, and 100,000 pairs are capped at 40.
            int nbins = Math.Min(Math.Max((int)(order.Length / 1000.0), 1), 40);
            int[] binind = new int[order.Length];
            for (int i = 0; i < order.Length; i++)
            {
                // Bins are filled by rank of errsum, so they hold nearly equal numbers of pairs.
                // Integer division keeps bin numbers in 0..nbins-1 because i < order.Length.
                // Example with 25,000 pairs and 25 bins: rank 999 maps to 999*25/25000 = 0 and
                // rank 1000 maps to bin 1.
                binind[order[i]] = i * nbins / order.Length;
            }
            var bininds = SplitInds(binind, nbins);
            // Node positions come from the pooled ppm errors, with at most (int)(nbins / 2.5) + 1
            // nodes. For example, 25 bins allow 10 + 1 = 11 nodes. The node count therefore stays
            // below the number of bins whenever there are two or more bins.
            var errsX = GetXPositions(errs1, errs2, ms1, ms2, (int)(nbins / 2.5) + 1);

            double[] x = new double[nbins];
            double[] y = new double[nbins];
            double[] w = new double[nbins];
            // The fit uses the bin number as x and asks every bin for a target value of 1, with
            // equal weight 1.
            for (int i = 0; i < nbins; i++)
            {
                x[i] = i;
                y[i] = 1;
                w[i] = 1;
            }

            // Model function for the fit. It takes a bin index (x1 rounded) and candidate node
            // values aa, and builds an AutocorrFitfunc from them. It scales each partner's
            // absolute error by the function's value at that partner's ppm error, and returns the
            // square root of the median of squared pair mass differences divided by the summed
            // squared scaled errors. Driving this toward 1 in every bin makes the scaled errors
            // match the observed spread of m1 - m2 at every error level.
            Func<double, double[], double> aum =
                delegate (double x1, double[] aa)
                {
                    int i = (int)Math.Round(x1);
                    AutocorrFitfunc afSim = new AutocorrFitfunc(errsX, aa);

                    var l1 = new List<double>();
                    // Every bin holds at least one pair here. When there are pairs, nbins never
                    // exceeds the pair count, so rank steps of nbins / count <= 1 reach every bin
                    // number.
                    foreach (int j in bininds[i])
                    {
                        // Example: an error of 0.002 at mass 1000 is 2 ppm; if the function gives
                        // 1.5 there, the scaled error is 0.003.
                        double wmsim1 = errs1[j] * afSim.Interpolate(errs1[j] / ms1[j] * 1e6);
                        double wmsim2 = errs2[j] * afSim.Interpolate(errs2[j] / ms2[j] * 1e6);
                        double eeesim = wmsim1 * wmsim1 + wmsim2 * wmsim2;
                        // Squared observed difference over the combined squared scaled errors of
                        // pair j, a squared z-score-like ratio.
                        l1.Add((ms1[j] - ms2[j]) * (ms1[j] - ms2[j]) / eeesim);
                    }

                    return Math.Sqrt(ArrayUtils.Median(l1.ToArray()));
                }
                ;

            // Starting value 0.1 for each node; c is handed to FitNonlin, and the same array is
            // read afterwards as the fitted node values.
            double[] c = new double[errsX.Length];
            for (int i = 0; i < errsX.Length; i++) c[i] = 0.1;

            AutocorrFitfunc af;
            // x always has at least one entry because nbins is at least 1. The else branch is
            // therefore taken exactly when no charge pairs were collected, which leaves errsX
            // empty; a fixed AutocorrFitfunc(10.0) is stored in that case.
            if (x.Length > 0 && errsX.Length > 0)
            {
                // The model function only reads the shared lists and writes its own local list, so
                // passing nthreads gives it no shared state to modify.
                NumUtil.FitNonlin(x, y, w, c, null, null, out _, aum, 0.00005, nthreads);
                af = new AutocorrFitfunc(errsX, c);
            }
            else
            {
                af = new AutocorrFitfunc(10.0);
            }

            // Third pass: each run is reopened to store the same function, so every file in the
            // resolution group ends up with identical normalization.
            foreach (var rawFile in rawFiles)
            {
                RunLayer run = new Run(rawFile).GetPosLayer();
                PeakListLayer pl = run.PeakListLayer;
                pl.MassErrorNormalization = af;
                pl.WriteMassErrorNorm();
                run.Dispose();
            }
        }

        /// <summary>
        /// Inverts a per-item bin assignment into per-bin lists of item indices, each in increasing
        /// item order. Example: binind {1,0,1} with nbins 2 gives {{1},{0,2}}. Every value of
        /// binind must lie in 0..nbins-1, and empty bins yield empty arrays.
        /// </summary>
        private static int[][] SplitInds(IList<int> binind, int nbins)
        {
            var inds = new List<int>[nbins];
            for (int i = 0; i < nbins; i++)
            {
                inds[i] = new List<int>();
            }

            for (int i = 0; i < binind.Count; i++)
            {
                inds[binind[i]].Add(i);
            }

            var indsa = new int[inds.Length][];
            for (int i = 0; i < indsa.Length; i++)
            {
                indsa[i] = inds[i].ToArray();
            }

            return indsa;
        }

        /// <summary>
        /// Pools the relative errors of both partners in ppm (error / mass * 1e6), sorts them, and
        /// picks evenly spaced quantiles as node positions. The node count is the pooled size /
        /// 1200, at least 2 but never above maxBins, so a maxBins of 1 yields a single node at the
        /// smallest error. An empty array is returned when there are no errors, which is how the
        /// caller detects that no fit is possible.
        /// </summary>
        private static double[] GetXPositions(IList<double> errs1, IList<double> errs2, IList<double> ms1, IList<double> ms2, int maxBins)
        {
            var tempErrs = new double[errs1.Count + errs2.Count];
            if (tempErrs.Length == 0) return new double[0];
            // Relies on errs and ms lists being index-aligned; each error is divided by the mass
            // of the same partner.
            for (int i = 0; i < errs1.Count; i++) tempErrs[i] = errs1[i] / ms1[i] * 1e6;
            for (int i = 0; i < errs2.Count; i++) tempErrs[errs1.Count + i] = errs2[i] / ms2[i] * 1e6;
            Array.Sort(tempErrs);
            int nErrs = Math.Max((int)(tempErrs.Length / 1200.0), 2); // Compromise between smoothness and small standard deviations
            nErrs = Math.Min(nErrs, maxBins);
            var xPos = new double[nErrs];
            if (nErrs == 1)
            {
                xPos[0] = tempErrs[0];
                return xPos;
            }

            for (int i = 0; i < xPos.Length; i++)
            {
                // Indices spread from the first to the last sorted value. Example: 3 nodes over
                // 101 sorted errors take indices 0, 50 and 100, that is the minimum, the median
                // and the maximum.
                int index = (int)Math.Round(i / (xPos.Length - 1.0) * (tempErrs.Length - 1.0));
                xPos[i] = tempErrs[index];
            }

            return xPos;
        }

        /// <summary>
        /// Fills the mass fields of every regular multiplet in index order, keeping peak data in a
        /// cache that is refilled in batches. A refill happens when i reaches
        /// curLowestNotreadPeakIndex. GetNextPeakInds, given maxPeaks, chooses the batch and moves
        /// that index forward through its ref argument, so the next refill comes when the loop
        /// reaches the new value. Since the cache is cleared before each batch and lookups go
        /// through peakCache, each multiplet's peaks must belong to the batch that is current when
        /// it is visited.
        /// </summary>
        public static void PrecalcMasses(PeakListLayer pl, int maxPeaks)
        {
            // Cache for peaks first
            var peakCache = new Cache<int, Peak>();
            peakCache.MaxEntries = maxPeaks;
            int curLowestNotreadPeakIndex = 0;

            for (int i = 0; i < pl.MultipletCount; i++)
            {
                if (i == curLowestNotreadPeakIndex)
                {
                    peakCache.Clear();
                    var peakInds = pl.GetNextPeakInds(ref curLowestNotreadPeakIndex, maxPeaks);
                    pl.ReadPeaks(peakCache, peakInds);
                }

                var sc = pl.GetMultiplet(i);
                int charge = pl.GetMultipletCharge(i);
                // The calibrated result becomes Mass, and the out values supply the uncalibrated
                // mass, point, isotope and scan counts, and the median peak width used for the
                // resolution.
                sc.Mass = GetCalibratedAndUncalibratedMultipletMass(pl, i, out double uncalibratedMass, out int npoints, out int niso, out int nscans, out float mfwhm, peakCache, out double[] monoIsoMzs, out double[] highestPeakMzs);
                sc.UncalibratedMass = uncalibratedMass;
                sc.Npoints = npoints;
                sc.Niso = niso;
                sc.Nscans = nscans;
                // Resolution is the m/z of the monoisotopic ion divided by the median peak width.
                // Example: mass 1998.0 at charge 2 gives 999.0 + about 1.007, roughly 1000.0; with
                // a width of 0.01 the resolution is about 100,000.
                sc.Resolution = (float)((sc.Mass / charge + MolUtil.MassProton) / mfwhm);
                sc.HighestPeakMzs = highestPeakMzs;
            }
        }

        /// <summary>
        /// Same per-multiplet filling as PrecalcMasses, applied to the Sim multiplets and without
        /// batching, because the Sim routines read m/z by peak index instead of through a cache.
        /// </summary>
        public static void PrecalcMassesSim(PeakListLayer pl, byte multiplicity)
        {
            for (int i = 0; i < pl.MultipletCountSim; i++)
            {
                var sc = pl.GetMultipletSim(i);
                int charge = pl.GetMultipletChargeSim(i);
                sc.Mass = GetCalibratedAndUncalibratedMultipletMassSim(pl, i, out double uncalibratedMass, out int npoints, out int niso, out int nscans, out float mfwhm, out double[] monoIsoMzs, out double[] highestPeakMzs);
                sc.UncalibratedMass = uncalibratedMass;
                sc.Npoints = npoints;
                sc.Niso = niso;
                sc.Nscans = nscans;
                sc.Resolution = (float)((sc.Mass / charge + MolUtil.MassProton) / mfwhm);
            }
        }

        /// <summary>
        /// Same per-multiplet filling as PrecalcMassesSim, applied to the Aif multiplets and their
        /// Aif peak arrays.
        /// </summary>
        public static void PrecalcMassesAif(PeakListLayer pl, byte multiplicity)
        {
            for (int i = 0; i < pl.MultipletCountAif; i++)
            {
                var sc = pl.GetMultipletAif(i);
                int charge = pl.GetMultipletChargeAif(i);
                sc.Mass = GetCalibratedAndUncalibratedMultipletMassAif(pl, i, out double uncalibratedMass, out int npoints, out int niso, out int nscans, out float mfwhm, out double[] monoIsoMzs, out double[] highestPeakMzs);
                sc.UncalibratedMass = uncalibratedMass;
                sc.Npoints = npoints;
                sc.Niso = niso;
                sc.Nscans = nscans;
                sc.Resolution = (float)((sc.Mass / charge + MolUtil.MassProton) / mfwhm);
            }
        }

        /// <summary>
        /// Pulls a regular multiplet's cluster indices, isotope starts and per-cluster mass shifts,
        /// and passes them with the peak list's m/z calibration splines to the multi-cluster
        /// estimator.
        /// </summary>
        public static double GetCalibratedAndUncalibratedMultipletMass(PeakListLayer pl, int labelInd, out double uncalibratedMass, out int npoints, out int niso, out int nscans, out float fwhm, Cache<int, Peak> peakCache, out double[] monoIsoMzs, out double[] highestPeakMzs)
        {
            Multiplet sc = pl.GetMultiplet(labelInd);
            return GetFullIsotopePatternMassEstimateNoBootstrapBoth(pl, sc.IsotopeClusterIndices, sc.IsotopePatternStarts, sc.MassDiffs, pl.MzCalibrationParams, out uncalibratedMass, out npoints, out niso, out nscans, out fwhm, peakCache, out monoIsoMzs, out highestPeakMzs);
        }

        /// <summary>
        /// Sim counterpart: the multiplet comes from the Sim list, and no peak cache is involved.
        /// </summary>
        public static double GetCalibratedAndUncalibratedMultipletMassSim(PeakListLayer pl, int labelInd, out double uncalibratedMass, out int npoints, out int niso, out int nscans, out float fwhm, out double[] monoIsoMzs, out double[] highestPeakMzs)
        {
            Multiplet sc = pl.GetMultipletSim(labelInd);
            return GetFullIsotopePatternMassEstimateNoBootstrapBothSim(pl, sc.IsotopeClusterIndices, sc.IsotopePatternStarts, sc.MassDiffs, pl.MzCalibrationParams, out uncalibratedMass, out npoints, out niso, out nscans, out fwhm, out monoIsoMzs, out highestPeakMzs);
        }

        /// <summary>
        /// Aif counterpart: the multiplet comes from the Aif list, and no peak cache is involved.
        /// </summary>
        public static double GetCalibratedAndUncalibratedMultipletMassAif(PeakListLayer pl, int labelInd, out double uncalibratedMass, out int npoints, out int niso, out int nscans, out float fwhm, out double[] monoIsoMzs, out double[] highestPeakMzs)
        {
            Multiplet sc = pl.GetMultipletAif(labelInd);
            return GetFullIsotopePatternMassEstimateNoBootstrapBothAif(pl, sc.IsotopeClusterIndices, sc.IsotopePatternStarts, sc.MassDiffs, pl.MzCalibrationParams, out uncalibratedMass, out npoints, out niso, out nscans, out fwhm, out monoIsoMzs, out highestPeakMzs);
        }

        /// <summary>
        /// Combines the clusters of one multiplet. Each cluster with index &gt;= 0 gives a
        /// monoisotopic mass from the single-cluster overload; its mass shift is subtracted so that
        /// all clusters express the same unshifted mass, and the results are averaged with cluster
        /// intensities as weights. Example: clusters at 1000.0 and 1008.0 with shifts 0 and 8.0 and
        /// intensities 3 and 1 give (1000*3 + 1000*1)/4 = 1000.0. Negative indices mark absent
        /// clusters; they are skipped and leave 0 in their slots of monoIsoMzs and highestPeakMzs.
        /// </summary>
        public static double GetFullIsotopePatternMassEstimateNoBootstrapBoth(PeakListLayer pl, int[] isoClusterIndices, int[] isotopePatternStart, double[] massShifts, CubicSpline[] mzCalibrationPar, out double uncalibrated, out int npoints, out int niso, out int nscans, out float fwhm, Cache<int, Peak> peakCache, out double[] monoIsoMzs, out double[] highestPeakMzs)
        {
            double massSum = 0;
            uncalibrated = 0;
            double intensitysum = 0;
            npoints = 0;
            // One list is shared by all clusters, and each single-cluster call appends its peak
            // widths, so fwhm is the median over every counted peak of the multiplet.
            List<float> fwhms = new List<float>();
            monoIsoMzs = new double[isoClusterIndices.Length];
            highestPeakMzs = new double[isoClusterIndices.Length];
            niso = 0;
            // Start at the extreme values so that the first cluster's scan range replaces them;
            // nscans is then the span from the earliest to the latest scan over all clusters, with
            // any gaps included.
            int totalFirstScanInd = int.MaxValue;
            int totalLastScanInd = int.MinValue;
            for (int i = 0; i < isoClusterIndices.Length; i++)
            {
                if (isoClusterIndices[i] < 0) continue;
                double mz = GetFullIsotopePatternMassEstimateNoBootstrapBoth(pl, isoClusterIndices[i], isotopePatternStart[i], out double intensity, mzCalibrationPar, out double unc, out int np, out int ni, out int firstScanInd, out int lastScanInd, fwhms, peakCache, out highestPeakMzs[i]);
                totalFirstScanInd = Math.Min(firstScanInd, totalFirstScanInd);
                totalLastScanInd = Math.Max(lastScanInd, totalLastScanInd);
                // Stores the value returned by the single-cluster call, a neutral mass before the
                // mass shift is removed.
                monoIsoMzs[i] = mz;
                massSum += (mz - massShifts[i]) * intensity;
                uncalibrated += (unc - massShifts[i]) * intensity;
                intensitysum += intensity;
                npoints += np;
                niso += ni;
            }

            // Both averages use the same intensity weights, so the calibrated and uncalibrated
            // masses differ only through the m/z values each peak contributes.
            uncalibrated /= intensitysum;
            fwhm = ArrayUtils.Median(fwhms.ToArray());
            nscans = totalLastScanInd - totalFirstScanInd + 1;
            return massSum / intensitysum;
        }

        /// <summary>
        /// Same combination as the regular multi-cluster estimator, except that clusters come from
        /// the Sim peak list and no peak cache is passed.
        /// </summary>
        public static double GetFullIsotopePatternMassEstimateNoBootstrapBothSim(PeakListLayer pl, int[] isoClusterIndices, int[] isotopePatternStart, double[] massShifts, CubicSpline[] mzCalibrationPar, out double uncalibrated, out int npoints, out int niso, out int nscans, out float fwhm, out double[] monoIsoMzs, out double[] highestPeakMzs)
        {
            double massSum = 0;
            uncalibrated = 0;
            double intensitysum = 0;
            npoints = 0;
            List<float> fwhms = new List<float>();
            monoIsoMzs = new double[isoClusterIndices.Length];
            highestPeakMzs = new double[isoClusterIndices.Length];
            niso = 0;
            int totalFirstScanInd = int.MaxValue;
            int totalLastScanInd = int.MinValue;
            for (int i = 0; i < isoClusterIndices.Length; i++)
            {
                if (isoClusterIndices[i] < 0) continue;
                double mz = GetFullIsotopePatternMassEstimateNoBootstrapBothSim(pl, isoClusterIndices[i], isotopePatternStart[i], out double intensity, mzCalibrationPar, out double unc, out int np, out int ni, out int firstScanInd, out int lastScanInd, fwhms, out highestPeakMzs[i]);
                totalFirstScanInd = Math.Min(firstScanInd, totalFirstScanInd);
                totalLastScanInd = Math.Max(lastScanInd, totalLastScanInd);
                monoIsoMzs[i] = mz;
                massSum += (mz - massShifts[i]) * intensity;
                uncalibrated += (unc - massShifts[i]) * intensity;
                intensitysum += intensity;
                npoints += np;
                niso += ni;
            }

            uncalibrated /= intensitysum;
            fwhm = ArrayUtils.Median(fwhms.ToArray());
            nscans = totalLastScanInd - totalFirstScanInd + 1;
            return massSum / intensitysum;
        }

        /// <summary>
        /// Same combination as the regular multi-cluster estimator, except that clusters come from
        /// the Aif peak list and no peak cache is passed.
        /// </summary>
        public static double GetFullIsotopePatternMassEstimateNoBootstrapBothAif(PeakListLayer pl, int[] isoClusterIndices, int[] isotopePatternStart, double[] massShifts, CubicSpline[] mzCalibrationParSpline, out double uncalibrated, out int npoints, out int niso, out int nscans, out float fwhm, out double[] monoIsoMzs, out double[] highestPeakMzs)
        {
            double massSum = 0;
            uncalibrated = 0;
            double intensitysum = 0;
            npoints = 0;
            List<float> fwhms = new List<float>();
            monoIsoMzs = new double[isoClusterIndices.Length];
            highestPeakMzs = new double[isoClusterIndices.Length];
            niso = 0;
            int totalFirstScanInd = int.MaxValue;
            int totalLastScanInd = int.MinValue;
            for (int i = 0; i < isoClusterIndices.Length; i++)
            {
                if (isoClusterIndices[i] < 0) continue;
                double mz = GetFullIsotopePatternMassEstimateNoBootstrapBothAif(pl, isoClusterIndices[i], isotopePatternStart[i], out double intensity, mzCalibrationParSpline, out double unc, out int np, out int ni, out int firstScanInd, out int lastScanInd, fwhms, out highestPeakMzs[i]);
                totalFirstScanInd = Math.Min(firstScanInd, totalFirstScanInd);
                totalLastScanInd = Math.Max(lastScanInd, totalLastScanInd);
                monoIsoMzs[i] = mz;
                massSum += (mz - massShifts[i]) * intensity;
                uncalibrated += (unc - massShifts[i]) * intensity;
                intensitysum += intensity;
                npoints += np;
                niso += ni;
            }

            uncalibrated /= intensitysum;
            fwhm = ArrayUtils.Median(fwhms.ToArray());
            nscans = totalLastScanInd - totalFirstScanInd + 1;
            return massSum / intensitysum;
        }

        /// <summary>
        /// Estimates the monoisotopic neutral mass of one cluster. Member i is treated as isotope
        /// number i + isotopePatternStart. Its m/z, calibrated through the splines and raw from
        /// CenterMz, becomes a mass via (mz - proton mass) * charge; the average offset of that
        /// isotope number is subtracted, and the results are averaged with peak intensities as
        /// weights. The total intensity, point count, isotope count, scan range and widths are
        /// reported so that the caller can build multiplet totals.
        /// </summary>
        public static double GetFullIsotopePatternMassEstimateNoBootstrapBoth(PeakListLayer pl, int isotopeClusterIndex,
            int isotopePatternStart, out double intensity, CubicSpline[] mzCalibrationPar, out double uncalibrated, out int npoints, out int niso, out int firstScanInd, out int lastScanInd, ICollection<float> fwhms, Cache<int, Peak> peakCache, out double highestIntensMz)
        {
            // CenterMz and Intensities are loaded on first use and stay on the peak list for later
            // calls.
            if (pl.CenterMz == null) pl.ReadCenterMz();
            if (pl.Intensities == null) pl.ReadIntensities();
            IsotopeCluster ic = pl.GetIsotopeCluster(isotopeClusterIndex);
            double massSum = 0;
            uncalibrated = 0;
            intensity = 0;
            npoints = 0;
            niso = 0;
            int charge = ic.Charge;

            float maxIntensity = 0;
            highestIntensMz = double.NaN;
            firstScanInd = int.MaxValue;
            lastScanInd = int.MinValue;

            for (int i = 0; i < ic.Count; i++)
            {
                // Example: with isotopePatternStart -1 the first member lies below the monoisotope
                // and is skipped, and the second member becomes isotope 0.
                if (i + isotopePatternStart < 0) continue; // The monoisotopic peak does not exist
                int pind = ic.Members[i];
                // Reads the peak through the cache, so it must belong to the batch the caller
                // loaded; widths that are NaN are not collected.
                double mzcalibrated = pl.GetMzNodispose(peakCache[pind], mzCalibrationPar, out int np, out float fwhm, out int firstInd, out int lastInd);
                if (!float.IsNaN(fwhm)) fwhms.Add(fwhm);
                firstScanInd = Math.Min(firstInd, firstScanInd);
                lastScanInd = Math.Max(lastInd, lastScanInd);
                double mzuncalibrated = pl.CenterMz[pind];
                double mass = (mzcalibrated - MolUtil.MassProton) * charge;
                double massuncalibrated = (mzuncalibrated - MolUtil.MassProton) * charge;
                // Subtracting this isotope number's average offset from the monoisotope lets every
                // member estimate the same monoisotopic mass. The offset is computed from the
                // calibrated mass and is applied to the uncalibrated mass as well.
                double diff = MolUtil.GetAverageDifferenceToMonoisotope(mass, i + isotopePatternStart);
                float isotopePatternIntensity = pl.Intensities[pind];
                // Strict comparison against a start of 0 keeps the first of equally intense peaks,
                // and leaves NaN when no counted peak has positive intensity.
                if (isotopePatternIntensity > maxIntensity)
                {
                    maxIntensity = isotopePatternIntensity;
                    highestIntensMz = mzcalibrated;
                }

                massSum += isotopePatternIntensity * (mass - diff);
                uncalibrated += isotopePatternIntensity * (massuncalibrated - diff);
                intensity += isotopePatternIntensity;
                npoints += np;
                niso++;
            }

            // Reached when every member was skipped or the counted intensities sum to zero.
            // Example: isotopePatternStart -3 with three members gives isotope numbers -3, -2 and
            // -1, all skipped above. The fallback then extrapolates linearly with the isotope-1
            // offset d, so the member at number -2 contributes mass + 2d.
            if (intensity == 0)
            {
                // Happens when there is no monoisotopic peak but the others are very far away from missing monoisotopic peak
                for (int i = 0; i < ic.Count; i++)
                {
                    int pind = ic.Members[i];
                    double mzcalibrated = pl.GetMzNodispose(peakCache[pind], mzCalibrationPar, out _);
                    double mzuncalibrated = pl.CenterMz[pind];
                    double mass = (mzcalibrated - MolUtil.MassProton) * charge;
                    double massuncalibrated = (mzuncalibrated - MolUtil.MassProton) * charge;
                    double diff = MolUtil.GetAverageDifferenceToMonoisotope(mass, 1);
                    float isotopePatternIntensity = pl.Intensities[pind];
                    if (isotopePatternIntensity > maxIntensity)
                    {
                        maxIntensity = isotopePatternIntensity;
                        highestIntensMz = mzcalibrated;
                    }

                    massSum += isotopePatternIntensity * (mass - (i + isotopePatternStart) * diff);
                    uncalibrated += isotopePatternIntensity * (massuncalibrated - (i + isotopePatternStart) * diff);
                    intensity += isotopePatternIntensity;
                }
            }

            uncalibrated /= intensity;
            return massSum / intensity;
        }

        /// <summary>
        /// Same estimate for a Sim isotope cluster. m/z values come from GetMzSim by peak index, so
        /// no cache is needed, and the fallback loop also adds point counts.
        /// </summary>
        public static double GetFullIsotopePatternMassEstimateNoBootstrapBothSim(PeakListLayer pl, int isotopeClusterIndex,
            int isotopePatternStart, out double intensity, CubicSpline[] mzCalibrationParSpline, out double uncalibrated, out int npoints, out int niso, out int firstScanInd, out int lastScanInd, ICollection<float> fwhms, out double highestIntensMz)
        {
            // The Sim intensity and center m/z arrays are loaded on first use, like their regular
            // counterparts.
            if (pl.IntensitiesSim == null) pl.ReadIntensitiesSim();
            if (pl.CenterMzSim == null) pl.ReadCenterMzSim();
            IsotopeCluster ic = pl.GetIsotopeClusterSim(isotopeClusterIndex);
            double massSum = 0;
            uncalibrated = 0;
            intensity = 0;
            npoints = 0;
            niso = 0;
            int charge = ic.Charge;

            float maxIntensity = 0;
            highestIntensMz = double.NaN;
            firstScanInd = int.MaxValue;
            lastScanInd = int.MinValue;

            for (int i = 0; i < ic.Count; i++)
            {
                if (i + isotopePatternStart < 0) continue; // The monoisotopic peak does not exist
                int pind = ic.Members[i];
                double mzcalibrated = pl.GetMzSim(pind, mzCalibrationParSpline, out int np, out float fwhm, out int firstInd, out int lastInd);
                if (!float.IsNaN(fwhm)) fwhms.Add(fwhm);
                firstScanInd = Math.Min(firstInd, firstScanInd);
                lastScanInd = Math.Max(lastInd, lastScanInd);
                double mzuncalibrated = pl.CenterMzSim[pind];
                double mass = (mzcalibrated - MolUtil.MassProton) * charge;
                double massuncalibrated = (mzuncalibrated - MolUtil.MassProton) * charge;
                double diff = MolUtil.GetAverageDifferenceToMonoisotope(mass, i + isotopePatternStart);
                float isotopePatternIntensity = pl.IntensitiesSim[pind];
                if (isotopePatternIntensity > maxIntensity)
                {
                    maxIntensity = isotopePatternIntensity;
                    highestIntensMz = mzcalibrated;
                }

                massSum += isotopePatternIntensity * (mass - diff);
                uncalibrated += isotopePatternIntensity * (massuncalibrated - diff);
                intensity += isotopePatternIntensity;
                npoints += np;
                niso++;
            }

            if (intensity == 0)
            {
                // Happens when there is no monoisotopic peak but the others are very far away from missing monoisotopic peak
                for (int i = 0; i < ic.Count; i++)
                {
                    int pind = ic.Members[i];
                    double mzcalibrated = pl.GetMzSim(pind, mzCalibrationParSpline, out int np);
                    double mzuncalibrated = pl.CenterMzSim[pind];
                    double mass = (mzcalibrated - MolUtil.MassProton) * charge;
                    double massuncalibrated = (mzuncalibrated - MolUtil.MassProton) * charge;
                    double diff = MolUtil.GetAverageDifferenceToMonoisotope(mass, 1);
                    float isotopePatternIntensity = pl.IntensitiesSim[pind];
                    if (isotopePatternIntensity > maxIntensity)
                    {
                        maxIntensity = isotopePatternIntensity;
                        highestIntensMz = mzcalibrated;
                    }

                    massSum += isotopePatternIntensity * (mass - (i + isotopePatternStart) * diff);
                    uncalibrated += isotopePatternIntensity * (massuncalibrated - (i + isotopePatternStart) * diff);
                    intensity += isotopePatternIntensity;
                    npoints += np;
                }
            }

            uncalibrated /= intensity;
            return massSum / intensity;
        }

        /// <summary>
        /// Same estimate for an Aif isotope cluster. m/z values come from GetMzAif by peak index,
        /// and the fallback loop also adds point counts.
        /// </summary>
        public static double GetFullIsotopePatternMassEstimateNoBootstrapBothAif(PeakListLayer pl, int isotopeClusterIndex,
            int isotopePatternStart, out double intensity, CubicSpline[] mzCalibrationParSpline, out double uncalibrated, out int npoints, out int niso, out int firstScanInd, out int lastScanInd, ICollection<float> fwhms, out double highestIntensMz)
        {
            // The Aif intensity and center m/z arrays are loaded on first use, like their regular
            // counterparts.
            if (pl.IntensitiesAif == null) pl.ReadIntensitiesAif();
            if (pl.CenterMzAif == null) pl.ReadCenterMzAif();
            IsotopeCluster ic = pl.GetIsotopeClusterAif(isotopeClusterIndex);
            double massSum = 0;
            uncalibrated = 0;
            intensity = 0;
            npoints = 0;
            niso = 0;
            int charge = ic.Charge;

            float maxIntensity = 0;
            highestIntensMz = double.NaN;
            firstScanInd = int.MaxValue;
            lastScanInd = int.MinValue;

            for (int i = 0; i < ic.Count; i++)
            {
                if (i + isotopePatternStart < 0) continue; // The monoisotopic peak does not exist
                int pind = ic.Members[i];
                double mzcalibrated = pl.GetMzAif(pind, mzCalibrationParSpline, out int np, out float fwhm, out int firstInd, out int lastInd);
                if (!float.IsNaN(fwhm)) fwhms.Add(fwhm);
                firstScanInd = Math.Min(firstInd, firstScanInd);
                lastScanInd = Math.Max(lastInd, lastScanInd);
                double mzuncalibrated = pl.CenterMzAif[pind];
                double mass = (mzcalibrated - MolUtil.MassProton) * charge;
                double massuncalibrated = (mzuncalibrated - MolUtil.MassProton) * charge;
                double diff = MolUtil.GetAverageDifferenceToMonoisotope(mass, i + isotopePatternStart);
                float isotopePatternIntensity = pl.IntensitiesAif[pind];
                if (isotopePatternIntensity > maxIntensity)
                {
                    maxIntensity = isotopePatternIntensity;
                    highestIntensMz = mzcalibrated;
                }

                massSum += isotopePatternIntensity * (mass - diff);
                uncalibrated += isotopePatternIntensity * (massuncalibrated - diff);
                intensity += isotopePatternIntensity;
                npoints += np;
                niso++;
            }

            if (intensity == 0)
            {
                // Happens when there is no monoisotopic peak but the others are very far away from missing monoisotopic peak
                for (int i = 0; i < ic.Count; i++)
                {
                    int pind = ic.Members[i];
                    double mzcalibrated = pl.GetMzAif(pind, mzCalibrationParSpline, out int np);
                    double mzuncalibrated = pl.CenterMzAif[pind];
                    double mass = (mzcalibrated - MolUtil.MassProton) * charge;
                    double massuncalibrated = (mzuncalibrated - MolUtil.MassProton) * charge;
                    double diff = MolUtil.GetAverageDifferenceToMonoisotope(mass, 1);
                    float isotopePatternIntensity = pl.IntensitiesAif[pind];
                    if (isotopePatternIntensity > maxIntensity)
                    {
                        maxIntensity = isotopePatternIntensity;
                        highestIntensMz = mzcalibrated;
                    }

                    massSum += isotopePatternIntensity * (mass - (i + isotopePatternStart) * diff);
                    uncalibrated += isotopePatternIntensity * (massuncalibrated - (i + isotopePatternStart) * diff);
                    intensity += isotopePatternIntensity;
                    npoints += np;
                }
            }

            uncalibrated /= intensity;
            return massSum / intensity;
        }

        /// <summary>
        /// Mass of a multiplet from raw center m/z values only. It uses cluster, m/z and intensity
        /// lists supplied by the caller instead of the peak list, with the same intensity-weighted,
        /// shift-removed averaging as the calibrated routines.
        /// </summary>
        public static double GetUncalibratedSilacMass(Multiplet sc, IList<IsotopeCluster> isotopeClusters, IList<double> centerMz, IList<float> intensities)
        {
            return GetUncalibratedFullIsotopePatternMassEstimate(sc.IsotopeClusterIndices, sc.IsotopePatternStarts, sc.MassDiffs, isotopeClusters, centerMz, intensities);
        }

        /// <summary>
        /// Skips negative cluster indices and averages the per-cluster results minus their mass
        /// shifts, weighted by each cluster's intensity.
        /// </summary>
        private static double GetUncalibratedFullIsotopePatternMassEstimate(IList<int> isoClusterIndices, IList<int> isotopePatternStart, IList<double> massShifts, IList<IsotopeCluster> isotopeClusters, IList<double> centerMz, IList<float> intensities)
        {
            double massSum = 0;
            double intensitysum = 0;
            for (int i = 0; i < isoClusterIndices.Count; i++)
            {
                if (isoClusterIndices[i] < 0) continue;
                double local = GetUncalibratedFullIsotopePatternMassEstimate(isotopeClusters[isoClusterIndices[i]],
                    isotopePatternStart[i], out double intensity, centerMz, intensities);
                massSum += (local - massShifts[i]) * intensity;
                intensitysum += intensity;
            }

            return massSum / intensitysum;
        }

        /// <summary>
        /// Uncalibrated single-cluster estimate. Members below the monoisotope are skipped, and
        /// when nothing is counted the same linear fallback with the isotope-1 offset is used as in
        /// the calibrated overloads.
        /// </summary>
        private static double GetUncalibratedFullIsotopePatternMassEstimate(IsotopeCluster ic, int isotopePatternStart, out double intensity, IList<double> centerMz, IList<float> intensities)
        {
            double massSum = 0;
            intensity = 0;
            int charge = ic.Charge;
            for (int i = 0; i < ic.Count; i++)
            {
                if (i + isotopePatternStart < 0) continue;
                int pind = ic.Members[i];
                double mz = centerMz[pind];
                double mass = (mz - MolUtil.MassProton) * charge;
                massSum += intensities[pind] * (mass - MolUtil.GetAverageDifferenceToMonoisotope(mass, i + isotopePatternStart));
                intensity += intensities[pind];
            }

            if (intensity == 0)
            {
                // Happens when there is no monoisotopic peak but the others are very far away from missing monoisotopic peak
                for (int i = 0; i < ic.Count; i++)
                {
                    int pind = ic.Members[i];
                    double mz = centerMz[pind];
                    double mass = (mz - MolUtil.MassProton) * charge;
                    massSum += intensities[pind] * (mass - (i + isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(mass, 1));
                    intensity += intensities[pind];
                }
            }

            return massSum / intensity;
        }
    } 
}
