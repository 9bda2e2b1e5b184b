/*
 * Exposes the 3D MS/MS peak list of a run through IPeakListLayer and builds a searchable peak list
 * for its 3D MS/MS scans. Most instance members forward to the shared msms3D run-type object of
 * the PeakListLayer. CenterMz, MinTimes and MaxTimes load their arrays from that object on first
 * read. MatchMsms3DToPeaks groups 3D scans into regions by region index and matches MS1 peaks to
 * each region by retention time and m/z. It then groups region fragment peaks by the correlation
 * of their intensity profiles using k-means, and writes the spectra to the .apl file and the
 * regions to the .regions file. SearchFile runs only when that .apl file exists, so the matching
 * step must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BasicLib.Num;
using MaxQuant2.Basic;
using MaxQuant2.Features;
using MsLib;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Search;
using MaxQuant2.Search;
using Fragment = MsLib.Fragment;
using Rawfiles;
using Utils;

namespace MaxQuant2.Data
{
    /// <summary>
    /// Several interface members are fixed stubs: they return -1, null or an empty dictionary, or
    /// throw NotSupportedException.
    /// </summary>
    public class PeakListMsms3D : IPeakListLayer
    {
        /// <summary>
        /// Holds one 3D MS/MS region: its precursor settings, its retention time and scan ranges,
        /// and the MS1 peaks matched to it while MatchMsms3DToPeaks runs.
        /// </summary>
        public class Msms3DRegionInfo
        {
            public int RegionId;
            public int Z = -1;
            public double Mz = -1;
            /// <summary>
            /// The min fields start at the largest value and the max fields at the smallest, so the
            /// first Math.Min or Math.Max on a scan replaces them.
            /// </summary>
            public double RtMin = Double.MaxValue;
            public double RtMax = Double.MinValue;
            public int ScanIndexMin = Int32.MaxValue;
            public int ScanIndexMax = Int32.MinValue;
            public int ScanNumberMin = Int32.MaxValue;
            public int ScanNumberMax = Int32.MinValue;
            /// <summary>
            /// Starts at -1 so the first Math.Max with a scan's isolation width replaces it. The
            /// field ends up holding the widest isolation window seen in the region.
            /// </summary>
            public double IsolationWindow = -1;
            public MassAnalyzerEnum Analyzer = MassAnalyzerEnum.ITMS;
            public Fragment.FragmentationTypeEnum Fragmentation = Fragment.FragmentationTypeEnum.unknown;
            /// <summary>
            /// Stays -1 unless MatchMsms3DToPeaks finds at least one matching full peak for the
            /// region. It then counts the isolated full peaks that have 5 or more observations.
            /// </summary>
            public int CoelutingPeptides = -1;
            /// <summary>
            /// Half-width of the precursor m/z match window, taken from the tolerance at the
            /// region's m/z. Write does not store it, so a region that has been read back has 0
            /// here.
            /// </summary>
            internal double Delta;

            /// <summary>
            /// The internal collections below are filled only during matching and are not
            /// serialized.
            /// </summary>
            internal List<Peak> MatchingFullPeaks = new List<Peak>();
            internal Dictionary<Peak,List<Peak>> FullPeakToFragmentPeaks = new Dictionary< Peak, List<Peak> >(); 
            /// <summary>
            /// MS1 peaks whose center mass lies inside the isolation window, or the cluster peaks
            /// chosen in their place. IsolatedFullIsotopes stops an isotope cluster from being
            /// added twice.
            /// </summary>
            internal List<Peak> IsolatedFullPeaks = new List<Peak>();
            internal HashSet<int> IsolatedFullIsotopes = new HashSet<int>();

            /// <summary>
            /// Reads a count and then that many regions, keyed by RegionId. Dictionary.Add throws
            /// if two stored regions share an id.
            /// </summary>
            public static Dictionary<int, Msms3DRegionInfo> ReadList(BinaryReader reader)
            {
                var dict = new Dictionary<int,Msms3DRegionInfo>();
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    Msms3DRegionInfo info = new Msms3DRegionInfo();
                    info.Read(reader);
                    dict.Add(info.RegionId, info);
                }
                return dict;
            }

            /// <summary>
            /// The field order must match Write exactly, because the binary stream holds no field
            /// tags.
            /// </summary>
            public void Read(BinaryReader reader)
            {
                RegionId = reader.ReadInt32();
                Z = reader.ReadInt32();
                Mz = reader.ReadDouble();
                RtMin = reader.ReadDouble();
                RtMax = reader.ReadDouble();
                ScanIndexMin = reader.ReadInt32();
                ScanIndexMax = reader.ReadInt32();
                ScanNumberMin = reader.ReadInt32();
                ScanNumberMax = reader.ReadInt32();
                IsolationWindow = reader.ReadDouble();
                // Enums are stored by member name and parsed back by name. Renaming an enum member
                // makes older files fail to parse with an ArgumentException.
                Analyzer = (MassAnalyzerEnum) Enum.Parse(typeof (MassAnalyzerEnum), reader.ReadString());
                Fragmentation =
                    (Fragment.FragmentationTypeEnum)
                    Enum.Parse(typeof (Fragment.FragmentationTypeEnum), reader.ReadString());
                CoelutingPeptides = reader.ReadInt32();
            }

            /// <summary>
            /// Writes the count that ReadList expects first, then each region in dictionary
            /// enumeration order.
            /// </summary>
            public static void WriteList(BinaryWriter writer, Dictionary<int, Msms3DRegionInfo> regions)
            {
                writer.Write(regions.Count);
                foreach (var region in regions.Values)
                {
                    region.Write(writer);
                }
            }

            /// <summary>
            /// Writes the same fields in the same order that Read consumes. Delta and the peak
            /// lists are not written.
            /// </summary>
            public void Write(BinaryWriter writer)
            {
                writer.Write(RegionId);
                writer.Write(Z);
                writer.Write(Mz);
                writer.Write(RtMin);
                writer.Write(RtMax);
                writer.Write(ScanIndexMin);
                writer.Write(ScanIndexMax);
                writer.Write(ScanNumberMin);
                writer.Write(ScanNumberMax);
                writer.Write(IsolationWindow);
                writer.Write(Enum.GetName(typeof (MassAnalyzerEnum), Analyzer));
                writer.Write(Enum.GetName(typeof (Fragment.FragmentationTypeEnum), Fragmentation));
                writer.Write(CoelutingPeptides);
            }
        }
        private readonly RawFileLayer rfl;
        private readonly PeakListLayer peakList;
        /// <summary>
        /// The msms3D object of the peak list, cached once. Nearly every instance member reads or
        /// writes its state.
        /// </summary>
        private readonly PeakListLayerLcmsRunType lcmsRunType;

        public PeakListMsms3D(PeakListLayer peakList, RawFileLayer rfl)
        {
            lcmsRunType = peakList.msms3D;
            this.peakList = peakList;
            this.rfl = rfl;
        }

        public PeakListLayer GetPeakList()
        {
            return peakList;
        }

        public int Count
        {
            get { return lcmsRunType.Count; }
        }
        public int[] IsotopeClusterIndices
        {
            get { return lcmsRunType.IsotopeClusterIndices; }
            set { lcmsRunType.IsotopeClusterIndices = value; }
        }
        public long[] FilePos
        {
            get { return lcmsRunType.FilePos; }
        }
        public IsotopeCluster[] IsotopeClusters
        {
            get { return lcmsRunType.IsotopeClusters; }
            set { lcmsRunType.IsotopeClusters = value; }
        }
        public int[][] IsoClusterIdsByCharge
        {
            get { return lcmsRunType.IsotopeClusterIdsByCharge; }
            set { lcmsRunType.IsotopeClusterIdsByCharge = value; }
        }
        public Dictionary<int, List<Tuple<int, byte>>> IsotopeClusterIndexToMsmsScanNumbers
        {
            get { return lcmsRunType.IsotopeClusterIndexToMsmsScanNumbers; }
        }
        public Peak GetPeak(int i)
        {
            return lcmsRunType.GetPeak(i);
        }
        public float GetIsotopeClusterIntensity(int i)
        {
            return lcmsRunType.GetIsotopeClusterIntensity(i, this);
        }
        public int IsotopeClusterCount
        {
            get { return lcmsRunType.IsotopeClusterCount; }
        }

        /// <summary>
        /// Reads the center m/z array on first access and then reuses it. Setting null makes the
        /// next get read it again.
        /// </summary>
        public double[] CenterMz
        {
            get
            {
                if (lcmsRunType.CenterMz == null)
                {
                    lcmsRunType.ReadCenterMz();
                }
                return lcmsRunType.CenterMz;
            }
            set { lcmsRunType.CenterMz = value; }
        }
        public float[] Intensities
        {
            get { return lcmsRunType.Intensities; }
            set { lcmsRunType.Intensities = value; }
        }
        public Multiplet[] Multiplets
        {
            get { return lcmsRunType.Multiplets; }
            set { lcmsRunType.Multiplets = value; }
        }
        /// <summary>
        /// MinTimes and MaxTimes load lazily in the same way as CenterMz.
        /// </summary>
        public float[] MinTimes
        {
            get
            {
                if (lcmsRunType.MinTimes == null)
                {
                    lcmsRunType.ReadMinTimes();
                }
                return lcmsRunType.MinTimes;
            }
            set { lcmsRunType.MinTimes = value; }
        }
        public float[] MaxTimes
        {
            get
            {
                if (lcmsRunType.MaxTimes == null)
                {
                    lcmsRunType.ReadMaxTimes();
                }
                return lcmsRunType.MaxTimes;
            }
            set { lcmsRunType.MaxTimes = value; }
        }

        public int MultipletCount
        {
            get { return lcmsRunType.MultipletCount; }
        }
        public Dictionary<int, LinearInterpolator> Medians10
        {
            get { return lcmsRunType.Medians10; }
            set { lcmsRunType.Medians10 = value; }
        }
        public Dictionary<int, LinearInterpolator> Medians20
        {
            get { return lcmsRunType.Medians20; }
            set { lcmsRunType.Medians20 = value; }
        }
        public Dictionary<int, LinearInterpolator> Medians21
        {
            get { return lcmsRunType.Medians21; }
            set { lcmsRunType.Medians21 = value; }
        }
        public IsotopeCluster GetIsotopeCluster(int i)
        {
            return lcmsRunType.GetIsotopeCluster(i);
        }
        public Multiplet GetMultiplet(int i)
        {
            return lcmsRunType.GetMultiplet(i);
        }
        public double GetMultipletIntensity(int i)
        {
            return lcmsRunType.GetMultipletClusterIntensity(i, this);
        }
        public void WriteQuartiles()
        {
            lcmsRunType.WriteQuartiles();
        }
        public void ReadIsotopeClusters()
        {
            lcmsRunType.ReadIsotopeClusters();
        }
        public void SetMsmsPeakMatches(int[][] matches, byte[][] matchesPrecursors, IRawFileLayer file)
        {
            lcmsRunType.SetMsmsPeakMatches(matches, matchesPrecursors, file);
        }

        public void GetRatioNorm10(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa)
        {
            lcmsRunType.GetRatioNorm10(r, intens1, out rnorm, counts, maxLabeledAa);
        }
        public void GetRatioNorm20(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa)
        {
            lcmsRunType.GetRatioNorm20(r, intens1, out rnorm, counts, maxLabeledAa);
        }
        public void GetRatioNorm21(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa)
        {
            lcmsRunType.GetRatioNorm21(r, intens1, out rnorm, counts, maxLabeledAa);
        }
        public double GetMz(int i)
        {
            return lcmsRunType.GetMz(i);
        }
        public Dictionary<Tuple<int, int>, double>[] Vectorize(IsotopeCluster c, double[][] d1, double[] masses, float[][] intens, int[][] indices, 
            double[][] d2, double approxMass)
        {
            return lcmsRunType.Vectorize(c, d1, masses, intens, indices, d2, approxMass);
        }
        public int[] GetPeaksInRectangle(double xMin, double xMax, double yMin, double yMax, bool recalTimes)
        {
            return lcmsRunType.GetPeaksInRectangle(xMin, xMax, yMin, yMax, recalTimes, rfl);
        }
        /// <summary>
        /// Returns a new empty dictionary on each call, so this layer reports no
        /// multiplet-to-charge pairs.
        /// </summary>
        public Dictionary<int, int> GetMultiplet2ChargePair()
        {
            return new Dictionary<int, int>();
        }
        public int GetMostIntensePeakIndexOfIsotopeCluster(int ic)
        {
            return lcmsRunType.GetMostIntensePeakIndexOfIsotopeCluster(ic);
        }
        public float GetCalibratedRtFromRt(float t)
        {
            return peakList.GetCalibratedRtFromRt(t);
        }

        /// <summary>
        /// Maps a retention time to a 3D scan index through the raw file and returns that scan's
        /// MixtureB entry. GetScanNumberFromRt does the same lookup for the scan number.
        /// </summary>
        public float GetBMixtureFromRt(float t)
        {
            int k = rfl.Msms3D.GetIndexFromRt(t);
            return rfl.Msms3D.MixtureB[k];
        }

        public int GetScanNumberFromRt(float t)
        {
            int k = rfl.Msms3D.GetIndexFromRt(t);
            return rfl.Msms3D.ScanNumbers[k];
        }
        /// <summary>
        /// Returns -1 for every index.
        /// </summary>
        public int GetAifParentIndex(int i)
        {
            return -1;
        }
        public void ReadIsotopeClusterIndices()
        {
            lcmsRunType.ReadIsotopeClusterIndices();
        }

        public int[] GetMultipletInfoForMsmsScanNumber(int scanNumber, int precursor)
        {
            return lcmsRunType.GetMultipletInfoForMsmsScanNumber(scanNumber, precursor);
        }
        public int GetIsotopeIndexForMsmsScanNumber(int scanNumber, int precursor)
        {
            return lcmsRunType.GetIsotopeIndexForMsmsScanNumber(scanNumber, precursor);
        }

        /// <summary>
        /// The multiplet's charge is taken from its first isotope cluster.
        /// </summary>
        public int GetMultipletCharge(int index)
        {
            var mt = lcmsRunType.GetMultiplet(index);
            return lcmsRunType.GetIsotopeCluster(mt.IsotopeClusterIndices[0]).Charge;
        }

        /// <summary>
        /// Adds the offset in MassDiffs at the given position to the calibrated multiplet mass. For
        /// example, a calibrated mass of 1000.0 with MassDiffs[index] = 4.0 gives 1004.0.
        /// </summary>
        public double GetMultipletMass(int id, int index)
        {
            var mass = lcmsRunType.GetCalibratedMultipletMass(id);
            var mp = lcmsRunType.GetMultiplet(id);
            return mass + mp.MassDiffs[index];
        }

        public double GetMultipletMassError(int id)
        {
            return lcmsRunType.GetMultipletMassError(id);
        }

        public double GetMultipletMassError(int id, double mass)
        {
            return lcmsRunType.GetMultipletMassError(id, mass);
        }


        public double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts)
        {
            return lcmsRunType.GetMassEstimate(isoClusterIndices, isoPatternStart, massShifts);
        }

        public int GetPeakIndexForMsmsScanNumber(int scanNumber, int precursor)
        {
            return lcmsRunType.GetPeakIndexForMsmsScanNumber(scanNumber, precursor);
        }

        /// <summary>
        /// The four file helpers append fixed suffixes to the msms3D base path. MatchMsms3DToPeaks
        /// writes the .apl and .regions files, and SearchFile writes the .apar file.
        /// </summary>
        public string GetAplFile()
        {
            return peakList.msms3D.basePath + "_msms3d.apl";
        }

        public string GetAprFile()
        {
            return peakList.msms3D.basePath + "_msms3d.apar";
        }

        public string GetResFile()
        {
            return peakList.msms3D.basePath + "_msms3d.res";
        }

        public string GetRegionFile()
        {
            return peakList.msms3D.basePath + "_msms3d.regions";
        }

        /// <summary>
        /// Collects the 3D MS/MS peaks of one region whose scan time range overlaps the full peak's
        /// MS1 time range. A peak that belongs to an isotope cluster is replaced by the most
        /// intense member of that cluster, and each cluster contributes at most once.
        /// </summary>
        private static List<Peak> GetMsms3DRegionPeaks(Peak fullPeak, Msms3DRegionInfo regionInfo, RawFileLayer rawFile, PeakListLayer peakList)
        {
            float rtMinFp = rawFile.GetMs1Time(fullPeak.FirstScanIndex);
            float rtMaxFp = rawFile.GetMs1Time(fullPeak.LastScanIndex);

            List<Peak> ret = new List<Peak>();
            HashSet<int> usedClusters = new HashSet<int>();

            for (int i = 0; i < peakList.msms3D.Count; i++)
            {
                Peak msms = peakList.msms3D.GetPeak(i);
                // The region of a peak is decided by its first scan index.
                if (regionInfo.RegionId != rawFile.Msms3D.GetRegionIndex(msms.ScanIndex[0]))
                {
                    continue;
                }
                float rtMinMsms = rawFile.Msms3D.GetTime(msms.FirstScanIndex);
                float rtMaxMsms = rawFile.Msms3D.GetTime(msms.LastScanIndex);
                // Skips only ranges that are disjoint. For example, a full peak spanning 20.0–21.0
                // and an MS/MS peak spanning 21.0–22.0 still count as overlapping.
                if (rtMaxMsms < rtMinFp || rtMinMsms > rtMaxFp)
                {
                    continue;
                }

                // replace by most intense peak of cluster
                int clusterId = peakList.msms3D.IsotopeClusterIndices[i];
                // Peaks with no cluster (-1) are added unchanged. Clustered peaks go through the
                // checks below.
                if (clusterId != -1)
                {
                    if (usedClusters.Contains(clusterId))
                    {
                        continue;
                    }
                    // The cluster is marked as used before the charge test, so a cluster rejected
                    // for its charge is also skipped for its other members.
                    usedClusters.Add(clusterId);
                    IsotopeCluster ic = peakList.msms3D.GetIsotopeCluster(clusterId);
                    // Keeps clusters whose charge is at most the region's precursor charge.
                    // Fragment charges above it are dropped.
                    if (ic.Charge > regionInfo.Z)
                    {
                        continue;
                    }
                    Peak largePeak = peakList.msms3D.GetPeak(ic.Members[0]);
                    for (int j = 1; j < ic.Members.Length; j++)
                    {
                        Peak tp = peakList.msms3D.GetPeak(ic.Members[j]);
                        if (largePeak.Intensity < tp.Intensity)
                        {
                            largePeak = tp;
                        }
                    }
                    msms = largePeak;
                }
                ret.Add(msms);
            }
            return ret;
        }

        /// <summary>
        /// Returns without writing any file when the raw file has no 3D MS/MS scans, which makes
        /// SearchFile skip this run.
        /// </summary>
        public static void MatchMsms3DToPeaks(RawFileLayer rawFile, PeakListLayer peakList, bool useOriginalPrecursorMz)
        {
            if (rawFile.Msms3D.ScanNumbers.Length == 0)
            {
                return;
            }
            var peakList3D = new PeakListMsms3D(peakList, rawFile);
            var ms3DRaw = new RawFileMsms3D(rawFile);
            var msRaw = new RawFileFullScan(rawFile);
            // Uses a ppm tolerance when the precursor m/z values are accurate, and a fixed 0.03
            // absolute window otherwise.
            Tolerance tol = !ms3DRaw.HasAccuratePrecursorMzs ? new Tolerance(0.03, Unit.ABSOLUTE) : new Tolerance(10, Unit.PPM);
            // Loads the cluster indices of both layers if needed, because the loops below index
            // into them directly.
            if (peakList.IsotopeClusterIndices == null)
            {
                peakList.ReadIsotopeClusterIndices();
            }
            if (peakList.msms3D.IsotopeClusterIndices == null)
            {
                peakList.msms3D.ReadIsotopeClusterIndices();
            }
            // group 3d ms/ms spectra into matching region, find potential matches in feature space
            Dictionary<int, Msms3DRegionInfo> regions = new Dictionary<int, Msms3DRegionInfo>();
            for (int i = 0; i < rawFile.Msms3D.ScanNumbers.Length; i++)
            {
                // The first scan seen in a region sets its charge, m/z, tolerance window and
                // fragmentation type. Every scan then widens the region's ranges.
                int regionIndex = rawFile.Msms3D.GetRegionIndex(i);
                if (!regions.ContainsKey(regionIndex))
                {
                    regions.Add(regionIndex, new Msms3DRegionInfo()
                    {
                        RegionId = regionIndex, 
                        Z = rawFile.Msms3D.Charge[i],
                        Mz = rawFile.Msms3D.Mz[i],
                        Delta = tol.Delta(rawFile.Msms3D.Mz[i]),
                        Fragmentation = rawFile.Msms3D.GetFragmentationType(i)[0],
                        IsolationWindow = rawFile.Msms3D.GetIsolationWidth(i)
                    });
                }
                regions[regionIndex].RtMin = Math.Min(regions[regionIndex].RtMin, rawFile.Msms3D.Rt[i]);
                regions[regionIndex].RtMax = Math.Max(regions[regionIndex].RtMax, rawFile.Msms3D.Rt[i]);
                regions[regionIndex].ScanIndexMin = Math.Min(regions[regionIndex].ScanIndexMin, i);
                regions[regionIndex].ScanIndexMax = Math.Max(regions[regionIndex].ScanIndexMax, i);
                regions[regionIndex].ScanNumberMin = Math.Min(regions[regionIndex].ScanNumberMin, rawFile.Msms3D.ScanNumbers[i]);
                regions[regionIndex].ScanNumberMax = Math.Max(regions[regionIndex].ScanNumberMax, rawFile.Msms3D.ScanNumbers[i]);
                regions[regionIndex].IsolationWindow = Math.Max(regions[regionIndex].IsolationWindow, rawFile.Msms3D.GetIsolationWidth(i));
            }

            // loop over peaks and check their rt range against each region
            for (int i = 0; i < peakList.PeakCount; i++)
            {
                Peak peak = peakList.GetPeak(i);
                foreach (Msms3DRegionInfo regionInfo in regions.Values)
                {
                    Msms3DRegionInfo info = regionInfo;
                    // Uses the peak's MS1 time range. A region is skipped unless the two time
                    // ranges overlap.
                    double rtMin = peak.GetMinTime(msRaw);
                    double rtMax = peak.GetMaxTime(msRaw);
                    if (rtMin > info.RtMax || rtMax < info.RtMin)
                    {
                        continue;
                    }
                    //check isolated full scan
                    Peak p = peak;
                    IsotopeCluster ic = null;
                    // p starts as the peak itself and is raised to any more intense member of the
                    // peak's isotope cluster. When the peak has no cluster, p stays the peak.
                    int fullPeakIcIdx = peakList.IsotopeClusterIndices[i];
                    if (fullPeakIcIdx != -1)
                    {
                        ic = peakList.GetIsotopeCluster(fullPeakIcIdx);
                        Peak largePeak = peakList.GetPeak(ic.Members[0]);
                        for (int j = 1; j < ic.Members.Length; j++)
                        {
                            Peak tp = peakList.GetPeak(ic.Members[j]);
                            if (p.Intensity < tp.Intensity)
                            {
                                p = tp;
                            }
                        }
                    }
                    // The isolation window is centered on the region m/z. For example, Mz 600 with
                    // width 2 gives bounds of 599 and 601, and the test below excludes both
                    // bounds.
                    double lower = info.Mz - info.IsolationWindow / 2;
                    double upper = info.Mz + info.IsolationWindow / 2;
                    if (peak.CenterMass > lower && peak.CenterMass < upper)
                    {
                        // Peaks without a cluster all share the key -1. That key is never
                        // recorded, so each such peak is added on its own.
                        if (!info.IsolatedFullIsotopes.Contains(fullPeakIcIdx))
                        {
                            info.IsolatedFullPeaks.Add(p);
                            if (fullPeakIcIdx != -1)
                            {
                                info.IsolatedFullIsotopes.Add(fullPeakIcIdx); // this is for allowing each peak only once
                            }
                        }
                    }
                    // check matching full scan
                    if (Math.Abs(info.Mz - peak.CenterMass) > info.Delta)
                    {
                        continue;
                    }
                    // A match also needs an isotope cluster whose charge equals the region charge.
                    // Unclustered peaks never match.
                    if (ic == null || ic.Charge != info.Z)
                    {
                        continue;
                    }
                    info.MatchingFullPeaks.Add(p);
                }
            }
            // group psms peaks based on matching regions across features
            StreamWriter sw = new StreamWriter(peakList3D.GetAplFile());
            // The .apl file is created before this loop, so it exists even when no region has a
            // matching full peak.
            foreach (Msms3DRegionInfo info in regions.Values)
            {
                if (info.MatchingFullPeaks.Count == 0)
                {
                    continue;
                }
                // Only the first matching full peak is used as the time reference for the region.
                Peak fullPeak = info.MatchingFullPeaks[0];
                List<Peak> regionPeaks = GetMsms3DRegionPeaks(fullPeak, info, rawFile, peakList);
                var fullPeaks = new List<Peak>();
                foreach (Peak peak in info.IsolatedFullPeaks)
                {
                    // Keeps the isolated full peaks whose MS1 scan range overlaps the reference
                    // peak. For example, a reference at scans 10–20 drops a peak at scans 21–30.
                    if (fullPeak.FirstScanIndex > peak.LastScanIndex || fullPeak.LastScanIndex < peak.FirstScanIndex)
                    {
                        continue;
                    }
                    fullPeaks.Add(peak);
                }
                // Region peaks are sorted by m/z before the matrix is built, so matrix rows and
                // k-means classes refer to positions in this sorted list.
                regionPeaks.Sort((Peak a, Peak b) => a.CenterMass.CompareTo(b.CenterMass));
                // Symmetric matrix of pairwise intensity-profile correlations, with each peak's
                // self-correlation on the diagonal. It serves as the feature matrix for k-means.
                float[,] adjacency = new float[regionPeaks.Count, regionPeaks.Count];
                for (int i = 0; i < regionPeaks.Count; i++)
                {
                    for (int j = i; j < regionPeaks.Count; j++)
                    {
                        float c = (float)LabelAssembly.Correlate(regionPeaks[i].OrigIntensityProfile, regionPeaks[i].FirstScanIndex, 
                            regionPeaks[j].OrigIntensityProfile, regionPeaks[j].FirstScanIndex);
                        adjacency[i, j] = c;
                        adjacency[j, i] = c;
                    }
                }
                // number of peptides: number of full peaks with >= 5 observations
                info.CoelutingPeptides = 0;
                // Only isolated full peaks with at least 5 observations are counted. The count is
                // the number of clusters requested from k-means.
                foreach (Peak peak in fullPeaks)
                {
                    Peak p = peak;
                    if (p.Count < 5)
                    {
                        continue;
                    }
                    info.CoelutingPeptides++;
                }
                float[,] centers = null;
                int[] classes = null;
                // Produces one class label per region peak. The centers are not used afterwards.
                Utils.Num.Clust.KmeansClustering.GenerateClusters(adjacency, info.CoelutingPeptides, 1, ref centers, ref classes);
                centers = null;
                // Builds one spectrum per isolated full peak index i from the region peaks whose
                // k-means class equals i. An index with no members gives an empty spectrum.
                for (int i = 0; i < fullPeaks.Count; i++)
                {
                    List<int> idx = new List<int>();
                    for (int j = 0; j < classes.Length; j++)
                    {
                        if (classes[j] == i)
                        {
                            idx.Add(j);
                        }
                    }
                    List<Peak> newList = BasicLib.Util.ArrayUtils.SubList(regionPeaks, idx.ToArray());
                    double[] masses = new double[newList.Count];
                    float[] intens = new float[newList.Count];
                    for (int j = 0; j < newList.Count; j++)
                    {
                        masses[j] = newList[j].CenterMass;
                        intens[j] = newList[j].Intensity;
                    }
                    // The spectrum holds the member peaks' center masses and intensities, already
                    // in ascending m/z order.
                    Spectrum ms = new Spectrum(masses, intens);
                    const string id = "XXX";
                    // The block title carries the region id and the spectrum index i.
                    string name = String.Format("RawFile: {0} Index: {1} Precursor: {2} _peak_", id, info.RegionId, i);
                    // Every block of the region uses the region's m/z, fragmentation type and
                    // charge as its precursor data.
                    AplParser.WriteBlock(sw, info.Mz, info.Fragmentation, info.Z, name, ms);
                }
            }
            sw.Flush();
            sw.Close();

            // The region file is written after the .apl file and includes regions that had no
            // matching full peaks.
            using (var writer = BasicLib.Util.FileUtils.GetBinaryWriter(peakList3D.GetRegionFile()))
            {
                Msms3DRegionInfo.WriteList(writer, regions);
            }
        }

        /// <summary>
        /// Rebuilds the run from the parameter file and searches its 3D .apl peak list. It returns
        /// early when MatchMsms3DToPeaks produced no .apl file.
        /// </summary>
        public static void SearchFile(string mqParamsFile, int fileIndex, string combinedFolder)
        {
            MaxQuantParams parameters = MaxQuantParams.Read(mqParamsFile);
            GroupParams group = parameters.GetGroupParamsForFile(fileIndex);
            var run = new Run(parameters.FilePaths[fileIndex]);
            RunLayer mainRun = run.GetPosLayer();
            var peakList3D = new PeakListMsms3D(mainRun.PeakListLayer, mainRun.RawFileLayer);

            // don't search, if there is no AIF 
            if (!File.Exists(peakList3D.GetAplFile()))
            {
                return;
            }
            SearchEngineParams searchParams = group.GetSearchEngineParams(false, parameters);
            // Fragment settings are always taken for the FTMS analyzer with HCD fragmentation,
            // whatever fragmentation type the regions recorded.
            searchParams.SetFromFragmentationType(parameters.GetFragmentSpectrumSettings(MassAnalyzerEnum.FTMS),
                Fragment.FragmentationType.hcd);

            // The parameters are written to the .apar file, which the search call below reads by
            // path.
            searchParams.Write(peakList3D.GetAprFile());

            // The search folder is created before the search writes into it.
            SearchEngineAnalysis.EnsureFolder(parameters.GetSearchFolder());
            SearchEngineAnalysis.SearchFile(parameters.GetSearchFolder(), peakList3D.GetAprFile(),
                peakList3D.GetAplFile(), 0, SearchType.MSMSAIF, BuildType.externalCalculations);
        }


        /// <summary>
        /// Both intensity correction interpolators are null for this layer.
        /// </summary>
        public LinearInterpolator IntensityCorrectionMz
        {
            get { return null; }
        }

        public LinearInterpolator IntensityCorrectionRt
        {
            get { return null; }
        }

        /// <summary>
        /// Calibrated multiplet masses and mass estimates from a single cluster index are not
        /// supported here. Calling either throws NotSupportedException.
        /// </summary>
        public double GetCalibratedMultipletMass(int i)
        {
            throw new NotSupportedException();
        }

        public double GetMassEstimate(int isoClusterIndices)
        {
            throw new NotSupportedException();
        }
    }
}
