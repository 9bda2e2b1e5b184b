/*
 * Derives per-file peak quality measures from the raw spectra and the stored peak list, and writes
 * them back through PeakListLayer. CalcIntensityPercentage reads the parameter file and, depending
 * on calcPeakProperties and the reporter-ion run type, runs several passes: MS/MS isolation-window
 * fractions with remaining-precursor percentages, MS1 isotope-cluster fractions, precursor
 * intensities with apex offsets, and ion counts. Most passes loop over clusters or MS/MS scans and
 * reload a batch of peaks whenever the loop reaches the boundary returned by a GetNextPeakInds
 * helper. They also reuse the last MS1 spectrum when consecutive items map to the same scan. NaN
 * is stored wherever a spectrum, peak or window is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BasicLib.Data;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MsLib.Data;
using Rawfiles;
using MsLib.Enums;

namespace MaxQuant2.Features
{
    public static class PeakProperties
    {
        /// <summary>
        /// Tag passed to Logger.Debug to identify messages from this class.
        /// </summary>
        private const string classname = "T04PeakProperties";
        /// <summary>
        /// Upper bound on how many peak indices a batch helper gathers before stopping. A helper
        /// finishes the item it is on, so a batch can slightly exceed this bound.
        /// </summary>
        private const int peakBatchSize = 2000000;

        /// <summary>
        /// MS/MS fractions run when peak properties are requested or when the file's parameter
        /// group is a reporter-ion run. The MS1 fractions, precursor intensities and ion counts run
        /// only when calcPeakProperties is set.
        /// </summary>
        public static void CalcIntensityPercentage(string mqparFile, int fileIndex)
        {
            Logger.Debug(classname, "CalcIntensityPercentage");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            bool anyAction = false;
            if (mqpar.calcPeakProperties
                || mqpar.GetGroupParamsForFile(fileIndex).lcmsRunType == LcmsRunType.ReporterIon)
            {
                CalcIntensityPercentageMsms(mqpar.FilePaths[fileIndex]);
                anyAction = true;
            }

            if (mqpar.calcPeakProperties)
            {
                CalcIntensityPercentageMs(mqpar.FilePaths[fileIndex]);
                CalcPrecursorIntensity(mqpar.FilePaths[fileIndex]);
                CalcIonCount(mqpar.FilePaths[fileIndex]);
                anyAction = true;
            }
            if (!anyAction)
            {
                // Nothing was computed for this file; the call still pauses for 500 ms before
                // returning.
                System.Threading.Thread.Sleep(500);
            }
        }

        /// <summary>
        /// For each isotope cluster, computes the share of MS1 signal inside an isolation-width
        /// window around the cluster's first standard member that comes from the cluster's own
        /// peaks. The MS1 scan used is the one that GetMs1IndexFromRt gives for the cluster's
        /// retention time. The window width is the file-wide value from GetIsolationWidth.
        /// </summary>
        private static void CalcIntensityPercentageMs(string filename)
        {
            Logger.Debug(classname, "CalcIntensityPercentageMs");
            // First get raw data      
            RunLayer runLayer = new Run(filename).GetPosLayer();
            RawFileLayer rawFile = runLayer.RawFileLayer;
            PeakListLayer peakList = runLayer.PeakListLayer;
            double[] mzs = null;
            float[] intensities = null;
            int spectrumIndex = -1;
            // One entry per cluster; every entry ends up holding either a ratio or NaN.
            peakList.IntensityFractionsMs = new float[peakList.IsotopeClusterCount];
            double isolationWidth = GetIsolationWidth(rawFile);

            // CenterMz must be loaded before the loop, because the batch helper,
            // GetStandardMembers and the window centre all read it.
            if (peakList.CenterMz == null)
            {
                peakList.ReadCenterMz();
            }
            Cache<int, Peak> peakCache = new Cache<int, Peak>() {MaxEntries = peakBatchSize};
            int nextI = 0;
            for (int clusterInd = 0; clusterInd < peakList.IsotopeClusterCount; clusterInd++)
            {
                // When the loop reaches the batch boundary, the cache is cleared and refilled.
                // GetNextPeakInds3 moves nextI past every cluster it visited, so the next refill
                // happens at the first cluster of the following batch.
                if (clusterInd == nextI)
                {
                    peakCache.Clear();
                    int[] cnki3 = GetNextPeakInds3(ref nextI, peakBatchSize, peakList);
                    peakList.ReadPeaks(peakCache, cnki3);
                }
                IsotopeCluster cluster = peakList.GetIsotopeCluster(clusterInd);
                int scanIndex = rawFile.GetMs1IndexFromRt(cluster.RetentionTime);
                // The spectrum is read again only when the MS1 index changes. spectrumIndex is
                // updated only after a successful read, so a failed scan is retried for the next
                // cluster while the current cluster gets NaN.
                if (scanIndex != spectrumIndex)
                {
                    try
                    {
                        rawFile.GetMs1SpectrumArray(scanIndex, out mzs, out intensities);
                        spectrumIndex = scanIndex;
                    }
                    catch (Exception)
                    {
                        peakList.IntensityFractionsMs[clusterInd] = float.NaN;
                        continue;
                    }
                }
                // Clusters without standard members get NaN. Otherwise the first standard member's
                // centre m/z is the window midpoint; for example, 500 with width 2 gives a window
                // of 499 to 501.
                int[] stds = cluster.GetStandardMembers(peakList.CenterMz[cluster.Members[0]]);
                if (stds.Length == 0)
                {
                    peakList.IntensityFractionsMs[clusterInd] = float.NaN;
                    continue;
                }
                int ind = stds[0];


                double midMz = peakList.CenterMz[ind];
                double minMzWindow = midMz - isolationWidth / 2;
                double maxMzWindow = midMz + isolationWidth / 2;

                int ceilWindow = ArrayUtils.CeilIndex(mzs, minMzWindow);
                int floorWindow = ArrayUtils.FloorIndex(mzs, maxMzWindow);
                // A negative index from either lookup means the window could not be placed in this
                // spectrum, so NaN is stored.
                if ((ceilWindow < 0) || (floorWindow < 0))
                {
                    peakList.IntensityFractionsMs[clusterInd] = float.NaN;
                    continue;
                }
                double ticIso = 0;
                // ticIso is the total spectrum intensity inside the window and serves as the
                // denominator.
                for (int i = ceilWindow; i <= floorWindow; i++)
                {
                    ticIso += intensities[i];
                }
                // Now go through the peaks
                double signal = 0;
                foreach (int m in cluster.Members)
                {
                    Peak p = peakList.GetPeak(m);
                    // BinarySearch on the peak's sorted scan indices returns a negative value when
                    // the peak has no point in this MS1 scan; such members add nothing.
                    int ind2 = Array.BinarySearch(p.ScanIndex, scanIndex);
                    if (ind2 < 0)
                    {
                        continue;
                    }
                    // The member's m/z extent at that scan is clipped to the window, so signal can
                    // never include points that lie outside ticIso.
                    double minMz = Math.Max(p.GetMinMz(ind2), minMzWindow);
                    double maxMz = Math.Min(p.GetMaxMz(ind2), maxMzWindow);

                    int ceil = ArrayUtils.CeilIndex(mzs, minMz);
                    int floor = ArrayUtils.FloorIndex(mzs, maxMz);
                    for (int i = ceil; i <= floor; i++)
                    {
                        signal += intensities[i];
                    }
                }
                // For example, a signal of 3e5 inside a window totalling 1e6 gives 0.3.
                float intensityPercentage = (float) (signal/ticIso);
                peakList.IntensityFractionsMs[clusterInd] = intensityPercentage;
            } // cluster
            peakList.WriteIntensityFractionsMs();
        }

        /// <summary>
        /// Starting at cluster i, collects all member peak indices of clusters that have standard
        /// members. It stops when the count reaches maxPeaks or the clusters run out. i advances
        /// past every visited cluster, skipped ones included, and the result has duplicates
        /// removed.
        /// </summary>
        private static int[] GetNextPeakInds3(ref int i, int maxPeaks, PeakListLayer peakList)
        {
            List<int> indlist = new List<int>();
            while (indlist.Count < maxPeaks && i < peakList.IsotopeClusterCount)
            { //clustercount
                IsotopeCluster ic = peakList.GetIsotopeCluster(i);

                // Check whether isotope cluster contains standard feature.
                int[] stds = ic.GetStandardMembers(peakList.CenterMz[ic.Members[0]]);
                i++;
                if (stds.Length == 0)
                {
                    continue;
                }

                indlist.AddRange(ic.Members);
            }
            return ArrayUtils.UniqueValues(indlist.ToArray());
        }

        /// <summary>
        /// Returns the median MS/MS isolation width of the file; for example, widths 1.6, 2.0 and
        /// 2.0 give 2.0. A file with no MS/MS scans gets 4.0.
        /// </summary>
        private static double GetIsolationWidth(RawFileLayer file)
        {
            if (file.Ms2Count == 0)
            {
                return 4.0;
            }
            double[] isolationWidths = new double[file.Ms2Count];
            for (int i = 0; i < isolationWidths.Length; i++)
            {
                isolationWidths[i] = file.GetMs2IsolationWidth(i);
            }
            return ArrayUtils.Median(isolationWidths);
        }

        /// <summary>
        /// Estimates an ion count for each SIM peak and each full-scan peak as the sum over the
        /// peak's points of intensity / 1000 × the injection time of that point's scan. For
        /// example, one point of 2e6 at injection time 50 gives 1e5. Both arrays are written
        /// together at the end.
        /// </summary>
        public static void CalcIonCount(string filename)
        {
            // First get raw data      
            RunLayer run = new Run(filename).GetPosLayer();
            RawFileLayer file = run.RawFileLayer;
            PeakListLayer peakList = run.PeakListLayer;

            PeakListSim peakListSim = new PeakListSim(peakList, file);
            peakList.IonCountSims = new double[peakListSim.Count];
            for (int peakInd = 0; peakInd < peakListSim.Count; peakInd++)
            {
                double ionCount = 0;
                Peak peak = peakListSim.GetPeak(peakInd);
                for (int i = 0; i < peak.Count; i++)
                {
                    int ind = peak.ScanIndex[i];
                    float intensity = peak.OrigIntensityProfile[i];
                    // Each point's ScanIndex entry is used directly to index the injection times
                    // of SIM scans here, and of MS1 scans in the second loop.
                    float scanTime = file.SimIonInjectionTimes[ind];
                    ionCount += intensity / 1000.0 * scanTime;
                }
                peakList.IonCountSims[peakInd] = ionCount;
            }

            PeakListFullScan peakListFullScan = new PeakListFullScan(peakList, file);
            peakList.IonCountFullScans = new double[peakListFullScan.Count];
            for (int peakInd = 0; peakInd < peakListFullScan.Count; peakInd++)
            {
                double ionCount = 0;
                Peak peak = peakListFullScan.GetPeak(peakInd);
                for (int i = 0; i < peak.Count; i++)
                {
                    int ind = peak.ScanIndex[i];
                    float intensity = peak.OrigIntensityProfile[i];
                    float scanTime = file.Ms1IonInjectionTimes[ind];
                    ionCount += intensity / 1000.0 * scanTime;
                }
                peakList.IonCountFullScans[peakInd] = ionCount;
            }

            peakList.WriteIonCountData();
        }

        /// <summary>
        /// For every precursor of every MS/MS scan, finds the peak linked to it and records several
        /// values at the last MS1 scan at or before the MS/MS scan: the peak's original intensity
        /// there, that intensity as a fraction of the apex, and the distance to the apex in points
        /// and in retention time. PrecursorFullScanNumbers holds one value per MS/MS scan, so with
        /// several precursors the last one processed sets it.
        /// </summary>
        private static void CalcPrecursorIntensity(string filename)
        {
            Logger.Debug(classname, "CalcPrecursorIntensity");
            RunLayer runLayer = new Run(filename).GetPosLayer();
            RawFileLayer rawFile = runLayer.RawFileLayer;
            PeakListLayer peakList = runLayer.PeakListLayer;
            peakList.PrecursorFullScanNumbers = new int[rawFile.Ms2Count];
            peakList.PrecursorIntensities = new float[rawFile.Ms2Count][];
            peakList.PrecursorApexFractions = new float[rawFile.Ms2Count][];
            peakList.PrecursorApexOffsets = new int[rawFile.Ms2Count][];
            peakList.PrecursorApexOffsetsTime = new float[rawFile.Ms2Count][];
            Dictionary<int, Peak> peaks = new Dictionary<int, Peak>();
            int nextMsmsI = 0;
            for (int msmsIndex = 0; msmsIndex < rawFile.Ms2Count; msmsIndex++)
            {
                #region Get the peak for the current precursor / fragment combination (highest charge)
                // The peak dictionary is refilled in batches of consecutive MS/MS scans, as
                // returned by GetNextPeakInds. nextMsmsI marks where the next batch starts.
                if (msmsIndex == nextMsmsI)
                {
                    peaks.Clear();
                    int[] cnki3 = GetNextPeakInds(ref nextMsmsI, rawFile.Ms2Count, peakBatchSize, rawFile, peakList);
                    peakList.ReadPeaks(peaks, cnki3);
                }
                #endregion
                
                int msmsScanNumber = rawFile.Ms2ScanNumbers[msmsIndex];
                int precursorCount = rawFile.GetPrecursorCount(msmsIndex);
                peakList.PrecursorIntensities[msmsIndex] = new float[precursorCount];
                peakList.PrecursorApexFractions[msmsIndex] = new float[precursorCount];
                peakList.PrecursorApexOffsets[msmsIndex] = new int[precursorCount];
                peakList.PrecursorApexOffsetsTime[msmsIndex] = new float[precursorCount];
                
                for (byte precursorIndex = 0; precursorIndex < precursorCount; precursorIndex++)
                {
                    int peakInd = peakList.GetPeakIndexForMsmsScanNumber(msmsScanNumber, precursorIndex);
                    // A value of -1 means no peak is linked to this precursor. The intensity,
                    // fraction and time get NaN, the offset gets 0, and the scan number gets -1.
                    if (peakInd == -1)
                    {
                        peakList.PrecursorIntensities[msmsIndex][precursorIndex] = float.NaN;
                        peakList.PrecursorFullScanNumbers[msmsIndex] = -1;
                        peakList.PrecursorApexFractions[msmsIndex][precursorIndex] = float.NaN;
                        peakList.PrecursorApexOffsets[msmsIndex][precursorIndex] = 0;
                        peakList.PrecursorApexOffsetsTime[msmsIndex][precursorIndex] = float.NaN;
                        continue;
                    }

                    Peak peak = peaks[peakInd];

                    int ms1Ind = rawFile.GetClosestMs1IndForMs2Ind(msmsIndex);
                    // we select the closest full scan measured BEFORE the msms scan
                    int scanNumber = rawFile.Ms1ScanNumbers[ms1Ind];
                    // GetClosestMs1IndForMs2Ind may return a later MS1 scan; if so, the code steps
                    // back one MS1 index. For example, MS1 scans 100 and 110 with MS/MS 108 and
                    // closest index at 110 move back to 100. ms1Ind itself is decremented, so
                    // every later use refers to the earlier scan.
                    if (scanNumber > msmsScanNumber)
                    {
                        scanNumber = rawFile.Ms1ScanNumbers[--ms1Ind];
                    }
                    // Linear search for the chosen MS1 index among the peak's scan indices. A
                    // result of -1 means the peak has no point in that scan, and the same NaN
                    // defaults apply.
                    int closestInClusterInd = ArrayUtils.IndexOf(peak.ScanIndex, ms1Ind);

                    if (closestInClusterInd == -1)
                    {
                        peakList.PrecursorIntensities[msmsIndex][precursorIndex] = float.NaN;
                        peakList.PrecursorFullScanNumber[msmsIndex] = -1;
                        peakList.PrecursorApexFractions[msmsIndex][precursorIndex] = float.NaN;
                        peakList.PrecursorApexOffsets[msmsIndex][precursorIndex] = 0;
                        peakList.PrecursorApexOffsetsTime[msmsIndex][precursorIndex] = float.NaN;
                        continue;
                    }


                    // The apex is the position of the highest original intensity in the peak.
                    int apexInd = ArrayUtils.MaxInd(peak.OrigIntensityProfile);
                    peakList.PrecursorFullScanNumber[msmsIndex] = scanNumber;
                    peakList.PrecursorIntensities[msmsIndex][precursorIndex] =
                        peak.GetOriginalIntensity(closestInClusterInd);

                    // For example, 4e5 at the chosen scan with an apex of 1e6 gives 0.4.
                    peakList.PrecursorApexFraction[msmsIndex][precursorIndex] =
                        peakList.PrecursorIntensities[msmsIndex][precursorIndex] /
                        peak.OrigIntensityProfile[apexInd];

                    // A positive offset means the chosen scan lies after the apex; for example, a
                    // point at position 7 with the apex at 4 gives 3.
                    peakList.PrecursorApexOffsets[msmsIndex][precursorIndex] =
                        closestInClusterInd - apexInd;

                    // Steps back from ms1Ind by the point offset to reach the apex's MS1 index.
                    // For example, ms1Ind 120 with offset 3 gives 117, and the time offset is
                    // Ms1Rt[120] - Ms1Rt[117]. An index outside Ms1Rt stores NaN.
                    int indexForApexOffset =
                        ms1Ind - (closestInClusterInd - apexInd);

                    if ((indexForApexOffset >= rawFile.Ms1Rt.Length) || (indexForApexOffset < 0))
                    {
                        peakList.PrecursorApexOffsetsTime[msmsIndex][precursorIndex] = float.NaN; ; 
                    }
                    else
                    {
                        peakList.PrecursorApexOffsetsTime[msmsIndex][precursorIndex] =
                            rawFile.Ms1Rt[ms1Ind] -
                            rawFile.Ms1Rt[indexForApexOffset];                        
                    }
                }
            } // scan numbers

            peakList.WritePrecursorData();
        }

        /// <summary>
        /// Collects the peak indices of all linked precursors for consecutive MS/MS scans from i,
        /// until maxPeaks is reached or i reaches maxI. i advances by whole scans, and the result
        /// is sorted but not deduplicated.
        /// </summary>
        private static int[] GetNextPeakInds(ref int i, int maxI, int maxPeaks,
            RawFileLayer rawFile, PeakListLayer peakList)
        {
            List<int> indlist = new List<int>();
            while (indlist.Count < maxPeaks && i < maxI)
            {
                int scanNumber = rawFile.Ms2ScanNumbers[i];
                int precursorCount = rawFile.GetPrecursorCount(i);
                for (byte precursorIndex = 0; precursorIndex < precursorCount; precursorIndex++)
                {
                    int peakInd = peakList.GetPeakIndexForMsmsScanNumber(scanNumber, precursorIndex);
                    if (peakInd == -1)
                    {
                        continue;
                    }
                    indlist.Add(peakInd);
                }
                i++;
            }
            int[] indices = indlist.ToArray(); 
            Array.Sort(indices);
            return indices;
        }

        /// <summary>
        /// For each MS/MS precursor, relates the signal of its isotope cluster in the closest MS1
        /// scan to three references: the isolation window around the precursor m/z, the whole
        /// spectrum's total, and the spectrum's base peak. Remaining-precursor percentages are also
        /// computed from the MS/MS spectrum.
        /// </summary>
        private static void CalcIntensityPercentageMsms(string filename)
        {
            Logger.Debug(classname, "CalcIntensityPercentageMsms");
            // First get raw data      
            RunLayer runLayer = new Run(filename).GetPosLayer();
            RawFileLayer rawFile = runLayer.RawFileLayer;
            PeakListLayer peakList = runLayer.PeakListLayer;
            double[] mzs = null;
            float[] intensities = null;
            int ms1IndexInFile = -1;
            peakList.IntensityFractionsWindow = new float[rawFile.Ms2Count][];
            peakList.IntensityFractionsTotal = new float[rawFile.Ms2Count][];
            peakList.BasePeakFractions = new float[rawFile.Ms2Count][];
            peakList.FractionsIntensityBelowPrecursor = new float[rawFile.Ms2Count][];
            peakList.FractionsIntensityRemainPrecursor = new float[rawFile.Ms2Count][];
            peakList.FractionsPeakBelowPrecursor = new float[rawFile.Ms2Count][];

            Dictionary<int, Peak> peakCache = new Dictionary<int, Peak>();
            int nextI = 0;
            for (int msmsIndex = 0; msmsIndex < rawFile.Ms2Count; msmsIndex++)
            {
                if (msmsIndex == nextI)
                {
                    peakCache.Clear();

                    int[] cnki3 = GetNextPeakInds2(ref nextI, rawFile.Ms2Count, peakBatchSize, rawFile, peakList);

                    // Reads every member peak of every cluster linked to the batch's scans. The
                    // cache lookup later in the loop depends on this, because a member absent from
                    // the batch would throw KeyNotFoundException.
                    peakList.ReadPeaks(peakCache, cnki3);
                }

                int thisScanNumber = rawFile.Ms2ScanNumbers[msmsIndex];
                int precursorCount = rawFile.GetPrecursorCount(msmsIndex);
                peakList.IntensityFractionsWindow[msmsIndex] = new float[precursorCount];
                peakList.IntensityFractionsTotal[msmsIndex] = new float[precursorCount];
                peakList.BasePeakFractions[msmsIndex] = new float[precursorCount];
                peakList.FractionsPeakBelowPrecursor[msmsIndex] = new float[precursorCount];
                peakList.FractionsIntensityBelowPrecursor[msmsIndex] = new float[precursorCount];
                peakList.FractionsIntensityRemainPrecursor[msmsIndex] = new float[precursorCount];
                
                // Calculate Remaining precursor percentage 
                CalcRemainPrecursor(peakList, rawFile, msmsIndex, precursorCount);
                
                int ms1IndexMemory = rawFile.GetClosestMs1IndForMs2Ind(msmsIndex);
                // Reuses the loaded MS1 spectrum when consecutive MS/MS scans share the same
                // closest MS1 index; ms1IndexInFile changes only after a successful read.
                if (ms1IndexMemory != ms1IndexInFile)
                {
                    try
                    {
                        rawFile.GetMs1SpectrumArray(ms1IndexMemory, out mzs, out intensities);
                        ms1IndexInFile = ms1IndexMemory;
                    }
                    catch (Exception)
                    {
                        // If the read fails, the three MS1-based fractions get NaN for every
                        // precursor of this scan.
                        for (byte precursorIndex = 0; precursorIndex < precursorCount; precursorIndex++)
                        {
                            peakList.IntensityFractionsWindow[msmsIndex][precursorIndex] = float.NaN;
                            peakList.IntensityFractionsTotal[msmsIndex][precursorIndex] = float.NaN;
                            peakList.BasePeakFractions[msmsIndex][precursorIndex] = float.NaN;
                        }
                        continue;
                    }
                } // new spectrum -close if

                // The spectrum total and maximum are the denominators for the total and base-peak
                // fractions and are shared by all precursors of the scan.
                double totalSignal = ArrayUtils.Sum(intensities);
                double maxInt = ArrayUtils.Max(intensities);

                for (byte precursorIndex = 0; precursorIndex < precursorCount; precursorIndex++)
                {
                    // We want the isotope patterns with highest charge per SILAC cluster
                    // Tolerance seems to make sense
                    int isotopeIndex = peakList.GetIsotopeIndexForMsmsScanNumber(thisScanNumber, precursorIndex);

                    if (isotopeIndex == -1)
                    {
                        peakList.IntensityFractionsWindow[msmsIndex][precursorIndex] = float.NaN;
                        peakList.IntensityFractionsTotal[msmsIndex][precursorIndex] = float.NaN;
                        peakList.BasePeakFractions[msmsIndex][precursorIndex] = float.NaN;
                        continue;
                    }

                    IsotopeCluster isotopeCluster = peakList.GetIsotopeCluster(isotopeIndex);

                    double defWidth = rawFile.GetMs2IsolationWidth(msmsIndex);
                    // The window is centred on the precursor m/z and spans this scan's isolation
                    // width; for example, 650.3 with width 1.4 gives 649.6 to 651.0.
                    double minMzWindow = rawFile.GetMs2ParentMz(msmsIndex)[precursorIndex] - defWidth / 2;
                    double maxMzWindow = rawFile.GetMs2ParentMz(msmsIndex)[precursorIndex] + defWidth / 2;

                    int ceilWindow = ArrayUtils.CeilIndex(mzs, minMzWindow);
                    int floorWindow = ArrayUtils.FloorIndex(mzs, maxMzWindow);
                    
                    // Now go through the peaks
                    double intensitySum = 0;
                    double intensityMax = 0;
                    foreach (int m in isotopeCluster.Members)
                    {
                        // select peak in cluster
                        Peak p = peakCache[m];

                        // Is the scan number of this peak among the peak shape's scans?
                        int ind = Array.BinarySearch(p.ScanIndex, ms1IndexMemory);
                        if (ind < 0)
                        {
                            continue;
                        }

                        // Each member's m/z extent at this scan is clipped to the window.
                        // intensitySum and intensityMax accumulate across all members of the
                        // cluster.
                        double minMz = Math.Max(p.GetMinMz(ind), minMzWindow);
                        double maxMz = Math.Min(p.GetMaxMz(ind), maxMzWindow);

                        int ceil = ArrayUtils.CeilIndex(mzs, minMz);
                        int floor = ArrayUtils.FloorIndex(mzs, maxMz);
                        for (int i = ceil; i <= floor; i++)
                        {
                            intensitySum += intensities[i];
                            if (intensities[i] > intensityMax)
                            {
                                intensityMax = intensities[i];
                            }
                        }
                    }

                    // This check runs after summing, so a missing window sets only the window
                    // fraction to NaN; the total and base-peak fractions are still stored.
                    if ((ceilWindow < 0) || (floorWindow < 0))
                    {
                        peakList.IntensityFractionsWindow[msmsIndex][precursorIndex] = float.NaN;
                    }
                    else
                    {
                        double ticWindow = 0;
                        for (int i = ceilWindow; i <= floorWindow; i++)
                        {
                            ticWindow += intensities[i];
                        }
                        float intensityPercentageWindow =
                            (float) (intensitySum/ticWindow);
                        peakList.IntensityFractionsWindow[msmsIndex][precursorIndex] =
                            intensityPercentageWindow;
                    }
                    // Add here the total intensity fractions and base peak fractions
                    float intensityPercentageTotal = (float) (intensitySum/totalSignal);
                    float intensityPercentageBase = (float) (intensityMax/maxInt);
                    peakList.IntensityFractionsTotal[msmsIndex][precursorIndex] = intensityPercentageTotal;
                    peakList.BasePeakFractions[msmsIndex][precursorIndex] = intensityPercentageBase;
                } // precursor
            } // scan numbers
            peakList.WriteIntensityFractions();
            peakList.WriteRemainPrecursorPercentage();
        }

        /// <summary>
        /// Reads MS/MS spectrum i. For each precursor, every spectrum peak within 20 ppm of the
        /// precursor m/z (0.01 at m/z 500) counts as remaining precursor. Any other peak below the
        /// precursor m/z adds to the below-intensity and below-count totals. Peaks above the
        /// precursor m/z and outside the tolerance count toward neither. If anything throws, all
        /// three values get NaN for every precursor.
        /// </summary>
        private static void CalcRemainPrecursor(PeakListLayer peakList, RawFileLayer rawFile, int i, int pc)
        {
            Tolerance tol;
            try
            {
                tol = new Tolerance(20, Unit.ppm);
                Spectrum spectrum = rawFile.GetMs2Spectrum(i, false);
                for (byte precursorIndex = 0; precursorIndex < pc; precursorIndex++)
                {
                    double precursorMz = rawFile.GetMs2ParentMz(i)[precursorIndex];
                    // Calculate remaining
                    float intensityAboveNoBase = 0; // Intensity of peaks below precursor not with the interval of the precursor   
                    float peakCountBelow = 0;// Count perecntage of peaks below precursor mz
                    float intensityDeleted = 0; // Intensity of precursor peak

                    for (int index = 0; index < spectrum.Count; index++)
                    {
                        if (tol.Matches(spectrum.masses[index], precursorMz))
                        {
                            intensityDeleted += spectrum.intensities[index];
                            // The continue keeps a matched precursor peak lying just below the
                            // precursor m/z out of the below-precursor totals.
                            continue;
                        }
                        if (spectrum.masses[index] < precursorMz)
                        {
                            intensityAboveNoBase += spectrum.intensities[index];
                            peakCountBelow++;
                        }
                    }
                    // The values are percentages, not fractions. For example, 3e5 below the
                    // precursor out of a 1e6 spectrum sum gives 30, and 40 of 200 peaks gives 20.
                    peakList.FractionsIntensityBelowPrecursor[i][precursorIndex] =
                        intensityAboveNoBase / spectrum.intensities.Sum() * 100;
                    peakList.FractionsPeakBelowPrecursor[i][precursorIndex] =
                        peakCountBelow / spectrum.Count * 100;
                    peakList.FractionsIntensityRemainPrecursor[i][precursorIndex] =
                        intensityDeleted / spectrum.intensities.Sum() * 100;
                }
            }
            catch (Exception)
            {
                for (byte precursorIndex = 0; precursorIndex < pc; precursorIndex++)
                {
                    peakList.FractionsIntensityBelowPrecursor[i][precursorIndex] = float.NaN;
                    peakList.FractionsPeakBelowPrecursor[i][precursorIndex] = float.NaN;
                    peakList.FractionIntensityRemainPrecursor[i][precursorIndex] = float.NaN;
                }
            }
        }

        /// <summary>
        /// Logs message once progress reaches the current threshold max, filled in with that
        /// threshold, and then raises max by 10. For example, with total 200, i = 19 gives 10%,
        /// which logs with 10 and sets max to 20. A jump past several thresholds logs only one of
        /// them per call.
        /// </summary>
        private static void LogPercentage(int i, int total, string message, ref int max)
        {
            double percentage = (i + 1)  * 1.0 / total * 100;
            if (percentage >= max)
            {
                Logger.Debug(classname, string.Format(message, max));
                max += 10;
            }
        }

        /// <summary>
        /// Collects the member peak indices of the isotope cluster linked to each precursor of
        /// consecutive MS/MS scans from i, until maxPeaks or maxI is reached. i advances by whole
        /// scans, and duplicates are removed.
        /// </summary>
        private static int[] GetNextPeakInds2(ref int i, int maxI, int maxPeaks, RawFileLayer rawFile,
            PeakListLayer peakList)
        {
            List<int> indlist = new List<int>();
            while (indlist.Count < maxPeaks && i < maxI)
            {
                int scanNumber = rawFile.Ms2ScanNumbers[i];
                for (byte precursorIndex = 0; precursorIndex < rawFile.GetPrecursorCount(i); precursorIndex++)
                {
                    int isotopeIndex = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber, precursorIndex);
                    if (isotopeIndex == -1)
                    {
                        continue;
                    }

                    IsotopeCluster isotopeCluster = peakList.GetIsotopeCluster(isotopeIndex);
                    indlist.AddRange(isotopeCluster.Members);
                }
                i++;
            }
            return ArrayUtils.UniqueValues(indlist.ToArray());
        }

        /// <summary>
        /// Computes only the isolation-window fraction per precursor, with the peaks read one by
        /// one and no batching. If the closest MS1 scan comes after the MS/MS scan and its window
        /// sum is zero, the preceding MS1 scan is used instead.
        /// </summary>
        private static void CalcIntensityPercentageMsmsInterpolate(string filename)
        {
            // First get raw data      
            RunLayer runLayer = new Run(filename).GetPosLayer();
            RawFileLayer rawFile = runLayer.RawFileLayer;
            PeakListLayer peakList = runLayer.PeakListLayer;
            double[] mzs = null;
            float[] intensities = null;
            int ms1IndexInFile = -1;
            peakList.IntensityFractionsWindow = new float[rawFile.Ms2Count][];
            peakList.IntensityFractionsTotal = new float[rawFile.Ms2Count][];
            peakList.BasePeakFractions = new float[rawFile.Ms2Count][];
            peakList.FractionsIntensityBelowPrecursor = new float[rawFile.Ms2Count][];
            peakList.FractionsIntensityRemainPrecursor = new float[rawFile.Ms2Count][];
            peakList.FractionsPeakBelowPrecursor = new float[rawFile.Ms2Count][];
            for (int msmsIndex = 0; msmsIndex < rawFile.Ms2Count; msmsIndex++)
            {
                int thisScanNumber = rawFile.Ms2ScanNumbers[msmsIndex];
                int precursorCount = rawFile.GetPrecursorCount(msmsIndex);
                peakList.IntensityFractionsWindow[msmsIndex] = new float[precursorCount];

                for (byte precursorIndex = 0; precursorIndex < precursorCount; precursorIndex++)
                {
                    // We want the isotope patterns with highest charge per SILAC cluster
                    // Tolerance seems to make sense
                    int isotopeIndex = peakList.GetIsotopeIndexForMsmsScanNumber(thisScanNumber, precursorIndex);
                    if (isotopeIndex == -1)
                    {
                        peakList.IntensityFractionsWindow[msmsIndex][precursorIndex] = float.NaN;
                        continue;
                    }

                    IsotopeCluster isotopeCluster = peakList.GetIsotopeCluster(isotopeIndex);

                    double isolationWidth = rawFile.GetMs2IsolationWidth(msmsIndex);
                    double lowMz = rawFile.GetMs2ParentMz(msmsIndex)[precursorIndex] - isolationWidth / 2;
                    double highMz = rawFile.GetMs2ParentMz(msmsIndex)[precursorIndex] + isolationWidth / 2;

                    int xnu = rawFile.GetClosestMs1IndForMs2Ind(msmsIndex);
                    int ms1ScanNumber = rawFile.GetScanNumberFromMs1Index(xnu);
                    if (xnu != ms1IndexInFile)
                    {
                        try
                        {
                            rawFile.GetMs1SpectrumArray(xnu, out mzs, out intensities);
                            ms1IndexInFile = xnu;
                        }
                        catch (Exception)
                        {
                            peakList.IntensityFractionsWindow[msmsIndex][precursorIndex] = float.NaN;
                            continue;
                        }
                    }

                    int ceil = ArrayUtils.CeilIndex(mzs, lowMz);
                    int floor = ArrayUtils.FloorIndex(mzs, highMz);

                    #region Get window signal
                    // require scanNumbers after the msms event but they are not ordered by
                    // definition, at most one from before the spectrum has to be considered

                    double ticIsolation = 0;
                    // The window is summed only when both indices are greater than zero; otherwise
                    // ticIsolation stays 0, which can trigger the fallback below.
                    if ((ceil > 0) && (floor > 0))
                    {
                        for (int i = ceil; i <= floor; i++)
                        {
                            ticIsolation += intensities[i];
                        }
                    }

                    // The fallback needs both conditions. xnu is decremented permanently, so the
                    // peak lookup below uses the earlier scan, and ms1IndexInFile records it for
                    // reuse.
                    if ((ms1ScanNumber > thisScanNumber) && (ticIsolation == 0))
                    {
                        xnu--;

                        try
                        {
                            rawFile.GetMs1SpectrumArray(xnu, out mzs, out intensities);
                            ms1IndexInFile = xnu;
                        }
                        catch (Exception)
                        {
                            peakList.IntensityFractionsWindow[msmsIndex][precursorIndex] = float.NaN;
                            continue;
                        }
                        ceil = ArrayUtils.CeilIndex(mzs, lowMz);
                        floor = ArrayUtils.FloorIndex(mzs, highMz);

                        if ((ceil < 0) || (floor < 0))
                        {
                            peakList.IntensityFractionsWindow[msmsIndex][precursorIndex] = float.NaN;
                            continue;
                        }
                        ticIsolation = 0;
                        // calculate TIC of isolation window
                        for (int i = ceil; i <= floor; i++)
                        {
                            ticIsolation += intensities[i];
                        }
                    }
                    #endregion
                    // Now go through the peaks
                    double signal = 0;
                    foreach (int m in isotopeCluster.Members)
                    {
                        Peak p = peakList.GetPeak(m);
                        // Uses xnu, which may have been stepped back above, to locate each
                        // member's point in the same spectrum that supplied ticIsolation.
                        int ind = Array.BinarySearch(p.ScanIndex, xnu);
                        if (ind < 0)
                        {
                            continue;
                        }
                        double minMz = Math.Max(p.GetMinMz(ind), lowMz);
                        double maxMz = Math.Min(p.GetMaxMz(ind), highMz);

                        int cei = ArrayUtils.CeilIndex(mzs, minMz);
                        int flo = ArrayUtils.FloorIndex(mzs, maxMz);
                        for (int i = cei; i <= flo; i++)
                        {
                            signal += intensities[i];
                        }
                    }
                    // For example, a signal of 1.5e5 in a window totalling 6e5 gives 0.25.
                    float intensityPercentage = (float) (signal/ticIsolation);
                    peakList.IntensityFractionsWindow[msmsIndex][precursorIndex] = intensityPercentage;
                    // Add MS/MS percentages to each

                    peakList.FractionsPeakBelowPrecursor[msmsIndex] = new float[precursorCount];
                    peakList.FractionsIntensityBelowPrecursor[msmsIndex] = new float[precursorCount];
                    peakList.FractionsIntensityRemainPrecursor[msmsIndex] = new float[precursorCount];
                    CalcRemainPrecursor(peakList, rawFile, msmsIndex, precursorCount);
                }
            }
            peakList.WriteIntensityFractions();
            peakList.WriteRemainPrecursorPercentage();
        }
    }
}
