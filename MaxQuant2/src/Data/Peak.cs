using System;
using System.IO;
using BasicLib.Util;
using Utils.Num;

namespace MaxQuant2.Data
{
    /// <summary>
    /// One peak of an LC-MS run: the centroids of one ion in consecutive MS1 scans. For each scan
    /// point it holds the scan index, the centroid m/z, the m/z bounds of the centroid and the
    /// intensity. The binary layout is fixed by Write and the reader constructor, which must stay
    /// in step.
    /// </summary>
    public class Peak : IDisposable
    {
        public Peak(int[] scanIndex, double[] centerMz, double[] minMz, double[] maxMz, float[] intensities, float fwhm)
        {
            ScanIndex = scanIndex;
            CenterMz = centerMz;
            MinMz = minMz;
            MaxMz = maxMz;
            OrigIntensityProfile = intensities;
            Fwhm = fwhm;
        }

        /// <summary>Reads the peak at the current position of the reader.</summary>
        public Peak(BinaryReader reader)
        {
            ScanIndex = FileUtils.ReadInt32Array(reader);
            CenterMz = FileUtils.ReadDoubleArray(reader);
            MinMz = FileUtils.ReadDoubleArray(reader);
            MaxMz = FileUtils.ReadDoubleArray(reader);
            OrigIntensityProfile = FileUtils.ReadFloatArray(reader);
            Fwhm = reader.ReadSingle();
        }

        public void Write(BinaryWriter writer)
        {
            FileUtils.Write(ScanIndex, writer);
            FileUtils.Write(CenterMz, writer);
            FileUtils.Write(MinMz, writer);
            FileUtils.Write(MaxMz, writer);
            FileUtils.Write(OrigIntensityProfile, writer);
            writer.Write(Fwhm);
        }

        /// <summary>The MS1 scan index of each point, ascending.</summary>
        public int[] ScanIndex { get; private set; }
        /// <summary>The centroid m/z of each point.</summary>
        public double[] CenterMz { get; private set; }
        public double[] MinMz { get; private set; }
        public double[] MaxMz { get; private set; }
        /// <summary>The intensity of each point, as measured.</summary>
        public float[] OrigIntensityProfile { get; private set; }
        /// <summary>The full width at half maximum of the centroids in m/z.</summary>
        public float Fwhm { get; private set; }

        public int Count
        {
            get { return ScanIndex.Length; }
        }

        public int FirstScanIndex
        {
            get { return ScanIndex[0]; }
        }

        public int LastScanIndex
        {
            get { return ScanIndex[ScanIndex.Length - 1]; }
        }

        /// <summary>The summed intensity of all points.</summary>
        public float Intensity
        {
            get { return (float)ArrayUtils.Sum(OrigIntensityProfile); }
        }

        /// <summary>The intensity-weighted mean m/z of the points.</summary>
        public double CenterMass
        {
            get { return CalcAverageMz(null); }
        }

        public double TotalMinMz
        {
            get { return ArrayUtils.Min(MinMz); }
        }

        public double TotalMaxMz
        {
            get { return ArrayUtils.Max(MaxMz); }
        }

        public int GetScanIndex(int i)
        {
            return ScanIndex[i];
        }

        public double GetCenterMz(int i)
        {
            return CenterMz[i];
        }

        public double GetMinMz(int i)
        {
            return MinMz[i];
        }

        public double GetMaxMz(int i)
        {
            return MaxMz[i];
        }

        public float GetOriginalIntensity(int i)
        {
            return OrigIntensityProfile[i];
        }

        /// <summary>The intensity at point i averaged with its neighbours.</summary>
        public float GetSmoothIntensity(int i)
        {
            int from = Math.Max(0, i - 1);
            int to = Math.Min(Count - 1, i + 1);
            double sum = 0;
            for (int j = from; j <= to; j++)
            {
                sum += OrigIntensityProfile[j];
            }
            return (float)(sum / (to - from + 1));
        }

        /// <summary>The scan index of the most intense point.</summary>
        public int GetMaxIntensityScanIndex()
        {
            int best = 0;
            for (int i = 1; i < Count; i++)
            {
                if (OrigIntensityProfile[i] > OrigIntensityProfile[best])
                {
                    best = i;
                }
            }
            return ScanIndex[best];
        }

        /// <summary>
        /// The intensity and m/z of the point in the given scan; NaN intensity when the peak has
        /// no point there.
        /// </summary>
        public float GetIntensityAtScanIndex(int scanIndex, out double mz)
        {
            int i = Array.BinarySearch(ScanIndex, scanIndex);
            if (i < 0)
            {
                mz = double.NaN;
                return float.NaN;
            }
            mz = CenterMz[i];
            return OrigIntensityProfile[i];
        }

        /// <summary>Whether the peak has a point in the given scan whose m/z bounds include mz.</summary>
        public bool Contains(double mz, int scanIndex)
        {
            int i = Array.BinarySearch(ScanIndex, scanIndex);
            return i >= 0 && mz >= MinMz[i] && mz <= MaxMz[i];
        }

        public float GetMinTime(IRawFileLayer rawFile)
        {
            return rawFile.GetTime(FirstScanIndex);
        }

        public float GetMaxTime(IRawFileLayer rawFile)
        {
            return rawFile.GetTime(LastScanIndex);
        }

        /// <summary>
        /// The m/z of point i corrected by the m/z-dependent calibration, which gives the
        /// correction in ppm; without calibration the measured m/z.
        /// </summary>
        public double GetRecalibratedMzAt(CubicSpline[] mzCalibration, int i, out double intensity)
        {
            intensity = OrigIntensityProfile[i];
            double mz = CenterMz[i];
            if (mzCalibration == null || mzCalibration.Length == 0)
            {
                return mz;
            }
            return mz * (1 + 1e-6 * mzCalibration[0].Interpolate(mz));
        }

        /// <summary>The intensity-weighted mean of the recalibrated m/z of the points.</summary>
        public double CalcAverageMz(CubicSpline[] mzCalibration)
        {
            double sum = 0;
            double norm = 0;
            for (int i = 0; i < Count; i++)
            {
                double intensity;
                double mz = GetRecalibratedMzAt(mzCalibration, i, out intensity);
                sum += mz * intensity;
                norm += intensity;
            }
            return norm > 0 ? sum / norm : ArrayUtils.Mean(CenterMz);
        }

        /// <summary>
        /// Removes the scan-dependent shift, given in ppm for each MS1 scan, from the m/z of every
        /// point.
        /// </summary>
        public void CorrectMasses(double[] scanDependentCalibration, IRawFileLayer rawFile)
        {
            for (int i = 0; i < Count; i++)
            {
                double f = 1 - scanDependentCalibration[ScanIndex[i]] * 1e-6;
                CenterMz[i] *= f;
                MinMz[i] *= f;
                MaxMz[i] *= f;
            }
        }

        /// <summary>
        /// Adds this peak to the least-squares system for one m/z shift d[s] per MS1 scan s. The
        /// points of one peak are the same ion, so the deviation of the peak's mean m/z from each
        /// point, in ppm, is to be explained by the shift of that point's scan less the mean shift
        /// over the peak's scans. Peaks with a single point carry no information. A small ridge on
        /// the diagonal keeps the system solvable, as it fixes the shifts only up to a constant.
        /// </summary>
        public void CalcCalibrationMatrix(double[,] a, double[] b, bool[] valid)
        {
            int n = Count;
            if (n < 2)
            {
                return;
            }
            double mean = CalcAverageMz(null);
            for (int i = 0; i < n; i++)
            {
                int s = ScanIndex[i];
                b[s] += (mean - CenterMz[i]) / mean * 1e6;
                valid[s] = true;
                for (int j = 0; j < n; j++)
                {
                    a[s, ScanIndex[j]] += (i == j ? 1.0 + 1e-6 : 0.0) - 1.0 / n;
                }
            }
        }

        public void Dispose()
        {
            ScanIndex = null;
            CenterMz = null;
            MinMz = null;
            MaxMz = null;
            OrigIntensityProfile = null;
        }
    }
}
