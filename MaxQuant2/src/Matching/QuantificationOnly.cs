/*
 * Recalibrates the masses of a quantification-only LC-MS run, and splits such work across files.
 * QuantOnlyMain either handles one file itself or hands a block of files to ReQuantifier2.
 * QuantOnly first fits a mass-dependent m/z correction, requiring both members of each charge pair
 * (one multiplet seen at two charges) to give the same neutral mass. It then fits a per-scan
 * time-dependent correction from a linear system. The time correction is applied first, then the
 * peak list is recalibrated with the mass correction as ppm on a 1-unit m/z grid. The mass fit is
 * a bounded Levenberg–Marquardt loop: FitNonlin drives Mrqmin, which calls Mrqcof for residuals,
 * curvature and gradient.
 */
using System;
using System.Collections.Generic;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Features;
using MaxQuant2.Work;
using MsLib.Mol;
using Rawfiles;
using Utils.Num;

namespace MaxQuant2.Matching
{
    public class QuantificationOnly
    {
        /// <summary>
        /// Entry point for one worker: index is the first file of its block and ncores the block
        /// size.
        /// </summary>
        public static void QuantOnlyMain(string mqparFile, int index, string infoFolder, bool runOnCluster, int ncores,
            int nfiles)
        {
            // Seeding with the index makes each worker's delay repeatable; Next(300) gives 0 to
            // 299 ms, so workers launched together start slightly apart.
            var rnd = new Random(index);
            System.Threading.Thread.Sleep(rnd.Next(300));
            if (ncores < 2)
            {
                // With fewer than two cores only the file at index is handled, in this thread.
                QuantOnly(mqparFile, index);
            }
            else
            {
                int nti = nfiles;
                int actualNcores = ncores;
                // Clamps the block so it ends at the last file: with nfiles 10, index 8 and ncores
                // 4, actualNcores becomes 10 - 8 = 2.
                if (index + actualNcores > nti)
                {
                    actualNcores = nti - index;
                }
                var r2 = new ReQuantifier2(mqparFile, index, actualNcores, infoFolder, runOnCluster);
                r2.Start();
            }
        }

        /// <summary>
        /// Recalibrates the file at fileIndex in place; files of any other run type return at once
        /// with nothing changed.
        /// </summary>
        public static void QuantOnly(string mqparFile, int fileIndex)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            GroupParams gPar = mqpar.GetGroupParamsForFile(fileIndex);
            if (gPar.lcmsRunType != LcmsRunType.QuantificationOnly) return;
            string filename = mqpar.FilePaths[fileIndex];
            var run = new Run(filename);
            RunLayer rl = run.GetPosLayer();
            PeakListLayer pl0 = rl.PeakListLayer;
            // The mass correction is an absolute m/z offset interpolated between grid points,
            // fitted from charge pairs.
            LinearInterpolator corr = GetMassDependentCorrection(pl0);
            double[] dmT = GetTimeDependentCorrection(rl.RawFileLayer, pl0);
            RawFileLayer rl2 = rl.RawFileLayer;
            double[] mzGrid = GetMzGrid(rl2);
            var ppmD = new double[mzGrid.Length];
            // Turns the absolute correction into ppm at every grid m/z: an offset of 0.001 at m/z
            // 500 gives 0.001 / 500 * 1e6 = 2 ppm.
            for (int i = 0; i < mzGrid.Length; i++)
            {
                ppmD[i] = corr.Get(mzGrid[i]) / mzGrid[i] * 1e6;
            }
            var mzSpline = PeakListLayer.GetSpline(mzGrid, ppmD);
            var massM = GetMeasuredMasses(800, pl0, dmT, mzSpline);
            var massT = GetTheoreticalMasses(800);
            // The time-dependent correction is stored and applied before Recalibrate2 applies the
            // ppm spline.
            SetTimeDepCalibration(dmT, new RawFileFullScan(rl2), pl0);
            pl0.Recalibrate2(1, mzSpline);
            // Disposes the run layer once both corrections have been applied.
            rl.Dispose();
        }

        private static double[] GetMeasuredMasses(double maxMass, PeakListLayer peakList, double[] dmT,
            CubicSpline mzSpline)
        {
            return new double[0];
        }

        /// <summary>
        /// Enumerates amino-acid compositions over the standard residues and returns the distinct
        /// neutral peptide masses (water plus residue masses) not above maxMass.
        /// </summary>
        private static double[] GetTheoreticalMasses(double maxMass)
        {
            // Glycine is the lightest standard residue, so no peptide within maxMass holds more
            // than maxOcc residues: for 800, (800 - 18.011) / 57.021 is about 13.7, rounded up to
            // 14.
            double aa0 = AminoAcid.FromLetter('G').MonoIsotopicMass;
            var maxOcc = (int) Math.Ceiling((maxMass - MolUtil.MassWater)/aa0);
            string letters = AminoAcid.StandardSingleLetterAas;
            double[] aaMasses = new double[letters.Length];
            for (int i = 0; i < letters.Length; i++)
            {
                aaMasses[i] = AminoAcid.FromLetter(letters[i]).MonoIsotopicMass;
            }
            var masses = new List<double>();
            // The extra partition slot takes up unused count, so compositions with fewer than
            // maxOcc residues are also produced; only the first aaMasses.Length entries are
            // summed. A composition already heavier than maxMass is not completed.
            NumUtils.GetPartitions(maxOcc, letters.Length + 1, (part, n) =>
            {
                // Sums only the first n counts fixed so far; returning true prunes this partial
                // composition.
                double m = MolUtil.MassWater;
                for (int i = 0; i < n && i < aaMasses.Length; i++)
                {
                    m += part[i]*aaMasses[i];
                }
                return m > maxMass;
            }, part =>
            {
                // Called for each full composition; the extra slot at index aaMasses.Length is
                // ignored.
                double m = MolUtil.MassWater;
                for (int i = 0; i < aaMasses.Length; i++)
                {
                    m += part[i]*aaMasses[i];
                }
                if (m <= maxMass)
                {
                    masses.Add(m);
                }
            }
                );
            // Distinct compositions can share a mass, for example leucine swapped for isoleucine,
            // so duplicates are removed.
            return masses.UniqueValues();
        }

        /// <summary>
        /// Steps by exactly 1 from Ms1MassMin up to and including Ms1MassMax: 300.5 to 302 gives
        /// 300.5 and 301.5; a minimum above the maximum gives an empty grid.
        /// </summary>
        private static double[] GetMzGrid(RawFileLayer rawFile)
        {
            var l = new List<double>();
            for (double mz = rawFile.Ms1MassMin; mz <= rawFile.Ms1MassMax; mz++)
            {
                l.Add(mz);
            }
            return l.ToArray();
        }

        /// <summary>
        /// Stores the per-scan correction on the peak list, applies it to the masses with the
        /// full-scan reader, then writes the calibration.
        /// </summary>
        private static void SetTimeDepCalibration(double[] correction, IRawFileLayer rawFile,
            PeakListLayer peakList)
        {
            peakList.SetTimeDependentMassCorrection(correction);
            peakList.CorrectMasses(correction, rawFile);
            peakList.WriteCalibration();
        }

        /// <summary>
        /// Returns one correction per MS1 scan. CalcCalibrationMatrix fills a square system over
        /// all MS1 scans and flags usable scans; only flagged rows and columns are solved, then the
        /// solution is centred, interpolated over retention time and negated.
        /// </summary>
        private static double[] GetTimeDependentCorrection(RawFileLayer rawFile, PeakListLayer peakList)
        {
            var wmat = new double[rawFile.Ms1Count, rawFile.Ms1Count];
            var y = new double[rawFile.Ms1Count];
            var weights = new bool[rawFile.Ms1Count];
            // wmat, y and weights are filled in place; weights marks the scans that take part.
            peakList.CalcCalibrationMatrix(wmat, y, weights);
            var valids = new List<int>();
            for (int i = 0; i < weights.Length; i++)
            {
                if (weights[i]) valids.Add(i);
            }
            wmat = SubMatrix(wmat, valids);
            y = y.SubArray(valids);
            double[] dmtValid = wmat.SolveLinearEquation(y);
            // Subtracting the mean leaves only the drift over time with no constant offset:
            // solutions 3 and 1 become 1 and -1.
            double mean = dmtValid.Mean();
            for (int i = 0; i < dmtValid.Length; i++)
            {
                dmtValid[i] -= mean;
            }
            // Interpolating over the valid scans' retention times gives every scan a value,
            // flagged or not.
            var firstDmt = new LinearInterpolator(rawFile.Ms1Rt.SubArray(valids).ToDoubles(), dmtValid);
            firstDmt.FlattenEnds();
            double[] dmt = new double[rawFile.Ms1Count];
            for (int i = 0; i < dmt.Length; i++)
            {
                // Each scan gets the negated value at its retention time: with valid scans 0 and 2
                // centred to 1 and -1, scan 1 halfway between them in time gets 0 and scan 0 gets
                // -1.
                dmt[i] = -firstDmt.Get(rawFile.Ms1Rt[i]);
            }
            return dmt;
        }

        /// <summary>
        /// Keeps the rows and the columns listed in valids, in that order: valids {0, 2} on a 3 by
        /// 3 matrix yields a[0,0], a[0,2], a[2,0], a[2,2].
        /// </summary>
        private static double[,] SubMatrix(double[,] a, IList<int> valids)
        {
            var result = new double[valids.Count, valids.Count];
            for (int i = 0; i < valids.Count; i++)
                for (int j = 0; j < valids.Count; j++)
                {
                    result[i, j] = a[valids[i], valids[j]];
                }
            return result;
        }

        /// <summary>
        /// Fits an m/z correction under which both members of each charge pair give the same
        /// neutral mass. Each multiplet's m/z is rebuilt from its uncalibrated neutral mass and the
        /// charge of its first isotope cluster.
        /// </summary>
        private static LinearInterpolator GetMassDependentCorrection(PeakListLayer peakList)
        {
            // Isotope clusters are loaded before IsotopeClusters and their charges are read.
            peakList.ReadIsotopeClusters();
            var isoClust = peakList.IsotopeClusters;
            var chargePairs = peakList.ChargePairs;
            int ncp = chargePairs.Length;
            var charge1 = new int[ncp];
            var charge2 = new int[ncp];
            var mass1 = new double[ncp];
            var mass2 = new double[ncp];
            for (int i = 0; i < ncp; i++)
            {
                int[] cp = chargePairs[i];
                int imult0 = cp[0];
                int imult1 = cp[1];
                Multiplet mult0 = peakList.GetMultiplet(imult0);
                Multiplet mult1 = peakList.GetMultiplet(imult1);
                charge1[i] = isoClust[mult0.IsotopeClusterIndices[0]].Charge;
                double massD = GetUncalibratedMultipletMass(peakList, mult0);
                // m/z = M / z + proton mass: M of 998.985 at charge 2 gives about 500.50.
                mass1[i] = massD/charge1[i] + MolUtil.MassProton;
                charge2[i] = isoClust[mult1.IsotopeClusterIndices[0]].Charge;
                double massD2 = GetUncalibratedMultipletMass(peakList, mult1);
                mass2[i] = massD2/charge2[i] + MolUtil.MassProton;
            }
            double[] mzGrid = Recalibration.GetVals(ArrayUtils.Concat(mass1, mass2), 40, 20);
            // Without charge pairs there is nothing to fit: no mass-dependent correction.
            if (mzGrid.Length < 2)
                return new LinearInterpolator(0);
            // One free parameter per grid point except the last; the zero appended below pins the
            // correction at the last grid point, so a 5-point grid fits 4 values.
            var aInit = new double[mzGrid.Length - 1];
            double chisq;
            // Null bounds leave the parameters unbounded; aInit starts at zero and receives the
            // fitted values.
            FitNonlin(mass1, mass2, charge1, charge2, mzGrid, ncp, aInit, null, null, out chisq);
            var a2 = new double[aInit.Length + 1];
            Array.Copy(aInit, a2, aInit.Length);
            return new LinearInterpolator(mzGrid, a2);
        }

        private static double GetUncalibratedMultipletMass(PeakListLayer pl, Multiplet multiplet)
        {
            return GetUncalibratedMultipletMass(pl,
                multiplet.IsotopeClusterIndices, multiplet.IsotopePatternStarts, multiplet.MassDiffs);
        }

        /// <summary>
        /// Intensity-weighted mean of the clusters' uncalibrated masses, each minus its mass shift
        /// so all members refer to one base mass. Negative cluster indices are skipped; if every
        /// one is skipped, 0 / 0 gives NaN.
        /// </summary>
        private static double GetUncalibratedMultipletMass(PeakListLayer pl,
            IList<int> isoClusterIndices, IList<int> isotopePatternStart, IList<double> massShifts)
        {
            double mass = 0;
            double intensity = 0;
            for (int j = 0; j < isoClusterIndices.Count; j++)
            {
                if (isoClusterIndices[j] < 0)
                {
                    continue;
                }
                double inten, mm;
                GetUncalibratedMass(pl, isoClusterIndices[j], isotopePatternStart[j], out inten, out mm);
                mass += (mm - massShifts[j])*inten;
                intensity += inten;
            }
            mass /= intensity;
            return mass;
        }

        /// <summary>
        /// Estimates a cluster's monoisotopic neutral mass as the intensity-weighted mean of each
        /// peak's mass minus its average offset from the monoisotope. Peak i is taken as isotope i
        /// + isotopePatternStart, and peaks with a negative isotope number are skipped.
        /// </summary>
        private static void GetUncalibratedMass(PeakListLayer pl,
            int isotopeClusterIndex, int isotopePatternStart, out double intensity, out double uncalibrated)
        {
            // Centre m/z and intensities are loaded on first use and reused afterwards.
            if (pl.CenterMz == null)
            {
                pl.ReadCenterMz();
            }
            if (pl.Intensities == null)
            {
                pl.ReadIntensities();
            }
            IsotopeCluster isoclust = pl.GetIsotopeCluster(isotopeClusterIndex);
            uncalibrated = 0;
            intensity = 0;
            int zz = isoclust.Charge;
            float maxInten = 0;
            for (int i = 0; i < isoclust.Count; i++)
            {
                if (i + isotopePatternStart < 0)
                {
                    continue;
                }
                int peakIndex = isoclust.Members[i];
                double mz = pl.CenterMz[peakIndex];
                // Neutral mass from m/z and charge: m/z 500.5 at charge 2 gives (500.5 - 1.00728)
                // * 2, about 998.985.
                double mass = (mz - MolUtil.MassProton)*zz;
                double massDiff = MolUtil.GetAverageDifferenceToMonoisotope(mass, i + isotopePatternStart);
                float inten = pl.Intensities[peakIndex];
                if (inten > maxInten)
                {
                    maxInten = inten;
                }
                uncalibrated += inten*(mass - massDiff);
                intensity += inten;
            }
            // If nothing was weighted (every peak skipped or of zero intensity), all members are
            // used instead, with the offset taken as the isotope-1 difference times the isotope
            // number, which may be negative here.
            if (intensity == 0)
            {
                for (int i = 0; i < isoclust.Count; i++)
                {
                    int peakIndex = isoclust.Members[i];
                    double mz = pl.CenterMz[peakIndex];
                    double mass = (mz - MolUtil.MassProton)*zz;
                    double massDiff = MolUtil.GetAverageDifferenceToMonoisotope(mass, 1);
                    float inten = pl.Intensities[peakIndex];
                    if (inten > maxInten)
                    {
                        maxInten = inten;
                    }
                    uncalibrated += inten*(mass - (i + isotopePatternStart)*massDiff);
                    intensity += inten;
                }
            }
            uncalibrated /= intensity;
        }

        /// <summary>
        /// Runs Levenberg–Marquardt on a in place. The first call, with lambda -1, initialises;
        /// steps repeat while lambda stays between 1e-60 and 1e60, for at most 500 more calls. The
        /// final call, with lambda 0, only reorders the covariance and leaves a unchanged; chisq is
        /// the best sum of squares reached.
        /// </summary>
        private static void FitNonlin(
            IList<double> mz1, IList<double> mz2, IList<int> charge1, IList<int> charge2, double[] mzGrid,
            int ndata, double[] a, double[] amin, double[] amax, out double chisq)
        {
            int ma = a.Length;
            var covar = new double[ma,ma];
            var alpha = new double[ma,ma];
            double alamda = -1;
            double ochisq = 0;
            double[,] oneda = null;
            int mfit = 0;
            double[] atry = null, da = null, beta = null;
            // alamda, ochisq and the work arrays are passed by ref because Mrqmin keeps its state
            // in them between calls.
            Mrqmin(mz1, mz2, charge1, charge2, mzGrid,
                ndata, a, amin, amax, covar, alpha, out chisq,
                ref alamda, ref ochisq, ref oneda, ref mfit, ref atry, ref beta, ref da);
            int outKtr = 0;
            while (alamda > 1e-60 && alamda < 1e60 && outKtr < 500)
            {
                Mrqmin(mz1, mz2, charge1, charge2, mzGrid,
                    ndata, a, amin, amax, covar, alpha, out chisq,
                    ref alamda, ref ochisq, ref oneda, ref mfit, ref atry, ref beta, ref da);
                outKtr++;
            }
            alamda = 0.0;
            Mrqmin(mz1, mz2, charge1, charge2, mzGrid,
                ndata, a, amin, amax, covar, alpha, out chisq,
                ref alamda, ref ochisq, ref oneda, ref mfit, ref atry, ref beta, ref da);
        }

        /// <summary>
        /// One Levenberg–Marquardt step: scales the diagonal of the curvature alpha by 1 + lambda,
        /// solves for a step and tries it. An improvement is kept and divides lambda by 10;
        /// otherwise lambda grows tenfold and a stays as it was.
        /// </summary>
        private static void Mrqmin(IList<double> mz1, IList<double> mz2, IList<int> charge1, IList<int> charge2,
            double[] mzGrid,
            int ndata, double[] a, double[] amin, double[] amax, double[,] covar, double[,] alpha,
            out double chisq, ref double alamda, ref double ochisq, ref double[,] oneda, ref int mfit,
            ref double[] atry, ref double[] beta, ref double[] da)
        {
            // Missing bounds become the full double range, so every step passes the bound check.
            if (amin == null)
            {
                amin = new double[a.Length];
                for (int i = 0; i < amin.Length; i++)
                {
                    amin[i] = double.MinValue;
                }
            }
            if (amax == null)
            {
                amax = new double[a.Length];
                for (int i = 0; i < amax.Length; i++)
                {
                    amax[i] = double.MaxValue;
                }
            }
            int ma = a.Length;
            // A negative lambda marks the first call: work arrays are allocated, lambda starts at
            // 0.001, and alpha, beta and chisq are evaluated at a.
            if (alamda < 0)
            {
                atry = new double[ma];
                beta = new double[ma];
                da = new double[ma];
                mfit = ma;
                oneda = new double[mfit, 1];
                alamda = 0.001;
                Mrqcof(mz1, mz2, charge1, charge2, mzGrid, ndata, a, alpha, beta, out chisq);
                ochisq = chisq;
                for (int i = 0; i < ma; i++)
                {
                    atry[i] = a[i];
                }
            }
            for (int j = 0; j < ma; j++)
            {
                for (int k = 0; k < ma; k++)
                {
                    covar[j, k] = alpha[j, k];
                }
                covar[j, j] = alpha[j, j]*(1 + alamda);
                oneda[j, 0] = beta[j];
            }
            // The step solving covar * da = beta lands in oneda.
            NumUtils.Gaussj(covar, mfit, oneda, 1);
            for (int j = 0; j < mfit; j++)
            {
                da[j] = oneda[j, 0];
            }
            // Lambda 0 marks the final call: the step is not tried, and covar is reordered by
            // Covsrt.
            if (alamda == 0.0)
            {
                NumUtils.Covsrt(covar);
                chisq = ochisq;
                return;
            }
            for (int j = 0; j < ma; j++)
            {
                double arwr = a[j] + da[j];
                // A component whose step would leave its bounds keeps its previous trial value,
                // which after a rejection need not equal a[j].
                if (arwr >= amin[j] && arwr <= amax[j])
                {
                    atry[j] = arwr;
                }
            }
            // covar and da are reused to receive the trial curvature and gradient, which is why an
            // accepted step copies them into alpha and beta.
            Mrqcof(mz1, mz2, charge1, charge2, mzGrid, ndata, atry, covar, da, out chisq);
            if (chisq < ochisq)
            {
                alamda *= 0.1;
                ochisq = chisq;
                for (int i = 0; i < ma; i++)
                {
                    for (int j = 0; j < ma; j++)
                    {
                        alpha[i, j] = covar[i, j];
                    }
                    beta[i] = da[i];
                    a[i] = atry[i];
                }
            }
            else
            {
                alamda *= 10.0;
                // On rejection the reported chisq stays at the best value so far.
                chisq = ochisq;
            }
        }

        /// <summary>
        /// For each charge pair the residual is the neutral mass from the first m/z minus that from
        /// the second, each after adding the interpolated correction. chisq sums their squares,
        /// alpha becomes J^T J and beta becomes -J^T r, with J the derivatives by the parameters.
        /// </summary>
        private static void Mrqcof(IList<double> mz1, IList<double> mz2, IList<int> charge1, IList<int> charge2,
            double[] mzGrid,
            int ndata,
            double[] a, double[,] alpha, IList<double> beta, out double chisq)
        {
            int ma = a.Length;
            for (int j = 0; j < ma; j++)
            {
                for (int k = 0; k <= j; k++)
                {
                    alpha[j, k] = 0.0;
                }
                beta[j] = 0.0;
            }
            chisq = 0.0;
            var ymod = new double[ndata];
            var dym = new double[ndata][];
            for (int i = 0; i < ndata; i++)
            {
                // The zero appended for the last grid point keeps the interpolator's values as
                // long as the grid.
                var a2 = new double[a.Length + 1];
                Array.Copy(a, a2, a.Length);
                var cspline = new LinearInterpolator(mzGrid, a2);
                double[] dyda1, dyda2;
                // Example with zero correction: 500.5 at charge 2 and 334.0 at charge 3 give
                // 998.985 - 998.978, a residual of about 0.007.
                ymod[i] = (mz1[i] + cspline.Get(mz1[i], out dyda1) - MolUtil.MassProton)*charge1[i] -
                          (mz2[i] + cspline.Get(mz2[i], out dyda2) - MolUtil.MassProton)*charge2[i];
                dym[i] = new double[ma];
                for (int j = 0; j < ma; j++)
                {
                    // The derivative of the residual by parameter j is each side's interpolation
                    // weight times its charge, second side subtracted.
                    dym[i][j] = dyda1[j]*charge1[i] - dyda2[j]*charge2[i];
                }
            }
            for (int i = 0; i < ndata; i++)
            {
                for (int j = 0; j < ma; j++)
                {
                    double wt = dym[i][j];
                    // Only the lower triangle is accumulated; the loop after this one mirrors it
                    // into the upper.
                    for (int k = 0; k <= j; k++)
                    {
                        alpha[j, k] += wt*dym[i][k];
                    }
                    beta[j] -= ymod[i]*wt;
                }
                chisq += ymod[i]*ymod[i];
            }
            for (int j = 1; j < ma; j++)
            {
                for (int k = 0; k < j; k++)
                {
                    alpha[k, j] = alpha[j, k];
                }
            }
        }
    }
}
