namespace MaxQuant2.Data
{
    using BasicLib.Data;
    using BasicLib.Num;
    using BasicLib.Util;
    using Features;
    using MaxQuant2.Basic;
    using MsLib.Mol;
    using Rawfiles;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Utils.Num;

    /// <summary>
    /// A storage container for an LC-MS/MS run/peak list which has separate LCMS device specific subcontainers as field.
    /// Those store LCMS device specific element like peptide match indices.
    /// </summary>
    public class PeakListLayerLcmsRunType
    {
        #region Fields
        private readonly LcmsRunType lcmsRunType;
        private readonly PeakListLayer peakListLayer;
        /// <summary>
        /// Shared reader over the peak data file at dataPath; opened lazily by InitReader,
        /// repositioned by GetPeak and ReadPeaks, and closed in Dispose.
        /// </summary>
        internal BinaryReader dataReader;
        internal string basePath;
        internal string dataPath;
        /// <summary>
        /// Paths of the persisted parts: the per-peak ones derive from peaksPath, the per-run ones
        /// (multiplets, quartiles, MS/MS matches) from basePath; all are fixed in the constructor.
        /// </summary>
        private string quartilePath;
        private string isotopeClusterPath;
        private readonly String classname;
        private readonly string centerMzPath;
        private readonly string intensityPath;
        private readonly string minTimesPath;
        private readonly string maxTimesPath;
        private readonly string isotopeClusterIndicesPath;
        private readonly string filePosPath;
        private readonly string countPath;
        private readonly string multipletPath;
        private readonly string scanInfoPathIso;
        private readonly string scanInfoPathPeak;
        private readonly string scanInfoPathMulti;
        private readonly string msmsMatchesPath;
        private float[] rt;
        private float[] rtCorrected;
        private int[] scanNumbers;
        private Multiplet[] multiplets;
        /// <summary>
        /// Keyed by MS/MS scan number; each array is indexed by precursor slot and holds a peak
        /// index, with -1 filling slots no peak matched.
        /// </summary>
        private Dictionary<int, int[]> msmsScanNumberToPeakIndex;
        /// <summary>
        /// Same layout as msmsScanNumberToPeakIndex but holding isotope cluster indices taken from
        /// IsotopeClusterIndices.
        /// </summary>
        private Dictionary<int, int[]> msmsScanNumberToIsotopeIndex;
        /// <summary>
        /// Per scan number and precursor slot, a {multiplet index, cluster position in the
        /// multiplet, isotope position} triple, or an empty array for unmatched slots.
        /// </summary>
        private Dictionary<int, int[][]> msmsScanNumberToMultipletInfo;

        /// <summary>
        /// -1 means the peak count has not been loaded; Count reads it from the count file on
        /// demand, while SetIndexData and ReadMsmsMatches set it directly.
        /// </summary>
        private int count = -1;
        #endregion

        /// <summary>
        /// Builds every file path up front and does no I/O. Per-peak arrays use peaksPath + suffix
        /// + extension (for example the m/z centers go to peaksPath + "_cmz" + extension), while
        /// multiplets, quartiles and MS/MS matches use basePath + suffix + extension, so two
        /// instances with different extensions read and write different files.
        /// </summary>
        public PeakListLayerLcmsRunType(PeakListLayer peakListLayer, LcmsRunType lcmsRunType, string basePath, string peaksPath, string extension)
        {
            this.peakListLayer = peakListLayer;
            classname = "PeakList_" + extension;
            dataPath = peaksPath + extension;
            this.lcmsRunType = lcmsRunType;
            this.basePath = basePath;
            centerMzPath = peaksPath + "_cmz" + extension;
            intensityPath = peaksPath + "_int" + extension;
            minTimesPath = peaksPath + "_mint" + extension;
            maxTimesPath = peaksPath + "_maxt" + extension;
            isotopeClusterIndicesPath = peaksPath + "_icl" + extension;
            filePosPath = peaksPath + "_filepos" + extension;
            countPath = peaksPath + "_count" + extension;
            isotopeClusterPath = peaksPath + "_iso" + extension;
            multipletPath = basePath + ".sil" + extension;
            quartilePath = basePath + ".quart" + extension;
            scanInfoPathIso = peaksPath + "_scaninfoi" + extension;
            scanInfoPathPeak = peaksPath + "_scaninfop" + extension;
            scanInfoPathMulti = peaksPath + "_scaninfos" + extension;
            msmsMatchesPath = basePath + ".msmsmat" + extension;
            // Null is what the null-guarded Write methods treat as nothing to save and what the
            // lookups treat as not yet loaded.
            MsmsMatches = null;
            MsmsMatchesMultiplet = null;
            MsmsMatchesMultipletPrec = null;
            msmsScanNumberToIsotopeIndex = null;
            msmsScanNumberToMultipletInfo = null;
            msmsScanNumberToPeakIndex = null;
        }

        #region Clear
        /// <summary>
        /// Drops every cached array and dictionary, disposing isotope clusters, multiplets and
        /// interpolators, and closes the shared data reader. It also nulls dataPath,
        /// isotopeClusterPath and quartilePath, so lazy reads that depend on those paths can no
        /// longer locate their files afterwards.
        /// </summary>
        public void Dispose()
        {
            if (MsmsMatches != null)
            {
                for (int i = 0; i < MsmsMatches.Length; i++)
                {
                    MsmsMatches[i] = null;
                }
                MsmsMatches = null;
            }
            if (MsmsMatchesMultiplet != null)
            {
                for (int i = 0; i < MsmsMatchesMultiplet.Length; i++)
                {
                    MsmsMatchesMultiplet[i] = null;
                }
                MsmsMatchesMultiplet = null;
            }
            if (MsmsMatchesMultipletPrec != null)
            {
                for (int i = 0; i < MsmsMatchesMultipletPrec.Length; i++)
                {
                    MsmsMatchesMultipletPrec[i] = null;
                }
                MsmsMatchesMultipletPrec = null;
            }
            if (IsotopeClusters != null)
                for (int i = 0; i < IsotopeClusters.Length; i++)
                    if (IsotopeClusters[i] != null)
                    {
                        IsotopeClusters[i].Dispose();
                        IsotopeClusters[i] = null;
                    }
            IsotopeClusters = null;
            if (multiplets != null)
                for (int i = 0; i < multiplets.Length; i++)
                    if (multiplets[i] != null)
                    {
                        multiplets[i].Dispose();
                        multiplets[i] = null;
                    }
            multiplets = null;
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
            CenterMz = null;
            Intensities = null;
            MinTimes = null;
            MaxTimes = null;
            FilePos = null;
            IsotopeClusterIndices = null;
            IsotopeClusters = null;
            Multiplets = null;
            dataPath = null;
            isotopeClusterPath = null;
            quartilePath = null;
            rt = null; rtCorrected = null;
            if (Medians10 != null)
            {
                foreach (int key in Medians10.GetKeys().Where(key => Medians10[key] != null))
                {
                    Medians10[key].Dispose();
                    Medians10[key] = null;
                }
                Medians10.Clear();
                Medians10 = null;
            }
            if (Medians20 != null)
            {
                foreach (int key in Medians20.GetKeys().Where(key => Medians20[key] != null))
                {
                    Medians20[key].Dispose();
                    Medians20[key] = null;
                }
                Medians20.Clear();
                Medians20 = null;
            }
            if (Medians21 != null)
            {
                foreach (int key in Medians21.GetKeys().Where(key => Medians21[key] != null))
                {
                    Medians21[key].Dispose();
                    Medians21[key] = null;
                }
                Medians21.Clear();
                Medians21 = null;
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Parallel to the peak arrays: the isotope cluster each peak belongs to, negative when it
        /// belongs to none (SetMsmsPeakMatches leaves such peaks out of the isotope lookup).
        /// </summary>
        public int[] IsotopeClusterIndices { get; set; }
        /// <summary>
        /// Byte offset of each peak's record in the data file, used by GetPeak to seek. Write2
        /// releases it after saving, and GetPeak reloads it from disk when needed.
        /// </summary>
        public long[] FilePos { get; set; }
        public IsotopeCluster[] IsotopeClusters { get; set; }
        public int[][] IsotopeClusterIdsByCharge { get; set; }
        public double[] CenterMz { get; internal set; }
        public float[] Intensities { get; internal set; }
        public float[] MinTimes { get; set; }
        public float[] MaxTimes { get; set; }
        /// <summary>
        /// Indexed by peak: the MS/MS indices matched to that peak, or null when none;
        /// SetMsmsPeakMatches converts them to scan numbers through the raw file layer.
        /// </summary>
        internal int[][] MsmsMatches { get; private set; }
        internal int[][] MsmsMatchesMultiplet { get; private set; }
        internal byte[][] MsmsMatchesMultipletPrec { get; private set; }
        /// <summary>
        /// Rebuilt on every access by combining, for each cluster, the (scan number, precursor
        /// slot) pairs of all its member peaks. Clusters whose members have no MS/MS are left out.
        /// Example: cluster 5 with members 10 and 11, where peak 10 matched scan 300 at slot 0 and
        /// peak 11 scan 301 at slot 1, gives 5 → [(300,0),(301,1)].
        /// </summary>
        internal Dictionary<int, List<Tuple<int, byte>>> IsotopeClusterIndexToMsmsScanNumbers
        {
            get
            {
                if (IsotopeClusters == null)
                    ReadIsotopeClusters();
                var peakIndToMsms = PeakIndexToMsmsScanNumberAndPrecursorIndex;
                var isoIndToMsms = new Dictionary<int, List<Tuple<int, byte>>>();
                for (var i = 0; i < IsotopeClusters.Length; i++)
                {
                    var members = IsotopeClusters[i].Members;
                    var scanNumberAndPrecursorIndices = new List<Tuple<int, byte>>();
                    foreach (var member in members)
                        if (peakIndToMsms.ContainsKey(member))
                        {
                            var scanNumberAndPrecursorIndex = peakIndToMsms[member];
                            scanNumberAndPrecursorIndices.AddRange(scanNumberAndPrecursorIndex);
                        }
                    if (scanNumberAndPrecursorIndices.Count > 0) isoIndToMsms.Add(i, scanNumberAndPrecursorIndices);
                }
                return isoIndToMsms;
            }
        }
        /// <summary>
        /// Inverts msmsScanNumberToPeakIndex into peak index → (scan number, precursor slot) pairs,
        /// dropping the -1 placeholders. The slot is the position in the per-scan array cast to
        /// byte, e.g. scan 300 with array [-1, 42] yields 42 → [(300, 1)].
        /// </summary>
        private Dictionary<int, List<Tuple<int, byte>>> PeakIndexToMsmsScanNumberAndPrecursorIndex
        {
            get
            {
                if (msmsScanNumberToPeakIndex == null) ReadScanInfoPeak();
                var dict = new Dictionary<int, List<Tuple<int, byte>>>();
                foreach (var scanNumber in msmsScanNumberToPeakIndex.Keys)
                {
                    var indices = msmsScanNumberToPeakIndex[scanNumber];
                    for (var i = 0; i < indices.Length; i++)
                    {
                        var peakIndex = indices[i];
                        if (peakIndex != -1)
                            if (!dict.ContainsKey(peakIndex))
                                dict.Add(peakIndex,
                                    new List<Tuple<int, byte>>());
                        if (peakIndex != -1) dict[peakIndex].Add(new Tuple<int, byte>(scanNumber, (byte)i));
                    }
                }
                return dict;
            }
        }
        /// <summary>
        /// Interpolators keyed by an int, saved to and loaded from the quartile file as a group
        /// with Medians20 and Medians21; GetRatioNorm10 passes this one to
        /// ReQuantification.GetRatioNorm.
        /// </summary>
        public Dictionary<int, BasicLib.Num.LinearInterpolator> Medians10 { get; set; }

        public Dictionary<int, BasicLib.Num.LinearInterpolator> Medians20 { get; set; }

        public Dictionary<int, BasicLib.Num.LinearInterpolator> Medians21 { get; set; }
        #endregion

        #region Read/write
        /// <summary>
        /// Saves the MS/MS match file and the three scan-number lookups; for AllIonFragmentation
        /// runs nothing is written. Each writer returns without creating a file when its data is
        /// null, so this can run before SetMsmsPeakMatches has filled anything.
        /// </summary>
        public void Write1(LcmsRunType lcmsRunType, BasicGroupParams param, RawFileLayer rawFile)
        {
            if (lcmsRunType == LcmsRunType.AllIonFragmentation) return;
            WriteMsmsMatches();
            WriteScanInfoIso();
            WriteScanInfoPeak();
            WriteScanInfoMulti();
        }

        /// <summary>
        /// Saves the per-peak index arrays and the peak count. WriteCount takes the count from
        /// CenterMz.Length, so CenterMz must be set; FilePos is released afterwards and GetPeak
        /// reloads it from the file on demand.
        /// </summary>
        public void Write2(RawFileLayer rawFile, String name, BasicGroupParams param)
        {
            Logger.Debug(classname, "WriteMinTimes " + name);
            WriteMinTimes();
            Logger.Debug(classname, "WriteMaxTimes " + name);
            WriteMaxTimes();
            Logger.Debug(classname, "WriteFilePos " + name);
            WriteFilePos();
            Logger.Debug(classname, "WriteCenterMz " + name);
            WriteCenterMz();
            Logger.Debug(classname, "WriteIntensities " + name);
            WriteIntensities();
            Logger.Debug(classname, "WriteCount " + name);
            WriteCount();
            FilePos = null;
        }

        /// <summary>
        /// Installs per-peak arrays built elsewhere; they are expected to be parallel, one entry
        /// per peak, and the peak count is taken from centerMz1.
        /// </summary>
        internal void SetIndexData(double[] centerMz1, float[] intensities1, float[] minTimes1, float[] maxTimes1, long[] filePos1)
        {
            count = centerMz1.Length;
            CenterMz = centerMz1;
            Intensities = intensities1;
            MinTimes = minTimes1;
            MaxTimes = maxTimes1;
            FilePos = filePos1;
        }

        private void InitReader()
        {
            // Opened once and reused by every later GetPeak and ReadPeaks call until Dispose
            // closes it.
            dataReader = FileUtils.GetBinaryReader(dataPath);
        }

        internal void ReadFilePos()
        {
            // Like the other per-peak readers, returns silently when the file is missing and
            // leaves the property null.
            if (!File.Exists(filePosPath)) return;
            var reader = FileUtils.GetBinaryReader(filePosPath);
            FilePos = FileUtils.ReadInt64Array(reader);
            reader.Close();
        }

        public void WriteFilePos()
        {
            var writer = FileUtils.GetBinaryWriter(filePosPath);
            FileUtils.Write(FilePos, writer);
            writer.Close();
        }

        private void ReadCount()
        {
            if (!File.Exists(countPath)) return;
            var reader = FileUtils.GetBinaryReader(countPath);
            count = reader.ReadInt32();
            reader.Close();
        }

        public void WriteCount()
        {
            var writer = FileUtils.GetBinaryWriter(countPath);
            writer.Write(CenterMz.Length);
            writer.Close();
        }

        /// <summary>
        /// Lazy peak count. If the count file is missing, count stays -1 and is returned as such,
        /// so loops bounded by Count, such as those in GetPeaksInRectangle and ReadPeaks, run zero
        /// times.
        /// </summary>
        public int Count
        {
            get
            {
                if (count == -1) ReadCount();
                return count;
            }
        }

        internal void ReadMinTimes()
        {
            if (!File.Exists(minTimesPath)) return;
            var reader = FileUtils.GetBinaryReader(minTimesPath);
            MinTimes = FileUtils.ReadFloatArray(reader);
            reader.Close();
        }

        public void WriteMinTimes()
        {
            var writer = FileUtils.GetBinaryWriter(minTimesPath);
            FileUtils.Write(MinTimes, writer);
            writer.Close();
        }

        internal void ReadMaxTimes()
        {
            if (!File.Exists(maxTimesPath)) return;
            var reader = FileUtils.GetBinaryReader(maxTimesPath);
            MaxTimes = FileUtils.ReadFloatArray(reader);
            reader.Close();
        }

        public void WriteMaxTimes()
        {
            var writer = FileUtils.GetBinaryWriter(maxTimesPath);
            FileUtils.Write(MaxTimes, writer);
            writer.Close();
        }

        internal void ReadCenterMz()
        {
            if (!File.Exists(centerMzPath)) return;
            var reader = FileUtils.GetBinaryReader(centerMzPath);
            CenterMz = FileUtils.ReadDoubleArray(reader);
            reader.Close();
        }

        public void WriteCenterMz()
        {
            var writer = FileUtils.GetBinaryWriter(centerMzPath);
            FileUtils.Write(CenterMz, writer);
            writer.Close();
        }

        internal void ReadIntensities()
        {
            if (!File.Exists(intensityPath)) return;
            var reader = FileUtils.GetBinaryReader(intensityPath);
            Intensities = FileUtils.ReadFloatArray(reader);
            reader.Close();
        }

        public void WriteIntensities()
        {
            var writer = FileUtils.GetBinaryWriter(intensityPath);
            FileUtils.Write(Intensities, writer);
            writer.Close();
        }

        /// <summary>
        /// Loads offsets and opens the data reader on first use, then seeks to the record of peak
        /// index and lets the Peak constructor read it. Every call moves the shared reader's
        /// position; the GetMz overloads dispose the returned peak after use.
        /// </summary>
        public Peak GetPeak(int index)
        {
            if (FilePos == null) ReadFilePos();
            if (dataReader == null) InitReader();
            dataReader.BaseStream.Seek(FilePos[index], SeekOrigin.Begin);
            return new Peak(dataReader);
        }

        /// <summary>
        /// Uses the calibration parameters currently held by peakListLayer without loading them;
        /// GetMz(int) is the overload that loads them first.
        /// </summary>
        public double GetMz(int peakIndex, out int npoints)
        {
            float fwhm;
            return GetMz(peakIndex, peakListLayer.mzCalibrationParams, out npoints, out fwhm);
        }

        public double GetMz(int peakIndex, CubicSpline[] mzCalibrationPar, out int npoints)
        {
            float fwhm;
            return GetMz(peakIndex, mzCalibrationPar, out npoints, out fwhm);
        }

        /// <summary>
        /// Reads the peak, takes its FWHM and point count, computes its average m/z through
        /// CalcAverageMz with the given calibration splines, and disposes the peak before
        /// returning.
        /// </summary>
        public double GetMz(int peakIndex, CubicSpline[] mzCalibrationPar, out int npoints, out float fwhm)
        {
            var p = GetPeak(peakIndex);
            fwhm = p.Fwhm;
            npoints = p.Count;
            var mz = p.CalcAverageMz(mzCalibrationPar);
            p.Dispose();
            return mz;
        }

        public double GetMz(int peakIndex, CubicSpline[] mzCalibrationPar, out int npoints, out int firstScanInd, out int lastScanInd)
        {
            float fwhm;
            return GetMz(peakIndex, mzCalibrationPar, out npoints, out fwhm, out firstScanInd, out lastScanInd);
        }

        /// <summary>
        /// Same as the FWHM overload but also reports the first and last scan index of the peak,
        /// which the mass estimators combine into a scan range.
        /// </summary>
        public double GetMz(int peakIndex, CubicSpline[] mzCalibrationPar, out int npoints, out float fwhm, out int firstScanInd, out int lastScanInd)
        {
            var p = GetPeak(peakIndex);
            fwhm = p.Fwhm;
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            var mz = p.CalcAverageMz(mzCalibrationPar);
            p.Dispose();
            return mz;
        }

        private double GetMz(int peakIndex, CubicSpline[] mzCalibrationPar)
        {
            int npoints;
            return GetMz(peakIndex, mzCalibrationPar, out npoints);
        }

        /// <summary>
        /// Loads the calibration parameters into peakListLayer once, after which every GetMz call
        /// that reads them from there reuses them.
        /// </summary>
        public double GetMz(int peakIndex)
        {
            if (peakListLayer.mzCalibrationParams == null) peakListLayer.ReadNormParams();
            return GetMz(peakIndex, peakListLayer.mzCalibrationParams);
        }

        /// <summary>
        /// For peaks held elsewhere, such as the cache filled by ReadPeaks: computes the same
        /// values as GetMz but leaves the peak undisposed so it can be used again.
        /// </summary>
        public double GetMzNodispose(Peak p, CubicSpline[] mzCalibrationPar, out int npoints)
        {
            float fwhm;
            int firstScanInd, lastScanInd;
            return GetMzNodispose(p, mzCalibrationPar, out npoints, out fwhm, out firstScanInd, out lastScanInd);
        }

        public double GetMzNodispose(Peak p, CubicSpline[] mzCalibrationPar, out int npoints, out float fwhm, out int firstScanInd, out int lastScanInd)
        {
            fwhm = p.Fwhm;
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            return p.CalcAverageMz(mzCalibrationPar);
        }

        internal void ReadIsotopeClusterIndices()
        {
            if (!File.Exists(isotopeClusterIndicesPath)) return;
            var reader = FileUtils.GetBinaryReader(isotopeClusterIndicesPath);
            IsotopeClusterIndices = FileUtils.ReadInt32Array(reader);
            reader.Close();
        }

        public void WriteIsotopeClusterIndices()
        {
            var writer = FileUtils.GetBinaryWriter(isotopeClusterIndicesPath);
            FileUtils.Write(IsotopeClusterIndices, writer);
            writer.Close();
        }

        /// <summary>
        /// Format: an Int32 count followed by that many serialized clusters. Unlike the per-peak
        /// readers it does not check that the file exists.
        /// </summary>
        public void ReadIsotopeClusters()
        {
            var reader = FileUtils.GetBinaryReader(isotopeClusterPath);
            var count = reader.ReadInt32();
            IsotopeClusters = new IsotopeCluster[count];
            for (var i = 0; i < count; i++)
                IsotopeClusters[i] = new IsotopeCluster(reader);
            reader.Close();
        }

        /// <summary>
        /// An unset list is written as count 0, so a later ReadIsotopeClusters finds a readable
        /// file.
        /// </summary>
        public void WriteIsotopeClusters()
        {
            var writer = FileUtils.GetBinaryWriter(isotopeClusterPath);
            if (IsotopeClusters == null) IsotopeClusters = new IsotopeCluster[0];
            writer.Write(IsotopeClusters.Length);
            foreach (var ic in IsotopeClusters)
                ic.Write(writer);
            writer.Close();
        }

        internal int IsotopeClusterCount
        {
            get
            {
                if (IsotopeClusters == null) ReadIsotopeClusters();
                return IsotopeClusters.Length;
            }
        }

        /// <summary>
        /// Negative indices, such as the -1 used for absent clusters in multiplets, return null
        /// instead of indexing the array.
        /// </summary>
        public IsotopeCluster GetIsotopeCluster(int index)
        {
            if (IsotopeClusters == null) ReadIsotopeClusters();
            return index < 0 ? null : IsotopeClusters[index];
        }

        public float GetIsotopeClusterIntensity(int ind, IPeakListLayer layer)
        {
            return GetIsotopeClusterIntensity(GetIsotopeCluster(ind), layer);
        }

        /// <summary>
        /// Loads intensities on first use and hands the cluster, the full per-peak intensity array
        /// and the layer to LabelAssembly.
        /// </summary>
        private float GetIsotopeClusterIntensity(IsotopeCluster ic, IPeakListLayer layer)
        {
            if (Intensities == null) ReadIntensities();
            return LabelAssembly.GetIsotopeClusterIntensity(ic, Intensities, layer);
        }

        public int GetMostIntensePeakIndexOfIsotopeCluster(int ind)
        {
            if (Intensities == null) ReadIntensities();
            var ic = GetIsotopeCluster(ind);
            var ints = Intensities.SubArray(ic.Members);
            return ints.MaxInd();
        }

        /// <summary>
        /// Same layout as the isotope cluster file: an Int32 count, then each Multiplet; no
        /// existence check.
        /// </summary>
        private void ReadMultiplets()
        {
            var reader = FileUtils.GetBinaryReader(multipletPath);
            var count = reader.ReadInt32();
            multiplets = new Multiplet[count];
            for (var i = 0; i < count; i++)
                multiplets[i] = new Multiplet(reader);
            reader.Close();
        }

        public void WriteMultiplets()
        {
            var writer = FileUtils.GetBinaryWriter(multipletPath);
            if (multiplets == null) multiplets = new Multiplet[0];
            writer.Write(multiplets.Length);
            foreach (var sc in multiplets)
                sc.Write(writer);
            writer.Close();
        }

        internal int MultipletCount
        {
            get
            {
                if (multiplets == null) ReadMultiplets();
                return multiplets.Length;
            }
        }

        /// <summary>
        /// The getter reads the multiplet file on first access; the setter replaces the cached
        /// array, which WriteMultiplets then saves.
        /// </summary>
        public Multiplet[] Multiplets
        {
            get
            {
                if (multiplets == null) ReadMultiplets();
                return multiplets;
            }
            set { multiplets = value; }
        }

        public Multiplet GetMultiplet(int index)
        {
            if (Multiplets == null) ReadMultiplets();
            return index < 0 ? null : Multiplets[index];
        }

        public int GetMultipletCharge(int index)
        {
            return GetMultipletCharge(GetMultiplet(index));
        }

        /// <summary>
        /// A multiplet's charge is the charge of the isotope cluster at its first position.
        /// </summary>
        private int GetMultipletCharge(Multiplet sc)
        {
            return GetIsotopeCluster(sc.IsotopeClusterIndices[0]).Charge;
        }

        /// <summary>
        /// Loads calibration parameters once, then estimates the multiplet's mass from all its
        /// clusters with them.
        /// </summary>
        public double GetCalibratedMultipletMass(int multipletInd)
        {
            if (peakListLayer.mzCalibrationParams == null) peakListLayer.ReadNormParams();
            return GetCalibratedMultipletMass(multipletInd, peakListLayer.mzCalibrationParams);
        }

        private double GetCalibratedMultipletMass(int multipletInd, CubicSpline[] mzCalibrationPar)
        {
            var sc = GetMultiplet(multipletInd);
            return GetCalibratedMultipletMass(sc, mzCalibrationPar);
        }

        /// <summary>
        /// Only the mass is kept; the point, scan and isotope counts are discarded.
        /// </summary>
        private double GetCalibratedMultipletMass(Multiplet sc, CubicSpline[] mzCalibrationPar)
        {
            int npoints, nscans, niso;
            return GetFullIsotopePatternMassEstimateNoBootstrap(sc.IsotopeClusterIndices,
                sc.IsotopePatternStarts, sc.MassDiffs, mzCalibrationPar, out npoints, out nscans, out niso);
        }

        public double GetMultipletMassError(int id)
        {
            return GetMultiplet(id).GetMassError(peakListLayer.MassErrorNormalization);
        }

        public double GetMultipletMassError(int id, double mass)
        {
            return GetMultiplet(id).GetMassError(peakListLayer.MassErrorNormalization, mass);
        }

        /// <summary>
        /// Intensity-weighted mean over a multiplet's clusters. Negative cluster indices are
        /// skipped; each remaining cluster's mass has its massShifts entry subtracted before
        /// weighting, and nscans is the span from the smallest first scan index to the largest last
        /// one. Example: 1000.0 with intensity 3 and 1004.0 with shift 4.0 and intensity 1 give
        /// (1000·3 + 1000·1)/4 = 1000.0.
        /// </summary>
        private double GetFullIsotopePatternMassEstimateNoBootstrap(IList<int> isoClusterIndices, IList<int> isotopePatternStart, IList<double> massShifts, CubicSpline[] mzCalibrationPar, out int npoints, out int nscans, out int niso)
        {
            npoints = 0;
            niso = 0;
            double mass = 0, intensity = 0;
            int f0 = int.MaxValue, f1 = int.MinValue;
            for (var i = 0; i < isoClusterIndices.Count; i++)
            {
                if (isoClusterIndices[i] < 0) continue;
                double isotopeIntensity, isoMass;
                int isotopePeakCount, firstScanInd, lastScanInd, niso1;
                isoMass = GetFullIsotopePatternMassEstimateNoBootstrap(isoClusterIndices[i], isotopePatternStart[i],
                    out isotopeIntensity, mzCalibrationPar, out isotopePeakCount, out firstScanInd, out lastScanInd, out niso1);
                f0 = Math.Min(f0, firstScanInd); f1 = Math.Max(f1, lastScanInd);
                mass += (isoMass - massShifts[i]) * isotopeIntensity;
                intensity += isotopeIntensity;
                npoints += isotopePeakCount;
                niso += niso1;
            }
            nscans = f1 - f0 + 1;
            // If every cluster was skipped, intensity stays 0 and the result is 0/0 = NaN.
            return mass / intensity;
        }

        /// <summary>
        /// Intensity-weighted neutral mass of one isotope cluster. Member i sits at isotope
        /// position i + isotopePatternStart, and positions below zero are skipped. Each member's
        /// calibrated m/z becomes a neutral mass by (mz − proton mass) × charge, e.g. m/z 500.5 at
        /// charge 2 gives about (500.5 − 1.00728) × 2 ≈ 998.985, and the MolUtil offset for its
        /// position is subtracted before weighting by intensity.
        /// </summary>
        private double GetFullIsotopePatternMassEstimateNoBootstrap(int isotopeClusterIndex, 
            int isotopePatternStart, out double intensity, 
            CubicSpline[] mzCalibrationPar, out int npoints, out int firstScanInd, out int lastScanInd, out int niso)
        {
            if (Intensities == null) ReadIntensities();
            var ic = GetIsotopeCluster(isotopeClusterIndex);
            var m = 0.0;
            intensity = 0;
            npoints = 0;
            niso = 0;
            var charge = ic.Charge;
            firstScanInd = int.MaxValue;
            lastScanInd = int.MinValue;
            for (var i = 0; i < ic.Count; i++)
            {
                if (i + isotopePatternStart < 0) continue;
                var index = ic.Members[i];
                var mz = GetMz(index, mzCalibrationPar, out int npoints1, out int firstScanInd1, out int lastScanInd1);
                var mass = (mz - MolUtil.MassProton) * charge;
                m += Intensities[index] * (mass - MolUtil.GetAverageDifferenceToMonoisotope(mass, i + isotopePatternStart));
                intensity += Intensities[index];
                firstScanInd = Math.Min(firstScanInd1, firstScanInd);
                lastScanInd = Math.Max(lastScanInd1, lastScanInd);
                npoints += npoints1;
                niso++;
            }
            // Runs only when no counted member had intensity, e.g. when every position was
            // negative. It covers all members, including negative positions, using position × the
            // MolUtil offset for position 1, and does not update the scan range or counts. If all
            // intensities are zero, the result is 0/0 = NaN.
            if (intensity == 0) for (var i = 0; i < ic.Count; i++)
                {
                    var index = ic.Members[i];
                    var mz = GetMz(index, mzCalibrationPar, out int npoints1, out int firstScanInd1, out int lastScanInd1);
                    var mass = (mz - MolUtil.MassProton) * charge;
                    m += Intensities[index] * (mass - (i+isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(mass, 1));
                    intensity += Intensities[index];
                }
            return m / intensity;
        }

        /// <summary>
        /// Sums the intensities of the multiplet's present clusters, skipping -1 entries.
        /// </summary>
        public double GetMultipletClusterIntensity(int ind, IPeakListLayer layer)
        {
            var m = GetMultiplet(ind);
            var inds = m.IsotopeClusterIndices;
            var sum = 0.0;
            foreach (var i in inds)
            {
                if (i == -1) continue;
                var intensity = GetIsotopeClusterIntensity(i, layer);
                sum += intensity;
            }
            return sum;
        }

        /// <summary>
        /// Writes Medians10, Medians20 and Medians21 in that order, each as an Int32 count followed
        /// by (key, interpolator) pairs; ReadQuartiles expects exactly this order, and all three
        /// dictionaries must be set.
        /// </summary>
        public void WriteQuartiles()
        {
            var writer = FileUtils.GetBinaryWriter(quartilePath);
            writer.Write(Medians10.Count);
            foreach (var item in Medians10)
            {
                writer.Write(item.Key);
                item.Value.Write(writer);
            }
            writer.Write(Medians20.Count);
            foreach (var item in Medians20)
            {
                writer.Write(item.Key);
                item.Value.Write(writer);
            }
            writer.Write(Medians21.Count);
            foreach (var item in Medians21)
            {
                writer.Write(item.Key);
                item.Value.Write(writer);
            }
            writer.Close();
        }

        /// <summary>
        /// Rebuilds all three dictionaries from one file, so loading any one of them loads the
        /// others too.
        /// </summary>
        private void ReadQuartiles()
        {
            var reader = FileUtils.GetBinaryReader(quartilePath);
            int num = reader.ReadInt32();
            Medians10 = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < num; i++)
            {
                int index = reader.ReadInt32();
                var q = new LinearInterpolator(reader);
                Medians10.Add(index, q);
            }
            num = reader.ReadInt32();
            Medians20 = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < num; i++)
            {
                int index = reader.ReadInt32();
                var q = new LinearInterpolator(reader);
                Medians20.Add(index, q);
            }
            num = reader.ReadInt32();
            Medians21 = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < num; i++)
            {
                int index = reader.ReadInt32();
                var q = new LinearInterpolator(reader);
                Medians21.Add(index, q);
            }
            reader.Close();
        }

        /// <summary>
        /// Loads the quartile file on first use and normalizes ratio r at intensity intens against
        /// Medians10; the last argument passed on is maxLabeledAa + 1, e.g. 3 when maxLabeledAa is
        /// 2.
        /// </summary>
        internal void GetRatioNorm10(float r, float intens, out float rnorm, int[] counts, int maxLabeledAa)
        {
            if (Medians10 == null) ReadQuartiles();
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians10, counts, maxLabeledAa + 1);
        }

        /// <summary>
        /// Same as GetRatioNorm10 but against Medians20.
        /// </summary>
        internal void GetRatioNorm20(float r, float intens, out float rnorm, int[] counts, int maxLabeledAa)
        {
            if (Medians10 == null) ReadQuartiles();
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians20, counts, maxLabeledAa + 1);
        }

        /// <summary>
        /// Same as GetRatioNorm10 but against Medians21.
        /// </summary>
        internal void GetRatioNorm21(float r, float intens, out float rnorm, int[] counts, int maxLabeledAa)
        {
            if (Medians10 == null) ReadQuartiles();
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians21, counts, maxLabeledAa + 1);
        }

        /// <summary>
        /// Builds two-sided input for RatioCalculation.Vectorize. Side 0 comes from ic1's standard
        /// members for approxMass: calibrated neutral masses at ic1's charge, plus original
        /// intensity profiles and scan indices read from the peak records. Side 1 is the caller's
        /// data passed through unchanged. Both sides use ic1's charge, and the npoints array is
        /// created here and not returned.
        /// </summary>
        public Dictionary<Tuple<int, int>, double>[] Vectorize(IsotopeCluster ic1, double[][] diffDistr1, 
            double[] masses2, float[][] intens2, int[][] scanIndices2, double[][] diffDistr2, double approxMass)
        {
            if (peakListLayer.mzCalibrationParams == null) peakListLayer.ReadNormParams();
            var masses1 = new double[2][];
            var intens1 = new float[2][][];
            var scanIndices1 = new int[2][][];
            var charge = ic1.Charge;
            var members1 = ic1.GetStandardMembers(approxMass);
            var count = members1.Length;
            masses1[0] = new double[count];
            intens1[0] = new float[count][];
            scanIndices1[0] = new int[count][];
            for (var i = 0; i < members1.Length; i++)
            {
                masses1[0][i] = charge * (GetMz(members1[i], peakListLayer.mzCalibrationParams) -
                                          MolUtil.MassProton);
                var p = GetPeak(members1[i]);
                intens1[0][i] = p.OrigIntensityProfile;
                scanIndices1[0][i] = p.ScanIndex;
            }
            masses1[1] = masses2;
            intens1[1] = intens2;
            scanIndices1[1] = scanIndices2;
            var npoints = new int[2];
            return RatioCalculation.Vectorize(masses1, intens1, scanIndices1, charge, new[] { diffDistr1, diffDistr2 },
                npoints);
        }

        /// <summary>
        /// Format shared by the three scan-info files: an Int32 entry count, then per entry the
        /// scan number and its array. A missing file leaves the map null, which the lookup methods
        /// report as not found.
        /// </summary>
        private void ReadScanInfoPeak()
        {
            if (!File.Exists(scanInfoPathPeak)) return;
            var reader = FileUtils.GetBinaryReader(scanInfoPathPeak);
            msmsScanNumberToPeakIndex = new Dictionary<int, int[]>();
            var ncount = reader.ReadInt32();
            for (var j = 0; j < ncount; j++)
            {
                var n = reader.ReadInt32();
                var arr = FileUtils.ReadInt32Array(reader);
                msmsScanNumberToPeakIndex.Add(n, arr);
            }
            reader.Close();
        }

        /// <summary>
        /// Writes nothing and creates no file when the map was never built.
        /// </summary>
        internal void WriteScanInfoPeak()
        {
            if (msmsScanNumberToPeakIndex == null) return;
            var writer = FileUtils.GetBinaryWriter(scanInfoPathPeak);
            writer.Write(msmsScanNumberToPeakIndex.Count);
            var scanNumbers = msmsScanNumberToPeakIndex.GetKeys();
            foreach (var scanNumber in scanNumbers)
            {
                writer.Write(scanNumber);
                var peakInds = msmsScanNumberToPeakIndex[scanNumber];
                FileUtils.Write(peakInds, writer);
            }
            writer.Close();
        }

        private void ReadScanInfoIso()
        {
            if (!File.Exists(scanInfoPathIso)) return;
            var reader = FileUtils.GetBinaryReader(scanInfoPathIso);
            msmsScanNumberToIsotopeIndex = new Dictionary<int, int[]>();
            var ncount = reader.ReadInt32();
            for (var j = 0; j < ncount; j++)
            {
                var n = reader.ReadInt32();
                var arr = FileUtils.ReadInt32Array(reader);
                msmsScanNumberToIsotopeIndex.Add(n, arr);
            }
            reader.Close();
        }

        internal void WriteScanInfoIso()
        {
            if (msmsScanNumberToIsotopeIndex == null) return;
            var writer = FileUtils.GetBinaryWriter(scanInfoPathIso);
            writer.Write(msmsScanNumberToIsotopeIndex.Count);
            var scanNumbers = msmsScanNumberToIsotopeIndex.GetKeys();
            foreach (var scanNumber in scanNumbers)
            {
                writer.Write(scanNumber);
                var isotopePatternInds = msmsScanNumberToIsotopeIndex[scanNumber];
                FileUtils.Write(isotopePatternInds, writer);
            }
            writer.Close();
        }

        internal void ReadScanInfoMulti()
        {
            if (!File.Exists(scanInfoPathMulti)) return;
            var reader = FileUtils.GetBinaryReader(scanInfoPathMulti);
            msmsScanNumberToMultipletInfo = new Dictionary<int, int[][]>();
            var ncount = reader.ReadInt32();
            for (var j = 0; j < ncount; j++)
            {
                var n = reader.ReadInt32();
                var arr = FileUtils.Read2DInt32Array(reader);
                msmsScanNumberToMultipletInfo.Add(n, arr);
            }
            reader.Close();
        }

        internal void WriteScanInfoMulti()
        {
            if (msmsScanNumberToMultipletInfo == null) return;
            var writer = FileUtils.GetBinaryWriter(scanInfoPathMulti);
            writer.Write(msmsScanNumberToMultipletInfo.Count);
            var scanNumbers = msmsScanNumberToMultipletInfo.GetKeys();
            foreach (var scanNumber in scanNumbers)
            {
                writer.Write(scanNumber);
                FileUtils.Write(msmsScanNumberToMultipletInfo[scanNumber], writer);
            }
            writer.Close();
        }

        /// <summary>
        /// Format: Int32 peak count, then for each peak an Int32 length and that many MS/MS
        /// indices. A length of zero leaves the entry null, so empty and null lists both read back
        /// as null. The peak count read here also replaces the cached count field.
        /// </summary>
        internal void ReadMsmsMatches()
        {
            if (!File.Exists(msmsMatchesPath)) return;
            var reader = FileUtils.GetBinaryReader(msmsMatchesPath);
            count = reader.ReadInt32();
            MsmsMatches = new int[count][];
            for (var i = 0; i < count; i++)
            {
                var n = reader.ReadInt32();
                if (n <= 0) continue;
                var a = new int[n];
                for (var j = 0; j < n; j++)
                {
                    a[j] = reader.ReadInt32();
                }
                MsmsMatches[i] = a;
            }
            reader.Close();
        }

        /// <summary>
        /// Null entries are written with length 0 so every peak keeps its position in the file.
        /// </summary>
        internal void WriteMsmsMatches()
        {
            if (MsmsMatches == null) return;
            var writer = FileUtils.GetBinaryWriter(msmsMatchesPath);
            writer.Write(MsmsMatches.Length);
            foreach (var a in MsmsMatches)
            {
                if (a == null) writer.Write(0);
                else
                {
                    writer.Write(a.Length);
                    foreach (var i in a)
                    {
                        writer.Write(i);
                    }
                }
            }
            writer.Close();
        }

        /// <summary>
        /// Takes per-peak MS/MS matches (matches[peak] lists MS/MS indices, matchesPrecursors[peak]
        /// the precursor slot of each) and builds three lookups keyed by the raw file's scan number
        /// for each MS/MS index: multiplet info, peak index and isotope cluster index, each an
        /// array indexed by precursor slot. When two matches land on the same scan and slot, the
        /// later one overwrites the earlier.
        /// </summary>
        internal void SetMsmsPeakMatches(int[][] matches, byte[][] matchesPrecursors, IRawFileLayer rawFile)
        {
            // Loaded first because the isotope lookup at the end depends on it.
            if (IsotopeClusterIndices == null) ReadIsotopeClusterIndices();
            MsmsMatches = matches;
            
            msmsScanNumberToMultipletInfo = new Dictionary<int, int[][]>();
            // MultipletCount reads the multiplet file on first use and clusters come through
            // GetIsotopeCluster, so both files must be readable before this runs.
            for (var k = 0; k < MultipletCount; k++)
            {
                var m = GetMultiplet(k);
                var inds = m.IsotopeClusterIndices;
                for (var j = 0; j < inds.Length; j++)
                {
                    var ind = inds[j];
                    if (ind == -1) continue;
                    var ic = GetIsotopeCluster(ind);
                    int startind;
                    // Positions 0 and 1 use their own entries of IsotopePatternStarts; every later
                    // position uses entry 2.
                    if (j == 0) startind = m.IsotopePatternStarts[0];
                    else startind = j == 1 ? m.IsotopePatternStarts[1] : m.IsotopePatternStarts[2];

                    var members = ic.Members;
                    for (var i = 0; i < members.Length; i++)
                    {
                        var index = members[i];
                        var ms2Inds = MsmsMatches[index];
                        if (ms2Inds == null) continue;
                        // Without precursor information every match goes to slot 0.
                        var ms2PrecursorInds = matchesPrecursors[index] ?? new byte[ms2Inds.Length];

                        for (var l = 0; l < ms2Inds.Length; l++)
                        {
                            var ms2Index = ms2Inds[l];
                            var precInd = ms2PrecursorInds[l];
                            // Scan numbers, not MS/MS indices, are the keys, converted by the raw
                            // file layer.
                            var scanNumber = rawFile.GetScanNumberFromMs2Index(ms2Index);
                            var pattern = j;
                            // Isotope position of this member within its pattern, e.g. start −1
                            // and member i = 2 give 1.
                            var prematch = startind + i;

                            // First sighting of a scan: allocate slots 0..precInd and fill the
                            // slots before precInd with empty arrays, so no slot is null.
                            if (!msmsScanNumberToMultipletInfo.ContainsKey(scanNumber))
                            {
                                msmsScanNumberToMultipletInfo.Add(scanNumber, new int[precInd + 1][]);
                                for (var h = 0; h < precInd; h++)
                                {
                                    msmsScanNumberToMultipletInfo[scanNumber][h] = new int[0];
                                }
                            }
                            // Growing keeps earlier slots and fills new gaps with empty arrays;
                            // e.g. length 2 and precInd 4 gives [old0, old1, [], [], new].
                            if (msmsScanNumberToMultipletInfo[scanNumber].Length <= precInd)
                            {
                                var orig = msmsScanNumberToMultipletInfo[scanNumber];
                                var newArray = new int[precInd + 1][];
                                for (var h = 0; h < orig.Length; h++)
                                {
                                    newArray[h] = orig[h];
                                }
                                for (var h = orig.Length; h < precInd; h++)
                                {
                                    newArray[h] = new int[0];
                                }
                                msmsScanNumberToMultipletInfo[scanNumber] = newArray;
                            }
                            msmsScanNumberToMultipletInfo[scanNumber][precInd] = new[] {k, pattern, prematch};
                        }
                    }
                }
            }
            // Same slot layout for peak indices with -1 as placeholder. Example: scan 300 first
            // seen at slot 2 from peak 7 gives [-1, -1, 7]; a later match at slot 0 from peak 9
            // gives [9, -1, 7].
            msmsScanNumberToPeakIndex = new Dictionary<int, int[]>();
            for (var i = 0; i < MsmsMatches.Length; i++)
            {
                var ms2Inds = MsmsMatches[i];
                if (ms2Inds == null) continue;
                var ms2PrecursorInds = matchesPrecursors[i] ?? new byte[ms2Inds.Length];
                for (var l = 0; l < ms2Inds.Length; l++)
                {
                    var ms2Index = ms2Inds[l];
                    var precInd = ms2PrecursorInds[l];
                    var scanNumber = rawFile.GetScanNumberFromMs2Index(ms2Index);
                    if (!msmsScanNumberToPeakIndex.ContainsKey(scanNumber))
                    {
                        msmsScanNumberToPeakIndex.Add(scanNumber, new int[precInd + 1]);
                        for (var h = 0; h < precInd; h++)
                        {
                            msmsScanNumberToPeakIndex[scanNumber][h] = -1;
                        }
                    }
                    if (msmsScanNumberToPeakIndex[scanNumber].Length <= precInd)
                    {
                        var orig = msmsScanNumberToPeakIndex[scanNumber];
                        var newArray = new int[precInd + 1];
                        for (var h = 0; h < orig.Length; h++)
                        {
                            newArray[h] = orig[h];
                        }
                        for (var h = orig.Length; h < precInd; h++)
                        {
                            newArray[h] = -1;
                        }
                        msmsScanNumberToPeakIndex[scanNumber] = newArray;
                    }
                    msmsScanNumberToPeakIndex[scanNumber][precInd] = i;
                }
            }
            // Without per-peak cluster indices the isotope lookup is not rebuilt and keeps
            // whatever it held before.
            if (IsotopeClusterIndices == null) return;
            msmsScanNumberToIsotopeIndex = new Dictionary<int, int[]>();
            for (var i = 0; i < MsmsMatches.Length; i++)
            {
                // Peaks not assigned to any isotope cluster are left out.
                if (IsotopeClusterIndices[i] < 0) continue;
                var ms2Inds = MsmsMatches[i];
                if (ms2Inds == null) continue;
                var ms2PrecursorInds = matchesPrecursors[i] ?? new byte[ms2Inds.Length];
                for (var l = 0; l < ms2Inds.Length; l++)
                {
                    var ms2Index = ms2Inds[l];
                    var precInd = ms2PrecursorInds[l];
                    var scanNumber = rawFile.GetScanNumberFromMs2Index(ms2Index);
                    if (!msmsScanNumberToIsotopeIndex.ContainsKey(scanNumber))
                    {
                        msmsScanNumberToIsotopeIndex.Add(scanNumber, new int[precInd + 1]);
                        for (var h = 0; h < precInd; h++)
                        {
                            msmsScanNumberToIsotopeIndex[scanNumber][h] = -1;
                        }
                    }
                    if (msmsScanNumberToIsotopeIndex[scanNumber].Length <= precInd)
                    {
                        var orig = msmsScanNumberToIsotopeIndex[scanNumber];
                        var newArray = new int[precInd + 1];
                        for (var h = 0; h < orig.Length; h++)
                        {
                            newArray[h] = orig[h];
                        }
                        for (var h = orig.Length; h < precInd; h++)
                        {
                            newArray[h] = -1;
                        }
                        msmsScanNumberToIsotopeIndex[scanNumber] = newArray;
                    }
                    msmsScanNumberToIsotopeIndex[scanNumber][precInd] = IsotopeClusterIndices[i];
                }
            }
        }

        /// <summary>
        /// Returns -1 when no scan-info file exists, the scan has no entry, the slot is beyond the
        /// array, or the slot holds the unmatched placeholder.
        /// </summary>
        public int GetPeakIndexForMsmsScanNumber(int scanNumber, int precursor)
        {
            if (msmsScanNumberToPeakIndex == null) ReadScanInfoPeak();
            if (msmsScanNumberToPeakIndex == null) return -1;
            if (!msmsScanNumberToPeakIndex.ContainsKey(scanNumber)) return -1;
            var arr = msmsScanNumberToPeakIndex[scanNumber];
            if (precursor >= arr.Length) return -1;
            return arr[precursor];
        }

        /// <summary>
        /// Returns indices of peaks whose retention-time span overlaps (yMin, yMax) and whose
        /// center m/z, widened by 50 ppm on each side, overlaps (xMin, xMax). With recalTimes the
        /// span ends are first mapped through peakListLayer's RT calibration. Example: a peak at
        /// m/z 1000.0 covers 999.95 to 1000.05, so it is returned for xMin = 1000.04.
        /// </summary>
        public int[] GetPeaksInRectangle(double xMin, double xMax, 
            double yMin, double yMax, bool recalTimes, RawFileLayer rfl)
        {
            if (MinTimes == null) ReadMinTimes();
            if (MaxTimes == null) ReadMaxTimes();
            if (CenterMz == null) ReadCenterMz();
            var list = new List<int>();
            // Count, not the array lengths, bounds the loop, so the loaded arrays must hold at
            // least Count entries.
            for (var i = 0; i < Count; i++)
            {
                var start = MinTimes[i];
                if (recalTimes) start = peakListLayer.GetCalibratedRtFromRt(start);
                var end = MaxTimes[i];
                if (recalTimes) end = peakListLayer.GetCalibratedRtFromRt(end);
                // Touching intervals count as no overlap: a peak ending exactly at yMin is
                // skipped.
                if (start >= yMax || end <= yMin) continue;
                if (CenterMz[i] * 0.99995 >= xMax || CenterMz[i] * 1.00005 <= xMin) continue;
                list.Add(i);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns the {multiplet, cluster position, isotope position} triple, or null when the
        /// file, scan or slot is absent or the slot holds the empty placeholder.
        /// </summary>
        public int[] GetMultipletInfoForMsmsScanNumber(int scanNumber, int precursor)
        {
            if (msmsScanNumberToMultipletInfo == null) ReadScanInfoMulti();
            if (msmsScanNumberToMultipletInfo == null) return null;
            if (!msmsScanNumberToMultipletInfo.ContainsKey(scanNumber)) return null;
            var arr = msmsScanNumberToMultipletInfo[scanNumber];
            if (precursor >= arr.Length) return null;
            var res = arr[precursor];
            return res.Length == 0 ? null : res;
        }

        /// <summary>
        /// Same lookup as GetPeakIndexForMsmsScanNumber over the isotope cluster map.
        /// </summary>
        public int GetIsotopeIndexForMsmsScanNumber(int scanNumber, int precursor)
        {
            if (msmsScanNumberToIsotopeIndex == null) ReadScanInfoIso();
            if (msmsScanNumberToIsotopeIndex == null) return -1;
            if (!msmsScanNumberToIsotopeIndex.ContainsKey(scanNumber)) return -1;
            var arr = msmsScanNumberToIsotopeIndex[scanNumber];
            if (precursor >= arr.Length) return -1;
            return arr[precursor];
        }

        public double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts)
        {
            int nscans, npoints, niso;
            return GetMassEstimate(isoClusterIndices, isoPatternStart, massShifts, out npoints, out nscans, out niso);
        }

        /// <summary>
        /// Loads calibration parameters once and returns the intensity-weighted multi-cluster mass
        /// with its point, scan and isotope counts.
        /// </summary>
        internal double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts,
            out int npoints, out int nscans, out int niso)
        {
            if (peakListLayer.mzCalibrationParams == null) peakListLayer.ReadNormParams();
            return GetFullIsotopePatternMassEstimateNoBootstrap(isoClusterIndices, isoPatternStart, massShifts,
                peakListLayer.mzCalibrationParams, out npoints, out nscans, out niso);
        }

        /// <summary>
        /// Stores on every multiplet its calibrated and uncalibrated mass, point, isotope and scan
        /// counts, resolution and highest-peak m/z values. Multiplets are processed in index order;
        /// whenever i reaches cacheEnd, the cache is cleared and refilled with the peaks of the
        /// next batch chosen by GetNextPeakInds. This keeps the precondition of
        /// GetCalibratedAndUncalibratedMultipletMass that all needed peaks are cached.
        /// </summary>
        internal void PrecalcMasses(int maxPeaks)
        {
            var cache = new Cache<int, Peak>();
            // Capacity matches the batch limit GetNextPeakInds uses.
            cache.MaxEntries = maxPeaks;
            var cacheEnd = 0;
            for (int i = 0; i < MultipletCount; i++)
            {
                if (i == cacheEnd)
                {
                    cache.Clear();
                    // cacheEnd is advanced by ref past the multiplets of this batch, so the next
                    // refill happens at the first multiplet outside it.
                    var peakInds = GetNextPeakInds(ref cacheEnd, maxPeaks);
                    ReadPeaks(cache, peakInds);
                }
                var m = GetMultiplet(i);
                var charge = GetMultipletCharge(i);
                m.Mass = GetCalibratedAndUncalibratedMultipletMass(i, out double uncalibratedMass,
                    out int npoints, out int niso, out int nscans, out float maxfwhm, cache, out double[] monoIsoMzs, out double[] highestPeakMzs);
                m.UncalibratedMass = uncalibratedMass;
                m.Npoints = npoints;
                m.Niso = niso; m.Nscans = nscans;
                // Resolution is m/z over FWHM, with m/z recovered as mass/charge + proton mass.
                // Example: mass 998.985 at charge 2 gives m/z ≈ 500.5; with a median FWHM of 0.01
                // that is about 50050.
                m.Resolution = (float)((m.Mass / charge + MolUtil.MassProton) / maxfwhm);
                m.HighestPeakMzs = highestPeakMzs;
            }
        }

        //precondition: cache contains all relevant peaks
        internal double GetCalibratedAndUncalibratedMultipletMass(int labelInd, out double uncalibratedMass,
            out int npoints, out int niso, out int nscans, out float fwhm, Cache<int, Peak> peakCache, out double[] monoIsoMzs, out double[] highestPeakMzs)
        {
            var m = GetMultiplet(labelInd);
            return GetFullIsotopePatternMassEstimateNoBootstrapBoth(m.IsotopeClusterIndices, m.IsotopePatternStarts,
                m.MassDiffs, peakListLayer.MzCalibrationParams, out uncalibratedMass, out npoints, out niso, out nscans, out fwhm, 
                peakCache, out monoIsoMzs, out highestPeakMzs);
        }

        /// <summary>
        /// Same weighting as GetFullIsotopePatternMassEstimateNoBootstrap, done twice in one pass:
        /// the return value from calibrated m/z, uncalibrated from the stored CenterMz. It also
        /// fills, per multiplet position, the cluster's calibrated mass estimate in monoIsoMzs and
        /// the m/z of its most intense peak in highestPeakMzs (both stay 0 at skipped negative
        /// positions), and reports fwhm as the median of member FWHMs over all clusters.
        /// </summary>
        internal double GetFullIsotopePatternMassEstimateNoBootstrapBoth(int[] isoClusterIndices,
            int[] isotopePatternStart, double[] massShifts, CubicSpline[] mzCalibrationPar,
            out double uncalibrated, out int npoints, out int niso, out int nscans, out float fwhm, 
            Cache<int, Peak> peakCache, out double[] monoIsoMzs, out double[] highestPeakMzs)
        {
            double calibrated = 0, intensity = 0; uncalibrated = 0;
            npoints = 0;
            var fwhms = new List<float>();
            monoIsoMzs = new double[isoClusterIndices.Length];
            highestPeakMzs = new double[isoClusterIndices.Length];
            niso = 0;
            int firstScanInd = int.MaxValue, lastScanInd = int.MinValue;
            for (var i = 0; i < isoClusterIndices.Length; i++)
            {
                if (isoClusterIndices[i] < 0) continue;
                double isotopeIntensity, isoMass, isoUncalibrated;
                int isotopePeakCount, firstScanInd1, lastScanInd1, niso1;
                isoMass = GetFullIsotopePatternMassEstimateNoBootstrapBoth(isoClusterIndices[i],
                    isotopePatternStart[i], out isotopeIntensity, mzCalibrationPar, out isoUncalibrated,
                    out isotopePeakCount, out niso1, out firstScanInd1, out lastScanInd1, fwhms, peakCache, out highestPeakMzs[i]);
                firstScanInd = Math.Min(firstScanInd1, firstScanInd); lastScanInd = Math.Max(lastScanInd1, lastScanInd);
                monoIsoMzs[i] = isoMass;
                calibrated += (isoMass - massShifts[i]) * isotopeIntensity;
                uncalibrated += (isoUncalibrated - massShifts[i]) * isotopeIntensity;
                intensity += isotopeIntensity;
                npoints += isotopePeakCount;
                niso += niso1;
            }
            uncalibrated = uncalibrated / intensity;
            fwhm = fwhms.ToArray().Median();
            nscans = lastScanInd - firstScanInd + 1;
            return calibrated / intensity;
        }

        /// <summary>
        /// Per-member work as in the single-cluster estimator, but peaks come from peakCache (they
        /// must be present) and are not disposed. Both sums subtract the same offset, corr,
        /// computed from the calibrated mass, so calibrated and uncalibrated differ only in the m/z
        /// source. highestIntensMz is the calibrated m/z of the member with the largest positive
        /// intensity and stays NaN when none is positive.
        /// </summary>
        internal double GetFullIsotopePatternMassEstimateNoBootstrapBoth(int isotopeClusterIndex,
            int isotopePatternStart, out double intensity, CubicSpline[] mzCalibrationPar,
            out double uncalibrated, out int npoints, out int niso, out int firstScanInd, out int lastScanInd,
             ICollection<float> fwhms, Cache<int, Peak> peakCache, out double highestIntensMz)
        {
            if (CenterMz == null) ReadCenterMz();
            if (Intensities == null) ReadIntensities(); 
            var ic = GetIsotopeCluster(isotopeClusterIndex);
            var m = 0.0;
            uncalibrated = 0;
            intensity = 0;
            npoints = 0;
            niso = 0;
            var charge = ic.Charge;
            float highestIntensity = 0;
            highestIntensMz = double.NaN;
            firstScanInd = int.MaxValue;
            lastScanInd = int.MinValue;
            for (var i = 0; i < ic.Count; i++)
            {
                if (i + isotopePatternStart < 0) continue;
                var index = ic.Members[i];
                var mz = GetMzNodispose(peakCache[index], mzCalibrationPar, out int npoints1, out float fwhm, out int firstScanInd1, out int lastScanInd1);
                // NaN FWHMs are left out so they do not enter the median the caller takes.
                if (!float.IsNaN(fwhm)) fwhms.Add(fwhm);
                firstScanInd = Math.Min(firstScanInd1, firstScanInd); lastScanInd = Math.Max(lastScanInd1, lastScanInd);
                var mz1 = CenterMz[index];

                var mass = (mz - MolUtil.MassProton) * charge;
                var mass1 = (mz1 - MolUtil.MassProton) * charge;
                var corr = MolUtil.GetAverageDifferenceToMonoisotope(mass, i + isotopePatternStart);
                var ints = Intensities[index];
                if (ints > highestIntensity) { highestIntensity = ints; highestIntensMz = mz; }


                m += ints * (mass - corr);
                uncalibrated += ints * (mass1 - corr);
                intensity += ints;
                npoints += npoints1;
                niso++;
            }
            // Zero-intensity fallback as in GetFullIsotopePatternMassEstimateNoBootstrap: all
            // members, position × the offset for position 1, no scan range or count updates.
            if (intensity == 0) for (var i = 0; i < ic.Count; i++)
                {
                    var index = ic.Members[i];
                    var mz = GetMzNodispose(peakCache[index], mzCalibrationPar, out int npoints1);
                    var mz1 = CenterMz[index];

                    var mass = (mz - MolUtil.MassProton) * charge;
                    var mass1 = (mz1 - MolUtil.MassProton) * charge;
                    var av = MolUtil.GetAverageDifferenceToMonoisotope(mass, 1);
                    var ints = Intensities[index];
                    if (ints > highestIntensity) { highestIntensity = ints; highestIntensMz = mz; }


                    m += ints * (mass - (i + isotopePatternStart) * av);
                    uncalibrated += ints * (mass1 - (i + isotopePatternStart) * av);
                    intensity += ints;
                }
            uncalibrated = uncalibrated / intensity;
            return m / intensity;
        }

        /// <summary>
        /// Reads the data file from the start, record by record, instead of seeking by FilePos, and
        /// keeps the peaks whose index is in peakInds. peakInds must be sorted ascending for
        /// Array.BinarySearch, which GetNextPeakInds provides.
        /// </summary>
        internal void ReadPeaks(Cache<int, Peak> cache, int[] peakInds)
        {
            if (dataReader == null) InitReader();
            else dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            for (int i = 0; i < Count; i++)
            {
                var p = new Peak(dataReader);
                // Each Peak is constructed even when not kept, since constructing it is what
                // advances the reader to the next record.
                if (Array.BinarySearch(peakInds, i) >= 0) cache.Add(i, p);
            }
        }

        /// <summary>
        /// Greedily takes whole multiplets from cacheEnd onwards while their combined peak count
        /// stays within maxPeaks, advancing cacheEnd once per multiplet taken. Example: maxPeaks 10
        /// and multiplets with 4, 5 and 3 peaks take the first two (9 peaks) and stop, as the third
        /// would make 12.
        /// </summary>
        internal int[] GetNextPeakInds(ref int cacheEnd, int maxPeaks)
        {
            var peakInds = new List<int>();
            while (peakInds.Count < maxPeaks && cacheEnd < MultipletCount)
            {
                var inds = GetPeakIndis(cacheEnd);
                if (inds.Length + peakInds.Count <= maxPeaks)
                {
                    peakInds.AddRange(inds);
                    cacheEnd++;
                }
                else break;
            }
            // Sorted for the binary search in ReadPeaks.
            peakInds.Sort();
            return peakInds.ToArray();
        }

        /// <summary>
        /// Collects the member peak indices of every present isotope cluster of multiplet ind,
        /// skipping negative cluster indices.
        /// </summary>
        private int[] GetPeakIndis(int ind)
        {
            var peakInds = new List<int>();
            var pattern = GetMultiplet(ind);
            foreach (var j in pattern.IsotopeClusterIndices.Where(isoInd => isoInd >= 0).Select(isoInd => GetIsotopeCluster(isoInd)))
            {
                peakInds.AddRange(j.Members);
            }
            return peakInds.ToArray();
        }
        #endregion
    }
}
