/*
 * Holds the per-scan metadata of one acquisition layer as parallel arrays, with one group each for
 * MS1, SIM and MS2 scans, plus three RawFileLayerLcmsRunType sub-layers of the same shape. A layer
 * is filled either from a binary stream by the reading constructor or from collected lists by
 * SetData. Write emits exactly the field order that the reading constructor consumes, so the two
 * must always change together. Lookups turn retention times, scan numbers and mixture B values
 * into array indices through binary search, floor and ceil searches, and linear interpolation over
 * the ascending Ms1Rt and scan number arrays. Peak data itself is not stored here: spectrum
 * methods ask the shared RawFile for a scan number, and the result, or the MS1 TIC trace, can be
 * reduced to per-bin minimum and maximum intensities on a regular grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;

using BasicLib.Util;
using BasicLib.Num;

using MsLib.Enums;
using MsLib.Data;
using MsLib.Fragment;

namespace Rawfiles {
    /// <summary>
    /// Within each scan group, index i of every per-scan array describes the same scan. For
    /// example, Ms1Rt[i], Ms1Tic[i] and ms1SigType[i] all belong to the scan with number
    /// Ms1ScanNumbers[i]. Any code that filters, trims or reorders one array of a group must apply
    /// the same operation to every other array of that group.
    /// </summary>
    public class RawFileLayer : IDisposable {

        #region --- Fields ---

        /// <summary>
        /// This is the source of spectra and of the tracking and precursor flags. It is also passed
        /// on to the sub-layers. Dispose sets it to null, so spectrum access and the HasXxx
        /// wrappers need a layer that has not been disposed.
        /// </summary>
        private RawFile rawFile;

        /// <summary>
        /// SetData fills this with the distinct minimum masses of all MS1 mass ranges, sorted
        /// ascending. GetMs1MassRangeIndex looks up a scan's minimum mass here by exact equality,
        /// so the position in this array serves as the scan's mass range index.
        /// </summary>
        public double[] massRangesMin;

        /// <summary>
        /// Holds one region index per SIM scan. When tracking data is available, SetSimData
        /// replaces each -1 with a fresh index and sorts all SIM arrays by this array, so after
        /// that step SIM scans are grouped region by region.
        /// </summary>
        protected internal int[] simRegions;
        /// <summary>
        /// These are per-scan lower and upper mass bounds for MS1 and MS2, plus MS2 isolation
        /// widths. The bound arrays are read through GetMs1MassRange and GetMs2MassRange, which
        /// substitute 200 and 300 for an index outside the array.
        /// </summary>
        protected internal double[] ms1MaxMass, ms1MinMass, ms2MaxMass, ms2MinMass, ms2IsoWidth;
        /// <summary>
        /// These enums are kept in memory as enums. Write and the reading constructor convert them
        /// to and from ints through RawFileUtil, with each array preceded by its length.
        /// </summary>
        protected internal MsLib.Enums.SignalType[] ms1SigType, simSigType;
        public MsLib.Enums.SignalType[] ms2SigType;
        /// <summary>
        /// Holds the mass analyzer per scan for each group. They are serialized in the same
        /// length-plus-ints form as the signal types.
        /// </summary>
        protected internal MsLib.Enums.MassAnalyzerEnum[] ms1Analyzer, ms2Analyzer, simAnalyzer;
        /// <summary>
        /// This is a jagged array with one inner array per MS2 scan, because a scan can list
        /// several fragmentation types. Its outer length also sets the length of
        /// Ms2ScanEventNumbers.
        /// </summary>
        public FragmentationTypeEnum[][] ms2FragmentationTypes;
        
        
        #region parameters for LCMSRUN-type files from Thermo

        /// <summary>
        /// These three sub-layers are created in both constructors, so they are never null before
        /// Dispose. SetData fills them through SetLcmsRunTypeData. Write and the reading
        /// constructor handle them after all of this layer's own data, in the order Msms3D,
        /// PseudoMs3Full, PseudoMs3Fragment.
        /// </summary>
        public readonly RawFileLayerLcmsRunType Msms3D, PseudoMs3Full, PseudoMs3Fragment;

        #endregion

        #endregion

        #region --- Properties ---

        /// <summary>
        /// For each MS2 scan, this holds the index into the MS1 arrays of the MS1 scan before it.
        /// GetClosestMs1IndForMs2Ind and GetScanEventNumberForMs2Ind both start from this value.
        /// </summary>
        public int[] Ms2PrevMs1Index { get; protected internal set; }

        /// <summary>
        /// For each SIM scan, this holds an index into the MS2 arrays. It is returned unchanged by
        /// GetPreviousMs2IndForSimInd.
        /// </summary>
        public int[] SimPrevMs2Index { get; protected internal set; }

        /// <summary>
        /// Ms1Count is the length of this array. GetClosestMs1IndexFromScanNumber and
        /// GetRtFromMs1Sn search it by binary or floor search, so the numbers must be ascending.
        /// </summary>
        public int[] Ms1ScanNumbers { get; protected internal set; }

        /// <summary>
        /// GetMs2IndexFromScanNumber binary-searches this array, so lookups are only correct while
        /// the scan numbers are ascending.
        /// </summary>
        public int[] Ms2ScanNumbers { get; protected internal set; }

        public int[] SimScanNumbers { get; protected internal set; }

        /// <summary>
        /// Holds one array of precursor m/z values per MS2 scan. The inner length is the precursor
        /// count that GetPrecursorCount and NumberOfPrecursors report.
        /// </summary>
        public double[][] Ms2Mz { get; protected internal set; }

        /// <summary>
        /// These retention times must be ascending for the binary searches in the Rt lookups.
        /// SetMs1Data cuts the MS1 arrays when they are not.
        /// </summary>
        public float[] Ms1Rt { get; protected internal set; }

        public float[] SimRt { get; protected internal set; }

        public float[] Ms2Rt { get; protected internal set; }

        /// <summary>
        /// Holds the mixture B interpolator's value at each MS1 retention time, or NaN when no
        /// interpolator was given. GetRtFromBmixture floor-searches this array.
        /// </summary>
        public float[] Ms1MixtureB { get; protected internal set; }

        public float[] SimMixtureB { get; protected internal set; }

        public float[] Ms2MixtureB { get; protected internal set; }

        /// <summary>
        /// After SetData, this equals the number of distinct MS1 mass ranges and the length of
        /// massRangesMin.
        /// </summary>
        public int Ms1MassRangeCount { get; protected internal set; }

        public float[] Ms1IonInjectionTimes { get; protected internal set; }

        public float[] Ms1BasepeakIntensities { get; protected internal set; }

        /// <summary>
        /// Together with the A to E arrays below, this forms six per-MS1-scan coefficient arrays.
        /// In this class they are only copied, trimmed, read and written.
        /// </summary>
        public double[] Ms1ConversionParametersI { get; protected internal set; }

        public double[] Ms1ConversionParametersA { get; protected internal set; }

        public double[] Ms1ConversionParametersB { get; protected internal set; }

        public double[] Ms1ConversionParametersC { get; protected internal set; }

        public double[] Ms1ConversionParametersD { get; protected internal set; }

        public double[] Ms1ConversionParametersE { get; protected internal set; }

        public float[] SimIonInjectionTimes { get; protected internal set; }

        public float[] Ms2IonInjectionTimes { get; protected internal set; }

        public float[] Ms2BasepeakIntensities { get; protected internal set; }

        public float[] Ms1ElapsedTimes { get; protected internal set; }

        public float[] SimElapsedTimes { get; protected internal set; }

        public float[] Ms2ElapsedTimes { get; protected internal set; }

        public float[][] Ms2Energies { get; protected internal set; }

        /// <summary>
        /// Holds one array per MS2 scan. GetMs2MonoisotopicMz returns only element 0 of the inner
        /// array.
        /// </summary>
        public double[][] Ms2MonoisotopicMz { get; protected internal set; }

        /// <summary>
        /// Holds the total ion current per MS1 scan. GetTicOnGrid uses it as the y values against
        /// Ms1Rt.
        /// </summary>
        public float[] Ms1Tic { get; protected internal set; }

        public float[] SimTic { get; protected internal set; }

        public float[] Ms2Tic { get; protected internal set; }

        public double Ms1MassMin { get; protected internal set; }

        public double Ms1MassMax { get; protected internal set; }

        public double SimMassMin { get; protected internal set; }

        public double SimMassMax { get; protected internal set; }

        public double[] SimMzMin { get; protected internal set; }

        public double[] SimMzMax { get; protected internal set; }

        public double[] SimMz { get; protected internal set; }

        public int[] SimCharge { get; protected internal set; }
        
        public double Ms2MassMin { get; protected internal set; }

        public double Ms2MassMax { get; protected internal set; }

        public int[] Ms1Resolution { get; protected internal set; }

        public int[] Ms2Resolution { get; protected internal set; }

        /// <summary>
        /// This is taken as given by SetData. It is serialized as a single float after the mass
        /// bounds.
        /// </summary>
        public float MaxIntensity { get; protected internal set; }

        public double[] Ms2IntenseCompFactor { get; protected internal set; }

        public double[] Ms2EmIntenseComp { get; protected internal set; }

        public double[] Ms2RawOvFtT { get; protected internal set; }

        public float[] Ms2AgcFill { get; protected internal set; }

        public double[] Ms1IntenseCompFactor { get; protected internal set; }

        public double[] Ms1EmIntenseComp { get; protected internal set; }

        public double[] Ms1RawOvFtT { get; protected internal set; }

        public float[] Ms1AgcFill { get; protected internal set; }

        public float[] SimAgcFill { get; protected internal set; }

        #endregion

        #region ------------------------- Initialization and I/O ------------------------------

        /// <summary>
        /// This factory reads a complete layer, including its three sub-layers, from the current
        /// position of the reader. Any read error from the reader propagates to the caller.
        /// </summary>
        public static RawFileLayer GetRawFileLayer(BinaryReader reader, RawFile file) {
            return new RawFileLayer(reader, file);
        }

        /// <summary>
        /// This constructor leaves every per-scan array null until SetData runs. It creates the
        /// sub-layers up front so that SetData has objects to fill.
        /// </summary>
        protected internal RawFileLayer(RawFile rawFile) {
            this.rawFile = rawFile;
            Msms3D = new RawFileLayerLcmsRunType(this, rawFile);
            PseudoMs3Full = new RawFileLayerLcmsRunType(this, rawFile);
            PseudoMs3Fragment = new RawFileLayerLcmsRunType(this, rawFile);
        }

        /// <summary>
        /// Reads in a rawfile layer (throws IOException)
        /// </summary>
        protected internal RawFileLayer(BinaryReader reader, RawFile rawFile) { 
            this.rawFile = rawFile;
            // Each FileUtils array read consumes one array in the format FileUtils.Write produces.
            // For that reason the arrays come first, and the fixed-size scalars follow at the end.
            Ms1ScanNumbers = FileUtils.ReadInt32Array(reader);
            SimScanNumbers = FileUtils.ReadInt32Array(reader);
            simRegions = FileUtils.ReadInt32Array(reader);
            Ms2ScanNumbers = FileUtils.ReadInt32Array(reader);
            SimPrevMs2Index = FileUtils.ReadInt32Array(reader);
            Ms2PrevMs1Index = FileUtils.ReadInt32Array(reader);
            Ms1Rt = FileUtils.ReadSingleArray(reader);
            SimRt = FileUtils.ReadSingleArray(reader);
            Ms2Rt = FileUtils.ReadSingleArray(reader);
            Ms1MixtureB = FileUtils.ReadSingleArray(reader);
            SimMixtureB = FileUtils.ReadSingleArray(reader);
            Ms2MixtureB = FileUtils.ReadSingleArray(reader);
            Ms1IonInjectionTimes = FileUtils.ReadSingleArray(reader);
            Ms1BasepeakIntensities = FileUtils.ReadSingleArray(reader);
            Ms1ConversionParametersI = FileUtils.ReadDoubleArray(reader);
            Ms1ConversionParametersA = FileUtils.ReadDoubleArray(reader);
            Ms1ConversionParametersB = FileUtils.ReadDoubleArray(reader);
            Ms1ConversionParametersC = FileUtils.ReadDoubleArray(reader);
            Ms1ConversionParametersD = FileUtils.ReadDoubleArray(reader);
            Ms1ConversionParametersE = FileUtils.ReadDoubleArray(reader);
            SimIonInjectionTimes = FileUtils.ReadSingleArray(reader);
            Ms2IonInjectionTimes = FileUtils.ReadSingleArray(reader);
            Ms2BasepeakIntensities = FileUtils.ReadSingleArray(reader);
            Ms1ElapsedTimes = FileUtils.ReadSingleArray(reader);
            SimElapsedTimes = FileUtils.ReadSingleArray(reader);
            Ms2ElapsedTimes = FileUtils.ReadSingleArray(reader);
            // The jagged values, which are energies, precursor m/z values and monoisotopic m/z
            // values, are read with the 2D helpers, which keep the per-scan inner lengths.
            Ms2Energies = FileUtils.Read2DFloatArray(reader);
            Ms2Mz = FileUtils.Read2DDoubleArray(reader);
            Ms2MonoisotopicMz = FileUtils.Read2DDoubleArray(reader);
            massRangesMin = FileUtils.ReadDoubleArray(reader);
            Ms1Tic = FileUtils.ReadSingleArray(reader);
            SimTic = FileUtils.ReadSingleArray(reader);
            Ms2Tic = FileUtils.ReadSingleArray(reader);
            ms1MinMass = FileUtils.ReadDoubleArray(reader);
            ms1MaxMass = FileUtils.ReadDoubleArray(reader);
            ms2MinMass = FileUtils.ReadDoubleArray(reader);
            ms2MaxMass = FileUtils.ReadDoubleArray(reader);
            ms2IsoWidth = FileUtils.ReadDoubleArray(reader);
            Ms1Resolution = FileUtils.ReadInt32Array(reader);
            Ms2Resolution = FileUtils.ReadInt32Array(reader);
            SimMzMin = FileUtils.ReadDoubleArray(reader);
            SimMzMax = FileUtils.ReadDoubleArray(reader);
            SimMz = FileUtils.ReadDoubleArray(reader);
            SimCharge = FileUtils.ReadInt32Array(reader);
            Ms1IntenseCompFactor = FileUtils.ReadDoubleArray(reader);
            Ms2IntenseCompFactor = FileUtils.ReadDoubleArray(reader);
            Ms1EmIntenseComp = FileUtils.ReadDoubleArray(reader);
            Ms2EmIntenseComp = FileUtils.ReadDoubleArray(reader);
            Ms1RawOvFtT = FileUtils.ReadDoubleArray(reader);
            Ms2RawOvFtT = FileUtils.ReadDoubleArray(reader);
            Ms1AgcFill = FileUtils.ReadFloatArray(reader);
            SimAgcFill = FileUtils.ReadFloatArray(reader);
            Ms2AgcFill = FileUtils.ReadFloatArray(reader);
            // The six mass bounds, the mass range count and MaxIntensity are raw primitives
            // without a length prefix, read in the same order Write emits them.
            Ms1MassMin = reader.ReadDouble();
            Ms1MassMax = reader.ReadDouble();
            SimMassMin = reader.ReadDouble();
            SimMassMax = reader.ReadDouble();
            Ms2MassMin = reader.ReadDouble();
            Ms2MassMax = reader.ReadDouble();
            Ms1MassRangeCount = reader.ReadInt32();
            MaxIntensity = reader.ReadSingle();
            // Fragmentation types are stored as an outer count, and then, for each MS2 scan, an
            // inner count followed by that many ints. Each int is mapped back to an enum by
            // RawFileUtil.
            int len = reader.ReadInt32();
            ms2FragmentationTypes = new FragmentationTypeEnum[len][];
            for (int i = 0; i < len; i++) {
                int len2 = reader.ReadInt32();
                ms2FragmentationTypes[i] = new FragmentationTypeEnum[len2];
                for (int j = 0; j < len2; j++) {
                    int type = reader.ReadInt32();
                    ms2FragmentationTypes[i][j] = RawFileUtil.IntToFragmentationTypeEnum(type);
                }
            }
            // The six flat enum arrays that follow each use a count and then one int per scan. The
            // order is MS1 signal type, MS1 analyzer, SIM signal type, SIM analyzer, MS2 signal
            // type and MS2 analyzer.
            len = reader.ReadInt32();
            ms1SigType = new SignalType[len];
            for (int i = 0; i < len; i++) {
                int type = reader.ReadInt32();
                ms1SigType[i] = RawFileUtil.IntToSignalType(type);
            }
            len = reader.ReadInt32();
            ms1Analyzer = new MassAnalyzerEnum[len];
            for (int i = 0; i < len; i++) {
                int type = reader.ReadInt32();
                ms1Analyzer[i] = RawFileUtil.IntToMassAnalyzerEnum(type);
            }
            len = reader.ReadInt32();
            simSigType = new SignalType[len];
            for (int i = 0; i < len; i++) {
                int type = reader.ReadInt32();
                simSigType[i] = RawFileUtil.IntToSignalType(type);
            }
            len = reader.ReadInt32();
            simAnalyzer = new MassAnalyzerEnum[len];
            for (int i = 0; i < len; i++) {
                int type = reader.ReadInt32();
                simAnalyzer[i] = RawFileUtil.IntToMassAnalyzerEnum(type);
            }
            len = reader.ReadInt32();
            ms2SigType = new SignalType[len];
            for (int i = 0; i < len; i++) {
                int type = reader.ReadInt32();
                ms2SigType[i] = RawFileUtil.IntToSignalType(type);
            }
            len = reader.ReadInt32();
            ms2Analyzer = new MassAnalyzerEnum[len];
            for (int i = 0; i < len; i++) {
                int type = reader.ReadInt32();
                ms2Analyzer[i] = RawFileUtil.IntToMassAnalyzerEnum(type);
            }
            // The sub-layers read their own data from the same reader, so they must come last and
            // in the same order Write uses.
            Msms3D = new RawFileLayerLcmsRunType(reader, this, rawFile);
            PseudoMs3Full = new RawFileLayerLcmsRunType(reader, this, rawFile);
            PseudoMs3Fragment = new RawFileLayerLcmsRunType(reader, this, rawFile);
        }

        #endregion

        #region --- Timing ---

        /// <summary>
        /// This returns the layer's RawFile. After Dispose, the result is null.
        /// </summary>
        public RawFile GetRawFile() {
            return rawFile;
        }
        
        /// <summary>
        /// The MS1 count is taken from the scan number array. Every other MS1 per-scan array is
        /// expected to have the same length.
        /// </summary>
        public int Ms1Count {
            get
            {
                return Ms1ScanNumbers.Length;
            }
        }

        public int SimCount {
            get
            {
                return SimScanNumbers.Length;
            }
        }

        public int Ms2Count {
            get
            {
                return Ms2ScanNumbers.Length;
            }
        }

        /// <summary>
        /// The overall start is the earlier of the MS1 and MS2 starts. If either of them is NaN,
        /// Math.Min returns NaN.
        /// </summary>
        public float StartTime {
            get
            {
                return Math.Min(StartTimeMs1, StartTimeMs2);
            }
        }

        /// <summary>
        /// This extrapolates half a scan spacing before the first scan, since 1.5*t0 - 0.5*t1
        /// equals t0 - 0.5*(t1 - t0). For example, with t0 = 10.0 and t1 = 10.4, the start is 9.8.
        /// With no scans it returns 0. With a single scan, GetMs1Time(1) is NaN, so the result is
        /// NaN.
        /// </summary>
        public float StartTimeMs1 {
            get
            {
                return  Ms1Rt.Length < 1 ? 0 : 1.5f*GetMs1Time(0) - 0.5f*GetMs1Time(1);
            }
        }

        /// <summary>
        /// This works the same way as StartTimeMs1, but over the MS2 retention times.
        /// </summary>
        public float StartTimeMs2 {
            get
            {
                return Ms2Rt.Length < 1 ? 0 : 1.5f * GetMs2Time(0) - 0.5f * GetMs2Time(1);
            }
        }

        /// <summary>
        /// The overall end is the later of the MS1 and MS2 ends. A NaN in either one makes Math.Max
        /// return NaN.
        /// </summary>
        public float EndTime {
            get
            {
                return Math.Max(EndTimeMs1, EndTimeMs2);
            }
        }

        /// <summary>
        /// This extrapolates half a scan spacing past the last scan. For example, with the last two
        /// times at 20.0 and 20.4, the result is 20.4 + 0.2 = 20.6. With no scans it returns 1.
        /// With one scan, GetMs1Time(-1) is NaN, so the result is NaN.
        /// </summary>
        public float EndTimeMs1 {
            get
            {
                return Ms1Rt.Length < 1 ? 1 : 1.5f * GetMs1Time(Ms1Count-1) - 0.5f * GetMs1Time(Ms1Count - 2);
            }
        }

        /// <summary>
        /// This works the same way as EndTimeMs1, but over the MS2 retention times.
        /// </summary>
        public float EndTimeMs2 {
            get
            {
                return Ms2Rt.Length < 1 ? 1 : 1.5f * GetMs2Time(Ms2Count-1) - 0.5f * GetMs2Time(Ms2Count - 2);
            }
        }

        /// <summary>
        /// Unlike the MS1 and MS2 versions, this has no empty check. With zero or one SIM scans,
        /// GetSimTime returns NaN for the missing index, so the result is NaN rather than an
        /// exception.
        /// </summary>
        public float StartTimeSim {
            get
            {
                return 1.5f * GetSimTime(0) - 0.5f * GetSimTime(1);
            }
        }

        /// <summary>
        /// This extrapolates half a spacing past the last SIM scan. The same NaN result applies
        /// when fewer than two SIM scans exist.
        /// </summary>
        public float EndTimeSim {
            get
            {
                return 1.5f * GetSimTime(SimCount - 1) - 0.5f * GetSimTime(SimCount - 2);
            }
        }
        //use ms2FragmentationTypes instead
        public int[][] Ms2FragTypes {
            // This builds a fresh int copy of ms2FragmentationTypes on every access, converting
            // each enum through RawFileUtil. Changing the returned arrays therefore does not
            // change the layer.
            get
            {
                int[][] fragTypes = new int[ms2FragmentationTypes.Length][];
                for (int i = 0; i < fragTypes.Length; i++) {
                    fragTypes[i] = new int[ms2FragmentationTypes[i].Length];
                    for (int j = 0; j < fragTypes[i].Length; j++) {
                        fragTypes[i][j] = RawFileUtil.FragmentationTypeEnumToInt(ms2FragmentationTypes[i][j]);
                    }
                }
                return fragTypes;
            }
        }

        public int[] Ms2MassAnalyzers {
            // This builds a new int array from ms2Analyzer on each access, using the same
            // enum-to-int mapping that Write uses.
            get {

                int[] massAnalyzers = new int[ms2Analyzer.Length];
                for (int i = 0; i < massAnalyzers.Length; i++) {
                    massAnalyzers[i] = RawFileUtil.MassAnalyzerEnumToInt(ms2Analyzer[i]);
                }
                return massAnalyzers;
            }
        }

        public int[] Ms2ScanEventNumbers {
            // For each MS2 scan, this holds the distance in scan numbers to its preceding MS1
            // scan, or -1 when that MS1 index is out of range. The length follows
            // ms2FragmentationTypes.
            get {

                int[] scanEventNumbers = new int[ms2FragmentationTypes.Length];

                for (int i = 0; i < scanEventNumbers.Length; i++) {
                    scanEventNumbers[i] = GetScanEventNumberForMs2Ind(i);
                }
                return scanEventNumbers;
            }
        }

        /// <summary>
        /// This returns the first MS1 index whose time is at least rt. It returns 0 for times at or
        /// before the first scan, and -1 for times at or after the last scan, including a time
        /// exactly equal to the last one. Array.BinarySearch returns the complement of the
        /// insertion point on a miss. For example, with Ms1Rt {1, 2, 3} and rt 1.5, it returns -2,
        /// and -(-2) - 1 gives index 1. The method needs at least one MS1 scan.
        /// </summary>
        public int GetMs1CeilIndexFromRt(float rt) {
            if (rt <= Ms1Rt[0]) {
                return 0;
            }
            else if (rt >= Ms1Rt[Ms1Rt.Length - 1]) {
                return -1;
            }
            else {
                int index = Array.BinarySearch(Ms1Rt, rt);
                if (index >= 0) {
                    return index;
                }
                else {
                    return -index - 1;
                }
            }
        }

        /// <summary>
        /// Returns -1 if index could not be found
        /// </summary>
        public int GetMs1FloorIndexFromRt(float rt) {
            if (rt <= Ms1Rt[0]) {
                return -1;
            }
            else if (rt >= Ms1Rt[Ms1Rt.Length - 1]) {
                return Ms1Rt.Length - 1;
            }
            else {
                int index = Array.BinarySearch(Ms1Rt, rt);
                if (index >= 0) {
                    return index;
                }
                else {
                    return -index - 2;
                }
            }
        }

        /// <summary>
        /// Out-of-range indices return NaN instead of throwing. The start and end properties rely
        /// on this when fewer than two scans exist.
        /// </summary>
        public float GetMs1Time(int index) {
            if (index < 0 || index >= Ms1Rt.Length) {
                return float.NaN;
            }
            return Ms1Rt[index];
        }

        public float GetSimTime(int index) {
            if (index < 0 || index >= SimRt.Length) {
                return float.NaN;
            }
            return SimRt[index];
        }

        public float GetMs2Time(int index) {
            if (index < 0 || index >= Ms2Rt.Length) {
                return float.NaN;
            }
            return Ms2Rt[index];
        }

        /// <summary>
        /// This returns NaN only when the isolation width array is absent. Otherwise the index is
        /// not checked.
        /// </summary>
        public double GetMs2IsolationWidth(int index) {
            return ms2IsoWidth != null ? ms2IsoWidth[index] : double.NaN;
        }

        /// <summary>
        /// The running maximum starts at 0, so an empty array or one with only non-positive widths
        /// yields 0. A missing array yields NaN.
        /// </summary>
        public double GetMaxMs2IsolationWidth() {
            if (ms2IsoWidth == null) {
                return double.NaN;
            }
            double max = 0;
            foreach (double width in ms2IsoWidth) {
                if (width > max) {
                    max = width;
                }
            }
            return max;
        }

        /// <summary>
        /// Each scan's interval runs from the midpoint with the previous scan to the midpoint with
        /// the next one. For example, with Ms1Rt {10, 10.4, 10.8}, index 1 gives [10.2, 10.6].
        /// Index 0 and any negative index start at StartTimeMs1, so adjacent spans tile the run
        /// without gaps.
        /// </summary>
        public float[] GetMs1TimeSpan(int index) {
            float start = index <= 0 ? StartTimeMs1 : 0.5f * (Ms1Rt[index] + Ms1Rt[index - 1]);
            // The last scan takes EndTimeMs1 as its end.
            float end = index < (Ms1Count - 1) && index >= 0 ? 0.5f * (Ms1Rt[index] + Ms1Rt[index + 1]) : EndTimeMs1;
            return new float[] { start, end };
        }

        /// <summary>
        /// This works the same way as GetMs1TimeSpan, using the MS2 times, StartTimeMs2 and
        /// EndTimeMs2.
        /// </summary>
        public float[] GetMs2TimeSpan(int index) {
            float start = index <= 0 ? StartTimeMs2 : 0.5f * (Ms2Rt[index] + Ms2Rt[index - 1]);
            float end = index < (Ms2Count - 1) && index >= 0 ? 0.5f * (Ms2Rt[index] + Ms2Rt[index + 1]) : EndTimeMs2;
            return new float[] { start, end };
        }

        /// <summary>
        /// This works the same way as GetMs1TimeSpan, using the SIM times, StartTimeSim and
        /// EndTimeSim.
        /// </summary>
        public float[] GetSimTimeSpan(int index) {
            float start = index <= 0 ? StartTimeSim : 0.5f * (SimRt[index] + SimRt[index - 1]);
            float end = index < (SimCount - 1) && index >= 0 ? 0.5f * (SimRt[index] + SimRt[index + 1]) : EndTimeSim;
            return new float[] { start, end };
        }

        /// <summary>
        /// This returns the index of the MS1 scan nearest in time, or -1 for NaN, infinity, an
        /// empty run, or a time outside the extrapolated span from StartTimeMs1 to EndTimeMs1.
        /// Between two scans, it compares rt with their midpoint. For example, with times 10.0 and
        /// 10.4, rt 10.1 gives 20.2 &lt; 20.4, which picks index 0, while rt 10.25 picks index 1. A
        /// time exactly at the midpoint goes to the later scan.
        /// </summary>
        public int GetMs1IndexFromRt(float rt) {
            if (double.IsNaN(rt) || double.IsInfinity(rt)) {
                return -1;
            }
            else if (Ms1Rt.Length == 0) {
                return -1;
            }
            else if (rt < StartTimeMs1 || rt > EndTimeMs1) {
                return -1;
            }
            else if (rt <= Ms1Rt[0]) {
                return 0;
            }
            else if (rt >= Ms1Rt[Ms1Rt.Length - 1]) {
                return Ms1Rt.Length - 1;
            }
            else {
                int index = Array.BinarySearch(Ms1Rt, rt);// binary search
                if (index >= 0) {
                    return index;
                }
                else {
                    return 2 * rt < Ms1Rt[-index - 1] + Ms1Rt[-index - 2] ? -index - 2 : -index - 1;
                }
            }
        }

        /// <summary>
        /// This is the same nearest-scan search as GetMs1IndexFromRt, applied to the MS2 retention
        /// times and the MS2 start and end bounds.
        /// </summary>
        public int GetMs2IndexFromRt(float rt) {
            if (double.IsNaN(rt) || double.IsInfinity(rt)) {
                return -1;
            }
            else if (Ms2Rt.Length == 0) {
                return -1;
            }
            else if (rt < StartTimeMs2 || rt > EndTimeMs2) {
                return -1;
            }
            else if (rt <= Ms2Rt[0]) {
                return 0;
            }
            else if (rt >= Ms2Rt[Ms2Rt.Length - 1]) {
                return Ms2Rt.Length - 1;
            }
            else {
                int index = Array.BinarySearch(Ms2Rt, rt);// binary search
                if (index >= 0) {
                    return index;
                }
                else {
                    return 2 * rt < Ms2Rt[-index - 1] + Ms2Rt[-index - 2] ? -index - 2 : -index - 1;
                }
            }
        }

        /// <summary>
        /// This is the same nearest-scan search as for MS1, but the outer bounds checked here are
        /// StartTime and EndTime of MS1 and MS2, not StartTimeSim and EndTimeSim.
        /// </summary>
        public int GetSimIndexFromRt(float rt) {
            if (double.IsNaN(rt) || double.IsInfinity(rt)) {
                return -1;
            }
            else if (SimRt.Length == 0) {
                return -1;
            }
            else if (rt < StartTime || rt > EndTime) {
                return -1;
            }
            else if (rt <= SimRt[0]) {
                return 0;
            }
            else if (rt >= SimRt[SimRt.Length - 1]) {
                return SimRt.Length - 1;
            }
            else {
                int index = Array.BinarySearch(SimRt, rt);// binary search
                if (index >= 0) {
                    return index;
                }
                else {
                    return 2 * rt < SimRt[-index - 1] + SimRt[-index - 2] ? -index - 2 : -index - 1;
                }
            }
        }
        #endregion

        #region --- MS and SIM data ---

        /// <summary>
        /// These three scan number getters index directly into their arrays and do not check the
        /// index.
        /// </summary>
        public int GetScanNumberFromMs1Index(int ms1Index) {
            return Ms1ScanNumbers[ms1Index];
        }

        public int GetScanNumberFromSimIndex(int simIndex) {
            return SimScanNumbers[simIndex];
        }

        public int GetScanNumberFromMs2Index(int ms2Index) {
            return Ms2ScanNumbers[ms2Index];
        }

        /// <summary>
        /// An out-of-range index yields a new empty array. Otherwise the stored inner array is
        /// returned by reference, so writing into it changes the layer's data.
        /// </summary>
        public double[] GetMs2ParentMz(int index) {
            if (index < 0 || index >= Ms2Mz.Length) {
                return new double[] { };
            }
            return Ms2Mz[index];
        }

        /// <summary>
        /// This returns 0 precursors for an index outside the MS2 range.
        /// </summary>
        public int GetPrecursorCount(int index) {
            if (index < 0 || index >= Ms2Mz.Length) {
                return 0;
            }
            return Ms2Mz[index].Length;
        }
        
        /// <summary>
        /// This matches only exact scan numbers and returns -1 for any scan number that is not an
        /// MS2 scan.
        /// </summary>
        public int GetMs2IndexFromScanNumber(int scanNumber) {
            int index = Array.BinarySearch(Ms2ScanNumbers, scanNumber);
            if (index < 0) {
                return -1;
            }
            return index;
        }

        /// <summary>
        /// This returns the MS1 index with the nearest scan number, clamped to the first and last
        /// scan. Ties go to the lower scan. For example, with scan numbers {100, 110} and 105, the
        /// check 210 &lt;= 210 selects index 0.
        /// </summary>
        public int GetClosestMs1IndexFromScanNumber(int scanNumber) {
            if (scanNumber <= Ms1ScanNumbers[0]) {
                return 0;
            }
            else if (scanNumber >= Ms1ScanNumbers[Ms1ScanNumbers.Length - 1]) {
                return Ms1ScanNumbers.Length - 1;
            }
            else  {
                int index = Array.BinarySearch(Ms1ScanNumbers, scanNumber);// binary search
                if (index >= 0) {
                    return index;
                }
                else {
                    return 2 * scanNumber <= Ms1ScanNumbers[-index - 2] + Ms1ScanNumbers[-index - 1] ? -index - 2 : -index - 1;
                }
            }
        }

        /// <summary>
        /// SIM spectra are always requested with readCentroids set to false.
        /// </summary>
        public void GetSimSpectrumArray(int index, out double[] masses, out float[] intensities) {
            rawFile.GetSpectrum(SimScanNumbers[index], false, out masses, out intensities);
        }

        public void GetMs2SpectrumArray(int index, bool readCentroids, out double[] masses, out float[] intensities) {
            rawFile.GetSpectrum(Ms2ScanNumbers[index], readCentroids, out masses, out intensities);
        }

        /// <summary>
        /// An index at or past the MS1 count yields null masses and intensities.
        /// GetMs1SpectrumOnGrid checks for this. A negative index is not checked here.
        /// </summary>
        public void GetMs1SpectrumArray(int index, out double[] masses, out float[] intensities) {
            if (index >= Ms1ScanNumbers.Length) {
                masses = null;
                intensities = null;
            }
            else {
                rawFile.GetSpectrum(Ms1ScanNumbers[index], false, out masses, out intensities);
            }
        }

        public double GetTicFromMs1Index(int index) {
            return Ms1Tic[index];
        }

        public SignalType GetMs2SignalType(int index) {
            return ms2SigType[index];
        }

        /// <summary>
        /// This is the only signal type getter that returns SignalType.missing for an out-of-range
        /// index. The MS2 and SIM getters index directly into their arrays.
        /// </summary>
        public SignalType GetMs1SignalType(int index) {
            return index < 0 || index >= ms1SigType.Length ? SignalType.missing : ms1SigType[index];
        }

        public SignalType GetSimSignalType(int index) {
            return simSigType[index];
        }

        public MassAnalyzerEnum GetMs2MassAnalyzer(int index) {
            return ms2Analyzer[index];
        }

        public MassAnalyzerEnum GetMs1MassAnalyzer(int index) {
            return ms1Analyzer[index];
        }

        public MassAnalyzerEnum GetSimMassAnalyzer(int index) {
            return simAnalyzer[index];
        }

        /// <summary>
        /// An index outside ms1MinMass gives the range 200 to 300 instead of throwing.
        /// </summary>
        public void GetMs1MassRange(int index, out double minMass, out double maxMass) {
            if (index < 0 || index >= ms1MinMass.Length) {
                minMass = 200;
                maxMass = 300;
            }
            else {
                minMass = ms1MinMass[index];
                maxMass = ms1MaxMass[index];
            }
        }

        /// <summary>
        /// An index outside ms2MinMass gives the same 200 to 300 range.
        /// </summary>
        public void GetMs2MassRange(int index, out double minMass, out double maxMass) {
            if (index < 0 || index >= ms2MinMass.Length) {
                minMass = 200;
                maxMass = 300;
            }
            else {
                minMass = ms2MinMass[index];
                maxMass = ms2MaxMass[index];
            }
        }


        public FragmentationTypeEnum[] GetMs2FragmentationType(int index) {
            return ms2FragmentationTypes[index];
        }

        /// <summary>
        /// This returns the first monoisotopic m/z of the scan, or 0 for an out-of-range index. An
        /// empty inner array would make element 0 throw.
        /// </summary>
        public double GetMs2MonoisotopicMz(int index) {
            if (index >= Ms2MonoisotopicMz.Length || index < 0) {
                return 0;
            }
            return Ms2MonoisotopicMz[index][0];
        }

        /// <summary>
        /// A scan whose signal type is the enum default gets range index 0. Otherwise the index is
        /// the position of the scan's minimum mass in the sorted massRangesMin, found by exact
        /// double equality. When nothing matches, the result is byte.MaxValue. If the scan index is
        /// out of range, GetMs1MassRange supplies its 200 default, which is then looked up like any
        /// other value.
        /// </summary>
        public byte GetMs1MassRangeIndex(int index) {
            if (ms1SigType[index] == default(SignalType)) {
                return 0;
            }
            else {
                double min, max;
                this.GetMs1MassRange(index, out min, out max);
                for (int i = 0; i < massRangesMin.Length; i++) {
                    if (min == massRangesMin[i]) {
                        return (byte)i;
                    }
                }
                return byte.MaxValue;
            }
        }

        /// <summary>
        /// This collects every MS2 scan whose time lies in [minRt, maxRt] and that has at least one
        /// precursor m/z in [minMz, maxMz]. Each tuple holds the scan index and the position of the
        /// first matching precursor. The break limits each scan to one tuple.
        /// </summary>
        public List<Tuple<int,byte>> GetMs2InRectangle(double minMz, double maxMz, float minRt, float maxRt) {
            List<Tuple<int, byte>> indexList = new List<Tuple<int, byte>>();
            for (int i = 0; i < Ms2Count; i++) {
                float rt = GetMs2Time(i); 
                if (rt < minRt || rt > maxRt) {
                    continue;
                }
                double[] parentMzs = this.GetMs2ParentMz(i);
                for(byte q = 0; q < parentMzs.Length; q++){
                    double parentMz = parentMzs[q];
                    if (parentMz >= minMz && parentMz <= maxMz) {
                        indexList.Add(new Tuple<int, byte>(i, q));
                        break;
                    }
                }
            }
            return indexList;
        }


        /// <summary>
        /// Returns minIntensity in matrix[0][:] and intensity in matrix[1][:]
        /// </summary>
        public double[][] GetMs1SpectrumOnGrid(int index, double min, double max, int count) {
            Spectrum spectrum = GetMs1Spectrum(index);
            return spectrum.masses == null ? null : CalcBinMinMaxInSpectrum(min, max, count, spectrum);
        }

        /// <summary>
        /// Returns minIntensity in matrix[0][:] and intensity in matrix[1][:] and spectrum read
        /// </summary>
        /// <param name="readCentroids">Determines if it should use real centroids if available or not.</param>
        public double[][] GetMs2SpectrumOnGrid(int index, bool readCentroids, double min, double max, int count, out Spectrum spectrum) {
            spectrum = GetMs2Spectrum(index, readCentroids);
            return CalcBinMinMaxInSpectrum(min, max, count, spectrum);
        }

        /// <summary>
        /// This fetches the MS2 spectrum only to read its mass bounds.
        /// </summary>
        public void GetMs2SpectrumMinMax(int index, bool readCentroids, out double min, out double max) {
            Spectrum spectrum = GetMs2Spectrum(index, readCentroids);
            min = spectrum.MinMass;
            max = spectrum.MaxMass;
        }

        /// <summary>
        /// This splits [minMass, maxMass] into mzCount equal bins and walks the spectrum once,
        /// starting at the first peak returned by GetCeilIndex. Each bin takes the peaks below its
        /// upper edge and records their minimum and maximum intensity, and a bin with no peaks gets
        /// NaN in both rows. For example, with a range of 100 to 200 and a count of 4, the bin
        /// width is 25 and bin 0 takes masses below 125. The peak mass values must be ascending for
        /// the single pass to be correct.
        /// </summary>
        public static double[][] CalcBinMinMaxInSpectrum(double minMass, double maxMass, int mzCount, Spectrum s) {
            double[] minIntensity = new double[mzCount];
            double[] intensity = new double[mzCount];

            // grid settings
            double spectrumMassDiff = (maxMass - minMass) / mzCount;
            // get max peak for each bin (sorted in ms2s)
            int spectrumMassIndex = s.GetCeilIndex(minMass);
            // A negative ceil index means no usable start peak, so every bin in both rows is NaN.
            if (spectrumMassIndex < 0) {
                for (int i = 0; i < mzCount; i++) {
                    minIntensity[i] = double.NaN;
                    intensity[i] = double.NaN;
                }
                return new double[][] { minIntensity, intensity };
            }
            for (int i = 0; i < mzCount; i++) {
                // The upper edge is recomputed from the bin number rather than accumulated, which
                // keeps the last edge at maxMass. Peaks above maxMass therefore never enter any
                // bin.
                double massMax = minMass + (i + 1) * spectrumMassDiff;
                double max = double.MinValue;
                double min = double.MaxValue;
                while (spectrumMassIndex < s.Count && s.GetMass(spectrumMassIndex) < massMax) {
                    double intens = s.GetIntensity(spectrumMassIndex++);
                    if (intens > max) {
                        max = intens;
                    }
                    if (intens < min) {
                        min = intens;
                    }
                    if (spectrumMassIndex == s.Count) {
                        break;
                    }
                }
                // If max is still double.MinValue, no peak fell into this bin, so it is marked NaN
                // rather than reporting the sentinel values.
                if (max == double.MinValue) {
                    minIntensity[i] = double.NaN;
                    intensity[i] = double.NaN;
                }
                else {
                    minIntensity[i] = min;
                    intensity[i] = max;
                }
            }
            return new double[][] { minIntensity, intensity };
        }

        /// <summary>
        /// This bins the MS1 TIC trace over retention time, with Ms1Rt as the x axis, and returns
        /// the same two rows as the spectrum version.
        /// </summary>
        public double[][] GetTicOnGrid(float min, float max, int count) {
            return CalcBinMinMaxInSpectrum(min, max, count, Ms1Rt, Ms1Tic);
        }

        /// <summary>
        /// This is the same single-pass min/max binning as the Spectrum overload, but over parallel
        /// x and y arrays. The sx array must be ascending and at least as long as sy is read. The
        /// start is the ceil index of minX.
        /// </summary>
        public static double[][] CalcBinMinMaxInSpectrum(float minX, float maxX, int xCount, float[] sx, float[] sy) {
            double[] minIntensity = new double[xCount];
            double[] intensity = new double[xCount];
            double binWidth = (maxX - minX) / xCount;
            // get max peak for each bin (sorted in ms2s)
            int binIndex = ArrayUtils.CeilIndex(sx, minX);
            if (binIndex < 0) {
                for (int i = 0; i < xCount; i++) {
                    minIntensity[i] = double.NaN;
                    intensity[i] = double.NaN;
                }
                return new double[][] { minIntensity, intensity };
            }
            for (int i = 0; i < xCount; i++) {
                double binMax = minX + (i + 1) * binWidth;
                double max = double.MinValue;
                double min = double.MaxValue;
                while (binIndex < sx.Length && sx[binIndex] < binMax) {
                    float intens = sy[binIndex++];
                    if (intens > max) {
                        max = intens;
                    }
                    if (intens < min) {
                        min = intens;
                    }
                    if (binIndex == sx.Length) {
                        break;
                    }
                }
                if (max == double.MinValue) {
                    minIntensity[i] = double.NaN;
                    intensity[i] = double.NaN;
                }
                else {
                    minIntensity[i] = min;
                    intensity[i] = max;
                }
            }
            return new double[][] { minIntensity, intensity };
        }

        /// <summary>
        /// These wrappers turn the arrays read from the RawFile into a Spectrum. For an MS1 index
        /// past the count, the Spectrum is built from null arrays.
        /// </summary>
        public Spectrum GetMs1Spectrum(int index) {
            double[] masses;
            float[] intensities;
            GetMs1SpectrumArray(index, out masses, out intensities);
            return new Spectrum(masses, intensities);
        }

        public Spectrum GetSimSpectrum(int index) {
            double[] masses;
            float[] intensities;
            GetSimSpectrumArray(index, out masses, out intensities);
            return new Spectrum(masses, intensities);
        }

        public Spectrum GetMs2Spectrum(int index, bool readCentroids) {
            double[] masses;
            float[] intensities;
            GetMs2SpectrumArray(index, readCentroids, out masses, out intensities);
            return new Spectrum(masses, intensities);
        }

        /// <summary>
        /// This returns the stored region of a SIM scan. It reflects the renumbered and sorted
        /// regions when tracking data was present during SetSimData.
        /// </summary>
        public int GetSimRegionIndex(int i) {
            return simRegions[i];
        }

        /// <summary>
        /// Returns an array containing the index of the closest preceeding ms1 index for each ms2 scan
        /// </summary>
        public int[] GetMs2IndToMs1Ind(int scanOffset) {
            int[] rawMs1ScanNumbers = Ms1ScanNumbers;
            int[] rawMs2ScanNumbers = Ms2ScanNumbers;
            int[] rawMs2IndexToMs1Index = new int[rawMs2ScanNumbers.Length];
            for (int i = 0; i < rawMs2ScanNumbers.Length; i++) {
                int index = rawMs2ScanNumbers[i];
                rawMs2IndexToMs1Index[i] = Math.Max(0, ArrayUtils.FloorIndex(rawMs1ScanNumbers, index) - scanOffset);
            }
            return rawMs2IndexToMs1Index;
        }

        /// <summary>
        /// This chooses between the preceding MS1 scan and the one after it, whichever is nearer in
        /// retention time, with ties going to the preceding scan. When the preceding scan is
        /// already the last MS1 scan, no later scan exists and it is returned directly.
        /// </summary>
        public int GetClosestMs1IndForMs2Ind(int i) {
            int lowIndex = Ms2PrevMs1Index[i];
            if (lowIndex == Ms1Count - 1) {
                return lowIndex;
            }
            int highIndex = lowIndex + 1;
            float lowRt = Ms1Rt[lowIndex];
            float highRt = Ms1Rt[highIndex];
            float ms2Rt = Ms2Rt[i];
            return (Math.Abs(lowRt - ms2Rt) <= Math.Abs(highRt - ms2Rt)) ? lowIndex : highIndex;
        }

        public int GetPreviousMs2IndForSimInd(int i) {
            return SimPrevMs2Index[i];
        }

        public int GetPreviousMs1IndForMs2Ind(int i) {
            return Ms2PrevMs1Index[i];
        }

        /// <summary>
        /// This returns the number of scans between the MS2 scan and its preceding MS1 scan. For
        /// example, MS1 scan 100 followed by MS2 scan 103 gives 3. It returns -1 when the stored
        /// MS1 index is outside the MS1 arrays.
        /// </summary>
        public int GetScanEventNumberForMs2Ind(int ms2Ind) {
            int ms1Ind = Ms2PrevMs1Index[ms2Ind];
            int ms2Sn = Ms2ScanNumbers[ms2Ind];
            if (ms1Ind >= 0 && ms1Ind < Ms1ScanNumbers.Length) {
                int ms1Sn = Ms1ScanNumbers[ms1Ind];
                return ms2Sn - ms1Sn;
            }
            else {
                return -1;
            }
        }

        /// <summary>
        /// This returns the largest precursor count over all MS2 scans. It is -1 when there are no
        /// MS2 scans.
        /// </summary>
        public int NumberOfPrecursors {
            get {
                int numberOfPrecursors = -1;
                foreach (double[] p in Ms2Mz) {
                    numberOfPrecursors = Math.Max(p.Length, numberOfPrecursors);
                }
                return numberOfPrecursors;
            }
        }

        #endregion

        #region --- Trailer Data ---

        /// <summary>
        /// These diagnostic getters read directly from the trailer arrays and do not check the
        /// index.
        /// </summary>
        public void GetMs1DiagnosticData( int index, out double intenseCompFactor, out double emIntenseComp, out double rawOvFtT, out float agcFill) {
            intenseCompFactor = Ms1IntenseCompFactor[index];
            emIntenseComp = Ms1EmIntenseComp[index];
            rawOvFtT = Ms1RawOvFtT[index];
            agcFill = Ms1AgcFill[index];
        }

        public void GetMs2DiagnosticData( int index, out double intenseCompFactor, out double emIntenseComp, out double rawOvFtT, out float agcFill) {
            intenseCompFactor = Ms2IntenseCompFactor[index];
            emIntenseComp = Ms2EmIntenseComp[index];
            rawOvFtT = Ms2RawOvFtT[index];
            agcFill = Ms2AgcFill[index];
        }

        public void GetSimDiagnosticData(int index, out float agcFill) {
            agcFill = SimAgcFill[index];
        }

        #endregion

        #region --- Write and dispose ---

        /// <summary>
        /// Writes this instance in the native (somewhat compact) format to the given writer (throws exception)
        /// </summary>
        public void Write(BinaryWriter writer) {
            FileUtils.Write(Ms1ScanNumbers, writer);
            FileUtils.Write(SimScanNumbers, writer);
            FileUtils.Write(simRegions, writer);
            FileUtils.Write(Ms2ScanNumbers, writer);
            FileUtils.Write(SimPrevMs2Index, writer);
            FileUtils.Write(Ms2PrevMs1Index, writer);
            FileUtils.Write(Ms1Rt, writer);
            FileUtils.Write(SimRt, writer);
            FileUtils.Write(Ms2Rt, writer);
            FileUtils.Write(Ms1MixtureB, writer);
            FileUtils.Write(SimMixtureB, writer);
            FileUtils.Write(Ms2MixtureB, writer);
            FileUtils.Write(Ms1IonInjectionTimes, writer);
            FileUtils.Write(Ms1BasepeakIntensities, writer);
            FileUtils.Write(Ms1ConversionParametersI, writer);
            FileUtils.Write(Ms1ConversionParametersA, writer);
            FileUtils.Write(Ms1ConversionParametersB, writer);
            FileUtils.Write(Ms1ConversionParametersC, writer);
            FileUtils.Write(Ms1ConversionParametersD, writer);
            FileUtils.Write(Ms1ConversionParametersE, writer);
            FileUtils.Write(SimIonInjectionTimes, writer);
            FileUtils.Write(Ms2IonInjectionTimes, writer);
            FileUtils.Write(Ms2BasepeakIntensities, writer);
            FileUtils.Write(Ms1ElapsedTimes, writer);
            FileUtils.Write(SimElapsedTimes, writer);
            FileUtils.Write(Ms2ElapsedTimes, writer);
            FileUtils.Write(Ms2Energies, writer);
            FileUtils.Write(Ms2Mz, writer);
            FileUtils.Write(Ms2MonoisotopicMz, writer);
            FileUtils.Write(massRangesMin, writer);
            FileUtils.Write(Ms1Tic, writer);
            FileUtils.Write(SimTic, writer);
            FileUtils.Write(Ms2Tic, writer);
            FileUtils.Write(ms1MinMass, writer);
            FileUtils.Write(ms1MaxMass, writer);
            FileUtils.Write(ms2MinMass, writer);
            FileUtils.Write(ms2MaxMass, writer);
            FileUtils.Write(ms2IsoWidth, writer);
            FileUtils.Write(Ms1Resolution, writer);
            FileUtils.Write(Ms2Resolution, writer);
            FileUtils.Write(SimMzMin, writer);
            FileUtils.Write(SimMzMax, writer);
            FileUtils.Write(SimMz, writer);
            FileUtils.Write(SimCharge, writer);
            FileUtils.Write(Ms1IntenseCompFactor, writer);
            FileUtils.Write(Ms2IntenseCompFactor, writer);
            FileUtils.Write(Ms1EmIntenseComp, writer);
            FileUtils.Write(Ms2EmIntenseComp, writer);
            FileUtils.Write(Ms1RawOvFtT, writer);
            FileUtils.Write(Ms2RawOvFtT, writer);
            FileUtils.Write(Ms1AgcFill, writer);
            FileUtils.Write(SimAgcFill, writer);
            FileUtils.Write(Ms2AgcFill, writer);
            // The scalar values follow the arrays as raw primitives, in the same order the reading
            // constructor reads them.
            writer.Write(Ms1MassMin);
            writer.Write(Ms1MassMax);
            writer.Write(SimMassMin);
            writer.Write(SimMassMax);
            writer.Write(Ms2MassMin);
            writer.Write(Ms2MassMax);
            writer.Write(Ms1MassRangeCount);
            writer.Write(MaxIntensity);
            // Each enum array is written as a count followed by one int per element, mapped
            // through RawFileUtil. The reading constructor maps the ints back in the same
            // sequence.
            writer.Write(ms2FragmentationTypes.Length);
            foreach (FragmentationTypeEnum[] types in ms2FragmentationTypes) {
                writer.Write(types.Length);
                foreach (FragmentationTypeEnum type in types) {
                    writer.Write(RawFileUtil.FragmentationTypeEnumToInt(type));
                }
            }
            writer.Write(ms1SigType.Length);
            foreach (SignalType type in ms1SigType) {
                writer.Write(RawFileUtil.SignalTypeToInt(type));
            }
            writer.Write(ms1Analyzer.Length);
            foreach (MassAnalyzerEnum type in ms1Analyzer) {
                writer.Write(RawFileUtil.MassAnalyzerEnumToInt(type));
            }
            writer.Write(simSigType.Length);
            foreach (SignalType type in simSigType) {
                writer.Write(RawFileUtil.SignalTypeToInt(type));
            }
            writer.Write(simAnalyzer.Length);
            foreach (MassAnalyzerEnum type in simAnalyzer) {
                writer.Write(RawFileUtil.MassAnalyzerEnumToInt(type));
            }
            writer.Write(ms2SigType.Length);
            foreach (SignalType type in ms2SigType) {
                writer.Write(RawFileUtil.SignalTypeToInt(type));
            }
            writer.Write(ms2Analyzer.Length);
            foreach (MassAnalyzerEnum type in ms2Analyzer) {
                writer.Write(RawFileUtil.MassAnalyzerEnumToInt(type));
            }
            // The sub-layers append their own data last, so the reading constructor can hand them
            // the same reader at the end.
            Msms3D.Write(writer);
            PseudoMs3Full.Write(writer);
            PseudoMs3Fragment.Write(writer);
        }

        /// <summary>
        /// Disposes all big arrays
        /// </summary>
        public void Dispose() {
            Ms1ScanNumbers = null;
            SimPrevMs2Index = null;
            Ms2PrevMs1Index = null;
            Ms2ScanNumbers = null;
            SimScanNumbers = null;
            simRegions = null;
            Ms1Rt = null;
            Ms2Rt = null;
            SimRt = null;
            Ms1MixtureB = null;
            Ms2MixtureB = null;
            SimMixtureB = null;
            Ms1IonInjectionTimes = null;
            Ms1ConversionParametersI = null;
            Ms1ConversionParametersA = null;
            Ms1ConversionParametersB = null;
            Ms1ConversionParametersC = null;
            Ms1ConversionParametersD = null;
            Ms1ConversionParametersE = null;
            SimIonInjectionTimes = null;
            Ms1ElapsedTimes = null;
            SimElapsedTimes = null;
            Ms2Mz = null;
            Ms2IonInjectionTimes = null;
            Ms2ElapsedTimes = null;
            Ms2Energies = null;
            Ms2MonoisotopicMz = null;
            massRangesMin = null;
            ms2FragmentationTypes = null;
            Ms1Tic = null;
            SimTic = null;
            Ms2Tic = null;
            ms1SigType = null;
            simSigType = null;
            ms2SigType = null;
            ms1MinMass = null;
            ms1MaxMass = null;
            ms2MinMass = null;
            ms2MaxMass = null;
            Ms1Resolution = null;
            Ms2Resolution = null;
            rawFile = null;
            Msms3D.Dispose();
            PseudoMs3Full.Dispose();
            PseudoMs3Fragment.Dispose();
        }

        #endregion

        #region --- Wrap RawFile functions ---

        /// <summary>
        /// true if only exact mz was importable
        /// </summary>
        public bool HasAccuratePrecursorMzs() {
            return rawFile.HasAccuratePrecursorMzs();
        }

        /// <summary>
        /// Returns if there is sim tracking data available
        /// </summary>
        public bool HasSimTrackingData() {
            return rawFile.HasSimTrackingData();
        }

        #endregion

        #region Additional init and I/O methods

        /// <summary>
        /// This copies each collected MS1 list into its array and evaluates mixture B at every MS1
        /// retention time, giving NaN when no interpolator is provided. It then cuts all the arrays
        /// together when the retention times are not monotone, so that the binary searches over
        /// Ms1Rt stay valid.
        /// </summary>
        internal void SetMs1Data(Ms1Lists ms1Lists, LinearInterpolator mixtureB) {
            // add ms1 data
            Ms1MassMin = ms1Lists.ms1MassMin;
            Ms1MassMax = ms1Lists.ms1MassMax;
            Ms1ScanNumbers = ms1Lists.ms1ScansList.ToArray();
            Ms1Rt = ms1Lists.ms1RtList.ToArray();
            Ms1MixtureB = new float[Ms1Rt.Length];
            for (int i = 0; i < Ms1Rt.Length; i++) {
                Ms1MixtureB[i] = (float)(mixtureB != null ? mixtureB.Get(Ms1Rt[i]) : double.NaN);
            }
            Ms1IonInjectionTimes = ms1Lists.ms1IonInjectionTimesList.ToArray();
            Ms1BasepeakIntensities = ms1Lists.ms1BasepeakIntensityList.ToArray();
            Ms1ConversionParametersI = ms1Lists.ms1ConversionParametersIList.ToArray();
            Ms1ConversionParametersA = ms1Lists.ms1ConversionParametersAList.ToArray();
            Ms1ConversionParametersB = ms1Lists.ms1ConversionParametersBList.ToArray();
            Ms1ConversionParametersC = ms1Lists.ms1ConversionParametersCList.ToArray();
            Ms1ConversionParametersD = ms1Lists.ms1ConversionParametersDList.ToArray();
            Ms1ConversionParametersE = ms1Lists.ms1ConversionParametersEList.ToArray();
            Ms1ElapsedTimes = ms1Lists.ms1ElapsedTimesList.ToArray();
            Ms1Tic = ms1Lists.ms1TicList.ToArray();
            ms1SigType = ms1Lists.ms1SigTypeList.ToArray();
            ms1Analyzer = ms1Lists.ms1AnalyzerList.ToArray();
            ms1MinMass = ms1Lists.ms1MinMassList.ToArray();
            ms1MaxMass = ms1Lists.ms1MaxMassList.ToArray();
            Ms1Resolution = ms1Lists.ms1ResolutionList.ToArray();
            Ms1IntenseCompFactor = ms1Lists.ms1IntenseCompFactor.ToArray();
            Ms1EmIntenseComp = ms1Lists.ms1EmIntenseComp.ToArray();
            Ms1RawOvFtT = ms1Lists.ms1RawOvFtT.ToArray();
            Ms1AgcFill = ms1Lists.ms1AgcFillList.ToArray();

            //fixing bug for some prelim data:  delete data with rt's out of order:
                int firstBadIndex;
                // Every MS1 per-scan array is cut with the same firstBadIndex so that the arrays
                // stay aligned. Any new MS1 per-scan array needs a matching line here.
                if (!RawFileUtil.IsMonotoneIncreasing(Ms1Rt, out firstBadIndex)) {
                    Ms1ScanNumbers = ArrayUtils.SubArrayFrom(Ms1ScanNumbers, firstBadIndex);
                    Ms1Rt = ArrayUtils.SubArrayFrom(Ms1Rt, firstBadIndex);
                    Ms1MixtureB = ArrayUtils.SubArrayFrom(Ms1MixtureB, firstBadIndex);
                    Ms1IonInjectionTimes = ArrayUtils.SubArrayFrom(Ms1IonInjectionTimes, firstBadIndex);
                    Ms1ConversionParametersI = ArrayUtils.SubArrayFrom(Ms1ConversionParametersI, firstBadIndex);
                    Ms1ConversionParametersA = ArrayUtils.SubArrayFrom(Ms1ConversionParametersA, firstBadIndex);
                    Ms1ConversionParametersB = ArrayUtils.SubArrayFrom(Ms1ConversionParametersB, firstBadIndex);
                    Ms1ConversionParametersC = ArrayUtils.SubArrayFrom(Ms1ConversionParametersC, firstBadIndex);
                    Ms1ConversionParametersD = ArrayUtils.SubArrayFrom(Ms1ConversionParametersD, firstBadIndex);
                    Ms1ConversionParametersE = ArrayUtils.SubArrayFrom(Ms1ConversionParametersE, firstBadIndex);
                    Ms1ElapsedTimes = ArrayUtils.SubArrayFrom(Ms1ElapsedTimes, firstBadIndex);
                    Ms1Tic = ArrayUtils.SubArrayFrom(Ms1Tic, firstBadIndex);
                    ms1SigType = ArrayUtils.SubArrayFrom(ms1SigType, firstBadIndex);
                    ms1Analyzer = ArrayUtils.SubArrayFrom(ms1Analyzer, firstBadIndex);
                    ms1MinMass = ArrayUtils.SubArrayFrom(ms1MinMass, firstBadIndex);
                    ms1MaxMass = ArrayUtils.SubArrayFrom(ms1MaxMass, firstBadIndex);
                    Ms1Resolution = ArrayUtils.SubArrayFrom(Ms1Resolution, firstBadIndex);
                    Ms1BasepeakIntensities = ArrayUtils.SubArrayFrom(Ms1BasepeakIntensities, firstBadIndex);
                    Ms1IntenseCompFactor = ArrayUtils.SubArrayFrom(Ms1IntenseCompFactor, firstBadIndex);
                    Ms1EmIntenseComp = ArrayUtils.SubArrayFrom(Ms1EmIntenseComp, firstBadIndex);
                    Ms1RawOvFtT = ArrayUtils.SubArrayFrom(Ms1RawOvFtT, firstBadIndex);
                    Ms1AgcFill = ArrayUtils.SubArrayFrom(Ms1AgcFill, firstBadIndex);
                }
        }

        /// <summary>
        /// This copies the collected SIM lists into arrays and computes mixture B per SIM time.
        /// With tracking data, it gives each scan whose region is -1 a fresh region number starting
        /// at simRegionIndex, then reorders every SIM array by region. For example, regions {0, -1,
        /// 1, -1} with simRegionIndex 2 become {0, 2, 1, 3}. Because simRegionIndex is a value
        /// parameter, incrementing it does not change the caller's value.
        /// </summary>
        internal void SetSimData(SimLists simList, int simRegionIndex, LinearInterpolator mixtureB) {
            // add sim data
            SimMassMin = simList.simMassMin;
            SimMassMax = simList.simMassMax;
            simRegions = simList.simRegionList.ToArray();
            SimRt = simList.simRtList.ToArray();
            SimMixtureB = new float[SimRt.Length];
            for (int i = 0; i < SimRt.Length; i++) {
                SimMixtureB[i] = (float)(mixtureB != null ? mixtureB.Get(SimRt[i]) : double.NaN);
            }
            SimIonInjectionTimes = simList.simIonInjectionTimesList.ToArray();
            SimPrevMs2Index = simList.simPrevMs2IndexList.ToArray();
            SimElapsedTimes = simList.simElapsedTimesList.ToArray();
            SimTic = simList.simticList.ToArray();
            simSigType = simList.simsigTypeList.ToArray();
            simAnalyzer = simList.simAnalyzerList.ToArray();
            SimScanNumbers = simList.simScansList.ToArray();
            SimMzMin = simList.simMzMin.ToArray();
            SimMzMax = simList.simMzMax.ToArray();
            SimMz = simList.simMzs.ToArray();
            SimCharge = simList.simCharges.ToArray();
            SimAgcFill = simList.simAgcFillList.ToArray();
            if (HasSimTrackingData()) {
                for (int i = 0; i < simRegions.Length; i++) {//replace simRegion -1 with new indices
                    if (simRegions[i] == -1) {
                        simRegions[i] = simRegionIndex++;
                    }
                }
                int[] newOrder = ArrayUtils.Order(simRegions);// sort simregion index wise with subsorting rt wise
                // Every per-scan SIM array must be permuted with the same order to stay aligned.
                simRegions = ArrayUtils.SubArray(simRegions, newOrder);
                SimRt = ArrayUtils.SubArray(SimRt, newOrder);
                SimMixtureB = ArrayUtils.SubArray(SimMixtureB, newOrder);
                SimIonInjectionTimes = ArrayUtils.SubArray(SimIonInjectionTimes, newOrder);
                SimPrevMs2Index = ArrayUtils.SubArray(SimPrevMs2Index, newOrder);
                SimElapsedTimes = ArrayUtils.SubArray(SimElapsedTimes, newOrder);
                SimTic = ArrayUtils.SubArray(SimTic, newOrder);
                simSigType = ArrayUtils.SubArray(simSigType, newOrder);
                simAnalyzer = ArrayUtils.SubArray(simAnalyzer, newOrder);
                SimScanNumbers = ArrayUtils.SubArray(SimScanNumbers, newOrder);
                SimMzMin = ArrayUtils.SubArray(SimMzMin, newOrder);
                SimMzMax = ArrayUtils.SubArray(SimMzMax, newOrder);
                SimMz = ArrayUtils.SubArray(SimMz, newOrder);
                SimCharge = ArrayUtils.SubArray(SimCharge, newOrder);
                SimAgcFill = ArrayUtils.SubArray(SimAgcFill, newOrder);
            }
        }

        /// <summary>
        /// MS2 data is copied as collected. Unlike MS1, there is no monotonicity trim, and unlike
        /// SIM, there is no reordering, so the MS2 arrays keep the order of the input lists.
        /// </summary>
        internal void SetMs2Data(Ms2Lists ms2Lists, LinearInterpolator mixtureB) {
            //add ms2 data
            Ms2MassMin = ms2Lists.ms2MassMin;
            Ms2MassMax = ms2Lists.ms2MassMax;
            Ms2PrevMs1Index = ms2Lists.ms2PrevMs1IndexList.ToArray();
            Ms2ScanNumbers = ms2Lists.ms2ScansList.ToArray();
            Ms2Rt = ms2Lists.ms2RtList.ToArray();
            Ms2MixtureB = new float[Ms2Rt.Length];
            for (int i = 0; i < Ms2Rt.Length; i++) {
                Ms2MixtureB[i] = (float)(mixtureB != null ? mixtureB.Get(Ms2Rt[i]) : double.NaN);
            }
            Ms2Mz = ms2Lists.ms2MzList.ToArray();
            ms2FragmentationTypes = ms2Lists.ms2FragmentTypeList.ToArray();
            Ms2IonInjectionTimes = ms2Lists.ms2IonInjectionTimesList.ToArray();
            Ms2BasepeakIntensities = ms2Lists.ms2BasepeakIntensityList.ToArray();
            Ms2ElapsedTimes = ms2Lists.ms2ElapsedTimesList.ToArray();
            Ms2Energies = ms2Lists.ms2EnergiesList.ToArray();
            Ms2MonoisotopicMz = ms2Lists.ms2MonoisotopicMzList.ToArray();
            Ms2Tic = ms2Lists.ms2TicList.ToArray();
            ms2SigType = ms2Lists.ms2SigTypeList.ToArray();
            ms2Analyzer = ms2Lists.ms2AnalyzerList.ToArray();
            ms2MinMass = ms2Lists.ms2MinMassList.ToArray();
            ms2MaxMass = ms2Lists.ms2MaxMassList.ToArray();
            ms2IsoWidth = ms2Lists.ms2IsolationWidthList.ToArray();
            Ms2Resolution = ms2Lists.ms2ResolutionList.ToArray();
            Ms2IntenseCompFactor = ms2Lists.ms2IntenseCompFactor.ToArray();
            Ms2EmIntenseComp = ms2Lists.ms2EmIntenseComp.ToArray();
            Ms2RawOvFtT = ms2Lists.ms2RawOvFtT.ToArray();
            Ms2AgcFill = ms2Lists.ms2AgcFillList.ToArray();
        }

        /// <summary>
        /// This fills a sub-layer the same way SetSimData fills the SIM arrays. The difference is
        /// that fresh region numbers start one above the largest region in the collected list, not
        /// at a passed-in index. For example, regions {0, 3, -1} become {0, 3, 4}. All of the
        /// sub-layer's per-scan arrays are permuted with the same order.
        /// </summary>
        internal void SetLcmsRunTypeData(RawFileLayerLcmsRunType rawFileLayer, LcmsRunTypeLists lists, LinearInterpolator mixtureB) {
            rawFileLayer.MassMin = lists.MassMin;
            rawFileLayer.MassMax = lists.MassMax;
            rawFileLayer.PrevMs1Index = lists.PrevMs1IndexList.ToArray();
            rawFileLayer.ScanNumbers = lists.ScansList.ToArray();
            rawFileLayer.Rt = lists.RtList.ToArray();
            rawFileLayer.MixtureB = new float[rawFileLayer.Rt.Length];
            for (int i = 0; i < rawFileLayer.Rt.Length; i++) {
                rawFileLayer.MixtureB[i] = (float)(mixtureB != null ? mixtureB.Get(rawFileLayer.Rt[i]) : double.NaN);
            }
            rawFileLayer.Mz = lists.Mzs.ToArray();
            rawFileLayer.Charge = lists.Charges.ToArray();
            rawFileLayer.FragmentationTypes = lists.FragmentTypeList.ToArray();
            rawFileLayer.IonInjectionTimes = lists.IonInjectionTimesList.ToArray();
            rawFileLayer.BasepeakIntensities = lists.BasepeakIntensityList.ToArray();
            rawFileLayer.ElapsedTimes = lists.ElapsedTimesList.ToArray();
            rawFileLayer.Energies = lists.EnergiesList.ToArray();
            rawFileLayer.Sid = lists.SidList.ToArray();
            rawFileLayer.ParentMz = lists.ParentMzList.ToArray();
            rawFileLayer.MonoisotopicMz = lists.MonoisotopicMzList.ToArray();
            rawFileLayer.Tic = lists.TicList.ToArray();
            rawFileLayer.SigType = lists.SigTypeList.ToArray();
            rawFileLayer._analyzer = lists.AnalyzerList.ToArray();
            rawFileLayer._minMass = lists.MinMassList.ToArray();
            rawFileLayer._maxMass = lists.MaxMassList.ToArray();
            rawFileLayer._isoWidth = lists.IsolationWidthList.ToArray();
            rawFileLayer.Resolution = lists.ResolutionList.ToArray();
            rawFileLayer.IntenseCompFactor = lists.IntenseCompFactor.ToArray();
            rawFileLayer.EmIntenseComp = lists.EmIntenseComp.ToArray();
            rawFileLayer.RawOvFtT = lists.RawOvFtT.ToArray();
            rawFileLayer.AgcFill = lists.AgcFillList.ToArray();

            // The regions are stored before the tracking check, so without tracking data any -1
            // entries remain as they are and no reordering happens.
            rawFileLayer._regions = lists.RegionList.ToArray();
            if (this.HasSimTrackingData()) {
                int newIndex = ArrayUtils.Max(lists.RegionList) + 1;
                for(int i = 0; i < rawFileLayer._regions.Length; i++){
                    if (rawFileLayer._regions[i] == -1) {
                        rawFileLayer._regions[i]=newIndex++;
                    }
                }
                int[] newOrder = ArrayUtils.Order(rawFileLayer._regions);
                rawFileLayer._regions = ArrayUtils.SubArray(rawFileLayer._regions, newOrder);
                rawFileLayer.Rt = ArrayUtils.SubArray(rawFileLayer.Rt, newOrder);
                rawFileLayer.MixtureB = ArrayUtils.SubArray(rawFileLayer.MixtureB, newOrder);
                rawFileLayer.IonInjectionTimes = ArrayUtils.SubArray(rawFileLayer.IonInjectionTimes, newOrder);
                rawFileLayer.ElapsedTimes = ArrayUtils.SubArray(rawFileLayer.ElapsedTimes, newOrder);
                rawFileLayer.Tic = ArrayUtils.SubArray(rawFileLayer.Tic, newOrder);
                rawFileLayer.SigType = ArrayUtils.SubArray(rawFileLayer.SigType, newOrder);
                rawFileLayer._analyzer = ArrayUtils.SubArray(rawFileLayer._analyzer, newOrder);
                rawFileLayer.ScanNumbers = ArrayUtils.SubArray(rawFileLayer.ScanNumbers, newOrder);
                rawFileLayer.Mz = ArrayUtils.SubArray(rawFileLayer.Mz, newOrder);
                rawFileLayer.Charge = ArrayUtils.SubArray(rawFileLayer.Charge, newOrder);
                rawFileLayer.PrevMs1Index = ArrayUtils.SubArray(rawFileLayer.PrevMs1Index, newOrder);

                rawFileLayer.FragmentationTypes = ArrayUtils.SubArray(rawFileLayer.FragmentationTypes, newOrder);
                rawFileLayer.BasepeakIntensities = ArrayUtils.SubArray(rawFileLayer.BasepeakIntensities, newOrder);
                rawFileLayer.Energies = ArrayUtils.SubArray(rawFileLayer.Energies, newOrder);
                rawFileLayer.Sid = ArrayUtils.SubArray(rawFileLayer.Sid, newOrder);
                rawFileLayer.ParentMz = ArrayUtils.SubArray(rawFileLayer.ParentMz, newOrder);
                rawFileLayer.MonoisotopicMz = ArrayUtils.SubArray(rawFileLayer.MonoisotopicMz, newOrder);
                rawFileLayer._minMass = ArrayUtils.SubArray(rawFileLayer._minMass, newOrder);
                rawFileLayer._maxMass = ArrayUtils.SubArray(rawFileLayer._maxMass, newOrder);
                rawFileLayer._isoWidth = ArrayUtils.SubArray(rawFileLayer._isoWidth, newOrder);
                rawFileLayer.Resolution = ArrayUtils.SubArray(rawFileLayer.Resolution, newOrder);
                rawFileLayer.IntenseCompFactor = ArrayUtils.SubArray(rawFileLayer.IntenseCompFactor, newOrder);
                rawFileLayer.EmIntenseComp = ArrayUtils.SubArray(rawFileLayer.EmIntenseComp, newOrder);
                rawFileLayer.RawOvFtT = ArrayUtils.SubArray(rawFileLayer.RawOvFtT, newOrder);
                rawFileLayer.AgcFill = ArrayUtils.SubArray(rawFileLayer.AgcFill, newOrder);
            }
        }

        /// <summary>
        /// This fills the MS1, SIM and MS2 groups and the three sub-layers from the collected
        /// lists. It then turns the keys of allMassRanges into the sorted massRangesMin, which
        /// GetMs1MassRangeIndex depends on, and sets MaxIntensity. The same mixture B interpolator
        /// is applied to every group.
        /// </summary>
        public void SetData(InfoLists infoLists, float maxIntensity, LinearInterpolator mixtureB) {
            SetMs1Data(infoLists.ms1Lists, mixtureB);
            SetSimData(infoLists.simLists, infoLists.simLists.simRegionIndex, mixtureB);
            SetMs2Data(infoLists.ms2Lists, mixtureB);
            SetLcmsRunTypeData(Msms3D, infoLists.msms3DLists, mixtureB);
            SetLcmsRunTypeData(PseudoMs3Full, infoLists.pseudoMs3FullLists, mixtureB);
            SetLcmsRunTypeData(PseudoMs3Fragment, infoLists.pseudoMs3FragmentationLists, mixtureB);
            Ms1MassRangeCount = infoLists.allMassRanges.Count;
            massRangesMin = new double[infoLists.allMassRanges.Count];
            infoLists.allMassRanges.Keys.CopyTo(massRangesMin, 0);
            Array.Sort(massRangesMin);
            MaxIntensity = maxIntensity;
        }

        #endregion

        #region --- Mixture B, Elution gradient ---

        /// <summary>
        /// This returns mixture B at the MS1 scan nearest to the given time, or NaN when
        /// ClosestIndex reports no index. The SIM and MS2 versions below work the same way on their
        /// own arrays.
        /// </summary>
        public float GetMs1MixtureBFromRt(float retentionTime) {
            int i = ArrayUtils.ClosestIndex(Ms1Rt, retentionTime);
            return i < 0 ? float.NaN : Ms1MixtureB[i];
        }

        public float GetSimMixtureBFromRt(float retentionTime) {
            int i = ArrayUtils.ClosestIndex(SimRt, retentionTime);
            return i < 0 ? float.NaN : SimMixtureB[i];
        }

        public float GetMs2MixtureBFromRt(float retentionTime) {
            int i = ArrayUtils.ClosestIndex(Ms2Rt, retentionTime);
            return i < 0 ? float.NaN : Ms2MixtureB[i];
        }

        /// <summary>
        /// This converts a fractional MS1 scan number to a retention time by linear interpolation
        /// between the bracketing MS1 scans, clamped to the first and last times. For example,
        /// scans 100 at 10.0 and 110 at 11.0 with input 104 give (4*11 + 6*10)/10 = 10.4. The scan
        /// number is truncated to an int only for the floor search.
        /// </summary>
        public float GetRtFromMs1Sn(float ms1Sn) {
            if (ms1Sn <= Ms1ScanNumbers[0]) {
                return Ms1Rt[0];
            }
            else if (ms1Sn >= Ms1ScanNumbers[Ms1ScanNumbers.Length - 1]) {
                return Ms1Rt[Ms1Rt.Length -1];
            }
            else {
                int index = ArrayUtils.FloorIndex(Ms1ScanNumbers, (int)ms1Sn);
                int index1 = index;
                int index2 = index + 1;
                float sn1 = Ms1ScanNumbers[index1];
                float sn2 = Ms1ScanNumbers[index2];
                return ((ms1Sn - sn1) * Ms1Rt[index2] + (sn2 - ms1Sn) * Ms1Rt[index1]) / (sn2 - sn1);
            }
        }

        /// <summary>
        /// This is the inverse of the mixture B lookup. It interpolates linearly between the MS1
        /// scans bracketing bmix and clamps outside them, which requires Ms1MixtureB to be
        /// ascending. For example, B 20 at time 10 and B 30 at time 20 with input 25 give (5*20 +
        /// 5*10)/10 = 15.
        /// </summary>
        public float GetRtFromBmixture(float bmix) {
            if (bmix <= Ms1MixtureB[0]) {
                return Ms1Rt[0];
            } else if (bmix >= Ms1MixtureB[Ms1MixtureB.Length - 1]) {
                return Ms1Rt[Ms1Rt.Length - 1];
            } else {
                int index = ArrayUtils.FloorIndex(Ms1MixtureB, bmix);
                int index1 = index;
                int index2 = index + 1;
                float bmix1 = Ms1MixtureB[index1];
                float bmix2 = Ms1MixtureB[index2];
                return ((bmix - bmix1) * Ms1Rt[index2] + (bmix2 - bmix) * Ms1Rt[index1]) / (bmix2 - bmix1);
            }
        }
        #endregion

        #region --- Other Utility ---
        /// <summary>
        /// This returns the largest scan number over MS1, MS2 and the three sub-layers. SIM scan
        /// numbers are not part of this maximum.
        /// </summary>
        public int GetMaxScanNumber() {
            return ArrayUtils.Max(new int[] {
                    ArrayUtils.Max(this.Ms1ScanNumbers),
                    ArrayUtils.Max(this.Ms2ScanNumbers),
                    ArrayUtils.Max(this.Msms3D.ScanNumbers),
                    ArrayUtils.Max(this.PseudoMs3Full.ScanNumbers),
                    ArrayUtils.Max(this.PseudoMs3Fragment.ScanNumbers) });
        }
        #endregion
        
    }
}
