/*
 * Exposes the full-scan peaks of a PeakListLayer through IPeakListLayer, so code written against
 * that interface can work on full scans as well as on the SIM view. Almost every member forwards
 * to the shared layer. The data therefore lives in the layer, and a value set here is the layer's
 * own state, visible to anyone else holding that layer. Centre m/z, intensities and the min/max
 * time arrays load on first access when the layer's field is still null. The RawFileLayer is used
 * only to map retention times to MS1 scan indices and to answer rectangle queries.
 */
using System;
using System.Collections.Generic;
using BasicLib.Num;
using MaxQuant2.Instrument;
using MaxQuant2.Basic;
using MaxQuant2.Features;
using Rawfiles;

namespace MaxQuant2.Data
{

    /// <summary>
    /// class for accessing full scans
    /// </summary>
    public class PeakListFullScan : IPeakListLayer
    {

        /// <summary>
        /// Shared backing store for all full-scan arrays; the setters here assign the layer's own
        /// fields, so other holders of the same layer see the change.
        /// </summary>
        private readonly PeakListLayer peakList;
        /// <summary>
        /// Raw file used to map retention times to MS1 scan indices and passed on to
        /// GetPeaksInRectangle.
        /// </summary>
        private readonly RawFileLayer rfl;

        public PeakListFullScan(PeakListLayer peakList, RawFileLayer rfl)
        {
            this.peakList = peakList;
            this.rfl = rfl;
        }

        public int Count
        {
            // Number of individual peaks, not of isotope clusters (see IsotopeClusterCount) or
            // multiplets.
            get { return peakList.PeakCount; }
        }

        public int[] IsotopeClusterIndices
        {
            get { return peakList.IsotopeClusterIndices; }
            set { peakList.IsotopeClusterIndices = value; }
        }

        public long[] FilePos { get { return peakList.FilePos; } }
        public IsotopeCluster[] IsotopeClusters
        {
            get { return peakList.IsotopeClusters; }
            set { peakList.IsotopeClusters = value; }
        }

        public int[][] IsoClusterIdsByCharge
        {
            get { return peakList.IsoClusterIdsByCharge; }
            set { peakList.IsoClusterIdsByCharge = value; }
        }

        /// <summary>
        /// Maps IsotopeCluster index to its scan number and its precursor (0 for fragmentation
        /// scan, 1,2,3 for chromatographic region index)
        /// </summary>
        public Dictionary<int, List<Tuple<int, byte>>> IsotopeClusterIndexToMsmsScanNumbers =>
            peakList.IsotopeClusterIndexToMsmsScanNumbers;

        public Peak GetPeak(int i)
        {
            return peakList.GetPeak(i);
        }

        public float GetIsotopeClusterIntensity(int i)
        {
            // Hands this view back to the layer as its IPeakListLayer argument together with the
            // cluster index.
            return peakList.GetIsotopeClusterIntensity(i, this);
        }

        public int IsotopeClusterCount
        {
            get { return peakList.IsotopeClusterCount; }
        }

        public double[] CenterMz
        {
            get
            {
                // Lazy load: a null field means the array has not been read yet, so ReadCenterMz
                // fills it once and later gets return the cached array; assigning null through the
                // setter makes the next get read it again.
                if (peakList.CenterMz == null)
                {
                    peakList.ReadCenterMz();
                }
                return peakList.CenterMz;
            }
            set { peakList.CenterMz = value; }
        }

        public float[] Intensities
        {
            get
            {
                // Same lazy pattern as CenterMz, loading peak intensities on first access.
                if (peakList.Intensities == null)
                {
                    peakList.ReadIntensities();
                }
                return peakList.Intensities;
            }
            set { peakList.Intensities = value; }
        }

        public Multiplet[] Multiplets
        {
            get { return peakList.Multiplets; }
            set { peakList.Multiplets = value; }
        }

        public float[] MinTimes
        {
            get
            {
                // Min and max times load independently; reading MinTimes does not fill MaxTimes.
                if (peakList.MinTimes == null)
                {
                    peakList.ReadMinTimes();
                }
                return peakList.MinTimes;
            }
            set { peakList.MinTimes = value; }
        }

        public float[] MaxTimes
        {
            get
            {
                if (peakList.MaxTimes == null)
                {
                    peakList.ReadMaxTimes();
                }
                return peakList.MaxTimes;
            }
            set { peakList.MaxTimes = value; }
        }

        public int MultipletCount
        {
            get { return peakList.MultipletCount; }
        }

        public Dictionary<int, LinearInterpolator> Medians10
        {
            get { return peakList.Medians10; }
            set { peakList.Medians10 = value; }
        }

        public Dictionary<int, LinearInterpolator> Medians20
        {
            get { return peakList.Medians20; }
            set { peakList.Medians20 = value; }
        }

        public Dictionary<int, LinearInterpolator> Medians21
        {
            get { return peakList.Medians21; }
            set { peakList.Medians21 = value; }
        }



        public IsotopeCluster GetIsotopeCluster(int i)
        {
            return peakList.GetIsotopeCluster(i);
        }

        public Multiplet GetMultiplet(int i)
        {
            return peakList.GetMultiplet(i);
        }

        public double GetMultipletIntensity(int i)
        {
            // The layer method here is GetMultipletClusterIntensity, and as with isotope clusters
            // this view is passed along.
            return peakList.GetMultipletClusterIntensity(i, this);
        }

        public void WriteQuartiles()
        {
            peakList.WriteQuartiles();
        }

        public void ReadIsotopeClusters()
        {
            peakList.ReadIsotopeClusters();
        }

        public void SetMsmsPeakMatches(int[][] matches, byte[][] matchesPrecursors, IRawFileLayer file)
        {
            peakList.SetMsmsPeakMatches(matches, matchesPrecursors, file);
        }
        public void GetRatioNorm10(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa)
        {
            // The result comes back through rnorm; counts and maxLabeledAa are forwarded as given.
            peakList.GetRatioNorm10(r, intens1, out rnorm, counts, maxLabeledAa);
        }
        public void GetRatioNorm20(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa)
        {
            peakList.GetRatioNorm20(r, intens1, out rnorm, counts, maxLabeledAa);
        }
        public void GetRatioNorm21(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa)
        {
            peakList.GetRatioNorm21(r, intens1, out rnorm, counts, maxLabeledAa);
        }

        public double GetMz(int i)
        {
            return peakList.GetMz(i);
        }

        public Dictionary<Tuple<int, int>, double>[] Vectorize(IsotopeCluster c,
            double[][] d1, double[] masses, float[][] intens, int[][] indices, double[][] d2, double approxMass)
        {
            return peakList.Vectorize(c, d1, masses, intens, indices, d2, approxMass);
        }

        public int[] GetPeaksInRectangle(double xMin, double xMax, double yMin, double yMax, bool recalTimes)
        {
            // Bounds and recalTimes are forwarded as given; the only thing this view adds is its
            // raw file.
            return peakList.GetPeaksInRectangle(xMin, xMax, yMin, yMax, recalTimes, rfl);
        }

        public Dictionary<int, int> GetMultiplet2ChargePair()
        {
            return peakList.GetMultipletCluster2ChargePair();
        }

        public int GetMostIntensePeakIndexOfIsotopeCluster(int ic)
        {
            return peakList.GetMostIntensePeakIndexOfIsotopeCluster(ic);
        }

        public float GetCalibratedRtFromRt(float t)
        {
            return peakList.GetCalibratedRtFromRt(t);
        }

        public float GetBMixtureFromRt(float t)
        {
            // MS1 scan index for the time; -1 means no scan was found, and NaN is returned instead
            // of indexing Ms1MixtureB. Example: t matching MS1 index 12 returns Ms1MixtureB[12].
            int index = rfl.GetMs1IndexFromRt(t);
            if (index == -1) return float.NaN;
            else return rfl.Ms1MixtureB[index];
        }

        public int GetScanNumberFromRt(float t)
        {
            // Same MS1 index lookup as GetBMixtureFromRt, returning the scan number stored at that
            // index.
            var index = rfl.GetMs1IndexFromRt(t);
            return rfl.Ms1ScanNumbers[index];
        }

        public int GetAifParentIndex(int i)
        {
            // This view has no parent index to report; -1 is returned for every i.
            return -1;
        }

        public void ReadIsotopeClusterIndices()
        {
            peakList.ReadIsotopeClusterIndices();
        }

        public PeakListLayer GetPeakList()
        {
            // Returns the backing layer itself; reading its arrays directly skips the lazy loading
            // done by this view's getters, so they may still be null.
            return peakList;
        }

        public int[] GetMultipletInfoForMsmsScanNumber(int scanNumber, int precursor)
        {
            return peakList.GetMultipletInfoForMsmsScanNumber(scanNumber, precursor);
        }

        public int GetIsotopeIndexForMsmsScanNumber(int scanNumber, int precursor)
        {
            return peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber, precursor);
        }
        public int GetMultipletCharge(int index)
        {
            return peakList.GetMultipletCharge(index);
        }
        public double GetMultipletMass(int id, int index)
        {
            return peakList.GetMultipletMass(id, index);
        }
        public double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts)
        {
            return peakList.GetMassEstimate(isoClusterIndices, isoPatternStart, massShifts);
        }
        public int GetPeakIndexForMsmsScanNumber(int scanNumber, int precursor)
        {
            return peakList.GetPeakIndexForMsmsScanNumber(scanNumber, precursor);
        }
        public double GetMultipletMassError(int id)
        {
            return peakList.GetMultipletMassError(id);
        }
        public double GetMultipletMassError(int id, double mass)
        {
            return peakList.GetMultipletMassError(id, mass);
        }
        /// <summary>
        /// Intensity correction curves are read straight from the layer, with no lazy load.
        /// </summary>
        public LinearInterpolator IntensityCorrectionMz => peakList.IntensityCorrectionMz;
        public LinearInterpolator IntensityCorrectionRt => peakList.IntensityCorrectionRt;
        public double GetCalibratedMultipletMass(int i)
        {
            return peakList.GetCalibratedMultipletMass(i);
        }
        public double GetMassEstimate(int isoClusterIndices)
        {
            return peakList.GetMassEstimate(isoClusterIndices);
        }
    }
}
