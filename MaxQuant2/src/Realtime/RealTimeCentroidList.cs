using System;

namespace MaxQuant2.Realtime
{
    /// <summary>
    /// The centroids of one scan, ascending in m/z, each with its intensity and m/z error, and the
    /// peak over scans that each centroid has become part of.
    /// </summary>
    public class RealTimeCentroidList
    {
        private double[] mz;
        private float[] intensities;
        private float[] mzErrors;
        private RealTimePeak[] peaks;

        public RealTimeCentroidList(double[] mz, float[] intensities, float[] mzErrors, float[] rts)
        {
            this.mz = mz;
            this.intensities = intensities;
            this.mzErrors = mzErrors;
            peaks = new RealTimePeak[mz.Length];
        }

        public int Count { get { return mz.Length; } }

        public RealTimePeak[] Peaks { get { return peaks; } }

        public double CenterMass(int index)
        {
            return mz[index];
        }

        public double MinMass(int index)
        {
            return mz[index] - mzErrors[index];
        }

        public double MaxMass(int index)
        {
            return mz[index] + mzErrors[index];
        }

        public float GetIntensity(int index)
        {
            return intensities[index];
        }

        public RealTimePeak GetPeak(int index)
        {
            return peaks[index];
        }

        public void SetPeak(RealTimePeak peak, int index)
        {
            peaks[index] = peak;
        }

        /// <summary>
        /// The index of the centroid nearest to m/z value m, or -1 for a scan without centroids.
        /// </summary>
        public int GetClosestIndex(double m)
        {
            if (mz.Length == 0) return -1;
            int i = Array.BinarySearch(mz, m);
            if (i >= 0) return i;
            i = ~i;
            if (i == 0) return 0;
            if (i == mz.Length) return i - 1;
            return m - mz[i - 1] <= mz[i] - m ? i - 1 : i;
        }

        public void Dispose()
        {
            mz = new double[0];
            intensities = new float[0];
            mzErrors = new float[0];
            peaks = new RealTimePeak[0];
        }
    }
}
