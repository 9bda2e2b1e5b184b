/*
 * Builds, for one run, polarity and scan type, a grid of the highest intensity near each target
 * m/z per retention-time bin. Start walks every scan of the chosen type, bins its time
 * (recalibrated if asked and possible), takes per mass the largest peak within the tolerance and
 * writes it into that bin and up to blur bins on each side, keeping the maximum.
 */
using System;
using MaxQuant2.Data;

namespace MaxQuant2.Worker
{
    /// <summary>
    /// The chromatograms of given m/z values (mass traces) of a run: for each time bin and each
    /// m/z, the highest intensity of a peak within 10 ppm of it in the scans of the bin, computed
    /// by Start. Values[i, j] is time bin i and m/z j.
    /// </summary>
    public class MassTraceValues
    {
        private const double ppm = 10;
        private readonly Run run;
        private readonly double minTime, timeStep;
        private readonly int binCount, blur;
        private readonly double[] masses;
        private readonly VisibleData visibleData;
        private readonly bool positive, recalTimes;

        public MassTraceValues(Run run, double minTime, double timeStep, int binCount, double[] masses, int blur,
            VisibleData visibleData, bool positive, bool recalTimes)
        {
            this.run = run;
            this.minTime = minTime;
            this.timeStep = timeStep;
            this.binCount = binCount;
            this.masses = masses;
            this.blur = blur;
            this.visibleData = visibleData;
            this.positive = positive;
            this.recalTimes = recalTimes;
        }

        public float[,] Values { get; private set; }

        public void Start()
        {
            // A negative binCount gives an empty grid; a missing run, layer or raw file leaves
            // count 0 and Values all zero.
            float[,] values = new float[Math.Max(0, binCount), masses.Length];
            RunLayer layer = run == null ? null : run.GetLayer(positive);
            Rawfiles.RawFileLayer rawFile = layer == null ? null : layer.RawFileLayer;
            int count = rawFile == null ? 0 : visibleData == VisibleData.ms ? rawFile.Ms1Count :
                visibleData == VisibleData.sim ? rawFile.SimCount : rawFile.Ms2Count;
            for (int scan = 0; scan < count; scan++)
            {
                double[] mz;
                float[] intensities;
                float time;
                if (visibleData == VisibleData.ms)
                {
                    time = rawFile.GetMs1Time(scan);
                    rawFile.GetMs1SpectrumArray(scan, out mz, out intensities);
                }
                else if (visibleData == VisibleData.sim)
                {
                    time = rawFile.GetSimTime(scan);
                    rawFile.GetSimSpectrumArray(scan, out mz, out intensities);
                }
                else
                {
                    time = rawFile.GetMs2Time(scan);
                    rawFile.GetMs2SpectrumArray(scan, false, out mz, out intensities);
                }
                if (recalTimes && layer.PeakListLayer != null) time = layer.PeakListLayer.GetCalibratedRtFromRt(time);
                // E.g. minTime 10, timeStep 0.5, time 11.3: 1.3 / 0.5 = 2.6 floors to bin 2; times
                // before minTime give negative bins.
                int bin = (int)Math.Floor((time - minTime) / timeStep);
                // A scan is skipped only when its blurred range misses every bin; with blur 1 a
                // scan in bin -1 still reaches bin 0.
                if (bin + blur < 0 || bin - blur >= binCount || mz == null) continue;
                for (int j = 0; j < masses.Length; j++)
                {
                    float max = 0;
                    for (int k = 0; k < mz.Length; k++)
                    {
                        // For mass 500 the window is 500 × 10 × 1e-6 = 0.005 on each side; since
                        // max starts at 0, a mass with no matching peak writes nothing.
                        if (Math.Abs(mz[k] - masses[j]) <= masses[j] * ppm * 1e-6 && intensities[k] > max) max = intensities[k];
                    }
                    for (int b = Math.Max(0, bin - blur); b <= Math.Min(binCount - 1, bin + blur); b++)
                    {
                        if (max > values[b, j]) values[b, j] = max;
                    }
                }
            }
            // Values stays null until Start finishes.
            Values = values;
        }
    }
}
