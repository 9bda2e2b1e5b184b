/*
 * Gathers per-fragment statistics across precursors and turns them into score thresholds. Each Add
 * call appends one entry to each of four parallel lists: an intensity score, a log2 intensity
 * ratio, a log2 fragment length and the correlations. CalculateThresholds pools these lists,
 * derives a correlation cutoff for each intensity-score bin and each length bin from a 2D density,
 * and takes a quantile of the log ratios. AddRtPrediction fills the retention-time model,
 * tolerance, map and count, which are passed into the result only if it ran before
 * CalculateThresholds.
 */
using System;
using System.Collections.Generic;
using BasicLib.Num;
using BasicLib.Util;
using Utils.Num.OldRegression;

namespace MaxQuant2.Aif
{
    class AifInfo
    {
        private AbstractRegressionModel qcc;
        private double rtTol;
        private Dictionary<char, Dictionary<ushort, int>> map;
        private int count;

        private readonly List<float[]> intensityScores = new List<float[]>();
        private readonly List<float[]> logFragmentLengths = new List<float[]>();
        private readonly List<float[]> logRatios = new List<float[]>();
        /// <summary>
        /// Entries line up by index with the other three lists, because CalculateThreshold pairs
        /// x[i] with corrs[i].
        /// </summary>
        private readonly List<float[]> corrs = new List<float[]>();

        internal void Add(float[] intensities, float[] corr, int[] fragLengths, float intensity)
        {
            float[] intScore = new float[intensities.Length];
            float[] lratio = new float[intensities.Length];
            float[] locLen = new float[intensities.Length];
            for (int i = 0; i < intScore.Length; i++)
            {
                intScore[i] = IterativeAif.IntensityScore(intensities[i], intensity);
                // A fragment of 250 under a precursor intensity of 1000 gives log2(0.25) = -2.
                lratio[i] = (float)Math.Log(intensities[i] / intensity, 2);
                // A fragment length of 8 gives 3.
                locLen[i] = (float)Math.Log(fragLengths[i], 2);
            }
            intensityScores.Add(intScore);
            logRatios.Add(lratio);
            logFragmentLengths.Add(locLen);
            corrs.Add(corr);
        }

        internal AifThresholds CalculateThresholds(double fdr)
        {
            double xmin, xStep;
            float[] thr1 = CalculateThreshold(fdr, out xmin, out xStep, intensityScores);
            double lenxmin, lenxStep;
            float[] thr2 = CalculateThreshold(fdr, out lenxmin, out lenxStep, logFragmentLengths);
            double thr3 = CalculateLratioThreshold(fdr);
            return new AifThresholds(xmin, xStep, thr1, lenxmin, lenxStep, thr2, thr3, qcc, rtTol, map, count);
        }

        internal double CalculateLratioThreshold(double fdr)
        {
            var lin = new List<float>();
            foreach (var f in logRatios)
            {
                lin.AddRange(f);
            }
            // With fdr 0.01 this is the 99th percentile of all pooled log ratios.
            return ArrayUtils.Quantile(lin, (float)(1 - fdr));
        }

        internal float[] CalculateThreshold(double fdr, out double xmin, out double xStep, List<float[]> x)
        {
            var linx = new List<float>();
            var liny = new List<float>();
            for (int i = 0; i < x.Count; i++)
            {
                linx.AddRange(x[i]);
                liny.AddRange(corrs[i]);
            }
            double xmax, ymin, ymax;
            DensityEstimation.CalcRanges(linx, liny, out xmin, out xmax, out ymin, out ymax);

            // The density is sampled on a 600 by 600 grid over the data ranges, so each returned
            // threshold covers one x bin of width xStep.
            int m = 600;
            xStep = (xmax - xmin) / m;
            double yStep = (ymax - ymin) / m;
            float[,] res = DensityEstimation.GetValuesOnGrid(linx, xmin, xStep, m, liny, ymin, yStep, m);

            var ret = new float[res.GetLength(0)];
            for (int i = 0; i < res.GetLength(0); i++)
            {
                double sum = 0;
                for (int j = 0; j < res.GetLength(1); j++) sum += res[i, j];
                // Scales each x column so that its correlation density sums to 1, which lets the
                // cumulative sum below be read as a fraction.
                for (int j = 0; j < res.GetLength(1); j++) res[i, j] = (float)(res[i, j] / sum);

                // Defaults to the top correlation bin if the cumulative mass never exceeds fdr.
                int k = res.GetLength(1) - 1;
                sum = 0;
                for (int j = 0; j < res.GetLength(1); j++)
                {
                    sum += res[i, j];
                    // Stops at the first bin, counted from the lowest correlation, where the
                    // cumulative mass passes fdr; with fdr 0.05 and masses 0.02, 0.02, 0.03 this
                    // gives k = 2.
                    if (sum > fdr)
                    {
                        k = j;
                        break;
                    }
                }
                // The threshold is the centre of bin k.
                ret[i] = (float)(ymin + yStep * (k + 0.5));
            }
            MakeMonotone(ret);
            return ret;
        }

        /// <summary>
        /// Walks from the highest x down and caps each value at the smallest one to its right, so
        /// the thresholds never rise with x; [0.5, 0.7, 0.6] becomes [0.5, 0.6, 0.6].
        /// </summary>
        private static void MakeMonotone(IList<float> thresholds)
        {
            float currentMin = float.MaxValue;
            for (int i = thresholds.Count - 1; i >= 0; i--)
            {
                if (thresholds[i] > currentMin) thresholds[i] = currentMin;
                currentMin = Math.Min(thresholds[i], currentMin);
            }
        }

        public void AddRtPrediction(RtPredictDataCollector dc)
        {
            double[,] xData = dc.GetXData();
            double[] yData = dc.GetYData();
            // Uses the plain model when there are fewer than twice the squared feature count rows;
            // with 3 features, 18 rows are needed for the quadratic one.
            if (xData.GetLength(0) < 2 * (xData.GetLength(1) * xData.GetLength(1)))
            {
                qcc = new CanonicalCorrelation(1);
            } else
            {
                qcc = new QuadraticCanonicalCorrelation(1);
            }
            qcc.Train(xData, yData);
            double[] predVals = qcc.Test(xData);
            // Turns predictions into residuals on the training data itself.
            for (int i = 0; i < predVals.Length; i++) predVals[i] = yData[i] - predVals[i];
            double[] quantiles = ArrayUtils.Quantiles(predVals, new double[] { 0.25, 0.75 });
            // The tolerance is twice the interquartile range of the residuals.
            rtTol = 2*(quantiles[1] - quantiles[0]);
            map = dc.map;
            count = dc.count;
        }
    }
}
