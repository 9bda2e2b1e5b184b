/*
 * Tracks one chromatographic peak as it grows scan by scan, holding each scan's index, m/z bounds,
 * centroid m/z and intensity in parallel lists. Grow appends a centroid from a
 * RealTimeCentroidList and links that centroid back to this peak. The read-only members summarise
 * the lists: an intensity-weighted centre m/z, a summed intensity, a bootstrap m/z error and an
 * interpolated apex time. The remaining properties carry sequencing state.
 */
using System;
using System.Collections.Generic;
using BasicLib.Util;
using Rawfiles;
using Utils.Util;


namespace MaxQuant2.Realtime
{
    public class RealTimePeak
    {
        private double _mzError;
        /// <summary>
        /// Uid and both MS/MS scan numbers start at -1, and the cached m/z error starts at 0 until
        /// MzError first computes it.
        /// </summary>
        public RealTimePeak()
        {
            Uid = -1;
            _mzError = 0;
            _msmsScanNumber = -1;
            _markedMsmsScanNumber = -1;
            Visited = false;
        }

        public bool Visited { get; set; }

        /// <summary>
        /// Returns false without changing anything when scanInd equals the scan of the last added
        /// centroid, so one scan cannot add two points in a row. All five lists grow together,
        /// which keeps index i aligned across them.
        /// </summary>
        public bool Grow(int scanInd, int peakIndex, RealTimeCentroidList peakList)
        {
            if (_scanIndices.Count > 0 && _scanIndices[_scanIndices.Count - 1] == scanInd)
                return false;
            _scanIndices.Add(scanInd);
            _minMz.Add(peakList.MinMass(peakIndex));
            _maxMz.Add(peakList.MaxMass(peakIndex));
            _centerMz.Add(peakList.CenterMass(peakIndex));
            _intensities.Add(peakList.GetIntensity(peakIndex));
            // Registers this peak as the owner of that centroid in the list.
            peakList.SetPeak(this, peakIndex);
            return true;
        }

        public int Count
        {
            get { return _centerMz.Count; }
        }


        /// <summary>
        /// An index past the end gives -1, but a negative i reaches the List indexer and throws.
        /// </summary>
        public int GetScanIndex(int i)
        {
            if (i >= _scanIndices.Count)
                return -1;
            return _scanIndices[i];
        }

        public int[] GetScanIndices()
        {
            return _scanIndices.ToArray();
        }

        public int LastScanIndex
        {
            get { return Count == 0 ? -1 : _scanIndices[Count - 1]; }
        }

        public int FirstScanIndex
        {
            get { return Count == 0 ? -1 : _scanIndices[0]; }
        }

        public double GetMinMass(int i)
        {
            return i >= _minMz.Count ? double.NaN : _minMz[i];
        }

        public double GetMaxMass(int i)
        {
            return i >= _maxMz.Count ? double.NaN : _maxMz[i];
        }

        public double CenterMass
        {
            get { return Pointy.WeightedMean(_centerMz.ToArray(), _intensities.ToArray()); }
        }

        public double GetCenterMass(int i)
        {
            if (i >= _centerMz.Count)
                return double.NaN;
            return _centerMz[i];
        }

        /// <summary>
        /// Like LastIntensity, this throws on an empty peak, because Count - 1 is then -1.
        /// </summary>
        public double LastMz
        {
            get { return _centerMz[Count - 1]; }
        }

        /// <summary>
        /// While the peak has at most 20 points, each read draws nBoots index sets with
        /// ArrayUtil.GetBootstrapIndices and takes a weighted mean per set. It then stores their
        /// standard deviation, dividing by nBoots. Once Count exceeds 20, the cached value is
        /// returned unchanged, or 0 if the property was never read before. Example with nBoots 2
        /// and resample means 1.0 and 3.0: mean 2.0, variance (1 + 1) / 2 = 1, error 1.0.
        /// </summary>
        public double MzError
        {
            get
            {
                if (Count <= 20)
                {
                    double[] mz = _centerMz.ToArray();
                    float[] intensities = _intensities.ToArray();

                    double[] bootstrappedMeans = new double[RealTimeAnalyzer.nBoots];
                    for (int i = 0; i < RealTimeAnalyzer.nBoots; i++)
                    {
                        int[] inds = ArrayUtil.GetBootstrapIndices(mz.Length);
                        bootstrappedMeans[i] = Pointy.BootstrapWeightedMean(mz, intensities, inds);
                    }
                    double mean = 0;
                    for (int i = 0; i < RealTimeAnalyzer.nBoots; i++)
                    {
                        mean += bootstrappedMeans[i];
                    }
                    mean /= RealTimeAnalyzer.nBoots;

                    _mzError = 0;
                    for (int i = 0; i < RealTimeAnalyzer.nBoots; i++)
                    {
                        _mzError += (mean - bootstrappedMeans[i])*(mean - bootstrappedMeans[i]);
                    }
                    _mzError /= RealTimeAnalyzer.nBoots;
                    _mzError = Math.Sqrt(_mzError);
                }
                return _mzError;
            }
        }

        public double Intensity
        {
            get
            {
                // Adds up all per-scan intensities in double precision; an empty peak gives 0.
                double res = 0;
                for (int i = 0; i < _intensities.Count; i++)
                    res += _intensities[i];
                return res;
            }
        }

        public float[] GetIntensities()
        {
            return _intensities.ToArray();
        }

        public double GetIntensity(int index0)
        {
            return _intensities[index0];
        }

        public float LastIntensity
        {
            get { return _intensities[Count - 1]; }
        }

        [Obsolete("Real-time does not deal with already recorded raw-files.")]
        public float GetMinTime(RawFileLayer rawFile)
        {
            return rawFile.GetMs1Time(FirstScanIndex);
        }

        [Obsolete("Real-time does not deal with already recorded raw-files.")]
        public float GetMaxTime(RawFileLayer rawFile)
        {
            return rawFile.GetMs1Time(LastScanIndex);
        }

        /// <summary>
        /// Parallel per-scan lists that stay the same length because only Grow appends to them;
        /// Count reads _centerMz.
        /// </summary>
        private readonly List<int> _scanIndices = new List<int>();
        private readonly List<double> _minMz = new List<double>();
        private readonly List<double> _maxMz = new List<double>();
        private readonly List<double> _centerMz = new List<double>();
        private readonly List<float> _intensities = new List<float>();

        /// <summary> Uid is a peak identifier. No two peaks should have the same Uid. </summary>
        public int Uid { get; set; }

        /// <summary>
        /// Finds the first point of highest intensity and estimates its time. The times list is
        /// indexed by scan index: times at scans s-1, s and s+1 (s being the apex scan) are
        /// weighted by the intensities of points imax-1, imax and imax+1. Example: intensities [2,
        /// 6, 4] at scans 10, 11, 12 with times 100, 101, 102 give (200 + 606 + 408) / 12 = 101.17.
        /// The peak needs at least one point; otherwise imax stays -1 and the last branch indexes
        /// with it.
        /// </summary>
        public float GetMaxIntensity(List<double> times, out double time)
        {
            int imax = -1;
            float max = float.MinValue;
            for (int i = 0; i < _scanIndices.Count; i++)
                if (_intensities[i] > max)
                {
                    max = _intensities[i];
                    imax = i;
                }

            if (imax > 0 && 
                imax < _scanIndices.Count - 1 &&
                _scanIndices[imax] > 0 && 
                _scanIndices[imax] < times.Count - 1)
            {
                time = (times[_scanIndices[imax] - 1]*_intensities[imax - 1] + 
                        times[_scanIndices[imax]]*_intensities[imax] + 
                        times[_scanIndices[imax] + 1]*_intensities[imax + 1])/
                       (_intensities[imax - 1] + _intensities[imax] + _intensities[imax + 1]);
            }
            else if (imax > 0 &&
                _scanIndices[imax] > 0)
            {
                // Reached when the apex is the last point or its scan is the last entry in times,
                // so only the earlier neighbour is used.
                time = (times[_scanIndices[imax] - 1] * _intensities[imax - 1] +
                        times[_scanIndices[imax]] * _intensities[imax])/
                       (_intensities[imax - 1] + _intensities[imax]);
            }
            else if (imax < _scanIndices.Count - 1 &&
                _scanIndices[imax] < times.Count - 1)
            {
                // Reached when the apex is the first point or sits at scan 0, so only the later
                // neighbour is used.
                time = (times[_scanIndices[imax]] * _intensities[imax] 
                        + times[_scanIndices[imax] + 1] * _intensities[imax + 1]) / (_intensities[imax] + _intensities[imax + 1]);
            }
            else
            {
                // A single point, or no usable neighbour on either side, gives the apex scan's own
                // time.
                time = times[_scanIndices[imax]];
            }
            return max;
        }

        [Obsolete("Obsolete helper function.")]
        private static float Average(float[] m, int min, int max)
        {
            // Mean of m[min..max] inclusive; both callers keep min ≤ max, so the divisor is at
            // least 1.
            float val = 0;
            for (int i = min; i <= max; i++)
            {
                val += m[i];
            }
            return val / (max - min + 1);
        }

        [Obsolete("Obsolete helper function.")]
        private static float[] SmoothMean(float[] m, int width)
        {
            float[] mm = new float[m.Length];
            for (int i = 0; i < mm.Length; i++)
            {
                // Each output averages the window i ± width, clipped at the array ends, so edge
                // values average fewer points.
                int min = Math.Max(0, i - width);
                int max = Math.Min(mm.Length - 1, i + width);
                mm[i] = Average(m, min, max);
            }
            return mm;
        }

        [Obsolete("Obsolete helper function.")]
        private static float[] SmoothMedian(float[] m, int width)
        {
            float[] mm = new float[m.Length];
            for (int i = 0; i < mm.Length; i++)
            {
                int min = Math.Max(0, i - width);
                int max = Math.Min(mm.Length - 1, i + width);
                mm[i] = Median(m, min, max);
            }
            return mm;
        }

        [Obsolete("Obsolete helper function.")]
        private static float Median(float[] m, int min, int max)
        {
            // Widths 1 to 3 are handled without sorting. The six orderings for width 3 cover every
            // arrangement of three comparable values, and any other width sorts a copy.
            int width = max - min + 1;
            if (width == 1)
            {
                return m[min];
            }
            if (width == 2)
            {
                return (m[min] + m[max])/2;
            }
            float a, b, c;
            if (width == 3)
            {
                a = m[min];
                b = m[min + 1];
                c = m[min + 2];
                if (a <= b && b <= c)
                    return b;
                if (b <= c && c <= a)
                    return c;
                if (c <= a && a <= b)
                    return a;
                if (c <= b && b <= a)
                    return b;
                if (b <= a && a <= c)
                    return a;
                if (a <= c && c <= b)
                    return c;
            }
            
            float[] d = new float[width];
            for (int i = 0; i < width; i++)
            {
                d[i] = m[min + i];
            }
            Array.Sort(d);
            int cc = 0;
            // An even width averages the two middle values, e.g. sorted [1, 2, 4, 8] gives (2 + 4)
            // / 2 = 3.
            if (width % 2 == 0)
            {
                cc = width / 2;
                return (d[cc - 1] + d[cc]) / 2;
            }

            cc = width / 2;
            return d[cc];
        }

        [Obsolete("Never used.")]
        public float[] GetSmoothIntensities()
        {
            // A 3-point median pass first flattens single-point spikes, then a 5-point mean
            // smooths the result.
            float[] m = SmoothMedian(_intensities.ToArray(), 1);
            m = SmoothMean(m, 2);
            return m;
        }


#pragma warning disable 1591
        /// <summary>
        /// Sequencing state; this class only stores these values and never reads them itself.
        /// </summary>
        public bool Marked { get; set; }
        public bool Sequenced { get; set; }
        public int SequenceCount { get; set; }
        public int LabelIndex { get; set; }
        public int IsotopeClusterIndex { get; set; }


        /// <summary>Scan number with a precursor being sequenced. Note that many peaks can co-exist within each scan.</summary>
        private int _msmsScanNumber;
        /// <summary>
        /// Starts at -1 like _msmsScanNumber; both are set in the constructor.
        /// </summary>
        private int _markedMsmsScanNumber;
        [Obsolete("Previously used to propagate the predicted scan number.")]
        public int MsmsScanNumber { get {return _msmsScanNumber;} set { _msmsScanNumber = value; } }
        [Obsolete("Previously used to propagate the predicted scan number.")]
        public int MarkedMsmsScanNumber { get { return _markedMsmsScanNumber; } set { _markedMsmsScanNumber = value; } }
#pragma warning restore 1591
    }
}
