/*
 * Computes reporter-ion intensities for each MS2 scan of one raw file and writes them to a result
 * file at the layer's base path, or starts a ReporterIon2 worker over a range of files when
 * several cores are given. Quantify reads the parameters and stops unless the file's group is a
 * reporter-ion run. For each scan it sums the peaks near each label mass and scales them. It then
 * corrects the labels it found by solving a linear system over the matching rows and columns of
 * the correction matrix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Search;
using MaxQuant2.Work;
using MsLib.Mol;
using Rawfiles;
using Utils.Num;

namespace MaxQuant2.Reporter {
    public static class ReporterQuantification {
        private const string classname = "ReporterQuantification";

        /// <summary>
        /// The sleep, seeded by index, lasts 0 to 299 ms and staggers processes that start
        /// together. With several cores, nc is clamped so the range starting at index stays inside
        /// nfiles: nfiles 10, index 8 and ncores 4 give nc 2.
        /// </summary>
        public static void QuantifyMain(string mqparFile, int index, string infoFolder, bool runOnCluster, int ncores, int nfiles) {
            var rand = new Random(index);
            System.Threading.Thread.Sleep(rand.Next(300));
            if (ncores < 2) {
                Quantify(mqparFile, index);
            } else {
                var nf = nfiles;
                var nc = ncores;
                if (index + nc > nf)
                    nc = nf - index;
                var work = new ReporterIon2(mqparFile, index, nc, infoFolder, runOnCluster);
                work.Start();
            }
        }

        public static void Quantify(string mqparFile, int fileIndex) {
            Logger.Debug(classname, "Quantify ReporterIon");
            var mqpar = MaxQuantParams.Read(mqparFile);
            var path = mqpar.FilePaths[fileIndex];
            var run = new Run(path);
            var layer = run.GetPosLayer();
            var gparams = mqpar.GetGroupParamsForFile(fileIndex);
            // Runs that are not reporter-ion runs return before any result file is created.
            if (gparams.lcmsRunType != LcmsRunType.ReporterIon)
                return;
            double[] masses;
            string[] labels;
            Modification[][] modifications;
            double[,] correctionFactor;
            // masses, labels and modifications are parallel arrays with one entry per label;
            // correctionFactor is indexed by pairs of labels, as SubMatrix reads it.
            gparams.GetIsobaricLabels(out masses, out labels, out modifications, out correctionFactor);
            var rawFile = layer.RawFileLayer;
            var msmsData = layer.MsmsData;
            var result = new ReporterQuantResult(layer.BasePath + ".repQuant");
            for (var i = 0; i < rawFile.Ms2Count; i++) {
                var scanIndex = rawFile.Ms2ScanNumbers[i];
                var injT = rawFile.Ms2IonInjectionTimes[i];
                var tic = rawFile.Ms2Tic[i];
                double[] mz;
                float[] intensity;
                string sequence, activation;
                msmsData.GetSpectrumFromScanNumber(scanIndex, out mz, out intensity, out sequence, out activation);
                // Scans with no spectrum data get no entry in the result.
                if (mz == null)
                    continue;

                var q = new double[masses.Length];
                double numSignal = 0;
                var valids = new List<int>();
                for (var k = 0; k < masses.Length; k++) {
                    // A label counts as found only when the ±0.015 window gives non-negative
                    // bounds with lo <= up. Its summed peaks go to q[k] and numSignal; labels that
                    // are not found stay 0 and are left out of the correction.
                    var lo = ArrayUtils.CeilIndex(mz, masses[k] - 0.015);
                    var up = ArrayUtils.FloorIndex(mz, masses[k] + 0.015);
                    if (lo >= 0 && up >= 0 && lo <= up) {
                        q[k] = 0;
                        for (var l = lo; l <= up; l++)
                            q[k] += intensity[l];
                        numSignal += q[k];
                        valids.Add(k);
                    }
                }
                // The total covers the whole spectrum, so purity is the share of intensity inside
                // the reporter windows. A zero total makes the scaling and purity non-finite. For
                // example, injT 50, tic 2e6 and total 1e5 give a factor of 50 × 2e6 / 1e5 / 1000 =
                // 1.
                var numNoise = ArrayUtils.Sum(intensity);
                for (var k = 0; k < q.Length; k++)
                    q[k] *= injT * tic / numNoise / 1000.0;
                // With fewer than two labels found, q itself is stored as both the corrected and
                // the raw values.
                var qCorr = valids.Count < 2 ? q : Correct(q, correctionFactor, valids);

                var purity = (float)(numSignal / numNoise);
                result.Add(scanIndex, qCorr.ToFloats(), q.ToFloats(), purity);
            }
            result.Write();
        }

        /// <summary>
        /// With four labels and valids {0, 2, 3}, a 3×3 system is solved and its results are
        /// written back to positions 0, 2 and 3; position 1 stays 0.
        /// </summary>
        private static double[] Correct(double[] q, double[,] correction, IList<int> valids) {
            var n = q.Length;
            q = q.SubArray(valids);
            correction = SubMatrix(correction, valids);

            var qCorr = Correct(q, correction);
            var result = new double[n];
            for (var i = 0; i < valids.Count; i++)
                result[valids[i]] = qCorr[i];
            return result;
        }

        private static double[,] SubMatrix(double[,] x, IList<int> valids) {
            var result = new double[valids.Count, valids.Count];
            for (var i = 0; i < valids.Count; i++)
                for (var j = 0; j < valids.Count; j++)
                    result[i, j] = x[valids[i], valids[j]];
            return result;
        }

        /// <summary>
        /// Negative solutions are set to zero, so corrected intensities are never below zero.
        /// </summary>
        private static double[] Correct(double[] q, double[,] correction) {
            var result = NumUtil.SolveLinearEquation(correction, q);
            for(var i=0;i<result.Length;i++)
                if (result[i] < 0)
                    result[i] = 0;
            return result;
        }
    }
}
