/*
 * Holds the file layout and the loaded contents of one run's peak list, which comes in three
 * parallel families: plain, "Sim", and "Aif", whose files use the "full" suffix. The constructor
 * derives every path from one base path by appending fixed suffixes. Several getters load their
 * data on first use by calling a Read method when the backing field is still null. The dictionary
 * properties at the end turn the scan-number-to-peak mapping into a peak-to-scan lookup, then
 * group that lookup by isotope cluster, building a new result on each read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BasicLib.Num;
using MaxQuant2.Features;

namespace MaxQuant2.Data
{
    public partial class PeakListLayer
    {
        /// <summary>
        /// Path fields come in triples: an unsuffixed one, a "sim" one and a "full" one. The fields
        /// whose names end in Aif are given the "full" suffix in the constructor.
        /// </summary>
        private readonly string centerMzPath;
        private readonly string centerMzPathSim;
        private readonly string centerMzPathAif;
        private readonly string intensityPath;
        private readonly string intensityPathSim;
        private readonly string intensityPathAif;
        private readonly string minTimesPath;
        private readonly string minTimesPathSim;
        private readonly string minTimesPathAif;
        private readonly string maxTimesPath;
        private readonly string maxTimesPathSim;
        private readonly string maxTimesPathAif;
        private readonly string isotopeClusterIndicesPath;
        private readonly string isotopeClusterIndicesPathSim;
        private readonly string isotopeClusterIndicesPathAif;
        private readonly string filePosPath;
        private readonly string filePosPathSim;
        private readonly string filePosPathAif;
        private readonly string countPath;
        private readonly string countPathSim;
        private readonly string countPathAif;
        /// <summary>
        /// The data, isotope cluster and quartile paths are not readonly, unlike most paths here,
        /// so they can be reassigned after construction.
        /// </summary>
        private string dataPath;
        private string dataPathSim;
        private string dataPathAif;
        private readonly string calibrationPath;
        private string isotopeClusterPath;
        private string isotopeClusterPathSim;
        private string isotopeClusterPathFull;
        private readonly string multipletPath;
        private readonly string multipletPathFull;
        private readonly string multipletPathSim;
        internal string basePath;
        private readonly string mzrtInfoPath;
        private string quartilePath;
        private string quartilePathAif;
        private string quartilePathSim;
        private readonly string scanInfoPathIso;
        private readonly string scanInfoPathPeak;
        private readonly string scanInfoPathMulti;
        private readonly string scanInfoPathIsoSim;
        private readonly string scanInfoPathPeakSim;
        private readonly string scanInfoPathMultiSim;
        private readonly string scanNumberPath;
        private readonly string msmsMatchesPathSim;
        private readonly string msmsMatchesPath;
        private readonly string msmsMatchesMultiPath;
        private readonly string intensityFractionPath;
        private readonly string remainPrecursorFractionPath;
        private readonly string intensityFractionMsPath;
        private readonly string precursorDataPath;
        private readonly string ionCountDataPath;
        private readonly string normParamsPath;
        private readonly string massErrorNormPath;
        private readonly string chargePairsPath;
        private readonly string intensityCorrectionsPath;
        private readonly string versionPath;
        private readonly string aifParentPath;
        private readonly string massTracePath;
        private readonly string massTracePathFull;

        /// <summary>
        /// There is one reader per family, matching dataPath, dataPathSim and dataPathAif.
        /// </summary>
        private BinaryReader dataReader;
        private BinaryReader dataReaderSim;
        private BinaryReader dataReaderAif;

        private int[] aifParentMultipletInds;

        private int[][] chargePairs;
        private LinearInterpolator intensityCorrectionMz;
        private LinearInterpolator intensityCorrectionRt;
        private AutocorrFitfunc massErrorNormalization;
        private float[] ms1Rt;
        private float[] ms1RtCorrected;
        private float[] ms2Rt;
        private float[] ms2RtCorrected;
        private int[] ms2ScanNumbers;
        /// <summary>
        /// Keyed by MS/MS scan number.
        /// </summary>
        private Dictionary<int, int[]> msmsScanNumberToIsotopeIndex;
        /// <summary>
        /// For each scan number, the array is indexed by precursor position within that scan and
        /// holds a peak index; -1 means that position has no peak.
        /// PeakIndexToMsmsScanNumberAndPrecursorIndex relies on this shape.
        /// </summary>
        private Dictionary<int, int[]> msmsScanNumberToPeakIndex;
        private Dictionary<int, int[][]> msmsScanNumberToMultipletInfo;
        private Dictionary<int, int[]> msmsScanNumberToIsotopeIndexSim;
        private Dictionary<int, int[]> msmsScanNumberToPeakIndexSim;
        private Dictionary<int, int[][]> msmsScanNumberToMultipletInfoSim;

        internal int[][] MsmsMatches { get; private set; }
        internal int[][] MsmsMatchesMultiplet { get; private set; }
        internal byte[][] MsmsMatchesMultipletPrec { get; private set; }

        internal Utils.Num.CubicSpline[] mzCalibrationParams;
        private double[] scanDependentCalibration;

        public int[] IsotopeClusterIndices { get; set; }
        public int[] IsotopeClusterIndicesSim { get; set; }
        public int[] IsotopeClusterIndicesAif { get; set; }
        public long[] FilePos { get; set; }
        public long[] FilePosAif { get; set; }
        public long[] FilePosSim { get; set; }
        public IsotopeCluster[] IsotopeClusters { get; set; }
        public IsotopeCluster[] IsotopeClustersAif { get; set; }
        public IsotopeCluster[] IsotopeClustersSim { get; set; }
        public int[][] IsoClusterIdsByCharge { get; set; }
        public int[][] IsotopeClusterIdsByChargeSim { get; set; }
        public int[][] IsotopeClusterIdsByChargeAif { get; set; }
        public double[] CenterMz { get; internal set; }
        public double[] CenterMzAif { get; internal set; }
        public float[] Intensities { get; internal set; }
        public float[] IntensitiesAif { get; internal set; }
        public float[] MinTimes { get; set; }
        public float[] MaxTimes { get; set; }
        public float[] MinTimesSim { get; set; }
        public float[] MaxTimesSim { get; set; }
        public float[] MinTimesAif { get; set; }
        public float[] MaxTimesAif { get; set; }
        public Dictionary<int, LinearInterpolator> Medians10 { get; set; }
        public Dictionary<int, LinearInterpolator> Medians20 { get; set; }
        public Dictionary<int, LinearInterpolator> Medians21 { get; set; }
        public Dictionary<int, LinearInterpolator> Medians10Aif { get; set; }
        public Dictionary<int, LinearInterpolator> Medians20Aif { get; set; }
        public Dictionary<int, LinearInterpolator> Medians21Aif { get; set; }
        public Dictionary<int, LinearInterpolator> Medians10Sim { get; set; }
        public Dictionary<int, LinearInterpolator> Medians20Sim { get; set; }
        public Dictionary<int, LinearInterpolator> Medians21Sim { get; set; }
        public double[] CenterMzSim { get; internal set; }
        public float[] IntensitiesSim { get; internal set; }

        public float[][] IntensityFractionsWindow { get; set; }
        public float[][] IntensityFractionsTotal { get; set; }
        public float[][] BasePeakFractions { get; set; }
        public float[] IntensityFractionsMs { get; set; }
        public int[] PrecursorFullScanNumbers { get; set; }
        public float[][] PrecursorIntensities { get; set; }
        public float[][] PrecursorApexFractions { get; set; }
        public int[][] PrecursorApexOffsets { get; set; }
        public float[][] PrecursorApexOffsetsTime { get; set; }
        public int[][] MsmsMatchesSim { get; set; }
        public float[][] FractionsIntensityBelowPrecursor { get; set; }
        public float[][] FractionsPeakBelowPrecursor { get; set; }
        public float[][] FractionsIntensityRemainPrecursor { get; set; }
        public double[] IonCountSims { get; set; }
        public double[] IonCountFullScans { get; set; }

        public int[] tmpFilePosArray;
        public int[] tmpFilePosArraySim;
        public int[] tmpFilePosArrayAif;
        public int[] tmpFilePosArrayMsms3D;
        public int[] tmpFilePosArrayPseudoMs3Full;
        public float[] tmpTimes;
        public float[] tmpTimesSim;
        public float[] tmpTimesAif;
        public float[] tmpTimesMsms3D;
        public float[] tmpTimesPseudoMs3Full;

        /// <summary>
        /// Each count starts at -1, a value no real count can take, so it marks the count as not
        /// yet set.
        /// </summary>
        private int peakCount = -1;
        private int peakCountSim = -1;
        private int peakCountAif = -1;

        /// <summary>
        /// Three further run-type layers. The constructor builds each one with this layer, both
        /// path stems and its own name.
        /// </summary>
        public readonly PeakListLayerLcmsRunType msms3D;
        public readonly PeakListLayerLcmsRunType pseudoMs3Full;
        public readonly PeakListLayerLcmsRunType pseudoMs3Fragmentation;

        /// <summary>
        /// Only string concatenation sets the paths, and no file is checked here, so the path
        /// fields hold no guarantee that the files exist. For example, basePath "run1" yields
        /// "run1.peaks", "run1.peaks_cmz", "run1.peaks_cmzsim" and "run1.iso".
        /// </summary>
        internal PeakListLayer(string basePath)
        {
            this.basePath = basePath;

            // tmp is the stem for the per-peak files. The "sim" and "full" suffixes are appended
            // to it directly, so the Sim data file is "run1.peakssim", with no separator.
            string tmp = basePath + ".peaks";
            this.dataPath = tmp;
            this.dataPathSim = tmp + "sim";
            this.dataPathAif = tmp + "full";

            this.centerMzPath = tmp + "_cmz";
            this.centerMzPathSim = tmp + "_cmzsim";
            this.centerMzPathAif = tmp + "_cmzfull";

            this.intensityPath = tmp + "_int";
            this.intensityPathSim = tmp + "_intsim";
            this.intensityPathAif = tmp + "_intfull";

            this.minTimesPath = tmp + "_mint";
            this.minTimesPathSim = tmp + "_mintsim";
            this.minTimesPathAif = tmp + "_mintfull";

            this.maxTimesPath = tmp + "_maxt";
            this.maxTimesPathSim = tmp + "_maxtsim";
            this.maxTimesPathAif = tmp + "_maxtfull";

            this.isotopeClusterIndicesPath = tmp + "_icl";
            this.isotopeClusterIndicesPathSim = tmp + "_iclsim";
            this.isotopeClusterIndicesPathAif = tmp + "_iclfull";

            this.countPath = tmp + "_count";
            this.countPathSim = tmp + "_countsim";
            this.countPathAif = tmp + "_countfull";

            this.filePosPath = tmp + "_filepos";
            this.filePosPathSim = tmp + "_filepossim";
            this.filePosPathAif = tmp + "_fileposfull";

            // The scan info paths follow the s / i / p naming used for the multiplet, isotope and
            // peak variants of the fields above.
            this.scanInfoPathMulti = tmp + "_scaninfos";
            this.scanInfoPathIso = tmp + "_scaninfoi";
            this.scanInfoPathPeak = tmp + "_scaninfop";

            this.scanInfoPathMultiSim = tmp + "_scaninfossim";
            this.scanInfoPathIsoSim = tmp + "_scaninfoisim";
            this.scanInfoPathPeakSim = tmp + "_scaninfopsim";

            this.scanNumberPath = tmp + "_scannum";

            this.mzrtInfoPath = tmp + "_mzrtinfo";

            // The isotope cluster, multiplet, normalization and other whole-run files use basePath
            // plus a dot extension instead of the ".peaks" stem.
            isotopeClusterPath = basePath + ".iso";
            isotopeClusterPathSim = basePath + ".isosim";
            isotopeClusterPathFull = basePath + ".isofull";

            multipletPath = basePath + ".sil";
            multipletPathFull = basePath + ".silfull";
            multipletPathSim = basePath + ".silsim";

            this.normParamsPath = basePath + ".normpar";
            this.massErrorNormPath = basePath + ".errnorm";
            this.chargePairsPath = basePath + ".cpairs";
            this.intensityCorrectionsPath = basePath + ".intcor";

            this.quartilePath = basePath + ".quart";
            this.quartilePathSim = basePath + ".quartsim";
            this.quartilePathAif = basePath + ".quartfull";

            this.msmsMatchesPath = basePath + ".msmsmat";
            this.msmsMatchesMultiPath = basePath + ".msmsmatsil";
            this.msmsMatchesPathSim = basePath + ".msmsmatsim";

            this.versionPath = basePath + ".ver";

            this.calibrationPath = basePath + ".cal";

            this.intensityFractionPath = basePath + ".if";
            this.intensityFractionMsPath = basePath + ".ifm";

            this.precursorDataPath = basePath + ".pd";

            this.ionCountDataPath = basePath + ".ioncounts";

            this.remainPrecursorFractionPath = basePath + ".rmsms";

            this.aifParentPath = basePath + ".frfp";

            this.massTracePath = basePath + ".mt";
            this.massTracePathFull = basePath + ".mtfull";

            // The three run types are built last, after every path field of this layer has been
            // set.
            this.msms3D = new PeakListLayerLcmsRunType(this, LcmsRunType.Msms3D, basePath, tmp, "msms3d");
            this.pseudoMs3Full = new PeakListLayerLcmsRunType(this, LcmsRunType.PseudoMs3Full, basePath, tmp, "pseudoms3full");
            this.pseudoMs3Fragmentation = new PeakListLayerLcmsRunType(this, LcmsRunType.PseudoMs3Fragmentation, basePath, tmp, "pseudoms3fragmentation");
        }


        /// <summary>
        /// Reads lazily. If mzCalibrationParams is null, ReadNormParams is called and the field is
        /// returned afterwards. If that read leaves the field null, this getter returns null and
        /// tries the read again on the next access.
        /// </summary>
        public Utils.Num.CubicSpline[] MzCalibrationParams
        {
            get
            {
                if (mzCalibrationParams == null)
                {
                    ReadNormParams();
                }
                return mzCalibrationParams;
            }
        }

        /// <summary>
        /// Uses the same lazy pattern through ReadMultiplets. The setter installs or replaces the
        /// array, and setting it to null makes the next get read again.
        /// </summary>
        public Multiplet[] Multiplets
        {
            get
            {
                if (multiplets == null)
                {
                    ReadMultiplets();
                }

                return multiplets;
            }
            set { this.multiplets = value; }
        }

        /// <summary>
        /// Uses the same lazy pattern as Multiplets, but for the Aif family through
        /// ReadMultipletsAif.
        /// </summary>
        public Multiplet[] MultipletsAif
        {
            get
            {
                if (multipletsAif == null)
                {
                    ReadMultipletsAif();
                }

                return multipletsAif;
            }
            set { this.multipletsAif = value; }
        }

        private Multiplet[] multiplets;
        private Multiplet[] multipletsAif;
        private Multiplet[] multipletsSim;
        private string version;
        private double[] massTrace;
        private double[] massTraceFull;

        /// <summary>
        /// Inverts msmsScanNumberToPeakIndex from scan to positions into peak to (scan, position).
        /// It builds a new dictionary on every access, so a caller that needs it repeatedly should
        /// keep it in a local. For each scan e and each position i, a peak index other than -1 gets
        /// (e, i) appended to its list, with i stored as a byte. Example: scan 500 → [12, -1, 12]
        /// gives peak 12 → [(500, 0), (500, 2)].
        /// </summary>
        private Dictionary<int, System.Collections.Generic.List<Tuple<int, byte>>> PeakIndexToMsmsScanNumberAndPrecursorIndex
        {
            get
            {
                // Loads the scan-to-peak map on first use, so the loop below always has a map to
                // walk.
                if (msmsScanNumberToPeakIndex == null) ReadScanInfoPeak();
                var d = new Dictionary<int, List<Tuple<int, byte>>>();
                foreach (var e in msmsScanNumberToPeakIndex.Keys)
                {
                    var a = msmsScanNumberToPeakIndex[e];
                    for (int i = 0; i < a.Length; i++)
                    {
                        int peakInd = a[i];
                        // The key is created on the first sighting, so a peak reached from several
                        // scans or positions collects all of them in one list.
                        if (peakInd != -1 && !d.ContainsKey(peakInd)) d.Add(peakInd, new List<Tuple<int, byte>>());
                        if (peakInd != -1) d[peakInd].Add(new Tuple<int, byte>(e, (byte)i));
                    }
                }
                return d;
            }
        }

        /// <summary>
        /// Does the same inversion as PeakIndexToMsmsScanNumberAndPrecursorIndex, but over the Sim
        /// map, which it loads through ReadScanInfoPeakSim when still null.
        /// </summary>
        private Dictionary<int, System.Collections.Generic.List<Tuple<int, byte>>> PeakIndexToMsmsScanNumberAndPrecursorIndexSim
        {
            get
            {
                if (msmsScanNumberToPeakIndexSim == null) ReadScanInfoPeakSim();
                var d = new Dictionary<int, List<Tuple<int, byte>>>();
                foreach (var e in msmsScanNumberToPeakIndexSim.Keys)
                {
                    var a = msmsScanNumberToPeakIndexSim[e];
                    for (int i = 0; i < a.Length; i++)
                    {
                        int peakInd = a[i];
                        if (peakInd != -1 && !d.ContainsKey(peakInd)) d.Add(peakInd, new List<Tuple<int, byte>>());
                        if (peakInd != -1) d[peakInd].Add(new Tuple<int, byte>(e, (byte)i));
                    }
                }
                return d;
            }
        }


        /// <summary>
        /// Returns NaN if the window fractions cannot be loaded or ind is outside the outer array.
        /// prec is not checked against the inner array, so an out-of-range prec throws instead of
        /// returning NaN.
        /// </summary>
        public float GetMs2ParentIntensityFractionWindow(int ind, byte prec)
        {
            if (IntensityFractionsWindow == null) ReadIntensityFractions();
            if (IntensityFractionsWindow == null) return float.NaN;
            else if (ind < 0 || ind >= IntensityFractionsWindow.Length) return float.NaN;
            else return IntensityFractionsWindow[ind][prec];
        }
        /// <summary>
        /// Follows the same pattern as GetMs2ParentIntensityFractionWindow, but for the total
        /// fractions. It also calls ReadIntensityFractions, and only when its own array is still
        /// null.
        /// </summary>
        public float GetMs2ParentIntensityFractionTotal(int ind, byte prec)
        {
            if (IntensityFractionsTotal == null) ReadIntensityFractions();
            if (IntensityFractionsTotal == null) return float.NaN;
            else if (ind < 0 || ind >= IntensityFractionsTotal.Length) return float.NaN;
            else return IntensityFractionsTotal[ind][prec];
        }
        /// <summary>
        /// Is the third accessor backed by ReadIntensityFractions. Each of the three checks only
        /// its own array before reading, so any one of them that stays null triggers the read
        /// again.
        /// </summary>
        public float GetMs2ParentBasePeakFraction(int ind, byte prec)
        {
            if (BasePeakFractions == null) ReadIntensityFractions();
            if (BasePeakFractions == null) return float.NaN;
            else if (ind < 0 || ind >= BasePeakFractions.Length) return float.NaN;
            else return BasePeakFractions[ind][prec];
        }

        /// <summary>
        /// Uses one index per entry with no precursor position. It loads through
        /// ReadIntensityFractionsMs and returns NaN when the data is missing or ind is out of
        /// range.
        /// </summary>
        public float GetMs2ParentIntensityFractionMs(int ind)
        {
            if (IntensityFractionsMs == null) ReadIntensityFractionsMs();
            if (IntensityFractionsMs == null) return float.NaN;
            if (ind < 0 || ind >= IntensityFractionsMs.Length) return float.NaN;
            return IntensityFractionsMs[ind];
        }


        /// <summary>
        /// For each isotope cluster i, joins the (scan, precursor position) lists of its member
        /// peaks, taken from the peak-to-scan inversion. Clusters with no member seen in any MS/MS
        /// scan get no key. Example: cluster 3 with members [12, 13], where peak 12 → [(500, 0)]
        /// and 13 is absent, gives 3 → [(500, 0)].
        /// </summary>
        internal Dictionary<int, System.Collections.Generic.List<Tuple<int, byte>>> IsotopeClusterIndexToMsmsScanNumbers
        {
            get
            {
                // The isotope clusters are loaded first, because the loop walks IsotopeClusters by
                // index.
                if (IsotopeClusters == null) ReadIsotopeClusters();
                // The inverted map is taken once into a local because the property rebuilds the
                // whole dictionary on each read. Calling it inside the loop would repeat that work
                // for every cluster.
                var e = PeakIndexToMsmsScanNumberAndPrecursorIndex;
                var d = new Dictionary<int, System.Collections.Generic.List<Tuple<int, byte>>>();
                for (int i = 0; i < IsotopeClusters.Length; i++)
                {
                    int[] members = IsotopeClusters[i].Members;
                    var list = new System.Collections.Generic.List<Tuple<int, byte>>();
                    foreach (int t in members)
                    {
                        // Member lists are appended in member order. A peak shared by two clusters
                        // adds its scans to both lists.
                        if (e.ContainsKey(t)) { var l = e[t]; list.AddRange(l); }
                    }
                    if (list.Count > 0)
                    {
                        d.Add(i, list);
                    }
                }
                return d;
            }
        }
    }
}
