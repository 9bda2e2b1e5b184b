/*
 * Keeps a peak list as two on-disc layers, one for positive and one for negative polarity, stored
 * under the same file name in the sibling folders p0 and n0 beside a base path. The constructor
 * derives both layer paths through CalcLayerPath and creates the folders before building the
 * layers. Callers then reach a layer with GetPosLayer or GetLayer, and Dispose releases both.
 * PeakListAif is a second view on one PeakListLayer that serves its AIF data through
 * IPeakListLayer. Most of its members forward to the layer's Aif-suffixed counterparts, and
 * retention-time lookups go through the paired RawFileLayer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BasicLib;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Data;
using MaxQuant2.Features;
using MsLib.Enums;
using MsLib.Mol;
using MsLib.Search;
using Rawfiles;
using MsLib.Data;
using MsLib.Annot;
using MsLib.Fragment;

namespace MaxQuant2.Data
{
	/// <summary>
	/// These objects are stored to disc during processing
	/// and reloaded on demand.
	/// </summary>
	public class PeakList: IDisposable {
		// one positive and one negative layer
		private PeakListLayer posLayer;
		private PeakListLayer negLayer;
		
		public PeakList(string basePath) {
			// extract folder
			// get file name
			string loc;
			// Positive and negative layers share the file name but live in sibling folders p0 and
			// n0 beside the base path.
			string p1 = CalcLayerPath(basePath, true, out loc);
			// create folder if it doesn't exist yet
			if(!Directory.Exists(loc)) {
				Directory.CreateDirectory(loc);
			}
			string l2;
			// The negative path is derived the same way, so it differs from p1 only in the folder
			// name n0.
			string p2 = CalcLayerPath(basePath, false, out l2);
			if (!Directory.Exists(l2)) {
				Directory.CreateDirectory(l2);
			}
			// generate paths for files from raw file name
			// that fit to the folder
			posLayer = new PeakListLayer(p1);
			// Both layers are built only after both folders exist, so neither is created in a
			// folder that is still missing.
			negLayer = new PeakListLayer(p2);
		}
		
		public static string CalcLayerPath(string basePath, bool positive, out string layerFolder) {
			// basePath must contain a backslash or slash; with none, i is -1 and Substring throws. For
			// "C:\x\run.dat" the positive path is "C:\x\p0\run.dat".
			int i = basePath.LastIndexOfAny(new[] { '\\', '/' });
			// The folder part excludes the separator and the file part starts right after it. For
			// "C:\x\run.dat", i is 4, which gives "C:\x" and "run.dat".
			string folder = basePath.Substring(0, i);
			string file = basePath.Substring(i + 1);
			// A backslash is always used to join the parts, whatever separator was found. For
			// "/data/run.dat" the positive path is "/data\p0\run.dat".
			layerFolder = folder + @"\" + (positive ? "p0" : "n0");
			return layerFolder + @"\" + file;
		}
		
		/// <summary>
		/// Returns null once Dispose has run.
		/// </summary>
		public PeakListLayer GetPosLayer() {
			return posLayer;
		}

        /// <summary>
        /// Selects the layer by polarity; both choices return null after Dispose.
        /// </summary>
        public PeakListLayer GetLayer(bool positiveMode) {
            return positiveMode ? posLayer : negLayer;
        }

		/// <summary>
		/// Safe to call twice; layers are nulled after disposal.
		/// </summary>
		public void Dispose() {
			if (posLayer != null) {
				posLayer.Dispose();
            }
            // The field is set to null even when it was already null, so a second Dispose skips
            // both Dispose calls.
            posLayer = null;
			if (negLayer != null) {
                negLayer.Dispose();
            }
            negLayer = null;
		}
	}

    public partial class PeakListAif : IPeakListLayer {
        /// <summary>
        /// The layer whose AIF arrays this view reads and writes. Setters here store into the layer
        /// itself, so every other holder of the same layer sees the new values.
        /// </summary>
        private readonly PeakListLayer peakList;
        /// <summary>
        /// Used only to map retention times to MS2 scans and as an argument to the rectangle
        /// search.
        /// </summary>
        private readonly RawFileLayer rfl;

        public PeakListAif(PeakListLayer peakList, RawFileLayer rfl) {
            this.peakList = peakList;
            this.rfl = rfl;
        }
        /// <summary>
        /// Counts AIF peaks, which is a different number from IsotopeClusterCount and
        /// MultipletCount.
        /// </summary>
        public int Count {
            get {
                return peakList.PeakCountAif;
            }
        }

        public int[] IsotopeClusterIndices {
            get {
                return peakList.IsotopeClusterIndicesAif;
            }
            set {
                // Assigning replaces the layer's array outright; nothing is copied or checked for
                // length.
                peakList.IsotopeClusterIndicesAif = value;
            }
        }

        public long[] FilePos {
            get {
                return peakList.FilePosAif;
            }
        }

        public IsotopeCluster[] IsotopeClusters {
            get {
                return peakList.IsotopeClustersAif;
            }
            set {
                peakList.IsotopeClustersAif = value;
            }
        }

        public int[][] IsoClusterIdsByCharge {
            get {
                return peakList.IsotopeClusterIdsByChargeAif;
            }
            set {
                peakList.IsotopeClusterIdsByChargeAif = value;
            }
        }

        /// <summary>
        /// No MS/MS scans are linked in this view; each call returns a new empty dictionary, so
        /// additions to it are lost.
        /// </summary>
        public Dictionary<int, List<Tuple<int, byte>>> IsotopeClusterIndexToMsmsScanNumbers {
            get {
                return new Dictionary<int, List<Tuple<int, byte>>>();
            }
        }

        public Peak GetPeak(int i) {
            return peakList.GetPeakAif(i);
        }

        public float GetIsotopeClusterIntensity(int i) {
            // The layer receives this view as well as the index, so the computation can go back
            // through this view's members.
            return peakList.GetIsotopeClusterIntensityFull(i, this);
        }

        public int IsotopeClusterCount {
            get {
                return peakList.IsotopeClusterCountAif;
            }
        }

        /// <summary>
        /// Centre m/z values are loaded from disc on first access when not yet in memory; MinTimes
        /// and MaxTimes do the same.
        /// </summary>
        public double[] CenterMz {
            get {
                // A null array triggers a read from disc, so assigning null through the setter
                // forces a reload on the next get.
                if (peakList.CenterMzAif == null) {
                    peakList.ReadCenterMzAif();
                }
                return peakList.CenterMzAif;
            }
            set {
                peakList.CenterMzAif = value;
            }
        }

        public float[] Intensities {
            get {
                return peakList.IntensitiesAif;
            }
            set {
                peakList.IntensitiesAif = value;
            }
        }

        public Multiplet[] Multiplets {
            get {
                return peakList.MultipletsAif;
            }
            set {
                peakList.MultipletsAif = value;
            }
        }

        public float[] MinTimes {
            get {
                // Loaded lazily like CenterMz; if the read leaves the field null, null is
                // returned.
                if(peakList.MinTimesAif == null) {
                    peakList.ReadMinTimesAif();
                }
                return peakList.MinTimesAif;
            }
            set {
                peakList.MinTimesAif = value;
            }
        }

        public float[] MaxTimes {
            get {
                if (peakList.MaxTimesAif == null) {
                    peakList.ReadMaxTimesAif();
                }
                return peakList.MaxTimesAif;
            }
            set {
                peakList.MaxTimesAif = value;
            }
        }

        public int MultipletCount {
            get {
                return peakList.MultipletCountAif;
            }
        }

        public Dictionary<int, LinearInterpolator> Medians10 {
            get {
                return peakList.Medians10Aif;
            }
            set {
                peakList.Medians10Aif = value;
            }
        }

        public Dictionary<int, LinearInterpolator> Medians20 {
            get {
                return peakList.Medians20Aif;
            }
            set {
                peakList.Medians20Aif = value;
            }
        }

        public Dictionary<int, LinearInterpolator> Medians21 {
            get {
                return peakList.Medians21Aif;
            }
            set {
                peakList.Medians21Aif = value;
            }
        }

        public IsotopeCluster GetIsotopeCluster(int i) {
            return peakList.GetIsotopeClusterAif(i);
        }

        public Multiplet GetMultiplet(int i) {
            return peakList.GetMultipletAif(i);
        }

        public double GetMultipletIntensity(int i) {
            // Passes this view along with the index in the same way as GetIsotopeClusterIntensity.
            return peakList.GetMultipletClusterIntensityAif(i, this);
        }

        public void WriteQuartiles() {
            peakList.WriteQuartilesAif();
        }

        public void ReadIsotopeClusters() {
            peakList.ReadIsotopeClustersAif();
        }

        /// <summary>
        /// Intentionally has no effect for this view; matches are not stored.
        /// </summary>
        public void SetMsmsPeakMatches(int[][] matches, byte[][] matchesPrecursors, IRawFileLayer file) {
            
        }

        public void GetRatioNorm10(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa) {
            peakList.GetRatioNorm10Aif(r, intens1, out rnorm, counts, maxLabeledAa);
        }

        public void GetRatioNorm20(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa) {
            peakList.GetRatioNorm20Aif(r, intens1, out rnorm, counts, maxLabeledAa);
        }

        public void GetRatioNorm21(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa) {
            peakList.GetRatioNorm21Aif(r, intens1, out rnorm, counts, maxLabeledAa);
        }

        public double GetMz(int i) {
            return peakList.GetMzAif(i);
        }

        public Dictionary<Tuple<int, int>, double>[] Vectorize(IsotopeCluster c, double[][] d1, double[] masses, float[][] intens, int[][] indices,
            double[][] d2, double approxMass) {
            return peakList.VectorizeAif(c, d1, masses, intens, indices, d2, approxMass);
        }

        public int[] GetPeaksInRectangle(double xMin, double xMax, double yMin, double yMax, bool recalTimes) {
            // Unlike the other lookups, this one also needs the raw file layer, handed in together
            // with the recalTimes flag.
            return peakList.GetPeaksInRectangleAif(xMin, xMax, yMin, yMax, recalTimes, rfl);
        }

        public Dictionary<int, int> GetMultiplet2ChargePair() {
            // No multiplet-to-charge pairs are kept for this view. Each call returns a new empty
            // dictionary, so any additions to it are lost.
            return new Dictionary<int, int>();
        }

        public int GetMostIntensePeakIndexOfIsotopeCluster(int ic) {
            return peakList.GetMostIntensePeakIndexOfIsotopeClusterAif(ic);
        }

        public float GetCalibratedRtFromRt(float t) {
            // Calls the layer's general calibration rather than an Aif variant, so both views on
            // the layer convert times the same way.
            return peakList.GetCalibratedRtFromRt(t);
        }

        public float GetBMixtureFromRt(float t) {
            // Retention time is mapped to the MS2 scan index of the raw file layer, which indexes
            // both the mixture and scan number arrays.
            int ms2index = rfl.GetMs2IndexFromRt(t);
            return rfl.Ms2MixtureB[ms2index];
        }

        public int GetScanNumberFromRt(float t) {
            // Uses the same MS2 index mapping as GetBMixtureFromRt, so for a given t both results
            // describe one scan.
            int ms2index = rfl.GetMs2IndexFromRt(t);
            return rfl.Ms2ScanNumbers[ms2index];
        }

        public int GetAifParentIndex(int i) {
            return peakList.GetAifParentIndex(i);
        }

        public void ReadIsotopeClusterIndices() {
            peakList.ReadIsotopeClusterIndicesAif();
        }

        /// <summary>
        /// Gives callers direct access to the layer, including its data that is not AIF.
        /// </summary>
        public PeakListLayer GetPeakList() {
            return peakList;
        }

        public int GetMultipletCharge(int index) {
            return peakList.GetMultipletChargeAif(index);
        }

        public double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts) {
            return peakList.GetMassEstimateAif(isoClusterIndices, isoPatternStart, massShifts);
        }

        public double GetMultipletMassError(int id) {
            // Both mass-error overloads call layer methods without the Aif suffix, whereas the
            // neighbouring mass estimates use the Aif ones.
            return peakList.GetMultipletMassError(id);
        }

        public double GetMultipletMassError(int id, double mass) {
            return peakList.GetMultipletMassError(id, mass);
        }

        public double GetCalibratedMultipletMass(int i) {
            // Forwards the multiplet index unchanged to the Aif calibration of the layer.
            return peakList.GetCalibratedMultipletMassAif(i);
        }

        public double GetMassEstimate(int isoClusterIndices) {
            // This overload takes a single isotope-cluster index despite the plural parameter
            // name. The three-array overload above takes cluster indices, pattern starts and mass
            // shifts instead.
            return peakList.GetMassEstimateAif(isoClusterIndices);
        }
    }
}
