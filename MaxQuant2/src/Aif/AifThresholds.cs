/*
 * Decides whether a candidate passes, using binned correlation thresholds looked up from intensity
 * and length scores plus a cap on lratio. It also builds the RtPredictData from the regression
 * model, map, count and retention time tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utils.Num.OldRegression;

namespace MaxQuant2.Aif
{
    public class AifThresholds
    {
        private readonly double intensMin;
        private readonly double intensStep;
        private readonly float[] intensThresholds;
        private readonly double lenMin;
        private readonly double lenStep;
        private readonly float[] lenThresholds;
        private readonly double lratioThreshold;
        internal readonly RtPredictData rtPredictData;

        public AifThresholds(double intensMin, double intensStep, float[] intensThresholds, double lenMin, double lenStep, float[] lenThresholds, double lratioThreshold, AbstractRegressionModel qcc, double rtTol, Dictionary<char, Dictionary<ushort, int>> map, int count)
        {
            this.intensMin = intensMin;
            this.intensStep = intensStep;
            this.intensThresholds = intensThresholds;
            this.lenMin = lenMin;
            this.lenStep = lenStep;
            this.lenThresholds = lenThresholds;
            this.lratioThreshold = lratioThreshold;
            rtPredictData = new RtPredictData(map, count, qcc, rtTol);
        }
        /// <summary>
        /// corr must reach both looked-up thresholds, and lratio must not exceed lratioThreshold;
        /// failing any one check gives false.
        /// </summary>
        internal bool IsValid(float intensScore, float lenScore, float corr, float lratio)
        {
            if (corr < GetIntensityThreshold(intensScore))
            {
                return false;
            }
            if (corr < GetLenThreshold(lenScore))
            {
                return false;
            }
            return lratio <= lratioThreshold;
        }

        private float GetLenThreshold(float lenScore)
        {
            // Bins the score into steps of lenStep from lenMin and clamps the bin to the array.
            // For example, lenMin 5, lenStep 2 and score 10 give floor(2.5) = 2; a score below 5
            // goes to bin 0, and a score past the last bin uses the last threshold.
            int idx = (int)Math.Floor((lenScore - lenMin) / lenStep);
            idx = Math.Max(idx, 0);
            idx = Math.Min(idx, lenThresholds.Length - 1);
            return lenThresholds[idx];
        }

        private float GetIntensityThreshold(float intensScore)
        {
            // Binned and clamped the same way as the length score. For example, intensMin 10,
            // intensStep 0.5 and score 11.2 give floor(2.4) = 2.
            int idx = (int)Math.Floor((intensScore - intensMin) / intensStep);
            idx = Math.Max(idx, 0);
            idx = Math.Min(idx, intensThresholds.Length - 1);
            return intensThresholds[idx];
        }
    }
}
