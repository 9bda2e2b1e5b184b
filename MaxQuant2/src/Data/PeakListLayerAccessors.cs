/*
 * Lazily loads and caches the per-layer peak-list data of PeakListLayer (counts, isotope clusters,
 * multiplets, calibration, intensity fractions, precursor and ion-count arrays) in plain, Sim and
 * Aif variants. Each accessor checks its backing field for null, or -1 for the peak counts, calls
 * the matching Read method on first use, and then returns the cached field. Peaks themselves are
 * not cached: each call seeks a shared BinaryReader to a stored byte offset and builds a new Peak.
 * The GetMz family loads or takes a Peak, copies its shape values into out parameters, runs
 * CalcAverageMz with calibration splines, and in most overloads disposes the peak. Match tables
 * and scan-info dictionaries are read and written as length-prefixed binary records, and each
 * Write method emits the layout its Read counterpart expects.
 */
namespace MaxQuant2.Data
{
    using BasicLib.Num;
    using BasicLib.Util;
    using MaxQuant2.Features;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Utils.Num;

    public partial class PeakListLayer
    {
        /// <summary>
        /// Builds a new dictionary on every access. It maps each Sim isotope cluster index to the
        /// tuples that PeakIndexToMsmsScanNumberAndPrecursorIndexSim holds for the cluster's member
        /// peaks, concatenated in member order. Clusters whose members have no entries are left
        /// out, and repeated tuples are kept. Example: cluster 4 with members {20, 21}, where only
        /// peak 20 maps to [(900, 1)], gives result[4] = [(900, 1)]. Callers that need the map
        /// repeatedly should keep the returned dictionary rather than read the property again.
        /// </summary>
        internal Dictionary<int, List<Tuple<int, byte>>> IsotopeClusterIndexToMsmsScanNumbersSim
        {
            get
            {
                if (IsotopeClustersSim == null)
                {
                    ReadIsotopeClustersSim();
                }
                // Taken once into a local; the loop below only reads from it.
                var peakIndexToMsms = PeakIndexToMsmsScanNumberAndPrecursorIndexSim;
                var result = new Dictionary<int, List<Tuple<int, byte>>>();
                for (int i = 0; i < IsotopeClustersSim.Length; i++)
                {
                    var members = IsotopeClustersSim[i].Members;
                    var list = new List<Tuple<int, byte>>();
                    // Member peaks without an entry are skipped rather than contributing an empty
                    // list.
                    foreach (int peakInd in members)
                    {
                        if (peakIndexToMsms.ContainsKey(peakInd))
                        {
                            List<Tuple<int, byte>> nuList = peakIndexToMsms[peakInd];
                            list.AddRange(nuList);
                        }
                    }
                    // Only clusters with at least one tuple get a key, so ContainsKey on the
                    // result also tells whether a cluster has any entries at all.
                    if (list.Count > 0)
                    {
                        result.Add(i, list);
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// The setter replaces the cached array. A later get returns that value without reading,
        /// and assigning null makes the next get call ReadAifParents again.
        /// </summary>
        internal int[] AifParentMultipletInds
        {
            get
            {
                if (aifParentMultipletInds == null)
                {
                    ReadAifParents();
                }
                return aifParentMultipletInds;
            }
            set
            {
                aifParentMultipletInds = value;
            }
        }
        /// <summary>
        /// The count comes from the loaded cluster array, so the first access loads all isotope
        /// clusters, not just a stored count.
        /// </summary>
        internal int IsotopeClusterCount
        {
            get
            {
                if (IsotopeClusters == null)
                {
                    ReadIsotopeClusters();
                }
                return IsotopeClusters.Length;
            }
        }

        internal int IsotopeClusterCountSim
        {
            get
            {
                if (IsotopeClustersSim == null)
                {
                    ReadIsotopeClustersSim();
                }
                return IsotopeClustersSim.Length;
            }
        }

        internal int IsotopeClusterCountAif
        {
            get
            {
                if (IsotopeClustersAif == null)
                {
                    ReadIsotopeClustersAif();
                }
                return IsotopeClustersAif.Length;
            }
        }

        /// <summary>
        /// Counts clusters whose Charge is above 1 by a full pass on each access. Example: charges
        /// {1, 2, 3, 1} give 2, and charges of 0 are not counted either.
        /// </summary>
        internal int IsotopeClusterCountChargeGreaterOne
        {
            get
            {
                if (IsotopeClusters == null)
                {
                    ReadIsotopeClusters();
                }
                int c = 0;
                foreach (var cl in IsotopeClusters)
                {
                    if (cl.Charge > 1)
                    {
                        c++;
                    }
                }
                return c;
            }
        }

        public int MultipletCount
        {
            get
            {
                if (Multiplets == null)
                {
                    ReadMultiplets();
                }
                return Multiplets.Length;
            }
        }

        internal int MultipletCountAif
        {
            get
            {
                if (MultipletsAif == null)
                {
                    ReadMultipletsAif();
                }
                return MultipletsAif.Length;
            }
        }

        /// <summary>
        /// Uses the lower-case multipletsSim field directly, which is the same backing field as the
        /// MultipletsSim property and GetMultipletSim.
        /// </summary>
        internal int MultipletCountSim
        {
            get
            {
                if (multipletsSim == null)
                {
                    ReadMultipletsSim();
                }
                return multipletsSim.Length;
            }
        }

        /// <summary>
        /// -1 marks a count not yet read. ReadPeakCount leaves the field unchanged when the count
        /// file is absent, so the property then returns -1 and checks for the file again on each
        /// access. ReadMsmsMatches, ReadMsmsMatchesMulti and ReadMsmsMatchesSim also assign
        /// peakCount from their own leading count, after which this property returns that value
        /// without opening the count file.
        /// </summary>
        public int PeakCount
        {
            get
            {
                if (peakCount == -1)
                {
                    ReadPeakCount();
                }
                return peakCount;
            }
        }

        /// <summary>
        /// Same -1 marker as PeakCount; a missing Sim count file keeps returning -1.
        /// </summary>
        public int PeakCountSim
        {
            get
            {
                if (peakCountSim == -1)
                {
                    ReadPeakCountSim();
                }
                return peakCountSim;
            }
        }

        /// <summary>
        /// Same -1 marker as PeakCount; a missing Aif count file keeps returning -1.
        /// </summary>
        public int PeakCountAif
        {
            get
            {
                if (peakCountAif == -1)
                {
                    ReadPeakCountAif();
                }
                return peakCountAif;
            }
        }

        /// <summary>
        /// The setter replaces the cached fit function; assigning null makes the next get call
        /// ReadMassErrorNorm.
        /// </summary>
        public AutocorrFitfunc MassErrorNormalization
        {
            get
            {
                if (massErrorNormalization == null)
                {
                    ReadMassErrorNorm();
                }
                return massErrorNormalization;
            }
            set
            {
                massErrorNormalization = value;
            }
        }

        /// <summary>
        /// Loads the calibration splines on first use and returns true as soon as any element has a
        /// positive Length. An empty array, or one whose elements all have Length 0, gives false.
        /// </summary>
        internal bool IsRecalibrated
        {
            get
            {
                if (mzCalibrationParams == null)
                {
                    ReadNormParams();
                }
                foreach (var c in mzCalibrationParams)
                {
                    if (c.Length > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// ReadVersion leaves version null when its file is missing, so the getter then returns
        /// null and tries the file again on the next call. The setter lets a value be cached
        /// without any file.
        /// </summary>
        public string Version
        {
            get
            {
                if (version == null)
                {
                    ReadVersion();
                }
                return version;
            }
            set
            {
                version = value;
            }
        }

        public double[] ScanDependentCalibration
        {
            get
            {
                if (scanDependentCalibration == null)
                {
                    ReadCalibration();
                }
                return scanDependentCalibration;
            }
        }

        /// <summary>
        /// Shares multipletsSim with MultipletCountSim and GetMultipletSim, so an array set here is
        /// what those members see and count.
        /// </summary>
        public Multiplet[] MultipletsSim
        {
            get
            {
                if (multipletsSim == null)
                {
                    ReadMultipletsSim();
                }
                return multipletsSim;
            }
            set
            {
                multipletsSim = value;
            }
        }

        public int[][] ChargePairs
        {
            get
            {
                if (chargePairs == null)
                {
                    ReadChargePairs();
                }
                return chargePairs;
            }
        }

        /// <summary>
        /// ReadIntensityCorrection serves both this and IntensityCorrectionRt. Each getter tests
        /// only its own field, so one getter can trigger the read while the other field is already
        /// set.
        /// </summary>
        public LinearInterpolator IntensityCorrectionMz
        {
            get
            {
                if (intensityCorrectionMz == null)
                {
                    ReadIntensityCorrection();
                }
                return intensityCorrectionMz;
            }
        }

        public LinearInterpolator IntensityCorrectionRt
        {
            get
            {
                if (intensityCorrectionRt == null)
                {
                    ReadIntensityCorrection();
                }
                return intensityCorrectionRt;
            }
        }

        /// <summary>
        /// IntensityFractionWindow, IntensityFractionTotal and BasePeakFraction all load through
        /// ReadIntensityFractions. Each one tests only its own field for null before calling it.
        /// </summary>
        public float[][] IntensityFractionWindow
        {
            get
            {
                if (IntensityFractionsWindow == null)
                {
                    ReadIntensityFractions();
                }
                return IntensityFractionsWindow;
            }
        }

        public float[][] IntensityFractionTotal
        {
            get
            {
                if (IntensityFractionsTotal == null)
                {
                    ReadIntensityFractions();
                }
                return IntensityFractionsTotal;
            }
        }

        public float[][] BasePeakFraction
        {
            get 
            {
                if (BasePeakFractions == null)
                {
                    ReadIntensityFractions();
                }
                return BasePeakFractions; 
            }
        }

        /// <summary>
        /// The three precursor-fraction getters share ReadRemainPrecursorFractions and each checks
        /// only its own backing field.
        /// </summary>
        public float[][] FractionIntensityBelowPrecursor
        {
            get
            {
                if (FractionsIntensityBelowPrecursor == null)
                {
                    ReadRemainPrecursorFractions();
                }
                return FractionsIntensityBelowPrecursor;
            }
        }

        public float[][] FractionPeakBelowPrecursor
        {
            get
            {
                if (FractionsPeakBelowPrecursor == null)
                {
                    ReadRemainPrecursorFractions();
                }
                return FractionsPeakBelowPrecursor;
            }
        }

        public float[][] FractionIntensityRemainPrecursor
        {
            get
            {
                if (FractionsIntensityRemainPrecursor == null)
                {
                    ReadRemainPrecursorFractions();
                }
                return FractionsIntensityRemainPrecursor;
            }
        }

        public float[] IntensityFractionMs
        {
            get 
            {
                if (IntensityFractionsMs == null)
                {
                    ReadIntensityFractionsMs();
                }
                return IntensityFractionsMs;
            }
        }

        /// <summary>
        /// This getter and the four Precursor getters after it load through ReadPrecursorData
        /// whenever their own field is null. GetMs2PrecursorData reads the same fields.
        /// </summary>
        public int[] PrecursorFullScanNumber
        {
            get
            {
                if (PrecursorFullScanNumbers == null)
                {
                    ReadPrecursorData();
                }
                return PrecursorFullScanNumbers;
            }
        }

        public float[][] PrecursorIntensity
        {
            get
            {
                if (PrecursorIntensities == null)
                {
                    ReadPrecursorData();
                }
                return PrecursorIntensities;
            }
        }

        public float[][] PrecursorApexFraction
        {
            get
            {
                if (PrecursorApexFractions == null)
                {
                    ReadPrecursorData();
                }
                return PrecursorApexFractions;
            }
        }

        public int[][] PrecursorApexOffset
        {
            get
            {
                if (PrecursorApexOffsets == null)
                {
                    ReadPrecursorData();
                }
                return PrecursorApexOffsets;
            }
        }

        public float[][] PrecursorApexOffsetTime
        {
            get
            {
                if (PrecursorApexOffsetsTime == null)
                {
                    ReadPrecursorData();
                }
                return PrecursorApexOffsetsTime;
            }
        }

        /// <summary>
        /// IonCountSim and IonCountFullScan are both filled by ReadIonCountData. They are indexed
        /// by peak index in CalculateIonCountSim and CalculateIonCountFullScan.
        /// </summary>
        public double[] IonCountSim
        {
            get
            {
                if (IonCountSims == null)
                {
                    ReadIonCountData();
                }
                return IonCountSims;
            }
        }

        public double[] IonCountFullScan
        {
            get
            {
                if (IonCountFullScans == null)
                {
                    ReadIonCountData();
                }
                return IonCountFullScans;
            }
        }

        /// <summary>
        /// Each call seeks the shared dataReader to the byte offset FilePos[index] and constructs a
        /// new Peak from the stream at that point. The position table and reader are opened on
        /// first use and kept, and index must lie within FilePos. The Peak constructor reads from
        /// wherever the stream stands, so the seek must come directly before it.
        /// </summary>
        public Peak GetPeak(int index)
        {
            if (FilePos == null)
            {
                ReadFilePos();
            }
            if (dataReader == null)
            {
                InitReader();
            }
            dataReader.BaseStream.Seek(FilePos[index], SeekOrigin.Begin);
            return new Peak(dataReader);
        }

        /// <summary>
        /// Same seek-then-construct pattern as GetPeak, using the Sim position table and
        /// dataReaderSim.
        /// </summary>
        public Peak GetPeakSim(int index)
        {
            if (FilePosSim == null)
            {
                ReadFilePosSim();
            }
            if (dataReaderSim == null)
            {
                InitReaderSim();
            }
            dataReaderSim.BaseStream.Seek(FilePosSim[index], SeekOrigin.Begin);
            return new Peak(dataReaderSim);
        }

        /// <summary>
        /// Same pattern as GetPeak, using the Aif position table. The reader is opened by
        /// InitReaderFull, which reads from dataPathAif.
        /// </summary>
        public Peak GetPeakAif(int index)
        {
            if (FilePosAif == null)
            {
                ReadFilePosAif();
            }
            if (dataReaderAif == null)
            {
                InitReaderFull();
            }
            dataReaderAif.BaseStream.Seek(FilePosAif[index], SeekOrigin.Begin);
            return new Peak(dataReaderAif);
        }

        /// <summary>
        /// The GetMz overloads differ in which out values they return and in whether the Peak is
        /// disposed afterwards. Index-based overloads load the peak themselves and dispose it. The
        /// Peak-based GetMz disposes the caller's peak, while GetMzNodispose leaves it open.
        /// </summary>
        public double GetMz(int peakIndex, CubicSpline[] mzCalibrationPar, out int npoints, out int firstScanInd, out int lastScanInd)
        {
            float fwhm;
            return GetMz(peakIndex, mzCalibrationPar, out npoints, out fwhm, out firstScanInd, out lastScanInd);
        }

        public double GetMz(Peak p, CubicSpline[] mzCalibrationPar, out int npoints)
        {
            float fwhm;
            return GetMz(p, mzCalibrationPar, out npoints, out fwhm);
        }

        public double GetMzNodispose(Peak p, CubicSpline[] mzCalibrationPar, out int npoints)
        {
            float fwhm;
            int firstScanInd, lastScanInd;
            return GetMzNodispose(p, mzCalibrationPar, out npoints, out fwhm, out firstScanInd, out lastScanInd);
        }

        /// <summary>
        /// Fwhm, Count and the scan range are copied before CalcAverageMz and Dispose, so every
        /// output is taken from the peak before it is released. npoints is the peak's Count.
        /// </summary>
        public double GetMz(int peakIndex, CubicSpline[] mzCalibrationPar, out int npoints, out float fwhm, out int firstScanInd, out int lastScanInd)
        {
            Peak p = GetPeak(peakIndex);
            fwhm = p.Fwhm;
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            double ret = p.CalcAverageMz(mzCalibrationPar);
            p.Dispose();
            return ret;
        }

        /// <summary>
        /// Disposes p even though the caller supplied it, so p must not be used after this call.
        /// Use GetMzNodispose to keep the peak usable.
        /// </summary>
        public double GetMz(Peak p, CubicSpline[] mzCalibrationPar, out int npoints, out float fwhm)
        {
            fwhm = p.Fwhm;
            npoints = p.Count;
            double ret = p.CalcAverageMz(mzCalibrationPar);
            p.Dispose();
            return ret;
        }

        /// <summary>
        /// Returns the same values as the disposing overloads but leaves p open, so the caller
        /// stays responsible for disposing it.
        /// </summary>
        public double GetMzNodispose(Peak p, CubicSpline[] mzCalibrationPar, out int npoints, out float fwhm, out int firstScanInd, out int lastScanInd)
        {
            fwhm = p.Fwhm;
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            return p.CalcAverageMz(mzCalibrationPar);
        }

        public double GetMzSim(int peakIndex, CubicSpline[] mzCalibrationPar, out int npoints)
        {
            float fwhm;
            int firstScanInd, lastScanInd;
            return GetMzSim(peakIndex, mzCalibrationPar, out npoints, out fwhm, out firstScanInd, out lastScanInd);
        }

        /// <summary>
        /// Same sequence as the index-based GetMz, reading the peak through GetPeakSim.
        /// </summary>
        public double GetMzSim(int peakIndex, CubicSpline[] mzCalibrationPar, out int npoints, out float fwhm, out int firstScanInd, out int lastScanInd)
        {
            Peak p = GetPeakSim(peakIndex);
            fwhm = p.Fwhm;
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            double ret = p.CalcAverageMz(mzCalibrationPar);
            p.Dispose();
            return ret;
        }

        /// <summary>
        /// Passes the mzCalibrationParams field as it currently stands. Unlike GetMzAif(int), this
        /// overload does not call ReadNormParams first.
        /// </summary>
        public double GetMzAif(int peakIndex, out int npoints)
        {
            float fwhm;
            int firstScanInd, lastScanInd;
            return GetMzAif(peakIndex, mzCalibrationParams, out npoints, out fwhm, out firstScanInd, out lastScanInd);
        }

        public double GetMzAif(int peakIndex, CubicSpline[] mzCalibrationPar, out int npoints)
        {
            float fwhm;
            int firstScanInd, lastScanInd;
            return GetMzAif(peakIndex, mzCalibrationPar, out npoints, out fwhm, out firstScanInd, out lastScanInd);
        }

        /// <summary>
        /// Same sequence as the index-based GetMz, reading the peak through GetPeakAif.
        /// </summary>
        public double GetMzAif(int peakIndex, CubicSpline[] mzCalibrationPar, out int npoints, out float fwhm, out int firstScanInd, out int lastScanInd)
        {
            Peak p = GetPeakAif(peakIndex);
            fwhm = p.Fwhm;
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            double ret = p.CalcAverageMz(mzCalibrationPar);
            p.Dispose();
            return ret;
        }

        /// <summary>
        /// Sums IonCountSim over the member peak indices of one Sim isotope cluster. Example:
        /// members {5, 6, 7} with ion counts 100, 250 and 50 give 400. A cluster with no members
        /// gives 0.
        /// </summary>
        public double CalculateIonCountSim(int isotopeId)
        {
            IsotopeCluster cl = GetIsotopeClusterSim(isotopeId);
            double result = 0;
            foreach (int index in cl.Members)
            {
                result += IonCountSim[index];
            }
            return result;
        }

        /// <summary>
        /// Same sum over the plain isotope cluster's members, read from IonCountFullScan.
        /// </summary>
        public double CalculateIonCountFullScan(int isotopeId)
        {
            IsotopeCluster cl = GetIsotopeCluster(isotopeId);
            double result = 0;
            foreach (int index in cl.Members)
            {
                result += IonCountFullScan[index];
            }
            return result;
        }

        /// <summary>
        /// Fills the outputs from the precursor arrays at row ind and slot precursor. Defaults are
        /// assigned first, so a missing data set or an out-of-range ind returns fullScanNumber -1,
        /// apexOffset 0 and NaN for the three floats. precursor is not checked against the inner
        /// array lengths.
        /// </summary>
        public void GetMs2PrecursorData(int ind, byte precursor, out int fullScanNumber, out float intensity, out float apexFraction, out int apexOffset, out float apexOffsetTime)
        {
            fullScanNumber = -1;
            intensity = float.NaN;
            apexFraction = float.NaN;
            apexOffset = 0;
            apexOffsetTime = float.NaN;
            // The null test is repeated: the first one triggers loading, and the second returns
            // the defaults when loading left the arrays null.
            if (PrecursorIntensities == null)
            {
                ReadPrecursorData();
            }
            if (PrecursorIntensities == null)
            {
                return;
            }
            // Only PrecursorIntensities is bounds-checked. The other precursor arrays are indexed
            // by the same ind, so they need at least as many rows.
            if (ind < 0 || (ind >= PrecursorIntensities.Length))
            {
                return;
            }
            fullScanNumber = PrecursorFullScanNumbers[ind];
            intensity = PrecursorIntensities[ind][precursor];
            apexFraction = PrecursorApexFractions[ind][precursor];
            apexOffset = PrecursorApexOffsets[ind][precursor];
            apexOffsetTime = PrecursorApexOffsetsTime[ind][precursor];
        }

        /// <summary>
        /// Discards npoints and the scan range and keeps only the CalcAverageMz result.
        /// </summary>
        private double GetMz(int peakIndex, CubicSpline[] mzCalibrationPar)
        {
            int a, b, c;
            return GetMz(peakIndex, mzCalibrationPar, out a, out b, out c);
        }

        private double GetMzAif(int peakIndex, CubicSpline[] mzCalibrationPar)
        {
            int npoints;
            return GetMzAif(peakIndex, mzCalibrationPar, out npoints);
        }

        private double GetMzSim(int peakIndex, CubicSpline[] mzCalibrationPar)
        {
            int npoints;
            return GetMzSim(peakIndex, mzCalibrationPar, out npoints);
        }

        /// <summary>
        /// Loads the calibration splines once per layer, then reuses them for every index-based
        /// lookup. The same pattern serves GetMzAif(int) and GetMzSim(int) below.
        /// </summary>
        public double GetMz(int peakIndex)
        {
            if (mzCalibrationParams == null)
            {
                ReadNormParams();
            }
            return GetMz(peakIndex, mzCalibrationParams);
        }

        public double GetMzAif(int peakIndex)
        {
            if (mzCalibrationParams == null)
            {
                ReadNormParams();
            }
            return GetMzAif(peakIndex, mzCalibrationParams);
        }

        public double GetMzSim(int peakIndex)
        {
            if (mzCalibrationParams == null)
            {
                ReadNormParams();
            }
            return GetMzSim(peakIndex, mzCalibrationParams);
        }

        /// <summary>
        /// Builds a histogram of multiplet charges, where ret[z] counts the multiplets with charge
        /// z for z from 0 to maxCharge. Every GetMultipletCharge value must lie in that range, or
        /// the indexing throws IndexOutOfRangeException. Example: maxCharge 3 and charges {2, 2, 3}
        /// give [0, 0, 2, 1].
        /// </summary>
        internal int[] GetMultipletCountByCharge(int maxCharge)
        {
            if (Multiplets == null)
            {
                ReadMultiplets();
            }
            var ret = new int[maxCharge + 1];
            for (int i = 0; i < Multiplets.Length; i++)
            {
                ret[GetMultipletCharge(i)] += 1;
            }
            return ret;
        }

        /// <summary>
        /// A negative index returns null without touching the array, so -1 can stand for no
        /// cluster. An index at or past the array length throws.
        /// </summary>
        public IsotopeCluster GetIsotopeCluster(int index)
        {
            if (IsotopeClusters == null)
            {
                ReadIsotopeClusters();
            }
            return index < 0 ? null : IsotopeClusters[index];
        }

        public IsotopeCluster GetIsotopeClusterSim(int index)
        {
            if (IsotopeClustersSim == null)
            {
                ReadIsotopeClustersSim();
            }
            return index < 0 ? null : IsotopeClustersSim[index];
        }

        public IsotopeCluster GetIsotopeClusterAif(int index)
        {
            if (IsotopeClustersAif == null)
            {
                ReadIsotopeClustersAif();
            }
            return index < 0 ? null : IsotopeClustersAif[index];
        }

        /// <summary>
        /// Follows the same null-for-negative rule as GetIsotopeCluster, as do the Aif and Sim
        /// variants.
        /// </summary>
        public Multiplet GetMultiplet(int index)
        {
            if (Multiplets == null)
            {
                ReadMultiplets();
            }
            return index < 0 ? null : Multiplets[index];
        }

        public Multiplet GetMultipletAif(int index)
        {
            if (MultipletsAif == null)
            {
                ReadMultipletsAif();
            }
            return index < 0 ? null : MultipletsAif[index];
        }

        public Multiplet GetMultipletSim(int index)
        {
            if (multipletsSim == null)
            {
                ReadMultipletsSim();
            }
            return index < 0 ? null : multipletsSim[index];
        }

        /// <summary>
        /// The reader stays open in dataReader for all later GetPeak calls and is not closed here.
        /// </summary>
        private void InitReader()
        {
            dataReader = FileUtils.GetBinaryReader(dataPath);
        }

        private void InitReaderSim()
        {
            dataReaderSim = FileUtils.GetBinaryReader(dataPathSim);
        }

        private void InitReaderFull()
        {
            dataReaderAif = FileUtils.GetBinaryReader(dataPathAif);
        }

        /// <summary>
        /// The count file holds one Int32 at its start. When the file is missing, peakCount keeps
        /// its -1 marker.
        /// </summary>
        private void ReadPeakCount()
        {
            if (!File.Exists(countPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(countPath);
            peakCount = r.ReadInt32();
            r.Close();
        }

        private void ReadPeakCountSim()
        {
            if (!File.Exists(countPathSim))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(countPathSim);
            peakCountSim = r.ReadInt32();
            r.Close();
        }

        private void ReadPeakCountAif()
        {
            if (!File.Exists(countPathAif))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(countPathAif);
            peakCountAif = r.ReadInt32();
            r.Close();
        }

        /// <summary>
        /// BinaryReader.ReadString expects a length-prefixed string, as produced by
        /// BinaryWriter.Write(string).
        /// </summary>
        private void ReadVersion()
        {
            if (!File.Exists(versionPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(versionPath);
            version = r.ReadString();
            r.Close();
        }

        /// <summary>
        /// Format: an Int32 entry count, then for each entry an Int32 length followed by that many
        /// Int32 values. A length of 0 or less leaves that entry null rather than an empty array.
        /// The leading count is also stored in peakCount.
        /// </summary>
        internal void ReadMsmsMatches()
        {
            if (!File.Exists(msmsMatchesPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(msmsMatchesPath);
            peakCount = r.ReadInt32();
            MsmsMatches = new int[peakCount][];
            for (int i = 0; i < peakCount; i++)
            {
                int len = r.ReadInt32();
                if (len > 0)
                {
                    int[] nu = new int[len];
                    for (int j = 0; j < len; j++)
                    {
                        nu[j] = r.ReadInt32();
                    }
                    MsmsMatches[i] = nu;
                }
            }
            r.Close();
        }

        /// <summary>
        /// The file has two sections under one leading count. First come the length-prefixed int
        /// arrays for MsmsMatchesMultiplet, then, with no second count, the length-prefixed byte
        /// arrays for MsmsMatchesMultipletPrec. Both arrays get peakCount entries.
        /// </summary>
        internal void ReadMsmsMatchesMulti()
        {
            if (!File.Exists(msmsMatchesMultiPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(msmsMatchesMultiPath);
            peakCount = r.ReadInt32();
            MsmsMatchesMultiplet = new int[peakCount][];
            for (int i = 0; i < peakCount; i++)
            {
                int len = r.ReadInt32();
                if (len > 0)
                {
                    int[] nu = new int[len];
                    for (int j = 0; j < len; j++)
                    {
                        nu[j] = r.ReadInt32();
                    }
                    MsmsMatchesMultiplet[i] = nu;
                }
            }
            // The second section reuses peakCount from the header, so it must hold exactly as many
            // records as the first.
            MsmsMatchesMultipletPrec = new byte[peakCount][];
            for (int i = 0; i < peakCount; i++)
            {
                int len = r.ReadInt32();
                if (len > 0)
                {
                    byte[] nu = new byte[len];
                    for (int j = 0; j < len; j++)
                    {
                        nu[j] = r.ReadByte();
                    }
                    MsmsMatchesMultipletPrec[i] = nu;
                }
            }
            r.Close();
        }

        /// <summary>
        /// Writes the layout ReadMsmsMatchesMulti reads. Only MsmsMatchesMultiplet's length is
        /// written, so MsmsMatchesMultipletPrec must have the same number of entries for the second
        /// section to read back aligned. Null and empty entries are both written as length 0 and
        /// come back as null.
        /// </summary>
        public void WriteMsmsMatchesMulti()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(msmsMatchesMultiPath);
            w.Write(MsmsMatchesMultiplet.Length);
            foreach (var arr in MsmsMatchesMultiplet)
            {
                if (arr == null || arr.Length == 0)
                {
                    w.Write(0);
                }
                else
                {
                    w.Write(arr.Length);
                    foreach (var x in arr)
                    {
                        // x is an int here, so Write emits four bytes matching ReadInt32.
                        w.Write(x);
                    }
                }
            }
            foreach (var arr in MsmsMatchesMultipletPrec)
            {
                if (arr == null || arr.Length == 0)
                {
                    w.Write(0);
                }
                else
                {
                    w.Write(arr.Length);
                    foreach (var x in arr)
                    {
                        // x is a byte here, so Write emits a single byte matching ReadByte.
                        w.Write(x);
                    }
                }
            }
            w.Close();
        }

        internal void ReadMsmsMatchesSim()
        {
            if (!File.Exists(msmsMatchesPathSim))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(msmsMatchesPathSim);
            peakCount = r.ReadInt32();
            MsmsMatchesSim = new int[peakCount][];
            for (int i = 0; i < peakCount; i++)
            {
                int len = r.ReadInt32();
                if (len > 0)
                {
                    int[] nu = new int[len];
                    for (int j = 0; j < len; j++)
                    {
                        nu[j] = r.ReadInt32();
                    }
                    MsmsMatchesSim[i] = nu;
                }
            }
            r.Close();
        }

        /// <summary>
        /// Record format: an Int32 count, then for each record an Int32 key followed by a jagged
        /// array read by Read2DInt32Array. A repeated key makes Dictionary.Add throw
        /// ArgumentException, so the file must hold each key once.
        /// </summary>
        internal void ReadScanInfoMulti()
        {
            if (!File.Exists(scanInfoPathMulti))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(scanInfoPathMulti);
            // A fresh dictionary replaces any earlier one, so reading discards entries added in
            // memory since the last write.
            msmsScanNumberToMultipletInfo = new Dictionary<int, int[][]>();
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int a = r.ReadInt32();
                int[][] b = r.Read2DInt32Array();
                msmsScanNumberToMultipletInfo.Add(a, b);
            }
            r.Close();
        }

        /// <summary>
        /// Writes the count, then each key followed by its jagged array through the Write
        /// extension, matching what ReadScanInfoMulti expects.
        /// </summary>
        public void WriteScanInfoMulti()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(scanInfoPathMulti);
            w.Write(msmsScanNumberToMultipletInfo.Count);
            foreach (var key in msmsScanNumberToMultipletInfo.GetKeys())
            {
                w.Write(key);
                msmsScanNumberToMultipletInfo[key].Write(w);
            }
            w.Close();
        }

        /// <summary>
        /// Same layout and duplicate-key rule as ReadScanInfoMulti, for the Sim dictionary.
        /// </summary>
        private void ReadScanInfoMultiSim()
        {
            if (!File.Exists(scanInfoPathMultiSim))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(scanInfoPathMultiSim);
            msmsScanNumberToMultipletInfoSim = new Dictionary<int, int[][]>();
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int a = r.ReadInt32();
                int[][] b = r.Read2DInt32Array();
                msmsScanNumberToMultipletInfoSim.Add(a, b);
            }
            r.Close();
        }

        public void WriteScanInfoMultiSim()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(scanInfoPathMultiSim);
            w.Write(msmsScanNumberToMultipletInfoSim.Count);
            foreach (var key in msmsScanNumberToMultipletInfoSim.GetKeys())
            {
                w.Write(key);
                msmsScanNumberToMultipletInfoSim[key].Write(w);
            }
            w.Close();
        }

        /// <summary>
        /// Same record layout as ReadScanInfoMulti, except each value is a flat Int32 array read by
        /// ReadInt32Array.
        /// </summary>
        private void ReadScanInfoIso()
        {
            if (!File.Exists(scanInfoPathIso))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(scanInfoPathIso);
            msmsScanNumberToIsotopeIndex = new Dictionary<int, int[]>();
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int a = r.ReadInt32();
                int[] b = r.ReadInt32Array();
                msmsScanNumberToIsotopeIndex.Add(a, b);
            }
            r.Close();
        }

        /// <summary>
        /// Writes the count first, then for each key the key and its array, matching
        /// ReadScanInfoIso.
        /// </summary>
        public void WriteScanInfoIso()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(scanInfoPathIso);
            w.Write(msmsScanNumberToIsotopeIndex.Count);
            foreach (int key in msmsScanNumberToIsotopeIndex.GetKeys())
            {
                w.Write(key);
                int[] arr = msmsScanNumberToIsotopeIndex[key];
                arr.Write(w);
            }
            w.Close();
        }

        /// <summary>
        /// Flat-array layout as in ReadScanInfoIso, filling msmsScanNumberToPeakIndex.
        /// </summary>
        private void ReadScanInfoPeak()
        {
            if (!File.Exists(scanInfoPathPeak))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(scanInfoPathPeak);
            msmsScanNumberToPeakIndex = new Dictionary<int, int[]>();
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int a = r.ReadInt32();
                int[] b = r.ReadInt32Array();
                msmsScanNumberToPeakIndex.Add(a, b);
            }
            r.Close();
        }

        /// <summary>
        /// Mirrors ReadScanInfoPeak: the count, then each key followed by its flat array.
        /// </summary>
        public void WriteScanInfoPeak()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(scanInfoPathPeak);
            w.Write(msmsScanNumberToPeakIndex.Count);
            foreach (int key in msmsScanNumberToPeakIndex.GetKeys())
            {
                w.Write(key);
                int[] arr = msmsScanNumberToPeakIndex[key];
                arr.Write(w);
            }
            w.Close();
        }

        /// <summary>
        /// Sim counterpart of ReadScanInfoPeak, with the same layout and duplicate-key rule.
        /// </summary>
        private void ReadScanInfoPeakSim()
        {
            if (!File.Exists(scanInfoPathPeakSim))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(scanInfoPathPeakSim);
            msmsScanNumberToPeakIndexSim = new Dictionary<int, int[]>();
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int a = r.ReadInt32();
                int[] b = r.ReadInt32Array();
                msmsScanNumberToPeakIndexSim.Add(a, b);
            }
            r.Close();
        }

        public void WriteScanInfoPeakSim()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(scanInfoPathPeakSim);
            w.Write(msmsScanNumberToPeakIndexSim.Count);
            foreach (int key in msmsScanNumberToPeakIndexSim.GetKeys())
            {
                w.Write(key);
                int[] arr = msmsScanNumberToPeakIndexSim[key];
                arr.Write(w);
            }
            w.Close();
        }

        /// <summary>
        /// Sim counterpart of ReadScanInfoIso, filling msmsScanNumberToIsotopeIndexSim.
        /// </summary>
        private void ReadScanInfoIsoSim()
        {
            if (!File.Exists(scanInfoPathIsoSim))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(scanInfoPathIsoSim);
            msmsScanNumberToIsotopeIndexSim = new Dictionary<int, int[]>();
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int a = r.ReadInt32();
                int[] b = r.ReadInt32Array();
                msmsScanNumberToIsotopeIndexSim.Add(a, b);
            }
            r.Close();
        }

        public void WriteScanInfoIsoSim()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(scanInfoPathIsoSim);
            w.Write(msmsScanNumberToIsotopeIndexSim.Count);
            foreach (int key in msmsScanNumberToIsotopeIndexSim.GetKeys())
            {
                w.Write(key);
                int[] arr = msmsScanNumberToIsotopeIndexSim[key];
                arr.Write(w);
            }
            w.Close();
        }

        /// <summary>
        /// Reads an Int32 count followed by that many Int32 values into ms2ScanNumbers. A missing
        /// file leaves the field as it was.
        /// </summary>
        private void ReadScanNumber()
        {
            if (!File.Exists(scanNumberPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(scanNumberPath);
            int count = r.ReadInt32();
            ms2ScanNumbers = new int[count];
            for (int i = 0; i < ms2ScanNumbers.Length; i++)
            {
                ms2ScanNumbers[i] = r.ReadInt32();
            }
            r.Close();
        }
    }
}
