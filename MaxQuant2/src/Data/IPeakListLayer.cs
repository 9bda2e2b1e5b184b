/*
 * Declares what code working on peaks, isotope clusters and multiplets needs from one scan kind,
 * so the same code can run on any of them. It covers per-peak arrays, the isotope cluster and
 * multiplet tables, mass and retention time calibration, ratio normalization curves, and lookups
 * keyed by an MS/MS scan number and precursor. It also covers reading and writing of the layer's
 * data. Several arrays have setters, so callers can swap them out whole.
 */
using System;
using System.Collections.Generic;
using BasicLib.Num;
using MaxQuant2.Features;

namespace MaxQuant2.Data
{
    /// <summary>
    /// One kind of scans of a peak list (full scans, SIM, all-ion, MS/MS 3D, pseudo-MS3) seen as
    /// peaks, isotope clusters and multiplets. Each implementation forwards to the part of the
    /// peak list that holds its kind of scans.
    /// </summary>
    public interface IPeakListLayer
    {
        int Count { get; }
        long[] FilePos { get; }
        double[] CenterMz { get; set; }
        float[] Intensities { get; set; }
        float[] MinTimes { get; set; }
        float[] MaxTimes { get; set; }
        int[] IsotopeClusterIndices { get; set; }
        IsotopeCluster[] IsotopeClusters { get; set; }
        int[][] IsoClusterIdsByCharge { get; set; }
        int IsotopeClusterCount { get; }
        /// <summary>
        /// Its (int, byte) pairs have the shape of one entry of the matches and matchesPrecursors
        /// arrays that SetMsmsPeakMatches takes.
        /// </summary>
        Dictionary<int, List<Tuple<int, byte>>> IsotopeClusterIndexToMsmsScanNumbers { get; }
        Multiplet[] Multiplets { get; set; }
        int MultipletCount { get; }
        /// <summary>
        /// The suffixes pair each of the three median tables with the GetRatioNorm method of the
        /// same suffix.
        /// </summary>
        Dictionary<int, LinearInterpolator> Medians10 { get; set; }
        Dictionary<int, LinearInterpolator> Medians20 { get; set; }
        Dictionary<int, LinearInterpolator> Medians21 { get; set; }
        LinearInterpolator IntensityCorrectionMz { get; }
        LinearInterpolator IntensityCorrectionRt { get; }

        Peak GetPeak(int i);
        double GetMz(int i);
        IsotopeCluster GetIsotopeCluster(int i);
        float GetIsotopeClusterIntensity(int i);
        int GetMostIntensePeakIndexOfIsotopeCluster(int ic);
        Multiplet GetMultiplet(int i);
        int GetMultipletCharge(int index);
        double GetMultipletIntensity(int i);
        double GetMultipletMass(int id, int index);
        double GetMultipletMassError(int id);
        double GetMultipletMassError(int id, double mass);
        double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts);
        double GetMassEstimate(int isoClusterIndex);
        double GetCalibratedMultipletMass(int i);
        Dictionary<int, int> GetMultiplet2ChargePair();
        Dictionary<Tuple<int, int>, double>[] Vectorize(IsotopeCluster c, double[][] d1, double[] masses, float[][] intens,
            int[][] indices, double[][] d2, double approxMass);
        int[] GetPeaksInRectangle(double xMin, double xMax, double yMin, double yMax, bool recalTimes);
        float GetCalibratedRtFromRt(float t);
        float GetBMixtureFromRt(float t);
        int GetScanNumberFromRt(float t);
        int GetAifParentIndex(int i);
        /// <summary>
        /// Returns the concrete PeakListLayer, the type that GetValuesOnGrid takes for time and
        /// mass recalibration.
        /// </summary>
        PeakListLayer GetPeakList();
        int[] GetMultipletInfoForMsmsScanNumber(int scanNumber, int precursor);
        int GetIsotopeIndexForMsmsScanNumber(int scanNumber, int precursor);
        int GetPeakIndexForMsmsScanNumber(int scanNumber, int precursor);
        /// <summary>
        /// The normalized ratio comes back only through rnorm; the method returns nothing.
        /// </summary>
        void GetRatioNorm10(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa);
        void GetRatioNorm20(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa);
        void GetRatioNorm21(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa);
        void SetMsmsPeakMatches(int[][] matches, byte[][] matchesPrecursors, IRawFileLayer file);
        /// <summary>
        /// These take no path, so an implementation reads and writes from locations it already
        /// holds.
        /// </summary>
        void ReadIsotopeClusters();
        void ReadIsotopeClusterIndices();
        void WriteQuartiles();
    }
}
