using System;
using System.Collections.Generic;
using Utils.Num;

namespace MaxQuant2.Realtime
{
    /// <summary>
    /// Extrapolates query time to template time.
    /// </summary>
    public class RealTimeExtrapolator
    {
        /// <summary>
        /// NaN means no point has been added since construction or the last reset.
        /// </summary>
        private double timeStart = double.NaN;
        /// <summary>
        /// Bins are binsize seconds wide, counted from the first query time after a reset.
        /// </summary>
        private readonly static double binsize = 1.0;
        private readonly static int minBinCount = 20;
        private readonly static double nsigmas = 3.0;
        /// <summary>
        /// Exponential smoothing weights for the newest bin. The centre follows new bins closely
        /// (0.8), and the spreads react slowly (0.3).
        /// </summary>
        private readonly static double alphaMean = 0.8;
        private readonly static double alphaSig = 0.3;
        private readonly List<List<double>> timeDiffs = new List<List<double>>();
        private readonly List<double> center = new List<double>();
        private readonly List<double> lowerStd = new List<double>();
        private readonly List<double> upperStd = new List<double>();
        private readonly List<double> centerSm = new List<double>();
        private readonly List<double> lowerStdSm = new List<double>();
        private readonly List<double> upperStdSm = new List<double>();
        private int currentBinIndex = 0;

        /// <summary> The number of RT matches so far. </summary>
        public int Count { get { return matches.Count; } }

        /// <summary> The query times in seconds. </summary>
        public double[] QueryTimes
        {
            get
            {
                double[] res = new double[Count];
                for (int i = 0; i < res.Length; i++)
                    res[i] = matches[i].QueryTime;
                return res;
            }
        }

        /// <summary> The template-query times in seconds. Note that these are not sorted. </summary>
        public double[] TimeDiffs
        {
            get
            {
                double[] res = new double[Count];
                for (int i = 0; i < res.Length; i++)
                    res[i] = matches[i].TimeDiff;
                return res;
            }
        }

        /// <summary> A list of matches. </summary>
        public List<RealTimePeakMatch> Matches
        {
            get { return matches; }
        }

        /// <summary>
        /// The average time of each bin, for plotting purposes.
        /// </summary>
        public double[] BinTimes
        {
            // Only completed bins are listed, and each is placed at its midpoint. Example:
            // timeStart 100 puts bin 0 at 100.5.
            get
            {
                if (Double.IsNaN(timeStart))
                    return new double[] { };
                double[] res = new double[currentBinIndex];
                for (int i = 0; i < res.Length; i++)
                    res[i] = timeStart + (i + 0.5)*binsize;
                return res;
            }
        }

        /// <summary> The smoothed average time diff. </summary>
        public double[] AverageTimeDiffs
        {
            get
            {
                if (Double.IsNaN(timeStart))
                    return new double[] { };
                return centerSm.ToArray();
            }
        }

        /// <summary> The smoothed upper value for the time diff (upper of <see cref="nsigmas"/>). </summary>
        public double[] UpperTimeDiffs
        {
            get
            {
                if (Double.IsNaN(timeStart))
                    return new double[] { };
                double[] res = new double[center.Count];
                for (int i = 0; i < res.Length; i++)
                    res[i] = centerSm[i] + nsigmas * upperStdSm[i];
                return res;
            }
        }

        /// <summary> The smoothed lower value for the time diff (lower of <see cref="nsigmas"/>). </summary>
        public double[] LowerTimeDiffs
        {
            get
            {
                if (Double.IsNaN(timeStart))
                    return new double[] { };
                double[] res = new double[center.Count];
                for (int i = 0; i < res.Length; i++)
                    res[i] = centerSm[i] - nsigmas * lowerStdSm[i];
                return res;
            }
        }

        /// <summary>
        /// Checks if there is an estimate for a given time.
        /// </summary>
        /// <param name="time">The time to check for.</param>
        /// <returns>Flag indicating whether there are estimates or not.</returns>
        public bool HasMeans(double time)
        {
            if (center.Count == 0)
                return false;
            // out of range
            int diff = (int)Math.Floor((time - timeStart) / binsize);
            diff = Math.Max(diff, currentBinIndex);
            if (diff > (currentBinIndex + 1))
                return false;
            return true;
        }

        /// <summary>
        /// The last average time matching.
        /// </summary>
        public double LastMean { get { return center[centerSm.Count - 1]; } }

        /// <summary>
        /// The last smoothed lower value for time matching.
        /// </summary>
        public double LastLower { get { return nsigmas*lowerStdSm[lowerStd.Count - 1]; } }

        /// <summary> The last smoothed upper value for time matching. </summary>
        public double LastUpper { get { return nsigmas*upperStdSm[upperStd.Count - 1]; } }

        /// <summary>
        /// Called once per completed bin, so each list gains exactly one entry and all six stay the
        /// same length.
        /// </summary>
        private void UpdateAverages(double[] diffs)
        {
            double[] lower, mean, upper, median;
            
            NumUtil.MovingBoxPlot(diffs, // time matches and their mean/sd estimates
                diffs, // use all time matches for each estimate
                1, // halfWindowSize
                out lower, out mean, out upper, out median, // outputs
                SignificanceType.SampleStandardDeviation); // estimator type (sample sd)
            // Only element 0 of each box-plot output is kept.
            center.Add(mean[0]);
            upperStd.Add(upper[0] - mean[0]);
            lowerStd.Add(mean[0] - lower[0]);
            if (center.Count == 1)
            {
                centerSm.Add(center[0]);
                upperStdSm.Add(upperStd[0]);
                lowerStdSm.Add(lowerStd[0]);
            }
            else
            {
               // Example: previous smoothed centre 10 and new centre 20 give 0.8*20 + 0.2*10 = 18.
               // A previous spread of 2 and a new spread of 4 give 0.3*4 + 0.7*2 = 2.6.
               centerSm.Add(alphaMean*center[center.Count - 1] + (1 - alphaMean)*centerSm[centerSm.Count - 1]);
                upperStdSm.Add(alphaSig * upperStd[upperStd.Count- 1] + (1 - alphaSig) * upperStdSm[upperStdSm.Count- 1]);
                lowerStdSm.Add(alphaSig * lowerStd[lowerStd.Count- 1] + (1 - alphaSig) * lowerStdSm[lowerStdSm.Count- 1]);
            }

        }

        /// <summary>
        /// Clears all estimates but keeps matches, so Count and QueryTimes still cover every point
        /// ever added.
        /// </summary>
        private void StartNew()
        {
            timeDiffs.Clear();
            center.Clear();
            lowerStd.Clear();
            upperStd.Clear();
            centerSm.Clear();
            lowerStdSm.Clear();
            upperStdSm.Clear();
            currentBinIndex = 0;
            timeStart = double.NaN;
        }

        private readonly List<RealTimePeakMatch> matches = new List<RealTimePeakMatch>();

        /// <summary>
        /// Add a new point. This will trigger an update to the estimates (depending on the buffer etc.)
        /// </summary>
        /// <param name="queryTime">Query time in seconds.</param>
        /// <param name="templateTime">Template time in seconds.</param>
        public void AddPoint(float queryTime, float templateTime)
        {
            RealTimePeakMatch rm = new RealTimePeakMatch(queryTime, templateTime);
            matches.Add(rm);

            // After a reset the recursive call lands here and returns, so recursion is at most one
            // level deep.
            if (Double.IsNaN(timeStart))
            {
                timeStart = queryTime;
                timeDiffs.Add(new List<double>());
                timeDiffs[0].Add(rm.TimeDiff);
                return;
            }

            int diff = (int) Math.Floor((queryTime - timeStart)/binsize);
            // Points earlier than the current bin are folded into the current bin. Hence diff is
            // never below currentBinIndex and the final throw cannot be reached.
            diff = Math.Max(diff, currentBinIndex);


            if (diff == currentBinIndex)
            {
                timeDiffs[diff].Add(rm.TimeDiff);
                return;
            }

            // A bin is summarised only when the next bin begins, and only if it holds at least
            // minBinCount (20) points. Otherwise all estimates restart from this point.
            if (diff == (currentBinIndex + 1))
            {
                if (timeDiffs[currentBinIndex].Count < minBinCount)
                {
                    // will reset the method
                    StartNew();
                    matches.RemoveAt(matches.Count - 1);
                    AddPoint(queryTime, templateTime);
                    return;
                }
                timeDiffs.Add(new List<double>());
                UpdateAverages(timeDiffs[currentBinIndex].ToArray());
                timeDiffs[diff].Add(rm.TimeDiff);
                currentBinIndex = diff;
                return;
            }
            // Skipping one or more empty bins discards all estimates and restarts from this point.
            if (diff > (currentBinIndex + 1))
            {
                StartNew();
                matches.RemoveAt(matches.Count - 1);
                AddPoint(queryTime, templateTime);
                return;
            }
            throw new Exception("Never get here.");
        }
    }
}
