/*
 * Runs feature detection on one LC-MS raw file and assigns MS/MS scans to the detected peaks. The
 * public DetectFeatures can work on a copy in a temp folder and move the results back beside the
 * raw file. It opens the run and passes two layers in turn through a fixed chain: peak detection,
 * isotope clustering, label partner search, MS/MS matching and output writing. Large arrays on the
 * peak list are written out and then set to null before the next stage, so later stages that need
 * them read them back, as MatchMsmsToPeaks does with isotope cluster indices. Matching searches
 * sorted precursor m/z arrays by m/z window and filters by retention time. In MatchMsmsToPeaks2 a
 * shared set of taken entries lets each precursor entry go to at most one peak.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Search;
using MaxQuant2.Work;
using MsLib.Data;
using MsLib.Enums;
using Rawfiles;
using Utils.Num;

namespace MaxQuant2.Features
{
    public static class FeatureDetectionUtil
    {
        /// <summary>
        /// Tag passed to every Logger.Debug call in this class.
        /// </summary>
        const string classname = "FeatureDetectionUtil";

        /// <summary>
        /// Entry point for one file, chosen by fileIndex from mqpar.FilePaths. With a temp folder,
        /// the raw file is copied there (an existing copy is reused) and detection runs on the
        /// copy. The folder named after the copy, minus its extension, is then moved into a freshly
        /// emptied folder beside the original raw file, and the copy and its .index file are
        /// deleted. Without a temp folder, detection runs on the raw file in place.
        /// </summary>
        public static void DetectFeatures(LcmsRunType lcmsRunType, BasicParams mqpar, BasicGroupParams param,
            string combinedFolder,
            int fileIndex, string mqparFile, bool runOnCluster)
        {
            string filename = mqpar.FilePaths[fileIndex];

            if (mqpar.HasTempFolder())
            {
                string tempFolder = mqpar.GetMainTempFolder();
                string newName = Path.Combine(tempFolder, Path.GetFileName(filename));

                if (!File.Exists(newName))
                {
                    Logger.Debug(classname, "copy rawfile " + Path.GetFileName(filename) + " to " + tempFolder);
                    var fileInfo = new FileInfo(filename);
                    fileInfo.CopyTo(newName, true);
                }

                DetectFeatures(lcmsRunType, mqpar, param, newName, combinedFolder, mqparFile, fileIndex, runOnCluster);

                Thread.Sleep(1000);

                // Output folder beside the original raw file is its path minus the extension, so
                // run1.raw gives run1. Earlier contents are removed so that only this run's
                // results remain.
                string rawFileBaseFolder = filename.Substring(0, filename.LastIndexOf("."));
                if (Directory.Exists(rawFileBaseFolder))
                    FileUtils.Rmdir(rawFileBaseFolder);
                Directory.CreateDirectory(rawFileBaseFolder);
                
                // The temp copy's .index file is deleted, not moved with the other outputs.
                FileUtils.DeleteFile(newName.Substring(0, newName.LastIndexOf('.')) + ".index");

                // Detection wrote its results under the temp copy's base folder. Subfolders are
                // moved first, then loose files, one at a time.
                string tempBaseFolder = newName.Substring(0, newName.LastIndexOf("."));
                foreach (string dir in Directory.GetDirectories(tempBaseFolder))
                {
                    FileUtils.MoveFolder(dir, rawFileBaseFolder);
                }
                string[] strings = Directory.GetFiles(tempBaseFolder);
                foreach (string file in strings)
                {
                    FileUtils.Move(file, rawFileBaseFolder);
                }

                // Polls every 50 ms until the temp base folder lists no files, so the folder is
                // empty of files before Rmdir removes it.
                while (Directory.GetFiles(tempBaseFolder).Length > 0)
                    Thread.Sleep(50);

                Logger.Debug(classname, "Start: Directory Delete " + tempBaseFolder);
                FileUtils.Rmdir(tempBaseFolder);
                Logger.Debug(classname, "Finish: Directory Delete " + tempBaseFolder);
                // The temp copy itself is deleted last, after its outputs have been moved away.
                FileUtils.DeleteFile(newName);
            }
            else
            {
                DetectFeatures(lcmsRunType, mqpar, param, filename, combinedFolder, mqparFile, fileIndex, runOnCluster);
            }
        }

        /// <summary>
        /// Opens the run and clears and recreates its auxiliary directory so no earlier output is
        /// mixed in. It then processes the layer from GetPosLayer and the one from GetLayer(false),
        /// in that order, and DeepDispose frees the run only after both are done.
        /// </summary>
        private static void DetectFeatures(LcmsRunType lcmsRunType, BasicParams mqpar, BasicGroupParams param, string filename, string combinedFolder, 
            string mqparFile, int fileIndex, bool runOnCluster)
        {
            Run run = new Run(filename);

            FileUtils.Rmdir(run.AuxDirPath);
            Directory.CreateDirectory(run.AuxDirPath);

            DetectFeatures(lcmsRunType, mqpar, param, filename, combinedFolder, mqparFile, fileIndex, run.GetPosLayer(), runOnCluster);
            DetectFeatures(lcmsRunType, mqpar, param, filename, combinedFolder, mqparFile, fileIndex, run.GetLayer(false), runOnCluster);

            run.DeepDispose();
        }

        /// <summary>
        /// Passes one run layer through the whole pipeline. After each stage writes its results,
        /// the in-memory arrays are set to null and GC.Collect runs between heavy stages, so any
        /// later stage must reread what it needs. SIM outputs are written only when
        /// MaxQuantConstants.SimNone is set or the file has no SIM scans. AIF outputs are written
        /// only for AllIonFragmentation runs.
        /// </summary>
        private static void DetectFeatures(LcmsRunType lcmsRunType, BasicParams mqpar, BasicGroupParams param, string filename, string combinedFolder,
            string mqparFile, int fileIndex, RunLayer run, bool runOnCluster)
        {
            var rawFile = run.RawFileLayer;
            var basePath = run.BasePath;
            var baseFolder = run.BaseFolder;
            var name = Path.GetFileName(filename);

            Logger.Debug(classname, "DetectPeaks " + name);
            // Peak detection is limited to the mqpar.minTime to mqpar.maxTime window and uses the
            // instrument's centroid ppm match and valley factor.
            var peakList = PeakDetection.DetectPeaks(run, lcmsRunType, rawFile, basePath, baseFolder, mqpar.slicePeaks, param.msInstrument.CentroidMatchPpm,
                param.msInstrument.ValleyFactor, param.msInstrument, mqpar.minTime, mqpar.maxTime, false);

            peakList.Write2(lcmsRunType, rawFile, name, param);

            GC.Collect();

            Logger.Debug(classname, "FindIsotopeClusters " + name);
            peakList.FindIsotopeClusters(lcmsRunType, param, rawFile, mqpar.minTime, mqpar.maxTime);

            Logger.Debug(classname, "WriteIsotopeClusterIndices " + name);
            // Cluster indices are written for the main list and for its msms3D and pseudoMs3Full
            // sub-lists before all of them are released below.
            peakList.WriteIsotopeClusterIndices();
            peakList.msms3D.WriteIsotopeClusterIndices();
            peakList.pseudoMs3Full.WriteIsotopeClusterIndices();
            if (MaxQuantConstants.SimNone || rawFile.SimCount == 0)
            {
                Logger.Debug(classname, "WriteIsotopeClusterIndicesSim " + name);
                peakList.WriteIsotopeClusterIndicesSim();
            }
            if (lcmsRunType == LcmsRunType.AllIonFragmentation)
            {
                peakList.WriteIsotopeClusterIndicesAif();
            }
            // Released after writing. MatchMsmsToPeaks reads IsotopeClusterIndices back before
            // matching, and MatchMsmsToOriginalPrecursor reads them back when they are null.
            peakList.IsotopeClusterIndices = null;
            peakList.IsotopeClusterIndicesAif = null;
            peakList.IsotopeClusterIndicesSim = null;
            peakList.MinTimes = null;
            peakList.MaxTimes = null;
            peakList.MinTimesSim = null;
            peakList.MaxTimesSim = null;
            peakList.MinTimesAif = null;
            peakList.MaxTimesAif = null;
            peakList.msms3D.MinTimes = null;
            peakList.msms3D.MaxTimes = null;
            peakList.msms3D.IsotopeClusterIndices = null;
            peakList.pseudoMs3Full.MinTimes = null;
            peakList.pseudoMs3Full.MaxTimes = null;
            peakList.pseudoMs3Full.IsotopeClusterIndices = null;

            GC.Collect();

            // Derived from the MS1 mass range count: n ranges give 2n-1, so 3 ranges give 5. The
            // value goes to label partner search and to both SIM analyses.
            int nPpb = (rawFile.Ms1MassRangeCount - 1)*2 + 1;

            Logger.Debug(classname, "FindLabelPartners " + name);
            peakList.FindLabelPartners(lcmsRunType, mqpar, param, nPpb, rawFile, basePath);

            Logger.Debug(classname, "WriteIsotopeClusters " + name);
            peakList.WriteIsotopeClusters();
            peakList.IsotopeClusters = null;
            peakList.msms3D.WriteIsotopeClusters();
            peakList.msms3D.IsotopeClusters = null;
            peakList.pseudoMs3Full.WriteIsotopeClusters();
            peakList.pseudoMs3Full.IsotopeClusters = null;

            // Crosslinker profile linking uses parameters reread from mqparFile, not the mqpar
            // object passed in. It runs after isotope clusters have been written and released.
            PseudoMs3LabileCrosslinker.LinkProfiles(MaxQuantParams.Read(mqparFile), peakList, rawFile);

            if (MaxQuantConstants.SimNone || rawFile.SimCount == 0)
            {
                Logger.Debug(classname, "WriteIsotopeClustersSim " + name);
                peakList.WriteIsotopeClustersSim();
                peakList.IsotopeClustersSim = null;
            }

            if (lcmsRunType == LcmsRunType.AllIonFragmentation)
            {
                peakList.WriteIsotopeClustersAif();
                peakList.IsotopeClustersAif = null;
            }

            Logger.Debug(classname, "WriteMultiplets " + name);
            peakList.WriteMultiplets();
            peakList.Multiplets = null;
            peakList.msms3D.WriteMultiplets();
            peakList.msms3D.Multiplets = null;
            peakList.pseudoMs3Full.WriteMultiplets();
            peakList.pseudoMs3Full.Multiplets = null;

            if (MaxQuantConstants.SimNone || rawFile.SimCount == 0)
            {
                Logger.Debug(classname, "WriteMultipletsSim " + name);
                peakList.WriteMultipletsSim(); 
                peakList.MultipletsSim = null;
            }

            if (lcmsRunType == LcmsRunType.AllIonFragmentation)
            {
                peakList.WriteMultipletsAif();
                peakList.MultipletsAif = null;
            }

            // SIM tracking runs only when enabled and the file holds SIM scans, which is the
            // opposite of the condition on the SIM writing blocks above.
            if (MaxQuantConstants.SimTracking && rawFile.SimCount != 0)
            {
                Logger.Debug(classname, "SIM tracking analysis");
                var peakListSim = new PeakListSim(peakList, rawFile);
                peakListSim.ProcessSimRegions(mqpar, rawFile, param, nPpb, basePath);
            }

            GC.Collect();

            Logger.Debug(classname, "Ms2/3d analysis " + name);

            // MS2/3D matching runs for every run type. Standard MS/MS matching below is skipped
            // for AllIonFragmentation runs, whose MS/MS goes through ProcessAifMsms later.
            PeakListMsms3D.MatchMsms3DToPeaks(rawFile, peakList, mqpar.useOriginalPrecursorMz);

            if (lcmsRunType != LcmsRunType.AllIonFragmentation)
            {
                Logger.Debug(classname, "MatchMsmsToPeaks " + name);
                MatchMsmsToPeaks(run.RawFileLayer, peakList, mqpar.useOriginalPrecursorMz);
            }

            // Dependent SIM analysis runs after MS/MS matching. Under the same condition, with
            // original precursor m/z in use, MatchSimToPreviousMsms fills MsmsMatchesSim.
            if (MaxQuantConstants.SimDependent && rawFile.SimCount != 0)
            {
                Logger.Debug(classname, "Dependent SIM scan analysis");
                var peakListSim = new PeakListSim(peakList, rawFile);
                peakListSim.ProcessDependentSim(mqpar, rawFile, param, nPpb, basePath);
            }

            // The application version is stored here so that Write2 can persist it through
            // WriteVersion.
            peakList.Version = Application.ProductVersion;
            Logger.Debug(classname, "Write1 " + name);
            // Write1 persists the MS/MS matches just computed. Charge pairs and intensity
            // correction come next and are persisted by Write2.
            Write1(lcmsRunType, peakList, param, rawFile);

            Logger.Debug(classname, "FindChargePairs " + name);
            peakList.FindChargePairs(param, rawFile);

            Logger.Debug(classname, "CalcIntensityCorrection " + name);
            peakList.CalcIntensityCorrection(param, rawFile);

            Logger.Debug(classname, "Write2 " + name);
            Write2(peakList, param, rawFile);

            Logger.Debug(classname, "FillIntensityPercentage " + name);
            peakList.FillIntensityPercentage(run.RawFileLayer);

            Logger.Debug(classname, "FillRemainPrecursorPercentage " + name);
            peakList.FillRemainPrecursorPercentage(run.RawFileLayer);

            Logger.Debug(classname, "FillIntensityPercentageMs " + name);
            peakList.FillIntensityPercentageMs();

            peakList.FillPrecursorIntensity(rawFile, peakList);
            peakList.FillIonCount(rawFile, peakList);

            // MS/MS preparation runs only when mqpar is a full MaxQuantParams. With plain
            // BasicParams, processing stops after the feature outputs.
            if (mqpar is MaxQuantParams)
            {
                ProcessMsms((MaxQuantParams)mqpar, (GroupParams)param, name, combinedFolder, mqparFile, fileIndex, run, rawFile,
                    peakList, runOnCluster);
            }

            Logger.Debug(classname, "End of FeatureDetection for " + run.RawFileName);
        }

        /// <summary>
        /// Starts a PifCalculator for this file, with its folder set to the proc subfolder of
        /// combinedFolder. It then either processes AIF MS/MS on the peak list or prepares MS/MS
        /// output, depending on the group's run type.
        /// </summary>
        private static void ProcessMsms(MaxQuantParams mqpar, GroupParams param, string name, string combinedFolder, 
            string mqparFile, int fileIndex, RunLayer run, RawFileLayer rawFile, PeakListLayer peakList, bool runOnCluster)
        {
            string procFolder = Path.Combine(combinedFolder, "proc");

            Logger.Debug(classname, "IntensityPercentage " + name);

            PifCalculator pifCalc1 = new PifCalculator(procFolder, mqparFile, fileIndex,
                runOnCluster);
            pifCalc1.Start();
            if(param.lcmsRunType == LcmsRunType.AllIonFragmentation)
                peakList.ProcessAifMsms(true, rawFile, run, mqpar, param, 0.8, 15);
            else
            {
                Logger.Debug(classname, "PrepareMsms " + name);
                MsmsFileWriting.PrepareMsms(run, rawFile, peakList, param, true, mqpar);
            }
        }

        /// <summary>
        /// Writes a diagnostic dump of one SIM multiplet to the debug output. The precursor m/z and
        /// charge come from the first scan of the first peak of the first isotope cluster. Returns
        /// without output when no member peak lies within 20 ppm of that m/z, or when the main
        /// peak's profile apex is its first point.
        /// </summary>
        public static void DebugSimMultiplet(RunLayer run, Multiplet multiplet)
        {
            // At m/z 600, 20 ppm is about 0.012.
            var tol = new Tolerance(20, Unit.Ppm);
            var rawFileSim = new RawFileSim(run.RawFileLayer);
            var peakList = run.PeakListLayer;

            var isoCluster = peakList.GetIsotopeClusterSim(multiplet.IsotopeClusterIndices[0]);
            var peak = peakList.GetPeakSim(isoCluster.Members[0]);
            var firstRegion = rawFileSim.GetRegionIndex(peak.ScanIndex[0]);
            var dMz = run.RawFileLayer.SimMz[peak.ScanIndex[0]];
            var dCharge = run.RawFileLayer.SimCharge[peak.ScanIndex[0]];

            Peak mainPeak = null;
            var maxPeaks = new Peak[multiplet.IsotopeClusterIndices.Length];
            // For each isotope cluster, its most intense member goes into maxPeaks. Across all
            // clusters, the last member within tolerance of the precursor m/z becomes mainPeak.
            for (var i = 0; i < multiplet.IsotopeClusterIndices.Length; i++)
            {
                var isoClusterIdx = multiplet.IsotopeClusterIndices[i];
                var isotopeCluster = peakList.GetIsotopeClusterSim(isoClusterIdx);
                var members = isotopeCluster.Members;
                for (int j = 0; j < members.Length; j++)
                {
                    int peakIdx = members[j];
                    var simPeak = peakList.GetPeakSim(peakIdx);
                    if (maxPeaks[i] == null || maxPeaks[i].Intensity < simPeak.Intensity)
                        maxPeaks[i] = simPeak;

                    if (Math.Abs(simPeak.CenterMass - dMz) < tol.Delta(dMz))
                        mainPeak = simPeak;
                }
            }
            if (mainPeak == null)
                return;

            if (ArrayUtils.MaxInd(mainPeak.OrigIntensityProfile) == 0)
                return;

            var ind = ArrayUtils.MaxInd(mainPeak.OrigIntensityProfile);
            var scanInd = mainPeak.ScanIndex[ind];
            // Ratio defaults to the multiplet's first stored ratio. The try replaces it with the
            // second cluster's top-peak intensity divided by the first's, at the main peak's apex
            // scan. Any exception, such as a multiplet with only one cluster, keeps the default.
            double ratio = multiplet.Ratios[0];
            try
            {
                ratio = maxPeaks[1].OrigIntensityProfile[ind] / maxPeaks[0].OrigIntensityProfile[ArrayUtils.IndexOf(maxPeaks[0].ScanIndex, scanInd)];
            }
            catch (Exception) { }
            if (ind <= 0)
                return;

            // Prints region, scan number, precursor and ratio, then for each member peak its
            // center mass and intensity, its raw profile and its scan numbers on tab-separated
            // lines.
            Debug.WriteLine("------------------------------------");
            Debug.WriteLine("Region: " + firstRegion);
            Debug.WriteLine("Scan: " + rawFileSim.GetScanNumbers()[peak.ScanIndex[0]]);
            Debug.WriteLine("Precursor m/z: " + dMz);
            Debug.WriteLine("Precursor charge: " + dCharge);
            Debug.WriteLine("Ratio: " + ratio);
            for (var i = 0; i < multiplet.IsotopeClusterIndices.Length; i++)
            {
                Debug.WriteLine("isotope " + i);
                var isoClusterIdx = multiplet.IsotopeClusterIndices[i];
                var isotopeCluster = peakList.GetIsotopeClusterSim(isoClusterIdx);
                var members = isotopeCluster.Members;
                for (int j = 0; j < members.Length; j++)
                {
                    int peakIdx = members[j];
                    var simPeak = peakList.GetPeakSim(peakIdx);

                    Debug.Write(NumUtil.RoundDecimals(simPeak.CenterMass, 5) + " - " + NumUtil.RoundDecimals(simPeak.Intensity, 5));
                    foreach (var profileValue in simPeak.OrigIntensityProfile)
                    {
                        Debug.Write("\t" + profileValue);
                    }
                    Debug.WriteLine("");

                    foreach (var scanIdx in simPeak.ScanIndex)
                    {
                        Debug.Write("\t" + rawFileSim.GetScanNumbers()[scanIdx]);
                    }
                    Debug.WriteLine("");
                }
            }
            Debug.WriteLine("------------------------------------");
            Debug.Flush();
        }

        /// <summary>
        /// For non-AIF runs, writes the MS/MS match and scan-info outputs, with SIM variants under
        /// the same SIM condition as the pipeline. Scan numbers, m/z-RT info and the msms3D and
        /// pseudoMs3Full sub-lists are written for every run type.
        /// </summary>
        public static void Write1(LcmsRunType lcmsRunType, PeakListLayer peakList, BasicGroupParams param, RawFileLayer rawFile)
        {
            if (lcmsRunType != LcmsRunType.AllIonFragmentation)
            {
                peakList.WriteMsmsMatches();
                peakList.WriteMsmsMatchesMulti();
                peakList.WriteMsmsMatchesSim();
                peakList.WriteScanInfoMulti();
                peakList.WriteScanInfoIso();
                peakList.WriteScanInfoPeak();
                if (MaxQuantConstants.SimNone || rawFile.SimCount == 0)
                {
                    peakList.WriteScanInfoMultiSim();
                    peakList.WriteScanInfoIsoSim();
                    peakList.WriteScanInfoPeakSim();
                }
            }
            peakList.WriteScanNumber();
            peakList.WriteMzrtInfo();

            peakList.msms3D.Write1(lcmsRunType, param, rawFile);
            peakList.pseudoMs3Full.Write1(lcmsRunType, param, rawFile);
        }

        /// <summary>
        /// Writes the outputs of the stages that follow Write1: multiplets, charge pairs, intensity
        /// correction and the stored version.
        /// </summary>
        public static void Write2(PeakListLayer peakList, BasicGroupParams param, RawFileLayer rawFile)
        {
            peakList.WriteMultiplets();
            peakList.WriteChargePairs();
            peakList.WriteIntensityCorrection();
            peakList.WriteVersion();
        }

        /// <summary>
        /// First links pseudo-MS3 dependent scans to their original precursors. It then assigns
        /// MS/MS scans to peaks in one of two ways: a precursor m/z search in MatchMsmsToPeaks2,
        /// or, when useOriginalPrecursorMz is set, isolation-window overlap in
        /// MatchMsmsToOriginalPrecursor.
        /// </summary>
        public static void MatchMsmsToPeaks(RawFileLayer rawFile, PeakListLayer peakList, bool useOriginalPrecursorMz)
        {
            PeakListPseudoMs3Full.LinkDependentToOriginalPrecursor(
                new RawFilePseudoMs3Full(rawFile), new PeakListPseudoMs3Full(peakList, rawFile), new DependentLayerPseudoMs3(peakList, rawFile));

            if (!useOriginalPrecursorMz)
            {
                // The isotope-only passes in MatchInterval read IsotopeClusterIndices, which were
                // released earlier in the pipeline. They are read back here and dropped again
                // after both calls.
                peakList.ReadIsotopeClusterIndices();
                MatchMsmsToPeaks2(new RawFileFullScan(rawFile), new PeakListFullScan(peakList, rawFile));
                MatchMsmsToPeaks2(new RawFileSim(rawFile), new PeakListSim(peakList, rawFile));
                peakList.IsotopeClusterIndices = null;
            }
            else
            {
                MatchMsmsToOriginalPrecursor(new RawFileFullScan(rawFile), new PeakListFullScan(peakList, rawFile));

                // With dependent SIM, SIM scans are tied to MS2 scans by scan order rather than by
                // m/z.
                if (MaxQuantConstants.SimDependent && rawFile.SimCount != 0)
                    MatchSimToPreviousMsms(new RawFileSim(rawFile), peakList);
                else
                    MatchMsmsToPeaks2(new RawFileSim(rawFile), new PeakListSim(peakList, rawFile));
            }
        }

        /// <summary>
        /// For each MS2 index, lists the SIM indices whose preceding MS2 (or following one,
        /// depending on MaxQuantConstants.simStrategy) is that MS2. If SIM scans 0 and 1 both point
        /// to MS2 index 3, MsmsMatchesSim[3] is {0, 1}, and MS2s with no SIM get empty arrays. The
        /// nested loop makes Ms2Count × SimCount lookups. With no MS2 or no SIM scans, the result
        /// is an empty outer array.
        /// </summary>
        private static void MatchSimToPreviousMsms(IRawFileLayer rawFile, PeakListLayer peakList)
        {
            var ms2Count = rawFile.Ms2Count;
            var simCount = rawFile.SimCount;

            if (ms2Count == 0 || simCount == 0)
            {
                peakList.MsmsMatchesSim = new int[0][];
            }
            else
            {
                var matchSc = new int[ms2Count][];

                var list = new List<int>();
                for (var i = 0; i < ms2Count; i++)
                {
                    list.Clear();
                    for (var j = 0; j < simCount; ++j)
                    {
                        var msmsIdx = MaxQuantConstants.simStrategy == MaxQuantConstants.SimStrategy.DependentPreceding
                            ? rawFile.GetPreviousMs2IndForSimInd(j)
                            : rawFile.GetNextMs2IndForSimInd(j);
                        if (msmsIdx != i)
                            continue;
                        list.Add(j);
                    }
                    matchSc[i] = list.ToArray();
                }
                peakList.MsmsMatchesSim = matchSc;
            }
        }

        /// <summary>
        /// Assigns each MS2 scan to at most one peak per row. The peak's center m/z must lie inside
        /// the scan's isolation window, judged by the first parent m/z, and its scan range must
        /// cover the MS1 scan before the MS2. Row 1 of matches holds peaks within tolerance of the
        /// parent m/z, row 2 the rest, and row 0 the MS2 scan numbers. Only row 1 becomes the
        /// per-peak lists passed to SetMsmsPeakMatches.
        /// </summary>
        private static void MatchMsmsToOriginalPrecursor(IRawFileLayer rawFile, IPeakListLayer peakList)
        {
            // Without accurate precursor m/z the tolerance is 0.03 absolute; otherwise it is 10
            // ppm, which is 0.005 at m/z 500.
            var tol = !rawFile.HasAccuratePrecursorMzs ? new Tolerance(0.03, Unit.MassUnit) : new Tolerance(10, Unit.Ppm);

            if (peakList.IsotopeClusterIndices == null)
                peakList.ReadIsotopeClusterIndices();

            var isoWidth = rawFile.GetMaxMs2IsolationWidth();
            var ms1ScanCount = rawFile.Ms1Count;
            var ms1Times = new double[ms1ScanCount];
            for (var i = 0; i < ms1ScanCount; i++)
            {
                ms1Times[i] = rawFile.GetMs1Time(i);
            }

            var ms2Count = rawFile.Ms2Count;

            var parentMasses = new double[ms2Count];
            var parentTimes = new double[ms2Count];
            for (var i = 0; i < ms2Count; i++)
            {
                parentMasses[i] = rawFile.GetMs2ParentMz(i)[0];
                parentTimes[i] = rawFile.GetMs2Time(i);
            }
            // Parent m/z values are sorted once, and order maps each sorted position back to its
            // MS2 index.
            var order = parentMasses.Order();
            var sortedMasses = parentMasses.SubArray(order);

            var matches = new int[3, ms2Count];
            for (var i = 0; i < ms2Count; i++)
            {
                matches[0, i] = rawFile.GetScanNumberFromMs2Index(i);
                matches[1, i] = -1;
                matches[2, i] = -1;
            }

            for (var i = 0; i < peakList.Count; i++)
            {
                // The window extends half the widest isolation width on each side of the peak:
                // with width 2 and a peak at 500, the search covers 499 to 501. A -1 from either
                // bound, or crossed bounds, means there is no candidate.
                var floor = sortedMasses.CeilIndex(peakList.CenterMz[i] - isoWidth/2);
                var ceiling = sortedMasses.FloorIndex(peakList.CenterMz[i] + isoWidth/2);

                if (floor == -1 || ceiling == -1 || floor > ceiling)
                    continue;

                var peak = peakList.GetPeak(i);

                for (int j = floor; j <= ceiling; j++)
                {
                    var ms2Index = order[j];
                    var ms1Index = rawFile.GetPreviousMs1IndForMs2Ind(ms2Index);
                    var deltaMz = tol.Delta(parentMasses[ms2Index]);
                    // Row 1 if the parent m/z is within tolerance, row 2 otherwise. At 10 ppm, a
                    // peak at 500.000 with parent 500.004 goes to row 1, and one with parent 500.8
                    // goes to row 2.
                    var pifMatch = Math.Abs(peakList.CenterMz[i] - parentMasses[ms2Index]) <= deltaMz ? 1 : 2;
                    if (peak.FirstScanIndex <= ms1Index && peak.LastScanIndex >= ms1Index)
                    {
                        // On conflict, a peak in an isotope cluster replaces one that is not, one
                        // outside a cluster never replaces one inside, and otherwise the more
                        // intense peak wins.
                        if (matches[pifMatch, ms2Index] != -1)
                        {
                            var mmClusterId = peakList.IsotopeClusterIndices[matches[pifMatch, ms2Index]];
                            var matchClusterId = peakList.IsotopeClusterIndices[i];
                            if (mmClusterId == -1 && matchClusterId != -1)
                            {
                                matches[pifMatch, ms2Index] = i;
                                continue;
                            }
                            if (matchClusterId == -1 && mmClusterId != -1)
                                continue;
                            var lastIntensity = peakList.Intensities[matches[pifMatch, ms2Index]];
                            var curIntensity = peakList.Intensities[i];
                            if (curIntensity > lastIntensity)
                            {
                                matches[pifMatch, ms2Index] = i;
                            }
                        }
                        else
                        {
                            matches[pifMatch, ms2Index] = i;
                        }
                    }
                }
            }

            var list = new List<int>();

            // Inverts row 1 so each peak gets the MS2 indices assigned to it, in ascending order.
            var peakListMatches = new int[peakList.Count][];
            for (var i = 0; i < peakList.Count; i++)
            {
                list.Clear();
                for (var j = 0; j < ms2Count; j++)
                {
                    if (matches[1, j] == i)
                        list.Add(j);
                }
                peakListMatches[i] = list.ToArray();
            }

            // Every entry of this byte array is null, so no precursor positions are recorded on
            // this path.
            var bytes = new byte[peakListMatches.Length][];

            peakList.SetMsmsPeakMatches(peakListMatches, bytes, rawFile);

            // Multiplets and IsotopeClusters are released after matching, and GC.Collect reclaims
            // them.
            peakList.Multiplets = null;
            peakList.IsotopeClusters = null;

            GC.Collect();
        }

        /// <summary>
        /// Flattens each MS2 scan's parent m/z list into parallel lists of m/z, MS2 index,
        /// precursor position and time, so a scan with two parents gives two entries. GetMatches
        /// assigns entries to peaks using tight m/z windows. GetMs2ToPeakInd then collects the
        /// remaining entries against wider windows, and each goes to the candidate peak nearest in
        /// m/z. ConvertMatches finally turns the flat entry indices into MS2 indices and precursor
        /// positions.
        /// </summary>
        private static void MatchMsmsToPeaks2(IRawFileLayer rawFile, IPeakListLayer peakList)
        {
            int ms2Count = rawFile.Ms2Count;
            var ms2Masses = new List<double>();
            var ms2Indices = new List<int>();
            var precursorIndices = new List<byte>();
            var masses2 = new List<double>();

            for (var i = 0; i < ms2Count; i++)
            {
                var parentMasses = rawFile.GetMs2ParentMz(i);
                var time = rawFile.GetMs2Time(i);
                for (var j = 0; j < parentMasses.Length; j++)
                {
                    ms2Masses.Add(parentMasses[j]);
                    ms2Indices.Add(i);
                    precursorIndices.Add((byte)j);
                    // masses2 holds MS2 times, not masses, parallel to the other three lists.
                    masses2.Add(time);
                }
            }

            HashSet<int> takenInd;
            var matches = GetMatches(rawFile, peakList, out takenInd, ms2Masses, masses2, ms2Indices);

            var ms2ToPeakInd = GetMs2ToPeakInd(rawFile, peakList, takenInd, ms2Masses, masses2);

            foreach (var ms2 in ms2ToPeakInd.Keys)
            {
                var peakIds = ms2ToPeakInd[ms2];

                if (peakIds.Count == 0)
                    continue;

                if (peakIds.Count == 1)
                {
                    AddMatch(matches, peakIds[0], ms2);
                    continue;
                }

                // Several peaks claim this entry, so the one whose center m/z is closest to the
                // entry's m/z is kept.
                var bestPeakId = GetBestPeakId(peakList, peakIds, ms2Masses[ms2]);
                AddMatch(matches, bestPeakId, ms2);
            }

            var precursorbytes = ConvertMatches(matches, ms2Indices, precursorIndices);

            peakList.SetMsmsPeakMatches(matches, precursorbytes, rawFile);
            peakList.Multiplets = null;
            peakList.IsotopeClusters = null;

            GC.Collect();
        }

        /// <summary>
        /// Rewrites each peak's flat entry indices in place to MS2 indices and collects the
        /// matching precursor positions. If all of a peak's positions are 0, its byte entry stays
        /// null. For example, entries for MS2 7 with positions {0, 1} give matches {7, 7} and bytes
        /// {0, 1}. Peaks with no matches keep null in both arrays.
        /// </summary>
        private static byte[][] ConvertMatches(IList<int[]> matches, IList<int> msmsInd, IList<byte> precursorInd)
        {
            var bytes = new byte[matches.Count][];
            for (int i = 0; i < matches.Count; i++)
            {
                var idList = matches[i];
                if (idList == null)
                    continue;
                var precursorIds = new byte[idList.Length];
                for (int j = 0; j < idList.Length; j++)
                {
                    precursorIds[j] = precursorInd[matches[i][j]];
                    matches[i][j] = msmsInd[matches[i][j]];
                }
                if (!AllZero(precursorIds))
                    bytes[i] = precursorIds;
            }
            return bytes;
        }

        /// <summary>
        /// Also returns true for an empty sequence.
        /// </summary>
        private static bool AllZero(IEnumerable<byte> bytes)
        {
            foreach (var b in bytes)
            {
                if (b != 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the peak id with the smallest absolute m/z difference. On ties the first in
        /// peakIds wins, because the comparison is strict.
        /// </summary>
        private static int GetBestPeakId(IPeakListLayer peakList, IList<int> peakIds, double mz)
        {
            var bestInd = -1;
            var bestD = double.MaxValue;
            for (int i = 0; i < peakIds.Count; i++)
            {
                var d = Math.Abs(mz - peakList.CenterMz[peakIds[i]]);
                if (d < bestD)
                {
                    bestD = d;
                    bestInd = i;
                }
            }
            return peakIds[bestInd];
        }

        /// <summary>
        /// Appends without sorting, unlike GetMatches and MatchInterval, which sort each array they
        /// build.
        /// </summary>
        private static void AddMatch(IList<int[]> matches, int index, int ms2Id)
        {
            matches[index] = matches[index] == null ? new[] {ms2Id} : matches[index].Concat(ms2Id);
        }

        /// <summary>
        /// Maps each flat MS2 entry not already taken to every peak whose center m/z is within a
        /// third of the widest isolation width and whose time range holds the entry's time. With
        /// isolation width 2 and a peak at 500, entries between about 499.33 and 500.67 are
        /// candidates.
        /// </summary>
        private static Dictionary<int, IList<int>> GetMs2ToPeakInd(IRawFileLayer rawFile, IPeakListLayer peakList,
            ICollection<int> takenMs2, IList<double> ms2Masses, IList<double> ms2Times)
        {
            const int isoMargin = 3;
            double isoWidth = rawFile.GetMaxMs2IsolationWidth();

            var order = ms2Masses.Order();
            var sortedMasses = ms2Masses.SubArray(order);

            var ms2PeakInd = new Dictionary<int, IList<int>>();

            for (int peakInd = 0; peakInd < peakList.Count; peakInd++)
            {
                var lowMz = peakList.CenterMz[peakInd] - isoWidth/isoMargin;
                var highMz = peakList.CenterMz[peakInd] + isoWidth/isoMargin;
                var lowTime = peakList.MinTimes[peakInd];
                var highTime = peakList.MaxTimes[peakInd];
                var floor = sortedMasses.CeilIndex(lowMz);
                var ceiling = sortedMasses.FloorIndex(highMz);

                if (floor == -1 || ceiling == -1)
                    continue;

                for (int i = floor; i <= ceiling; i++)
                {
                    var ms2Ind = order[i];
                    
                    if (takenMs2.Contains(ms2Ind))
                        continue;
                    var ms2Time = ms2Times[ms2Ind];
                    if (ms2Time > highTime || ms2Time < lowTime)
                        continue;

                    if (!ms2PeakInd.ContainsKey(ms2Ind))
                        ms2PeakInd.Add(ms2Ind, new List<int>());

                    ms2PeakInd[ms2Ind].Add(peakInd);
                }
            }
            return ms2PeakInd;
        }

        /// <summary>
        /// In the first pass, each peak takes untaken entries within ±100 ppm of its center m/z,
        /// which at 500 is 499.95 to 500.05. For SIM lists the time window is widened by 0.2 on
        /// each side and the entry must lie in the peak's total m/z extent. For full scans,
        /// Contains also checks the peak at the MS1 scan before the MS2. Peaks are visited in index
        /// order, so an entry goes to the first peak that qualifies. SIM lists return after this
        /// pass.
        /// </summary>
        private static int[][] GetMatches(IRawFileLayer rawFile, IPeakListLayer peakList, out HashSet<int> takenInd, 
            IList<double> ms2Mz, IList<double> ms2Times, IList<int> msmsInd)
        {
            var isSim = peakList is PeakListSim;

            var matches = new int[peakList.Count][];
            var order = ms2Mz.Order();
            var sortedMs2Mz = ms2Mz.SubArray(order);
            takenInd = new HashSet<int>();
            for (int i = 0; i < peakList.Count; i++)
            {
                var sortInds = new List<int>();
                var lowMz = peakList.CenterMz[i] * (1 - 0.0001);
                var highMz = peakList.CenterMz[i] * (1 + 0.0001);
                var lowTime = peakList.MinTimes[i];
                var highTime = peakList.MaxTimes[i];
                Peak p = null;
                int floor = sortedMs2Mz.CeilIndex(lowMz);
                int ceiling = sortedMs2Mz.FloorIndex(highMz);
                if (floor == -1 || ceiling == -1)
                    continue;
                for (int j = floor; j <= ceiling; j++)
                {
                    var sortedInd = order[j];
                    double ms2M = ms2Mz[sortedInd];
                    double ms2T = ms2Times[sortedInd];
                    if (isSim)
                    {
                        if (ms2T > highTime + 0.2 || ms2T < lowTime - 0.2)
                            continue;

                        if(p == null)
                            p = peakList.GetPeak(i);

                        if (ms2M > p.TotalMaxMz || ms2M < p.TotalMinMz)
                            continue;

                        if (takenInd.Contains(sortedInd))
                            continue;

                        sortInds.Add(sortedInd);
                        takenInd.Add(sortedInd);
                    }
                    else
                    {
                        if (ms2T > highTime || ms2T < lowTime)
                            continue;

                        if (p == null)
                            p = peakList.GetPeak(i);

                        var ms1Ind = rawFile.GetPreviousMs1IndForMs2Ind(msmsInd[sortedInd]);
                        if (!Contains(p, ms2M, ms2T, lowTime, highTime, ms1Ind))
                            continue;

                        if (takenInd.Contains(sortedInd))
                            continue;

                        sortInds.Add(sortedInd);
                        takenInd.Add(sortedInd);
                    }
                }
                if (sortInds.Count > 0)
                {
                    matches[i] = sortInds.ToArray();
                    Array.Sort(matches[i]);
                }
            }

            if (isSim)
                return matches;

            // Ten passes widen the window from 10 to 100 ppm for clustered peaks only, then ten
            // more for all peaks. Clustered peaks therefore claim leftover entries up to 100 ppm
            // before unclustered peaks get any.
            for (var interval = 1; interval <= 10; interval++)
            {
                MatchInterval(peakList, matches, order, sortedMs2Mz, ms2Mz, ms2Times, takenInd, interval*0.00001, true);
            }

            for (var interval = 1; interval <= 10; interval++)
            {
                MatchInterval(peakList, matches, order, sortedMs2Mz, ms2Mz, ms2Times, takenInd, interval*0.00001, false);
            }

            peakList.CenterMz = null;
            peakList.MinTimes = null;
            peakList.MaxTimes = null;
            GC.Collect();

            return matches;
        }

        /// <summary>
        /// One widening pass: each peak takes untaken entries within ±interval relative m/z and
        /// inside its time range. With interval 0.00003 and a peak at 500, the window is 499.985 to
        /// 500.015. New entries are merged into the peak's existing array, which is kept sorted.
        /// </summary>
        private static void MatchInterval(IPeakListLayer peakList, IList<int[]> matches, IList<int> order,
            double[] sortedMs2Mz, IList<double> ms2Mz, IList<double> ms2Times, HashSet<int> takenInd, 
            double interval, bool onlyIso)
        {
            for (var i = 0; i < peakList.Count; i++)
            {
                // Isotope-only passes skip peaks with a negative cluster index, meaning peaks that
                // are not in a cluster.
                if (onlyIso && peakList.IsotopeClusterIndices[i] < 0)
                        continue;
                
                var sortInds = new List<int>();
                var lowMz = peakList.CenterMz[i]*(1 - interval);
                var highMz = peakList.CenterMz[i]*(1 + interval);
                var lowTime = peakList.MinTimes[i];
                var highTime = peakList.MaxTimes[i];
                var floor = sortedMs2Mz.CeilIndex(lowMz);
                var ceiling = sortedMs2Mz.FloorIndex(highMz);
                if (floor == -1 || ceiling == -1)
                    continue;
                for (var j = floor; j <= ceiling; j++)
                {
                    int sortedInd = order[j];
                    var ms2M = ms2Mz[sortedInd];
                    var ms2T = ms2Times[sortedInd];

                    if (ms2T > highTime || ms2T < lowTime)
                        continue;

                    if (ms2M > highMz || ms2M < lowMz)
                        continue;

                    if (takenInd.Contains(sortedInd))
                        continue;

                    sortInds.Add(sortedInd);
                    takenInd.Add(sortedInd);
                }
                if (sortInds.Count > 0)
                {
                    matches[i] = matches[i] == null
                        ? sortInds.ToArray()
                        : matches[i].Concat(sortInds.ToArray());
                    Array.Sort(matches[i]);
                }
            }
        }

        /// <summary>
        /// Checks the time window and the peak's total m/z extent first, then hands off to the
        /// peak's own test at the given MS1 scan index.
        /// </summary>
        private static bool Contains(Peak p, double ms2M, double ms2T, double minTime, double maxTime, int ms1Ind)
        {
            if (ms2T > maxTime || ms2T < minTime)
                return false;
            if (ms2M > p.TotalMaxMz || ms2M < p.TotalMinMz)
                return false;
            return p.Contains(ms2M, ms1Ind);
        }
    }
}
