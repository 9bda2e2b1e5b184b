/*
 * Builds quality-control data for a set of RAW files processed by MaxQuant. For each file, RunQc
 * copies the column and sample settings from the parameter object into a QcRun. It then reads
 * instrument settings, tune data and scan headers from the raw file and summarises MS1, MS2 and
 * status-log values inside a detected gradient window. It adds figures from MaxQuant's combined
 * text output and writes tab-separated scan tables plus an XML file next to the raw file. Prepare
 * clears old report files in an output folder, and Finish reads back each per-file XML, adds
 * peptide matrices from evidence.txt and writes the combined XML and PDF report. RunQc and Finish
 * return without work as soon as any listed file path lacks the ".raw" extension.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BasicLib.Util;
using MaxQuant2.Basic;
using MsLib;
using MsLib.Mol;
using MaxQuant2.QcModel.Method;
using MaxQuant2.QcModel.Chromatography;
using MaxQuant2.QcModel.Specific;
using MaxQuant2.QcModel.Summary;
using MaxQuant2.Search;
using MaxQuant2.QcModel.Tables;
using Rawfiles;
using Utils.Util;

namespace MaxQuant2.QcModel
{
    /// <summary>
    /// Holds no state of its own: its methods pass data through a QcRun object, through the Summary
    /// it owns, and through files on disk that later steps read back.
    /// </summary>
    public static class QcControl
    {
        /// <summary>
        /// Source name passed to every Logger call in this class.
        /// </summary>
        private const string classname = "QcControl";
        /// <summary>
        /// Appended to QcRun.CalcBasePath of a raw file to name the per-run XML. RunQc writes that
        /// file and Finish reads it back, so both rely on this one value.
        /// </summary>
        private const string suffix = "_qc.xml";

        /// <summary>
        /// Entry point that takes the path of a parameter file, reads it and forwards to the
        /// overload that takes the parsed parameters.
        /// </summary>
        public static void RunQc(string mqparFile, int index, int ncores, bool runOnCluster)
        {
            // The delay grows with the index, so the worker for index 3 waits three seconds before
            // it reads the parameter file.
            Thread.Sleep(index*1000);   // will be started simultaneously
            var mqpar = MaxQuantParams.Read(mqparFile);
            RunQc(mqpar, mqparFile, index, ncores, runOnCluster);
        }

        /// <summary>
        /// If any file path is not a RAW file, nothing runs. With fewer than two cores, the file at
        /// index is processed on the calling thread; otherwise a QcThread2 gets the start index and
        /// a count of files.
        /// </summary>
        public static void RunQc(MaxQuantParams mqpar, string mqparFile, int index, int ncores, bool runOnCluster)
        {
            foreach (var rawfilepath in mqpar.FilePaths)
            {
                if (!rawfilepath.ToLower().EndsWith(".raw")) return; // do not run in raw+diff mode because mq involves run identifiers
            }
            if (ncores < 2)
            {
                RunQc(mqpar.FilePaths[index],  mqpar, index);
            }
            else
            {
                var count = mqpar.FilePaths.Length;
                var n = ncores;
                // The count is ncores clipped to the files left from index on: with 10 files,
                // index 8 and ncores 4, n becomes 2.
                if (index + n > count)
                {
                    n = count - index;
                }
                var thread = new QcThread2(mqpar, mqparFile, index, n, runOnCluster);
                thread.Start();
            }
        }

        /// <summary>
        /// Runs the quality control for the given RAW file
        /// </summary>
        /// <param name="rawfilepath">Path to a RAW file</param>
        /// <param name="mqpar">MaxQuant parameters</param>
        /// <param name="fileIndex">File index in mqpar</param>
        public static void RunQc(string rawfilepath,  MaxQuantParams mqpar, int fileIndex)
        {
            foreach (var mqrawfilepath in mqpar.FilePaths)
            {
                if (!mqrawfilepath.ToLower().EndsWith(".raw")) return; // do not run in raw+diff mode because mq involves run identifiers
            }
            // This base path serves as the folder for rfpar.xml, as the prefix of the scan tables
            // and the per-minute table, and, with the suffix, as the name of the XML.
            var folder = QcRun.CalcBasePath(rawfilepath);
            var run = new QcRun(rawfilepath, fileIndex);
            if(mqpar!=null)
            {
                run.Combined = mqpar.CombinedFolder;
                // qcSettings is indexed by the file index, so when present it must have an entry
                // position for every file index used.
                if(mqpar.qcSettings!=null && mqpar.qcSettings[fileIndex] != null)
                {
                    run.Chromatography.BeadSize = mqpar.qcSettings[fileIndex].beadsize;
                    run.Chromatography.ColumnLength = mqpar.qcSettings[fileIndex].columnlength;
                    run.Chromatography.Startwith = mqpar.qcSettings[fileIndex].startWith;
                    run.SampleType.QcTemplate = mqpar.qcSettings[fileIndex].QcTemplate;
                    run.SampleType.Labeling = mqpar.qcSettings[fileIndex].labeling;
                    run.SampleType.PrepType = mqpar.qcSettings[fileIndex].preparation;
                }
            }
            Logger.Debug(classname, "Start Processing of " + run.RawFilename);
            // This must run before GetRawFileInfo, because GetDiagnosticMasses there reads
            // run.ModificationSpecifics to decide which diagnostic peaks to search.
            SetupSpecific(mqpar, run, fileIndex);
            double runtime;
            // runtime is parsed from the chromatography RunTime and becomes the divisor for
            // peptides per minute in GetMaxQuantInfo.
            GetRawFileInfo(run, out runtime, folder);
            GetMaxQuantInfo(run.Summary.RawFilePath, run.Combined, run.Summary, runtime, mqpar);
            // GetInfoPerMinute reads folder + "_msms.txt", which WriteFiles produces at the end of
            // GetRawFileInfo, so this call must stay after it.
            GetInfoPerMinute(run.Summary.RawFilePath, run.Combined, folder);
            Logger.Debug(classname, "Finished Processing of " + run.RawFilename);
            // Written last, so the XML holds everything the steps above set on the run.
            run.Write(QcRun.CalcBasePath(rawfilepath) + suffix);
        }

        /// <summary>
        /// Appends one ModificationSpecific per variable modification of the file's parameter
        /// group, skipping names listed in restrictMods. The lookup in the modification table comes
        /// before the skip, so every name, restricted ones included, must exist in that table. A
        /// null mqpar leaves the run unchanged.
        /// </summary>
        private static void SetupSpecific(MaxQuantParams mqpar, QcRun run, int fileIndex)
        {
            if (mqpar == null) return;
            if (run.ModificationSpecifics == null)
            {
                run.ModificationSpecifics = new List<ModificationSpecific>();
            }
            foreach(var m in mqpar.groups[mqpar.ParamGroupIndices[fileIndex]].variableModifications)
            {
                var mod = MsLib.Mol.Tables.Modifications[m];
                if (mqpar.restrictMods!=null && mqpar.restrictMods.Contains(m)) continue;
                var specific = new ModificationSpecific(mod.Title);
                run.ModificationSpecifics.Add(specific);
            }
        }

        /// <summary>
        /// Reads the raw file in one pass over its scans and fills the run with instrument data,
        /// scan-event targets, lock masses, gradient bounds and MS1/MS2 summaries. It returns the
        /// method run time through runtime, writes the unfiltered scan and status tables through
        /// WriteFiles and finally disposes the raw file.
        /// </summary>
        private static void GetRawFileInfo(QcRun run, out double runtime, string folder)
        {
            Logger.Debug(classname, "Parse rawfile " + run.RawFilename);
            var rawfile = RawFileUtil.CreateRawFile(run.Summary.RawFilePath, RawFileParams.Read(Path.Combine(folder, "rfpar.xml")));
            // The position layer supplies the MS2 index and precursor count used for each MS2 scan
            // below.
            RawFileLayer pos = rawfile.GetPosLayer();
            
            var method = rawfile.GetSeqRowInstrumentMethod();
            run.InstrumentType.Model = rawfile.GetInstModel();
            run.InstrumentType.SerialNumber = rawfile.GetInstSerialNumber();
            if(method!=null)
            {
                run.MethodFilename = Path.GetFileName(method);
            }

            var basename = Path.GetFileNameWithoutExtension(run.Summary.RawFilePath);
            
            
            var instmethod = rawfile.GetInstrumentMethod();
            // Both calls parse the instrument method; the scan events must exist before the
            // tune-data loop below fills their targets and fill times.
            run.InitScanEvents(instmethod);       
            run.Chromatography.Init(instmethod);
            runtime = StringUtil.ToDouble(run.Chromatography.RunTime);
            // Each key is a label looked up in the tune data, and its value is resolved through
            // statusLabels to a status-log column. Two spellings reach the same column: "Spray
            // Voltage (+)" maps to "Spray Voltage (V)", which maps to TUNE_LBL_VOLTAGE without
            // colons.
            var tuneLabels = new Dictionary<string, string>();      // tuneData : inst method
            tuneLabels.Add(RawfileConstants.TUNE_LBL_CAPILLARY_TEMP, RawfileConstants.TUNE_LBL_CAPILLARY_TEMP);
            tuneLabels.Add(RawfileConstants.TUNE_LBL_VOLTAGE, RawfileConstants.TUNE_LBL_VOLTAGE);
            tuneLabels.Add(RawfileConstants.TUNE_LBL_CURRENT, RawfileConstants.TUNE_LBL_CURRENT);
            tuneLabels.Add("Capillary Temperature (+ or +-)", "Capillary Temperature (°C)");
            tuneLabels.Add("Spray Voltage (+)", "Spray Voltage (V)");
            tuneLabels.Add("Max Spray Current (+)", "Spray Current (µA)");
            // Keys are the labels read from each scan's status log in AddStatusEntry, and values
            // are the StatusEntry column names they fill. Both label forms end in the same
            // colon-free column, so either spelling in a file fills the same status column.
            var statusLabels = new Dictionary<string, string>()
                            {
                                {RawfileConstants.TUNE_LBL_CAPILLARY_TEMP, RawfileConstants.TUNE_LBL_CAPILLARY_TEMP.Replace(":","")},
                                {RawfileConstants.TUNE_LBL_VOLTAGE, RawfileConstants.TUNE_LBL_VOLTAGE.Replace(":","")},
                                {RawfileConstants.TUNE_LBL_CURRENT, RawfileConstants.TUNE_LBL_CURRENT.Replace(":","")},
                                {"Capillary Temperature (°C)",RawfileConstants.TUNE_LBL_CAPILLARY_TEMP.Replace(":","")},
                                {"Spray Voltage (V)",RawfileConstants.TUNE_LBL_VOLTAGE.Replace(":","")},
                                {"Spray Current (µA)",RawfileConstants.TUNE_LBL_CURRENT.Replace(":","")}
                            };

            
            for (int i = 0; i < rawfile.GetNumTuneData(); i++)
            {
                var tunedata = rawfile.GetTuneData(i);
                if (tunedata == null)
                {
                    // A null tune-data set leaves GetRawFileInfo at once: runtime is already set,
                    // but no scans are read, no summaries are built and WriteFiles is not called.
                    return;
                }
                if (run.ScanEvents != null)
                {
                    foreach (var scanevent in run.ScanEvents)
                    {
                        // AddTunedata only fills values that are still zero, so the first tune set
                        // that carries a value decides it.
                        AddTunedata(tunedata, scanevent);
                    }
                }
                foreach (var kv in tuneLabels)
                {

                    CheckInstrumentSetting(run, tunedata, kv.Key, statusLabels[kv.Value]);
                }
                // This is assigned inside the loop, so the value from the last tune set stays, and
                // it is never assigned when there is no tune data.
                run.Chromatography.InjectionVolume = rawfile.GetSeqRowInjectionVolume().ToString(CultureInfo.InvariantCulture);
            }

            int index = rawfile.FirstScanNumber;
            int lastscan = rawfile.LastScanNumber;
            var x = run.TopX;
            // Group 1 captures the digits and dots between "LM=(" and ")", so "LM=(123.45)" yields
            // "123.45".
            var pattern = new Regex(@"LM=\(([0-9\.]*)\)");

            var msList = new List<Ms1Entry>();
            var ms2List = new List<Ms2Entry>();
            var simList = new List<SimEntry>();
            // Event number of the last MS2 or SIM scan seen; the next MS1 entry stores it as
            // ScanEvents.
            int currms = 0;
            int[] lastTopx = new int[x + 1];

            // Receives one entry per scan, including scans that later lack trailer data.
            var statusCollection = new List<StatusEntry>();

            // accumulate information of every scan in aplbin
            var storageFileName = QcRun.CalcBasePath(run.Summary.RawFilePath);
            MsmsData data = null;
            Dictionary<ModificationSpecific, IList<double>> diagnosticMasses = null;
            // The diagnostic-peak search needs both spectrum files. Without them data and
            // diagnosticMasses stay null, and the MS2 branch skips the search.
            if (File.Exists(storageFileName + ".aplbin") && File.Exists(storageFileName + ".aplind"))
            {
                data = new MsmsData(storageFileName + ".aplbin", storageFileName + ".aplind");
                data.ReadIndex();
                diagnosticMasses = GetDiagnosticMasses(run);
            }

            // Counts MS2 precursors since the last MS1, starting at 1. It is the event number
            // given to the next MS2 entry and the key for fill-time and lock-mass lookups.
            int topx = 1;

            for (int scanindex = index; scanindex < lastscan; scanindex++)
            {
                var header = rawfile.GetScanHeaderInfoForScanNum(scanindex);
                var trailerextra = rawfile.GetTrailerExtraForScanNum(scanindex);
                var statuslog = rawfile.GetStatusLogForScanNum(scanindex);
                var filter = rawfile.GetFilterForScanNum(scanindex);
                // The status entry is created before the trailer check, so every scan in the loop
                // contributes status-log values.
                var status = new StatusEntry(basename, scanindex, header.StartTime);
                statusCollection.Add(status);
                foreach (var kv in statusLabels)
                {
                    AddStatusEntry(status, statuslog, kv.Key, kv.Value);
                }

                // A scan without trailer extra data adds only its status entry and no MS1, MS2 or
                // SIM entry.
                if(trailerextra == null)
                {
                    continue;
                }
                double lockmass = double.NaN;
                var fta = (string)RawfileConstants.GetValue(trailerextra, RawfileConstants.TRAILER_LBL_FT_ANALYZER_SETTING, typeof(string));
                // The lock mass is recorded only when the FT analyzer setting matches the pattern;
                // it is stored under the current topx.
                if (fta != null && pattern.IsMatch(fta))
                {
                    lockmass = double.Parse(pattern.Match(fta).Groups[1].Value);
                    run.SetLockMass(topx, pattern.Match(fta).Groups[1].Value);
                }

                // The filter text decides the scan kind. The spaces around " ms " keep it from
                // matching " ms2 ", and scans of other kinds only add status data.
                if (filter.Contains(" ms "))
                {
                    var entry = new Ms1Entry(basename, scanindex);
                    if (msList.Count > 0)
                    {
                        // Sets the previous MS1's TopX to the number of scans between the two MS1
                        // scans: MS1 at 100 and the next at 111 gives 10. The newest MS1 keeps its
                        // TopX until a later MS1 arrives.
                        msList.Last().TopX = scanindex - msList.Last().Scannumber - 1;    // messy
                    }
                    msList.Add(entry);

                    entry.BasePeakIntensity = header.BasePeakIntensity;
                    entry.RetentionTime = header.StartTime;
                    entry.TotalIonCurrent = header.TIC;
                    entry.IonInjectTime = (double)RawfileConstants.GetValue(trailerextra, RawfileConstants.TRAILER_LBL_IONINJECTTIME, typeof(double));
                    // Ion count is TIC times inject time divided by 1000, truncated: a TIC of 2e9
                    // with 50 gives 100000000.
                    entry.NumIons = (int)((entry.TotalIonCurrent * entry.IonInjectTime) / 1000.0);
                    // At this point topx still holds its value from the preceding cycle, because
                    // the reset to 1 comes further down.
                    entry.MaxOut = entry.IonInjectTime >= run.GetMaxFilltime(topx);
                    entry.ScanEvents = currms;
                    entry.LockMass = lockmass;
                    entry.Resolution = (int)RawfileConstants.GetValue(trailerextra, RawfileConstants.TRAILER_LBL_RESOLUTION, typeof(int));

                    // The entry is already appended, so Count - 2 is the previous MS1. Retention
                    // times are minutes: 10.00 and 10.02 give 1.2 seconds. The first two MS1 scans
                    // get no cycle time here.
                    if (msList.Count > 2)
                    {
                        var k = TimeSpan.FromMinutes(entry.RetentionTime) - TimeSpan.FromMinutes(msList[msList.Count - 2].RetentionTime);
                        entry.CycleTime = k.TotalSeconds;
                    }


                    topx = 1;
                }
                else if (filter.Contains(" ms2 "))
                {
                    // One entry is made per precursor, so a multiplexed scan gives several entries
                    // with the same scan number and consecutive ScanEvent values.
                    var idx=pos.GetMs2IndexFromScanNumber(scanindex);
                    for (byte s = 0; s < pos.GetPrecursorCount(idx); s++)
                    {
                        var entry = new Ms2Entry(basename, scanindex);
                        ms2List.Add(entry);

                        entry.BasePeakIntensity = header.BasePeakIntensity;
                        entry.RetentionTime = header.StartTime;
                        entry.TotalIonCurrent = header.TIC;

                        entry.IonInjectTime = (double)RawfileConstants.GetValue(trailerextra, RawfileConstants.TRAILER_LBL_IONINJECTTIME, typeof(double));
                        entry.NumIons = (int) ((entry.TotalIonCurrent*entry.IonInjectTime)/1000.0);
                        entry.MaxOut = entry.IonInjectTime >= run.GetMaxFilltime(topx);
                        entry.ScanEvent = topx;
                        entry.Resolution = (int)RawfileConstants.GetValue(trailerextra, RawfileConstants.TRAILER_LBL_RESOLUTION, typeof(int));

                        var scanevent = run.GetScanEvent(topx);
                        if (scanevent != null)
                        {
                            entry.ActivationType = scanevent.ActivationType;
                        }
                        currms = topx;
                        topx++;

                        // diagnosticMasses is set only together with data, so the null check on
                        // data must come first for the Count access to succeed.
                        if (data != null && data.IsInitialized() && diagnosticMasses.Count > 0)
                        {
                            double[] mz;
                            float[] intens;
                            string scanEvent;
                            string precursorType;
                            data.GetSpectrumFromScanNumber(scanindex, out mz, out intens, out scanEvent, out precursorType);
                            if (scanEvent != null)
                            {
                                // Tolerances are looked up by the scan-event text stored with the
                                // spectrum; an unknown event only logs a warning.
                                if (run.Tolerance[scanEvent] != null)
                                {
                                    foreach (var mod in diagnosticMasses.Keys)
                                    {
                                        foreach (var m in diagnosticMasses[mod])
                                        {
                                            var val = (double) m;
                                            // Takes the peak closest to each diagnostic m/z; when
                                            // it lies within the event's tolerance, the scan
                                            // number is recorded on that modification.
                                            var i = ArrayUtil.GetClosestIndex(mz, val, false);
                                            if (run.Tolerance[scanEvent].Matches(mz[i], val))
                                            {
                                                mod.FoundDiagnosticPeak.Add(scanindex);
                                            }
                                        }
                                        
                                    }
                                }
                                else
                                {
                                    Logger.Warn(classname, "Could not find Tolerance for " + scanEvent);
                                }
                            }
                        }
                    }
                }
                else if (filter.Contains(" sim "))
                {
                    var entry = new SimEntry(basename, scanindex);
                    simList.Add(entry);
                    entry.BasePeakIntensity = header.BasePeakIntensity;
                    entry.RetentionTime = header.StartTime;
                    entry.TotalIonCurrent = header.TIC;
                    entry.IonInjectTime = (double)RawfileConstants.GetValue(trailerextra, RawfileConstants.TRAILER_LBL_IONINJECTTIME, typeof(double));
                    entry.NumIons = (int)((entry.TotalIonCurrent * entry.IonInjectTime) / 1000.0);
                    entry.MaxOut = entry.IonInjectTime >= run.GetMaxFilltime(topx);
                    entry.Resolution = (int)RawfileConstants.GetValue(trailerextra, RawfileConstants.TRAILER_LBL_RESOLUTION, typeof(int));
                    currms = topx;
                }
            }

            if (run.ScanEvents != null && lastTopx.Length == run.ScanEvents.Count)
            {
                for (var i = 0; i < run.ScanEvents.Count; i++)
                {
                    if (lastTopx[i] != 0)
                    {
                        run.ScanEvents[i].Resolution = lastTopx[i];
                    }
                }
            }

            // For each instrument parameter, derives min, max and median from the status column
            // gathered over all scans.
            foreach (var kv in tuneLabels)
            {

                UpdateInstrumentParameter(run, statusCollection, kv.Key, statusLabels[kv.Value]);
            }

            // The start is fixed at 5 when Startwith is SampleLoad, otherwise it comes from the
            // TIC rise. The end is where mixture B reaches 30 in the gradient table, shifted by
            // the start, so a NaN start gives a NaN end.
            run.GradientEnd = double.NaN;
            run.GradientStart = run.Chromatography.Startwith == StartWith.SampleLoad ? 5: CalcGradientStart(msList);
            run.GradientEnd = CalcGradientEnd(30, run.GradientStart, run.Chromatography);

            // cut out columnwash
            IEnumerable<Ms1Entry> ms1 = null;
            IEnumerable<Ms2Entry> ms2 = null;
            // ms1 and ms2 are deferred LINQ queries, evaluated again on each Count or Select
            // below. If either bound is NaN, both are cleared and every scan counts as inside the
            // gradient.
            if (!double.IsNaN(run.GradientStart) && !double.IsNaN(run.GradientEnd))
            {
                ms1 = msList.Where(e => e.RetentionTime >= run.GradientStart && e.RetentionTime < run.GradientEnd);
                ms2 = ms2List.Where(e => e.RetentionTime >= run.GradientStart && e.RetentionTime < run.GradientEnd);
            }
            else
            {
                run.GradientStart = double.NaN;
                run.GradientEnd = double.NaN;
                ms1 = msList;
                ms2 = ms2List;
            }

            // lockmasses here holds the distinct TopX values of gradient MS1 scans. After
            // ordering, Summary.Top gets one count per value and x becomes the largest: TopX 10,
            // 10, 7 gives (7,1), (10,2) and x = 10.
            int[] lockmasses = ms1.Count() > 0 ? ArrayUtils.UniqueValues(ms1.Select(i => i.TopX).ToList()) : null;
            if (lockmasses != null)
            {
                var order = ArrayUtils.Order(lockmasses);
                lockmasses = ArrayUtils.SubArray(lockmasses, order);
                foreach (var lockmass in lockmasses)
                {
                    topx = lockmass;
                    run.Summary.Top.Add(new TopX() { Index= topx, Count =ms1.Count(u => u.TopX==topx) });
                }
                x = run.Summary.Top.Max(o => o.Index);
            }
            
            // Statistics cover the gradient MS1 scans, while AllScans counts the whole run. TopX
            // is the percentage of cycles at the largest TopX (2 of 3 gives 66.7), and the
            // cycle-time median uses only those full cycles, skipping NaN.
            if (ms1.Count() > 0)
            {
                run.Summary.NL = ms1.Select(entry => entry.TotalIonCurrent).Max();
                run.Summary.FullScan.GradientScans = ms1.Count();
                run.Summary.FullScan.AllScans = msList.Count;
                run.Summary.FullScan.TopX = (double)ms1.Count(entry => entry.TopX == x) / (double)ms1.Count() * 100;
                run.Summary.FullScan.MaxOut = (double)ms1.Where(entry => entry.MaxOut).Select(entry => entry.MaxOut).Count(entry => entry) / (double)ms1.Count() * 100;
                run.Summary.FullScan.IonInjectTime = Median(ms1.Select(entry => entry.IonInjectTime));
                run.Summary.FullScan.BasePeakIntensity = Median(ms1.Select(entry => entry.BasePeakIntensity));
                run.Summary.FullScan.TotalIonCurrent = Median(ms1.Select(entry => entry.TotalIonCurrent));
                run.Summary.FullScan.NumIons = Median(ms1.Select(entry => entry.NumIons));
                run.Summary.FullScan.CycleTime = Median(ms1.Where(entry => entry.TopX == x && !double.IsNaN(entry.CycleTime)).Select(entry => entry.CycleTime));
                run.Summary.FullScan.ScanEvents = Median(ms1.Select(entry => entry.TopX));
            }

            // One TandemScan is made per distinct ScanEvent over the whole run. AllScans counts
            // the whole run, GradientScans counts only the window, and the medians use window
            // entries only.
            if (ms2.Count() > 0)
            {
                var scanevents = ArrayUtils.UniqueValues(ms2List.Select(u => u.ScanEvent).ToList());
                foreach (var scanevent in scanevents)
                {
                    run.Summary.TandemScans.Add(new TandemScan() { ScanEvent = scanevent });
                    var t = run.Summary.TandemScans.Last();
                    t.AllScans = ms2List.Count(u => u.ScanEvent == scanevent);
                    var m2 = ms2.Where(u => u.ScanEvent == scanevent);
                    t.GradientScans = m2.Count();
                    t.MaxOut = (double)m2.Where(entry => entry.MaxOut).Select(entry => entry.MaxOut).Count(entry => entry) / (double)ms2.Count() * 100;
                    t.IonInjectTime = Median(m2.Select(entry => entry.IonInjectTime));
                    t.BasePeakIntensity = Median(m2.Select(entry => entry.BasePeakIntensity));
                    t.TotalIonCurrent = Median(m2.Select(entry => entry.TotalIonCurrent));
                    t.NumIons = Median(m2.Select(entry => entry.NumIons));
                }
            }
            // The tables get the unfiltered lists, so they include column-wash scans that the
            // summaries exclude.
            WriteFiles(folder, msList, ms2List, statusCollection);
            rawfile.Dispose();
        }

        /// <summary>
        /// An empty sequence gives NaN instead of reaching ArrayUtils.Median, so summaries over no
        /// scans show NaN.
        /// </summary>
        private static double Median(IEnumerable<int> values)
        {
            if (values.Count() == 0)
            {
                return double.NaN;
            }
            return ArrayUtils.Median(values.ToList());
        }

        /// <summary>
        /// Same rule as the integer overload: an empty sequence yields NaN, otherwise the median of
        /// the materialised list.
        /// </summary>
        private static double Median(IEnumerable<double> values)
        {
            if (values.Count() == 0)
            {
                return double.NaN;
            }
            return ArrayUtils.Median(values.ToList());
        }

        /// <summary>
        /// Reads key from the tune data as text and, when present, stores it as the Setting of the
        /// instrument parameter named by key and status column. Absent labels cause no call on the
        /// run.
        /// </summary>
        private static void CheckInstrumentSetting(QcRun datasource, Dictionary<string, string> tunedata, string key, string value)
        {
            var val = RawfileConstants.GetValue(tunedata, key, typeof(string));
            if (val != null)
            {
                datasource.GetInstrumentParameter(key, value).Setting = (string) val;
            }
        }

        /// <summary>
        /// Stores the float from the status log under the column name. It skips a null log, a
        /// missing label and NaN; float.Equals treats NaN as equal to NaN, so a boxed NaN is
        /// caught.
        /// </summary>
        private static void AddStatusEntry(StatusEntry statusEntry, Dictionary<string, string> statuslog, string key, string value)
        {
            if (statuslog == null || key == null)
            {
                return;
            }
            var val = RawfileConstants.GetValue(statuslog, key, typeof(float));
            if (val != null && !val.Equals(float.NaN))
            {
                statusEntry.AddValue(value, (float) val);
            }
        }

        /// <summary>
        /// Acts only on parameters the run already has. It gathers that column from every status
        /// entry, drops DBNull values, and stores min, max and median as invariant-culture strings.
        /// </summary>
        private static void UpdateInstrumentParameter(QcRun datasource, List<StatusEntry> statusCollection, string name, string text)
        {
            if (datasource.InstrumentParameterExists(name))
            {
                var a = statusCollection.Where(p => !(p.GetObjectByProperty(text) is DBNull)).Select(p => (float) p.GetObjectByProperty(text));
                var aa = a.ToArray();
                double min;
                double max;
                ArrayUtils.MinMax(aa, out min, out max);
                datasource.GetInstrumentParameter(name,text).Min = ((float) min).ToString(CultureInfo.InvariantCulture);
                datasource.GetInstrumentParameter(name,text).Max = ((float) max).ToString(CultureInfo.InvariantCulture);
                datasource.GetInstrumentParameter(name,text).Median = ArrayUtils.Median(aa).ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Returns the retention time of the first MS1 scan, from the second on, whose ±0.5 minute
        /// window has a mean TIC above 0.006 of the run's maximum TIC. For example, a maximum of
        /// 1e10 and a window mean of 8e7 give 0.008, which passes. An empty list or no passing scan
        /// gives NaN, and the window scan per entry makes work grow with the square of the scan
        /// count.
        /// </summary>
        private static double CalcGradientStart(IList<Ms1Entry> msList)
        {
            if (msList.Count == 0)
            {
                return double.NaN;
            }

            var max = msList.Max(x => x.TotalIonCurrent);

            for (int index = 1; index < msList.Count; index++)
            {
                var rt = msList[index].RetentionTime;

                var totalIonCurrents = msList.Where(ms => ms.RetentionTime >= rt - 0.5 && ms.RetentionTime < rt + 0.5).Select(ms => ms.TotalIonCurrent).ToList();
                double ratio = Double.NaN;
                if (totalIonCurrents.Any())
                {
                    for (int i = 0; i < totalIonCurrents.Count; i++)
                    {
                        totalIonCurrents[i] = totalIonCurrents[i] / max;
                    }

                    ratio = totalIonCurrents.Average();
                }

                if (ratio > 0.006)
                {
                    return rt;
                }
            }
            return Double.NaN;
        }

        /// <summary>
        /// Finds the first gradient point from index 1 whose B value reaches limit, interpolates
        /// the time linearly from the point before, and adds delay. Times 0 and 60 with B 5 and 35,
        /// limit 30 and delay 10 give 60/30*25 + 0 + 10 = 60. With no table, or no point reaching
        /// limit, the result is NaN; GradientTime must line up with GradientMixtureB.
        /// </summary>
        private static double CalcGradientEnd(double limit, double delay, Chromatography.Chromatography chrom)
        {
            if (chrom.GradientMixtureB != null)
            {
                for (int index = 1; index < chrom.GradientMixtureB.Length; index++)
                {
                    if (chrom.GradientMixtureB[index] >= limit)
                    {
                        var timepre = chrom.GradientTime[index - 1];
                        var timepost = chrom.GradientTime[index];
                        var valuepre = chrom.GradientMixtureB[index - 1];
                        var valuepost = chrom.GradientMixtureB[index];

                        return ((timepost - timepre)/(valuepost - valuepre))*(limit - valuepre) + timepre + delay;
                    }
                }
            }
            return double.NaN;
        }

        /// <summary>
        /// Fills sum.MaxQuant from summary.txt, its Version from parameters.txt, and
        /// sum.RetentionLength from allPeptides.txt. Each file is searched in combined, then in
        /// combined/txt. A missing file sets MaxQuant to null, but the later files are still read,
        /// and RetentionLength lives on sum itself.
        /// </summary>
        private static void GetMaxQuantInfo(string rawFilePath, string combined, Summary.Summary sum, double runtime, MaxQuantParams mqpar)
        {
            Logger.Debug(classname, "Parse MaxQuant output");

            if (combined == null || !Directory.Exists(combined))
            {
                Logger.Debug(classname, "Can not find combined folder " + combined);
                sum.MaxQuant = null;
                return;
            }
            sum.MaxQuant = new Result();
            var rawfilename = Path.GetFileNameWithoutExtension(rawFilePath);

            // old version: summary.txt etc. in combined folder
            var filename = Path.Combine(combined, "summary.txt");
            if (!File.Exists(filename))
            {
                // new version: txt file in combined folder
                filename = Path.Combine(Path.Combine(combined, "txt"), "summary.txt");
            }
            if (File.Exists(filename))
            {
                string[] header;
                var all = TableUtil.ReadFile(filename, out header);
                // The row for this run is the one whose "Raw file" column equals the raw file name
                // without extension.
                var raw = header.IndexOf("Raw file");
                if (raw != -1)
                {
                    // A failed conversion stops at that field: fields set before it keep their
                    // values, later ones stay unset, and only a debug message is logged.
                    try
                    {
                        sum.MaxQuant.SubmittedSil = Convert.ToInt32(TableUtil.GetFirstItemInColumn(header, "MS/MS Submitted (SIL)", all, raw, rawfilename));
                        sum.MaxQuant.SubmittedIso = Convert.ToInt32(TableUtil.GetFirstItemInColumn(header, "MS/MS Submitted (ISO)", all, raw, rawfilename));
                        sum.MaxQuant.IdentifiedSil = Convert.ToInt32(TableUtil.GetFirstItemInColumn(header, "MS/MS Identified (SIL)", all, raw, rawfilename));
                        sum.MaxQuant.IdentifiedIso = Convert.ToInt32(TableUtil.GetFirstItemInColumn(header, "MS/MS Identified (ISO)", all, raw, rawfilename));
                        sum.MaxQuant.NumberOfPeptidesIdentified = Convert.ToInt32(TableUtil.GetFirstItemInColumn(header, "Peptide Sequences Identified", all, raw, rawfilename));
                        sum.MaxQuant.IdentifiedSilPercent = Convert.ToDouble(TableUtil.GetFirstItemInColumn(header, "MS/MS Identified (SIL) [%]", all, raw, rawfilename));
                        // Uses double division: 12000 peptides over 120 minutes gives 100, and a
                        // runtime of 0 gives infinity.
                        sum.MaxQuant.NumberOfPeptidesPerMin = sum.MaxQuant.NumberOfPeptidesIdentified / runtime;

                        sum.MaxQuant.AbsoluteMassDeviation = Convert.ToDouble(TableUtil.GetFirstItemInColumn(header, "Av. Absolute Mass Deviation", all, raw, rawfilename));
                    }
                    catch (Exception)
                    {
                        Logger.Debug(classname, "Can not read summary file " + filename);
                    }
                }
            }
            else
            {
                sum.MaxQuant = null;
                Logger.Debug(classname, "Can not find summary file " + filename);
            }

            // old version: parameters.txt etc. in combined folder
            filename = Path.Combine(combined, "parameters.txt");
            if (!File.Exists(filename))
            {
                // new version: txt file in combined folder
                filename = Path.Combine(Path.Combine(combined, "txt"), "parameters.txt");
            }
            if (File.Exists(filename))
            {
                string[] header;
                var all = TableUtil.ReadFile(filename, out header);
                if (sum.MaxQuant != null)
                {
                    // Version is the second column of the first row whose first column reads
                    // "Version"; it is only set when summary.txt was found.
                    sum.MaxQuant.Version = all.Where(a => a[0].Equals("Version")).Select(a => Convert.ToString(a[1])).First();
                }
            }
            else
            {
                sum.MaxQuant = null;
                Logger.Debug(classname, "Can not find parameter file " + filename);
            }

            // old version: allPeptides.txt etc. in combined folder
            filename = Path.Combine(combined, "allPeptides.txt");
            if (!File.Exists(filename))
            {
                // new version: txt file in combined folder
                filename = Path.Combine(Path.Combine(combined, "txt"), "allPeptides.txt");
            }
            if (File.Exists(filename))
            {
                // With a temp folder configured, the table is read from a copy; CopyToTemp may
                // hand back the original path.
                if (mqpar != null && mqpar.HasTempFolder())
                {
                    var temp = CopyToTemp(filename, mqpar.tempFolder, 0);
                    filename = temp;
                }
                string[] header;
                var colnames = new[] { "Raw File" };
                // Reading is restricted to rows whose "Raw File" equals this run's name, and the
                // rows are filtered again on the same column below.
                var all = TableUtil.ReadFile(filename, out header, colnames, new[] { rawfilename });
                var rawindex = header.IndexOf("Raw File");
                
                var rtlengthindex = header.IndexOf("Retention Length");
                if (rtlengthindex != -1 && rawindex != -1)
                {
                    var lengths = all.Where(a => a[rawindex].Equals(rawfilename)).Select(a => Convert.ToDouble(a[rtlengthindex])).ToList();
                    sum.RetentionLength = ArrayUtil.Median(lengths, true);
                }
            }
            else
            {
                sum.MaxQuant = null;
                Logger.Debug(classname, "Can not find allpeptides file " + filename);
            }
        }

        /// <summary>
        /// Copies file into tempFolder. When the target is locked, it retries with ".1", ".2" and
        /// so on appended while a locked target exists, and returns the path actually written,
        /// or the original path when no copy could be made.
        /// </summary>
        private static string CopyToTemp(string file, string tempFolder, int n)
        {
            // The target keeps the file name for n = 0 and gets a numeric suffix otherwise, so n =
            // 2 gives "allPeptides.txt.2".
            var filename = Path.Combine(tempFolder, Path.GetFileName(file));
            if (n != 0)
            {
                filename = Path.Combine(tempFolder, Path.GetFileName(file) + "." + n);
            }
            try
            {
                // Overwrite is on, so an older copy with the same name is replaced.
                File.Copy(file, filename, true);
            }
            catch (IOException)
            {
                // If the copy fails and no target exists, the source path is returned and the
                // caller reads the original; otherwise the next suffix is tried.
                if (!File.Exists(filename))
                {
                    return file;
                }
                n++;
                filename = CopyToTemp(file, tempFolder, n);
            }
            return filename;
        }

        /// <summary>
        /// Maps each ModificationSpecific that has diagnostic sites to m/z values: each diagnostic
        /// mass plus one proton mass. Several sites of one modification merge under one key.
        /// Modifications without diagnostic peaks get no key, and an empty map switches the
        /// spectrum search off.
        /// </summary>
        private static Dictionary<ModificationSpecific, IList<double>> GetDiagnosticMasses(QcRun run)
        {
            var ret = new Dictionary<ModificationSpecific, IList<double>>();
            var ids = new List<ushort>();
            if (run.ModificationSpecifics != null)
            {
                foreach (var spec in run.ModificationSpecifics)
                {
                    // Each site that has diagnostic peaks adds its masses under the modification key.
                    var mod = MsLib.Mol.Tables.Modifications[spec.Title];
                    ids.Add(mod.Index);
                    foreach (var site in mod.Sites)
                    {
                        if (site.HasDiagnosticPeak)
                        {
                            var diag = new List<double>();
                            for (var i = 0; i < site.diagnostic_collection.Count(); i++)
                            {
                                diag.Add(((double) site.diagnostic_collection[i].Mass + MolUtil.MassProton));
                            }

                            if (ret.ContainsKey(spec))
                            {
                                foreach (var d in diag)
                                {
                                    ret[spec].Add(d);
                                }
                            }
                            else
                            {
                                ret.Add(spec, diag);
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Counts MS2 scans and identified MS2 scans per minute of retention time and writes them
        /// to folder + "_time.txt".
        /// </summary>
        private static void GetInfoPerMinute(string rawfilepath, string combined, string folder)
        {

            var basename = Path.GetFileNameWithoutExtension(rawfilepath);
            Logger.Debug(classname, "Get infos per minute");
            var timeList = new List<TimeEntry>();
            // Stays null when msms.txt is missing, and then every Identifications count stays 0.
            int[] identifiedScans = null;
            if (Directory.Exists(combined))
            {
                string[] header;
                var filename = Path.Combine(combined, "msms.txt");
                if (!File.Exists(filename))
                {
                    filename = Path.Combine(combined, Path.Combine("txt", "msms.txt"));
                }
                if (File.Exists(filename))
                {
                    var all = TableUtil.ReadFile(filename, out header, new[] { "Raw file" }, new[] { basename });
                    if (header != null)
                    {
                        var scanindex = header.IndexOf("Scan number");
                        // Scan numbers of identified spectra for this raw file, taken from the
                        // "Scan number" column of MaxQuant's msms.txt.
                        identifiedScans = all.Select(x => Convert.ToInt32(x[scanindex])).ToArray();
                        Array.Sort(identifiedScans);
                    }
                }
                else
                {
                    Logger.Debug(classname, "Can not find summary file " + filename);
                }
            }

            GC.Collect();
            // This is the MS2 table that WriteFiles produced, so the "Scan Number" and
            // "Retentiontime [min]" columns must match the header written for Ms2Entry.
            var filename2 = folder + "_msms.txt";
            if (File.Exists(filename2))
            {
                string[] header;
                var all = TableUtil.ReadFile(filename2, out header, new[] { "Raw file" }, new[] { basename });
                if(all!=null && header!=null)
                {
                int time = 0;
                int idf = 0;
                int msms = 0;
                // Keys are retention times in ascending order; each holds the scan numbers at that
                // time, and multiplexed entries share one key.
                var filter = new SortedList<double, List<int>>();
                int index = header.IndexOf("Scan Number");
                int timeindex = header.IndexOf("Retentiontime [min]");
                foreach (var allvals in all)
                {
                    var rt = Convert.ToDouble(allvals[timeindex]);
                    if (!filter.ContainsKey(rt))
                    {
                        filter.Add(rt, new List<int>());
                    }
                    filter[rt].Add(Convert.ToInt32(allvals[index]));
                }

                // The i-- repeats the same key after the minute advances. Keys 0.5, 0.8 and 1.2
                // first emit Time 0 with no scans, then Time 1 with two scans, and 1.2 goes to
                // minute 2, so the bin labelled t holds times in (t-1, t].
                for (var i = 0; i < filter.Count; i++)
                {
                    
                    var t = filter.Keys[i];
                    if (t <= time)
                    {
                        foreach (var scan in filter[t])
                        {
                            if (identifiedScans != null && Array.IndexOf(identifiedScans, scan) != -1)
                            {
                                idf++;
                            }
                            msms++;
                        }
                    }
                    else
                    {
                        timeList.Add(new TimeEntry() {Time = time, Identifications = idf, MsMs = msms});
                        i--;
                        time++;
                        idf = 0;
                        msms = 0;
                    }
                }
                }
            }

            var outfile = folder + "_time.txt";
            // The file is always created and holds only the header when there is no data.
            var sw = new StreamWriter(new FileStream(outfile, FileMode.Create));
            sw.WriteLine(StringUtils.Concat("\t", TimeEntry.GetHeader()));
            foreach (var time in timeList)
            {
                sw.WriteLine(time);
                sw.Flush();
            }
            sw.Close();
        }

        /// <summary>
        /// Writes the MS1, MS2 and status tables as path plus "_ms.txt", "_msms.txt" and
        /// "_status.txt", each with its header before the first row. A file is only created once it
        /// has a row. With no MS1 entries, the method returns before the other two tables are
        /// written, and GetInfoPerMinute then finds no "_msms.txt".
        /// </summary>
        private static void WriteFiles(string path, IEnumerable<Ms1Entry> msList, IEnumerable<Ms2Entry> ms2List, IEnumerable<StatusEntry> status)
        {
            // Output sits next to path, so its directory is created first.
            if(!Directory.Exists(Path.GetDirectoryName(path)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }
            var outfile = path + "_ms.txt";
            StreamWriter sw = null;
            foreach (var ms in msList)
            {
                if (sw == null)
                {
                    sw = new StreamWriter(new FileStream(outfile, FileMode.Create));
                    sw.WriteLine(StringUtils.Concat("\t", Ms1Entry.GetHeader()));
                }
                sw.WriteLine(ms);
                sw.Flush();
            }
            if(sw==null)
            {
                return;
            }
            sw.Close();


            outfile = path + "_msms.txt";
            sw = null;
            foreach (var ms in ms2List)
            {
                if (sw == null)
                {
                    sw = new StreamWriter(new FileStream(outfile, FileMode.Create));
                    sw.WriteLine(StringUtils.Concat("\t", Ms2Entry.GetHeader()));
                }
                sw.WriteLine(ms);
                sw.Flush();
            }
            if (sw != null)
            {
                sw.Close();
            }

            var outfile2 = path + "_status.txt";
            sw = null;
            foreach (var s in status)
            {
                if (sw == null)
                {
                    sw = new StreamWriter(new FileStream(outfile2, FileMode.Create));
                    sw.WriteLine(StringUtils.Concat("\t", StatusEntry.GetHeader()));
                }
                sw.WriteLine(s);
                sw.Flush();
            }
            sw.Close();
        }

        /// <summary>
        /// Fills the AGC target and max fill time of a scan event from tune data, choosing labels
        /// by scan type (MS or MS/MS) and analyzer (FTMS or ITMS); other combinations stay
        /// unchanged. Zero counts as unset, so values already taken from the instrument method are
        /// kept.
        /// </summary>
        private static void AddTunedata(Dictionary<string, string> tunedata, ScanEventQc scanevent)
        {
            object val;
            if (scanevent.ScanType == "MS")
            {
                if (scanevent.Analyzer == "FTMS")
                {
                    val = RawfileConstants.GetValue(tunedata, RawfileConstants.TUNE_LBL_FTMS_FULL_AGCTARGET, typeof(int));
                    if (val != null && scanevent.Target == 0)
                    {
                        scanevent.Target = (int)val;
                    }

                    val = RawfileConstants.GetValue(tunedata, RawfileConstants.TUNE_LBL_FTMS_FULL_MAXIONTIME, typeof(float));
                    if (val != null && scanevent.MaxFilltime == 0)
                    {
                        scanevent.MaxFilltime = (float) val;
                    }
                }
                if (scanevent.Analyzer == "ITMS")
                {
                    val = RawfileConstants.GetValue(tunedata, RawfileConstants.TUNE_LBL_IONTRAP_FULL_AGCTARGET, typeof(int));
                    if (val != null && scanevent.Target == 0)
                    {
                        scanevent.Target = (int)val;
                    }

                    val = RawfileConstants.GetValue(tunedata, RawfileConstants.TUNE_LBL_IONTRAP_FULL_MAXIONTIME, typeof(float));
                    if (val != null && scanevent.MaxFilltime == 0)
                    {
                        scanevent.MaxFilltime = (float) val;
                    }
                }
            }
            else if (scanevent.ScanType == "MS/MS")
            {
                if (scanevent.Analyzer == "FTMS")
                {
                    val = RawfileConstants.GetValue(tunedata, RawfileConstants.TUNE_LBL_FTMS_MSN_AGCTARGET, typeof(int));
                    if (val != null && scanevent.Target == 0)
                    {
                        scanevent.Target = (int)val;
                    }

                    val = RawfileConstants.GetValue(tunedata, RawfileConstants.TUNE_LBL_FTMS_MSN_MAXIONTIME, typeof(float));
                    if (val != null && scanevent.MaxFilltime == 0)
                    {
                        scanevent.MaxFilltime = (float)val;
                    }
                }
                if (scanevent.Analyzer == "ITMS")
                {
                    val = RawfileConstants.GetValue(tunedata, RawfileConstants.TUNE_LBL_IONTRAP_MSN_AGCTARGET, typeof(int));
                    if (val != null && scanevent.Target == 0)
                    {
                        scanevent.Target = (int)val;
                    }

                    val = RawfileConstants.GetValue(tunedata, RawfileConstants.TUNE_LBL_IONTRAP_MSN_MAXIONTIME, typeof(float));
                    if (val != null && scanevent.MaxFilltime == 0)
                    {
                        scanevent.MaxFilltime = (float)val;
                    }
                }

            }
        }

        /// <summary>
        /// Gathers the per-file XML results written by RunQc into one dataset, adds peptide
        /// matrices built from evidence.txt, writes qc.xml and prints qc.pdf into outpath.
        /// </summary>
        public static void Finish(string outpath, IList<string> filenames, MaxQuantParams mqpar)
        {
            foreach (var rawfilepath in mqpar.FilePaths)
            {
                if (!rawfilepath.ToLower().EndsWith(".raw")) return; // do not run in raw+diff mode because mq involves run identifiers
            }
            string xmlfile;
            string pdffile;
            // Throws when outpath is not an existing folder, before any file is read.
            GetOutputFiles(outpath, out pdffile, out xmlfile);

            var ds = new Dataset { Runs = new SortableBindingList<QcRun>() };
            foreach (var filename in filenames)
            {
                // Uses the same base path and suffix as RunQc, so each listed raw file must have
                // been processed first.
                var path = QcRun.CalcBasePath(filename) + suffix;
                ds.Runs.Add(QcRun.Read(path));
            }

            if (mqpar != null)
            {
                
                    var filename = Path.Combine(mqpar.CombinedFolder, "evidence.txt");
                    if (!File.Exists(filename))
                    {
                        filename = Path.Combine(Path.Combine(mqpar.CombinedFolder,"txt"),"evidence.txt");
                    }
                    if (File.Exists(filename))
                    {
                        // Builds two patterns per variable modification of group 0, skipping
                        // restricted names. "Oxidation (M)" becomes "^Oxidation \(M\)" labelled
                        // "Oxidation (M)" and "[2-6]+ Oxidation \(M\)" labelled "2-6Oxidation
                        // (M)". The orig and refr lists stay index-aligned.
                        var mods = mqpar.groups[0].variableModifications;
                        var orig = new List<string>();
                        var refr = new List<string>();
                        foreach (var mod in mods)
                        {
                        if (mqpar.restrictMods!=null && mqpar.restrictMods.Contains(mod)) continue;
                            var rmod = mod.Replace("(", "\\(").Replace(")", "\\)");
                            orig.Add("^" + rmod);   // only unmodified
                            refr.Add(mod);
                            orig.Add("[2-6]+ " + rmod);
                                                    // more than one modifications
                            refr.Add("2-6" + mod);  // more than one modifications
                        }

                        ds.PeptideMatrix = new List<Matrix<double>>();

                        var runNames = ds.Runs.Select(x => x.RawFilename);
                        List<string> names;
                        // The first two matrices take no pattern and group by the "Experiment" and
                        // "Fraction" columns, limited to the runs in this dataset.
                        var mat = PeptideFractionMatrix.Assemble(mqpar, filename, "Experiment", out names, null, runNames);
                        ds.PeptideMatrix.Add(new Matrix<double>("Peptides Fraction Matrix with all peptides", mat, names, names));

                        mat = PeptideFractionMatrix.Assemble(mqpar, filename, "Fraction", out names, null, runNames);
                        ds.PeptideMatrix.Add(new Matrix<double>("Peptides Experiment Matrix with all peptides", mat, names, names));

                        // Each pattern is tried with both groupings; null results are skipped, so
                        // the number of matrices can vary.
                        for (int j = 0; j < orig.Count; j++)
                        {
                            mat = PeptideFractionMatrix.Assemble(mqpar, filename, "Experiment", out names, orig[j], runNames);
                            if (mat != null)
                            {
                                ds.PeptideMatrix.Add(new Matrix<double>("Peptides Fraction Matrix with " + refr[j], mat, names, names));
                            }
                            mat = PeptideFractionMatrix.Assemble(mqpar, filename, "Fraction", out names, orig[j], runNames);
                            if (mat != null)
                            {
                                ds.PeptideMatrix.Add(new Matrix<double>("Peptides Experiment Matrix with " + refr[j], mat, names, names));
                            }
                        }
                    }
                    else
                    {
                        Logger.Debug(classname, "Can not find evidence file " + filename);
                    }
                }
            if (xmlfile != null)
            {
                ds.Write(xmlfile);
            }
            // The PDF is printed even when no evidence file was found, from the runs alone.
            var printer = new PrintPages(pdffile);
            printer.Print(ds);
        }

        /// <summary>
        /// Removes qc.pdf and qc.xml from outpath so a later Finish starts fresh; it throws when
        /// the folder does not exist.
        /// </summary>
        public static void Prepare(string outpath)
        {
            string xmlfile;
            string pdffile;
            GetOutputFiles(outpath, out pdffile, out xmlfile);
            if (File.Exists(pdffile))
            {
                File.Delete(pdffile);
            }
            if (File.Exists(xmlfile))
            {
                File.Delete(xmlfile);
            }
        }

        /// <summary>
        /// Both names are fixed inside path. A missing folder raises an exception, so the out
        /// values are never null on return.
        /// </summary>
        private static void GetOutputFiles(string path, out string pdffile, out string xmlfile)
        {
            if (Directory.Exists(path))
            {
                pdffile = Path.Combine(path, "qc.pdf");
                xmlfile = Path.Combine(path, "qc.xml");
            }
            else
            {
                throw new Exception(string.Format("Folder {0} does not exist.", path));
            }
        }

    }
}
