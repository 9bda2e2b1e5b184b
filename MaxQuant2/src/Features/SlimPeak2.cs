using System.IO;
using BasicLib.Util;

namespace MaxQuant2.Features
{
    /// <summary>
    /// The m/z and intensity of each point of a peak, read from a record of the peak file, which
    /// has the layout that Peak.Write gives it; the rest of the record is skipped.
    /// </summary>
    public class SlimPeak2
    {
        private readonly double[] mz;
        private readonly float[] intensities;

        public SlimPeak2(BinaryReader reader)
        {
            FileUtils.ReadInt32Array(reader);
            mz = FileUtils.ReadDoubleArray(reader);
            FileUtils.ReadDoubleArray(reader);
            FileUtils.ReadDoubleArray(reader);
            intensities = FileUtils.ReadFloatArray(reader);
            reader.ReadSingle();
        }

        public int Count
        {
            get { return mz.Length; }
        }

        public double GetMz(int i)
        {
            return mz[i];
        }

        public float GetIntensity(int i)
        {
            return intensities[i];
        }
    }
}
