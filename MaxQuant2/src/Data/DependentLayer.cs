/*
 * Gives one index-based view over a raw file's dependent scans, so callers can read scan metadata,
 * spectra and precursor figures without caring which kind of scan it is. Each thread calls
 * InitLayers to build its own DependentLayerMs2 and DependentLayerPseudoMs3. GetLayerForScanNumber
 * then finds the layer listing a scan number and the position within it, which every other call on
 * that layer takes. DependentLayerMs2 forwards each call to the raw file's MS2 data or to the peak
 * list.
 */
using System;

using BasicLib.Data;
using Rawfiles;
using MsLib.Data;
using BasicLib.Util;
using MsLib.Enums;
using MsLib.Fragment;

namespace MaxQuant2.Data
{
    public abstract class DependentLayer
    {
        /// <summary>
        /// Gives direct access to each concrete layer. Like the array, these are kept per thread
        /// and are null on a thread until InitLayers runs there.
        /// </summary>
        [ThreadStatic] internal static DependentLayerMs2 dependentMs2;
        [ThreadStatic] internal static DependentLayerPseudoMs3 dependentPseudoMs3;
        /// <summary>
        /// Static state of each thread, so that the tasks of two raw files can run side by side:
        /// InitLayers must run on the thread before GetLayerForScanNumber, or the foreach there
        /// throws on the null array.
        /// </summary>
        [ThreadStatic] internal static DependentLayer[] dependentLayers;

        public static void InitLayers(PeakListLayer peakList, RawFileLayer rawFile)
        {
            dependentMs2 = new DependentLayerMs2(peakList, rawFile);
            dependentPseudoMs3 = new DependentLayerPseudoMs3(peakList, rawFile);
            // The order of this array is the search order in GetLayerForScanNumber, so a scan
            // number present in both layers resolves to the MS2 layer.
            dependentLayers = new DependentLayer[] { dependentMs2, dependentPseudoMs3 };
        }

        public static DependentLayer GetLayerForScanNumber(int scanNumber, out int index)
        {
            foreach (DependentLayer dependentLayer in dependentLayers)
            {
                // Array.BinarySearch needs each layer's scan numbers sorted ascending. A miss
                // gives a negative value, so only a hit stops the loop. Example: scan numbers {10,
                // 14, 20} searched for 14 give index 1.
                index = Array.BinarySearch(dependentLayer.GetScanNumbers(), scanNumber);
                if (index >= 0)
                    return dependentLayer;
            }
            // No layer holds the scan, so callers get null and -1 and must check for that before
            // using them.
            index = -1;
            return null;
        }

        /// <summary>
        /// Every index parameter below is a position within this layer's GetScanNumbers array, as
        /// returned by GetLayerForScanNumber, not a scan number.
        /// </summary>
        public abstract int[] GetScanNumbers();
        public abstract IPeakListLayer GetPeakListLayer();

        public abstract int GetScanCount();
        public abstract int GetScanNumber(int index);
        public abstract float GetRetentionTime(int index);
        public abstract int GetPrecursorCount(int index);
        public abstract double[] GetParentMz(int index);
        public abstract SignalType GetSignalType(int index);
        public abstract MassAnalyzerEnum GetMassAnalyzer(int index);
        public abstract MassAnalyzerEnum GetMasterMassAnalyzer(int index);
        public abstract FragmentationTypeEnum[] GetFragmentationType(int index);
        public abstract double GetIsolationWidth(int index);
        public abstract Spectrum GetSpectrum(int index, bool readCentroids);
        public abstract int GetScanEventNumberForInd(int index);
        public abstract double[] GetMonoIsotopicMz(int index);

        // PeakListLayer wrappers:
        public abstract float GetParentIntensityFractionWindow(int index, int precursor);
        public abstract float GetParentIntensityFractionTotal(int index, int precursor);
        public abstract float GetParentBasePeakFraction(int index, int precursor);
        public abstract void GetPrecursorData(int index, int precursor,
            out int precursorFullScanNumber, out float precursorIntensity, out float precursorApexFraction,
            out int precursorApexOffset, out float precursorApexOffsetTime);

        public abstract int GetMasterMs1Index(int index);
    }

    class DependentLayerMs2 : DependentLayer
    {
        readonly RawFileLayer rawFile;
        readonly PeakListLayer peakList;
        readonly IPeakListLayer peakListLayer;

        public DependentLayerMs2(PeakListLayer peakList, RawFileLayer rawFile)
        {
            this.rawFile = rawFile;
            this.peakList = peakList;
            peakListLayer = new PeakListFullScan(peakList, rawFile);
        }

        public override int[] GetScanNumbers()
        {
            return rawFile.Ms2ScanNumbers;
        }
        public override IPeakListLayer GetPeakListLayer()
        {
            return peakListLayer;
        }

        public override int GetScanCount()
        {
            return rawFile.Ms2Count;
        }
        public override int GetScanNumber(int index)
        {
            return rawFile.Ms2ScanNumbers[index];
        }
        public override float GetRetentionTime(int index)
        {
            return rawFile.Ms2Rt[index];
        }
        public override int GetPrecursorCount(int index)
        {
            // The count is the length of the parent m/z array, so it always matches GetParentMz
            // for the same index.
            return rawFile.GetMs2ParentMz(index).Length;
        }
        public override double[] GetParentMz(int index)
        {
            return rawFile.GetMs2ParentMz(index);
        }
        public override SignalType GetSignalType(int index)
        {
            return rawFile.GetMs2SignalType(index);
        }
        public override MassAnalyzerEnum GetMassAnalyzer(int index)
        {
            return rawFile.GetMs2MassAnalyzer(index);
        }
        public override MassAnalyzerEnum GetMasterMassAnalyzer(int index)
        {
            // Math.Max turns any negative result of FloorIndex into 0, so the lookup of the master
            // scan never receives a negative index.
            int masterInd = Math.Max(0, ArrayUtils.FloorIndex(rawFile.Ms1ScanNumbers, GetScanNumber(index)));
            return rawFile.GetMs1MassAnalyzer(masterInd);
        }
        public override FragmentationTypeEnum[] GetFragmentationType(int index)
        {
            return rawFile.GetMs2FragmentationType(index);
        }
        public override double GetIsolationWidth(int index)
        {
            return rawFile.GetMs2IsolationWidth(index);
        }
        public override Spectrum GetSpectrum(int index, bool readCentroids)
        {
            return rawFile.GetMs2Spectrum(index, readCentroids);
        }
        public override int GetMasterMs1Index(int index)
        {
            // Uses the same clamped lookup as GetMasterMassAnalyzer, so the master index and the
            // master analyzer always refer to the same MS1 scan.
            return Math.Max(0, ArrayUtils.FloorIndex(rawFile.Ms1ScanNumbers, GetScanNumber(index)));
        }
        public override int GetScanEventNumberForInd(int index)
        {
            return rawFile.GetScanEventNumberForMs2Ind(index);
        }
        public override double[] GetMonoIsotopicMz(int index)
        {
            return rawFile.Ms2MonoisotopicMz[index];
        }
        public override float GetParentIntensityFractionWindow(int index, int precursor)
        {
            // In the default unchecked context, the byte cast keeps only the low eight bits, so
            // precursor must be between 0 and 255. The other peak-list wrappers here cast the same
            // way.
            return peakList.GetMs2ParentIntensityFractionWindow(index, (byte)precursor);
        }
        public override float GetParentIntensityFractionTotal(int index, int precursor)
        {
            return peakList.GetMs2ParentIntensityFractionTotal(index, (byte)precursor);
        }
        public override float GetParentBasePeakFraction(int index, int precursor)
        {
            return peakList.GetMs2ParentBasePeakFraction(index, (byte)precursor);
        }
        public override void GetPrecursorData(int index, int precursor,
            out int precursorFullScanNumber, out float precursorIntensity, out float precursorApexFraction,
            out int precursorApexOffset, out float precursorApexOffsetTime)
        {
            peakList.GetMs2PrecursorData(index, (byte)precursor,
                out precursorFullScanNumber, out precursorIntensity, out precursorApexFraction,
                out precursorApexOffset, out precursorApexOffsetTime);
        }
    }

    /// <summary>
    /// Sorting compares Mass alone, so keys from different dependent layers interleave, and
    /// dependentLayer records which layer each key belongs to. Equal masses compare as 0, so this
    /// comparison leaves their relative order unset.
    /// </summary>
    public class DependentSortKeyMass
        : SortKeyMass, IComparable<DependentSortKeyMass>
    {
        public DependentLayer dependentLayer;

        public int CompareTo(DependentSortKeyMass other)
        {
            return Mass.CompareTo(other.Mass);
        }
    }
}
