/*
 * Entry points for the stages of a multi-step mass-spectrometry workflow, each driven by a
 * parameter file that every method reads again through MaxQuantParams.Read. The stages prepare the
 * combined folder and protein set, test the raw files, run the first, main and second-peptide
 * searches, and filter identifications. Each *Main method waits a random delay seeded by its
 * index, then either calls the single-file version when ncores is below 2 or gives a window of
 * indices to a worker class. Stages share no fields and pass data only through files in the
 * combined folder, the search folders and files next to each raw file. TestFile writes a
 * per-raw-file precursor count that FinishTestFile reads and deletes, so every file must be tested
 * before FinishTestFile runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BasicLib.Data;
using BasicLib.Util;
using Rawfiles;
using MaxQuant2.Data;
using MaxQuant2.Search;
using MaxQuant2.Work;
using MaxQuant2.Worker;
using MsLib.Decoy;
using MsLib.Enums;
using MsLib.Mol;
using MsLib.Data;
using MsLib.Search;
using Utils;
using Utils.Util;

namespace MaxQuant2.Basic {
    public static class MaxQuantTasks {
        /// <summary>
        /// Reads the parameter file, checks the search folder it names and creates the combined
        /// folder if it is missing, then pauses half a second before returning.
        /// </summary>
        public static void InitWorkflow(string combinedFolder, string mqparFile) {
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Init Workflow");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            SearchEngineAnalysis.CheckSearchFolder(mqpar.GetSearchFolder());

            if (!Directory.Exists(combinedFolder))
                Directory.CreateDirectory(combinedFolder);

            Thread.Sleep(500);
        }

        /// <summary>
        /// Writes one combined spectrum file per named group of raw files, then lists every
        /// raw-file to second-peptide-file pair in combinedFolder\secpepFiles. The dictionary is
        /// filled by SecondPeptide.WriteCombinedFiles across all groups, so the list file is
        /// written only after the loop has finished.
        /// </summary>
        public static void SecpepWriteCombinedFiles(string combinedFolder, string mqparFile) {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            Dictionary<string, string> secondPeptidePaths = new Dictionary<string, string>();
            Dictionary<string, int[]> nameMapping = MsmsFileWriting.GetNameMapping(mqpar);
            foreach (KeyValuePair<string, int[]> pair in nameMapping) {
                string goodName = MsUtil.ReplaceBadCharacters(pair.Key);
                // A group name "A" gives combinedFolder\A.allSpectra. When the name is empty after
                // bad characters are replaced, the file is combinedFolder\allSpectra, so it does
                // not start with a dot.
                string path = combinedFolder + "\\" + goodName + (goodName.Length == 0 ? "allSpectra" : ".allSpectra");
                int[] indices = pair.Value;
                string[] filePaths = BasicLib.Util.ArrayUtils.SubArray(mqpar.FilePaths, indices);
                // Group parameters come from the first file of the group, so the multiplicity used
                // applies to the whole group, and an empty index array would throw here.
                GroupParams groupParams = mqpar.GetGroupParamsForFile(indices[0]);

                // secondPeptidePaths is shared across loop passes and collects entries from every
                // group.
                SecondPeptide.WriteCombinedFiles(filePaths, path, groupParams.multiplicity, secondPeptidePaths);
            }

            // Keys and values are copied into two lists in the same enumeration order, so entry i
            // of each list belongs to the same pair.
            List<string> rawFilePaths = new List<string>();
            List<string> secFilePaths = new List<string>();
            foreach (string key in secondPeptidePaths.Keys) {
                rawFilePaths.Add(key);
                secFilePaths.Add(secondPeptidePaths[key]);
            }

            string secpepPath = combinedFolder + "\\secpepFiles";
            // The file is created fresh or overwritten, and each line holds a raw-file key, a tab,
            // then the second-peptide path.
            StreamWriter secpepWriter = new StreamWriter(secpepPath);
            for (int i = 0; i < rawFilePaths.Count; i++) {
                secpepWriter.WriteLine(rawFilePaths[i] + "\t" + secFilePaths[i]);
            }

            secpepWriter.Close();
        }

        /// <summary>
        /// Creates the combined folder, deletes outputs from earlier runs beside each raw file,
        /// writes the combined file info and then the protein set, in that order. If a raw path is
        /// too long, ConfigureCombinedData throws, so the protein set is never written.
        /// </summary>
        public static void Configure(string mqparFile, string combinedFolder) {
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Configure Identify");

            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            if (!Directory.Exists(combinedFolder))
                Directory.CreateDirectory(combinedFolder);

            RemoveOldFiles(mqpar.FilePaths);
            ConfigureCombinedData(combinedFolder, mqpar);
            WriteProteinSet(mqparFile, combinedFolder);
        }

        /// <summary>
        /// Builds the protein set in combinedFolder\ps from the FASTA files in the parameters,
        /// their parse rules, the contaminant file and a decoy strategy. It then writes the short
        /// index, statistics and duplicates files from it.
        /// </summary>
        private static void WriteProteinSet(string mqparFile, string combinedFolder) {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);

            string fastaFolder = combinedFolder + "\\ps";
            if (!Directory.Exists(fastaFolder)) Directory.CreateDirectory(fastaFolder);

            string[] fastaFiles = mqpar.fastaFiles;
            string[] parseRules = Tables.GetParseRules(fastaFiles);
            string modificationFile = FileUtils.GetContaminantFilePath();
            string modificationParseRule = FileUtils.GetContaminantParseRule();

            // The decoy strategy depends on both the decoy mode and the special amino acids in the
            // parameters.
            DecoyStrategy decoyStrategy = ProteinSet.GetDecoyStrategy(mqpar.DecoyMode, mqpar.specialAas);
            ProteinSet proteinSet = new ProteinSet(fastaFolder, fastaFiles, parseRules, modificationFile, modificationParseRule, decoyStrategy, mqpar.includeContamiants, mqpar.equalIl);
            proteinSet.WriteShortIndex();
            proteinSet.WriteStatistics();
            proteinSet.WriteDuplicates();
        }

        /// <summary>
        /// Returns true at the first file whose group run type is QuantificationOnly, and false if
        /// no file has it, including when there are no files at all.
        /// </summary>
        public static bool CheckHasQuantificationOnlyFiles(MaxQuantParams mqpar) {
            for (int fileIndex = 0; fileIndex < mqpar.FileCount; fileIndex++) {
                GroupParams gps = mqpar.GetGroupParamsForFile(fileIndex);
                if (gps.lcmsRunType == LcmsRunType.QuantificationOnly)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Needed for identification. Writes some information for combined files if necessary.
        /// </summary>
        private static void ConfigureCombinedData(string combinedFolder, MaxQuantParams mqpar) {
            // Collects settings from all files into one CombinedData and writes it. Amino acids,
            // variable modifications, multiplicities and enzymes are unions, while maximum charge
            // and missed cleavages are the largest values found.
            CombinedData combinedData = new CombinedData(combinedFolder, false);
            bool hasAif;
            bool hasMsms;
            int totalMaxCharge;
            string[] allVarMods;
            bool hasQuantificationOnlyFiles;
            byte[] allMultiplicities;
            combinedData.AllAas = GetAllAas(out hasAif, out hasMsms, out totalMaxCharge, out allVarMods, out hasQuantificationOnlyFiles, out allMultiplicities, mqpar);
            combinedData.TotalMaxCharge = totalMaxCharge;
            combinedData.HasAif = hasAif;
            combinedData.HasMsms = hasMsms;
            combinedData.HasQuantificationOnly = hasQuantificationOnlyFiles;
            combinedData.AllVarMods = allVarMods;
            combinedData.AllMultiplicities = allMultiplicities;
            int maxMissedCleavages;
            combinedData.AllEnzymes = GetAllEnzymes(out maxMissedCleavages, mqpar);
            combinedData.MaxMissedCleavages = maxMissedCleavages;

            // Only the modification indices are kept, and a modification listed twice is stored
            // once.
            HashSet<ushort> restrictedQuantificationModifications = new HashSet<ushort>();
            foreach (Modification mod in Tables.ToModifications(mqpar.restrictMods))
                restrictedQuantificationModifications.Add(mod.Index);
            combinedData.RestrictQuantificationMods = restrictedQuantificationModifications;

            // Any labelFree file left in the combined folder from before is removed.
            if (File.Exists(combinedFolder + "\\labelFree")) {
                File.Delete(combinedFolder + "\\labelFree");
            }

            // Every raw file's base path is checked before anything is written. Outside the
            // cluster build the error is also shown in a message box, and in every build it is
            // thrown, so WriteFileInfo is not reached.
            foreach (string fileIn in mqpar.FilePaths) {
                if (MsUtil.CalcBasePathPos(fileIn).Length > 250) {
                    Exception tooLongPathException = new Exception("Your fully qualified path is too long.");
                    if (!BuildType.clusterVersion) {
                        MessageBox.Show(tooLongPathException.ToString());
                    }
                    throw tooLongPathException;
                }
            }

            // Writes the combined info only after every raw path has passed the length check.
            combinedData.WriteFileInfo();
        }

        /// <summary>
        /// Goes through every file's group parameters once, merging amino acid letters, variable
        /// modifications and multiplicities into sets and tracking the run-type flags and largest
        /// maximum charge. Two files with maxCharge 4 and 7 give totalMaxCharge 7, and
        /// multiplicities 1, 3, 1 give [1, 3]. With no files, every flag is false, the charge is 0
        /// and all arrays are empty.
        /// </summary>
        private static char[] GetAllAas(out bool hasAif, out bool hasMsms, out int totalMaxCharge, out string[] allVarMods, out bool hasQuantificationOnlyFiles, out byte[] allMultiplicities, MaxQuantParams mqpar) {
            hasAif = false;
            hasMsms = false;
            totalMaxCharge = 0;
            HashSet<char> allAas = new HashSet<char>();
            HashSet<string> allVarMods1 = new HashSet<string>();
            HashSet<byte> multiplicities = new HashSet<byte>();
            hasQuantificationOnlyFiles = false;
            for (int fileIndex = 0; fileIndex < mqpar.FileCount; fileIndex++) {
                GroupParams gps = mqpar.GetGroupParamsForFile(fileIndex);
                if (gps.maxCharge > totalMaxCharge)
                    totalMaxCharge = gps.maxCharge;
                multiplicities.Add(gps.multiplicity);
                if (gps.lcmsRunType == LcmsRunType.AllIonFragmentation)
                    hasAif = true;
                if (gps.lcmsRunType == LcmsRunType.Standard)
                    hasMsms = true;
                if (gps.lcmsRunType == LcmsRunType.QuantificationOnly)
                    hasQuantificationOnlyFiles = true;
                AminoAcid[] aas = gps.GetAllAas();
                // Only letters not already in the set are added, so each letter appears once
                // whatever the number of files.
                foreach (char aa in from aa in aas.Select(aa => aa.Letter) where !allAas.Contains(aa) select aa)
                    allAas.Add(aa);
                foreach (string variableModification in from variableModification in gps.variableModifications where !allVarMods1.Contains(variableModification) select variableModification)
                    allVarMods1.Add(variableModification);
            }

            char[] allAasa = allAas.ToArray();
            // The letters are sorted by character code, so the result is the same whatever order
            // the files were read in.
            Array.Sort(allAasa);

            allVarMods = allVarMods1.ToArray();
            // Modification names are sorted with the default string comparison, giving a stable
            // order for the combined info.
            Array.Sort(allVarMods);

            allMultiplicities = multiplicities.ToArray();
            Array.Sort(allMultiplicities);
            return allAasa;
        }

        /// <summary>
        /// Gathers the distinct enzyme lists of all files that are not SemiSpecific, with
        /// duplicates removed by EquatableArray equality. The largest maxMissedCleavages is taken
        /// over every file, including semi-specific ones. With no files, the result is an empty
        /// array and 0.
        /// </summary>
        private static EquatableArray<string>[] GetAllEnzymes(out int maxMissedCleavages, MaxQuantParams mqpar) {
            HashSet<EquatableArray<string>> allEnzymes = new HashSet<EquatableArray<string>>();
            maxMissedCleavages = 0;
            for (int fileIndex = 0; fileIndex < mqpar.FileCount; fileIndex++) {
                GroupParams gps = mqpar.GetGroupParamsForFile(fileIndex);
                if (!(gps.enzymeMode == EnzymeMode.SemiSpecific)) {
                    allEnzymes.Add(new EquatableArray<string>(gps.enzymes));
                }

                if (gps.maxMissedCleavages > maxMissedCleavages)
                    maxMissedCleavages = gps.maxMissedCleavages;
            }
            return allEnzymes.ToArray();
        }

        /// <summary>
        /// With fewer than two cores, one file is filtered in this process. Otherwise
        /// IdentificationFilter2 gets a block of cores that starts at index and is cut so it does
        /// not go past nfiles.
        /// </summary>
        public static void FilterIdentificationsMain(string mqparFile, int index, string infoFolder, bool runOnCluster, int ncores, int nfiles) {
            Random rand = new Random(index);
            // A Random seeded by index gives each index the same delay of 0 to 299 ms, so jobs
            // started together are spread out.
            Thread.Sleep(rand.Next(300));
            if (ncores < 2) {
                FilterIdentifications(mqparFile, index);
            }
            else {
                int numberOfworkers = nfiles;
                int numberOfcores = ncores;
                // With nfiles 10, index 8 and ncores 4, the sum 12 is over 10, so numberOfcores
                // becomes 2.
                if (index + numberOfcores > numberOfworkers)
                    numberOfcores = numberOfworkers - index;
                IdentificationFilter2 filter = new IdentificationFilter2(mqparFile, index, numberOfcores, infoFolder, runOnCluster);
                filter.Start();
            }
        }

        /// <summary>
        /// Filters one raw file's identifications with three passes: multi, isotope and peak. Each
        /// pass works on the same run layer, which is disposed afterwards.
        /// </summary>
        public static void FilterIdentifications(string mqparFile, int fileIndex) {
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Filter Identifications for MS/MS");
            // Staggers start times by fileIndex modulo 10 in steps of 100 ms, so fileIndex 23
            // waits 300 ms.
            Thread.Sleep(100 * (fileIndex % 10));

            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            RunLayer rf = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            PeakListLayer peakListLayer = rf.PeakListLayer;
            GroupParams gps = mqpar.GetGroupParamsForFile(fileIndex);
            // Counts as calibrated only when mass filtering is on, the peak list was recalibrated
            // and the run is not a ReporterIon run.
            bool isCalibrated = gps.doMassFiltering && peakListLayer.IsRecalibrated && gps.lcmsRunType != LcmsRunType.ReporterIon;
            rf.FilterMultiIdentifications(isCalibrated, mqpar.filterAacounts, gps);
            rf.FilterIsotopeIdentifications(isCalibrated, gps);
            rf.FilterPeakIdentifications(gps);

            rf.Dispose();
        }

        /// <summary>
        /// Same dispatch as FilterIdentificationsMain, but it uses the all-ion-fragmentation filter
        /// and its worker class.
        /// </summary>
        public static void FilterIdentificationsAifMain(string mqparFile, int index, string infoFolder, bool runOnCluster, int ncores, int nfiles) {
            Random rand = new Random(index);
            Thread.Sleep(rand.Next(300));
            if (ncores < 2) {
                FilterIdentificationsAif(mqparFile, index);
            }
            else {
                int numberOfworkers = nfiles;
                int numberOfcores = ncores;
                if (index + numberOfcores > numberOfworkers)
                    numberOfcores = numberOfworkers - index;
                IdentificationFilterAif2 filter = new IdentificationFilterAif2(mqparFile, index, numberOfcores, infoFolder, runOnCluster);
                filter.Start();
            }
        }

        /// <summary>
        /// Filters only files whose group run type is AllIonFragmentation. Any other file is opened
        /// and disposed without changes.
        /// </summary>
        public static void FilterIdentificationsAif(string mqparFile, int fileIndex) {
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Filter Identifications for AIF");

            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            RunLayer rf = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            GroupParams gps = mqpar.GetGroupParamsForFile(fileIndex);
            if (gps.lcmsRunType == LcmsRunType.AllIonFragmentation) {
                PeakListLayer peakListLayer = rf.PeakListLayer;
                // Unlike the MS/MS filter, calibration here does not depend on the ReporterIon run
                // type.
                rf.FilterMultiIdentificationsAif(gps.doMassFiltering && peakListLayer.IsRecalibrated);
                rf.FilterIsotopeIdentificationsAif(gps.doMassFiltering && peakListLayer.IsRecalibrated);
            }

            rf.Dispose();
        }

        /// <summary>
        /// Same dispatch pattern, using FilterIdentificationsSp for one core and
        /// IdentificationFilterSp2 for a block of cores.
        /// </summary>
        public static void FilterIdentificationsSpMain(string mqparFile, int index, string infoFolder, bool runOnCluster, int ncores, int nfiles) {
            Random rand = new Random(index);
            Thread.Sleep(rand.Next(300));
            if (ncores < 2) {
                FilterIdentificationsSp(mqparFile, index);
            }
            else {
                int numberOfworkers = nfiles;
                int numberOfcores = ncores;
                if (index + numberOfcores > numberOfworkers)
                    numberOfcores = numberOfworkers - index;
                IdentificationFilterSp2 filter = new IdentificationFilterSp2(mqparFile, index, numberOfcores, infoFolder, runOnCluster);
                filter.Start();
            }
        }

        /// <summary>
        /// Runs the Sp multi-identification filter only for Standard runs. Other run types are
        /// opened and disposed without filtering.
        /// </summary>
        public static void FilterIdentificationsSp(string mqparFile, int fileIndex) {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            RunLayer rf = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            GroupParams gps = mqpar.GetGroupParamsForFile(fileIndex);
            if (gps.lcmsRunType == LcmsRunType.Standard) {
                PeakListLayer peakListLayer = rf.PeakListLayer;
                rf.FilterMultiIdentificationsSp(gps.doMassFiltering && peakListLayer.IsRecalibrated, mqpar.GetGroupParamsForFile(fileIndex), mqpar.filterAacounts);
            }

            rf.Dispose();
        }

        /// <summary>
        /// Removes earlier-run outputs for every raw file in turn. Configure calls this before
        /// writing new combined data.
        /// </summary>
        private static void RemoveOldFiles(IEnumerable<string> rawFiles) {
            foreach (string rawFile in rawFiles)
                RemoveOldFiles(rawFile);
        }

        /// <summary>
        /// Deletes nine derived files named from the run's base path plus a fixed suffix, so
        /// results from an earlier run with the same raw file do not remain beside it.
        /// </summary>
        private static void RemoveOldFiles(string rawFile) {
            RunLayer rf = new Run(rawFile).GetPosLayer();

            FileUtils.DeleteFile(rf.BasePath + ".dep_sil");
            FileUtils.DeleteFile(rf.BasePath + ".dep_iso");
            FileUtils.DeleteFile(rf.BasePath + ".requant");
            FileUtils.DeleteFile(rf.BasePath + ".iden_sil");
            FileUtils.DeleteFile(rf.BasePath + ".iden_iso");
            FileUtils.DeleteFile(rf.BasePath + ".iden_peak");
            FileUtils.DeleteFile(rf.BasePath + ".idenfrf_sil");
            FileUtils.DeleteFile(rf.BasePath + ".idenfrf_iso");
            FileUtils.DeleteFile(rf.BasePath + ".idensp");

            rf.Dispose();
        }

        /// <summary>
        /// First search or main search.
        /// </summary>
        public static void SearchFileMain(string searchFolder, string combinedFolder, int index, int jobCount, int delay, SearchType searchType, string mqparFile, string infoFolder, bool runOnCluster, int ncores) {
            Random rand = new Random(index);
            Thread.Sleep(rand.Next(300));
            // The parameters are read here even on the single-core path, where they are not passed
            // on.
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            if (ncores < 2) {
                SearchFile(searchFolder, combinedFolder, index, jobCount, delay, searchType);
            }
            else {
                int numberOfworkers = jobCount;
                int numberOfcores = ncores;
                if (index + numberOfcores > numberOfworkers)
                    numberOfcores = numberOfworkers - index;
                string tempDir = mqpar.GetMainTempFolder();
                if (tempDir != null && runOnCluster) {
                    tempDir += "\\searchy";
                    if (!Directory.Exists(tempDir))
                        Directory.CreateDirectory(tempDir);

                    IEnumerable<string> searchPaths = GetSearchPaths(mqpar, searchType);
                    foreach (string searchPath in searchPaths) {
                        // Keeps the last path segment, so a search path C:\s\abc is copied to
                        // tempDir\searchy\abc.
                        string subsearchFolder = searchPath.Substring(searchPath.LastIndexOf('\\') + 1);
                        string searchCopyFolder = tempDir + "\\" + subsearchFolder;
                        Directory.CreateDirectory(searchCopyFolder);
                        // Files ending in .lock are not copied, so only the search data is placed
                        // in the copy.
                        foreach (string file in Directory.GetFiles(searchPath).Where(file => !file.EndsWith(".lock"))) {
                            FileUtils.Copy(file, searchCopyFolder);
                        }
                    }
                }
                else {
                    // Without a temp folder or off the cluster, tempDir is null, so the searcher
                    // uses searchFolder and nothing is removed afterwards.
                    tempDir = null;
                }
                CombinedSearcher2 currentSearcher = new CombinedSearcher2(tempDir ?? searchFolder, combinedFolder, index, numberOfcores, jobCount, searchType, infoFolder, runOnCluster);
                currentSearcher.Start();

                if (tempDir != null) {
                    FileUtils.Rmdir(tempDir);
                }
            }
        }

        /// <summary>
        /// First search or main search.
        /// </summary>
        public static void SearchFile(string searchFolder, string combinedFolder, int jobIndex, int jobCount, int delay, SearchType searchType) {
            SearchEngineAnalysis.EnsureFolder(searchFolder);
            string[] aplFiles, aparFiles;
            SearchEngineAnalysis.GetAparAplFiles(Path.Combine(combinedFolder, "aplfiles"), out aparFiles, out aplFiles);
            for (int i = jobIndex; i < aparFiles.Length; i += jobCount) {
                // Each search is preceded by a wait of delay milliseconds.
                Thread.Sleep(delay);
                Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Start Search file " + aplFiles[i]);
                SearchEngineAnalysis.SearchFile(searchFolder, aparFiles[i], aplFiles[i], delay, searchType, BuildType.externalCalculations);
                Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Finished Search file " + aplFiles[i]);
            }
        }


        /// <summary>
        /// Same copy-then-search pattern as SearchFileMain, but the core block is limited by
        /// nfiles. It always copies the main-search folders, because second-peptide searches use
        /// SearchType.MainSearch.
        /// </summary>
        public static void SecpepSearchFileMain(string searchFolder, string combinedFolder, int index, int jobCount, int delay, string mqparFile, string infoFolder, bool runOnCluster, int ncores, int nfiles) {
            Random rand = new Random(index);
            Thread.Sleep(rand.Next(300));
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            if (ncores < 2) {
                SecpepSearchFile(searchFolder, combinedFolder, index, jobCount, delay);
            }
            else {
                int numberOfworkers = nfiles;
                int numberOfcores = ncores;
                if (index + numberOfcores > numberOfworkers)
                    numberOfcores = numberOfworkers - index;
                string tempDir = mqpar.GetMainTempFolder();
                if (tempDir != null && runOnCluster) {
                    tempDir += "\\searchy";
                    if (!Directory.Exists(tempDir))
                        Directory.CreateDirectory(tempDir);

                    IEnumerable<string> searchPaths = GetSearchPaths(mqpar, SearchType.MainSearch);
                    foreach (string searchPath in searchPaths) {
                        string subsearchFolder = searchPath.Substring(searchPath.LastIndexOf('\\') + 1);
                        string searchCopyFolder = tempDir + "\\" + subsearchFolder;
                        Directory.CreateDirectory(searchCopyFolder);
                        foreach (string file in Directory.GetFiles(searchPath).Where(file => !file.EndsWith(".lock"))) {
                            FileUtils.Copy(file, searchCopyFolder);
                        }
                    }
                }
                else {
                    tempDir = null;
                }

                SecpepSearcher2 currentSearcher = new SecpepSearcher2(index, numberOfcores, infoFolder, tempDir ?? searchFolder, combinedFolder, jobCount, runOnCluster);
                currentSearcher.Start();

                if (tempDir != null) {
                    FileUtils.Rmdir(tempDir);
                }
            }
        }

        public static void SecpepSearchFile(string searchFolder, string combinedFolder, int jobIndex, int jobCount, int delay) {
            List<string> aplFiles;
            List<string> aparFiles;
            // Both lists are filled from the combined folder, and the loop below relies on them
            // being the same length and order.
            ReadAndromedaResults.ReadSecpepAplFiles(combinedFolder, out aplFiles, out aparFiles);
            // The same round-robin split as the first and main search. Each second-peptide peak
            // list is paired with the parameter file at the same position.
            for (int i = jobIndex; i < aparFiles.Count; i += jobCount) {
                Thread.Sleep(delay);
                SearchEngineAnalysis.SearchFile(searchFolder, aparFiles[i], aplFiles[i], delay, SearchType.MainSearch, BuildType.externalCalculations);
            }
        }

        /// <summary>
        /// Removes the directory and creates it again if it no longer exists. If Rmdir leaves the
        /// directory in place, it is not recreated and its contents stay.
        /// </summary>
        public static void PrepareNode(string dir) {
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Try to remove directory " + dir);
            FileUtils.Rmdir(dir);

            if (!Directory.Exists(dir)) {
                Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Try to create directory " + dir);
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// Removes the node's working directory without recreating it.
        /// </summary>
        public static void ReleaseNode(string dir) {
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Try to remove directory " + dir);
            FileUtils.Rmdir(dir);
        }

        /// <summary>
        /// The first search uses the first-search peptide files, and every other search type uses
        /// the main-search set. Paths are resolved against the search folder named in the
        /// parameters.
        /// </summary>
        private static IEnumerable<string> GetSearchPaths(MaxQuantParams mqpar, SearchType searchType) {
            PeptideWishList pwl = new PeptideWishList();
            if (searchType == SearchType.FirstSearch)
                pwl.AddPeptideFilesFirstSearch(mqpar);
            else
                pwl.AddPeptideFilesMainSearch(mqpar);
            return pwl.GetPaths(mqpar.GetSearchFolder(), mqpar);
        }

        /// <summary>
        /// Runs the quick raw-file test, either for one file in this process or for a block of
        /// cores through RawFileTester2 with extensive off.
        /// </summary>
        public static void TestFileMain(int index, string mqparFile, string infoFolder, bool runOnCluster, int ncores, int nfiles) {
            Random rand = new Random(index);
            Thread.Sleep(rand.Next(300));
            if (ncores < 2) {
                TestFile(index, false, mqparFile);
            }
            else {
                int numberOfworkers = nfiles;
                int numberOfcores = ncores;
                if (index + numberOfcores > numberOfworkers)
                    numberOfcores = numberOfworkers - index;
                RawFileTester2 filter = new RawFileTester2(mqparFile, index, numberOfcores, infoFolder, false, runOnCluster);
                filter.Start();
            }
        }

        /// <summary>
        /// Runs the extensive test through RawFileTester2 with one core whatever ncores would be,
        /// and without the single-process path.
        /// </summary>
        public static void TestExtensiveFileMain(int index, string mqparFile, string infoFolder, bool runOnCluster) {
            Random rand = new Random(index);
            Thread.Sleep(rand.Next(300));
            RawFileTester2 filter = new RawFileTester2(mqparFile, index, 1, infoFolder, true, runOnCluster);
            filter.Start();
        }

        /// <summary>
        /// Checks that the raw path is at most 250 characters, then opens and tests the file. In
        /// debug builds any failure propagates as is. Otherwise it is wrapped in an exception
        /// naming the file, shown in a message box outside the cluster build, and thrown again.
        /// </summary>
        public static void TestFile(int taskIndex, bool extensive, string mqparFile) {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string curRawFilePath = mqpar.FilePaths[taskIndex];
            if (curRawFilePath.Length > 250) {
                throw new Exception("Your fully qualified path of raw file is too long. Please shorten the file- or directory name.");
            }
            if (BuildType.debug) {
                TestFile1(curRawFilePath, extensive);
            }
            else {
                try {
                    TestFile1(curRawFilePath, extensive);
                }
                catch (Exception rawException) {
                    Exception newException = new Exception("The file '" + curRawFilePath + "' appears to be corrupt. Try to open it with Xcalibur QualBrowser.", rawException);

                    if (!BuildType.clusterVersion) {
                        MessageBox.Show(newException.ToString());
                    }
                    throw newException;
                }
            }
        }

        /// <summary>
        /// Opens the raw file using rfpar.xml from its own folder and fails if it has no MS1 or MS2
        /// spectra. It then writes the precursor count to the file given by
        /// MsUtil.GetNumPrecusorFile, where FinishTestFile later reads it.
        /// </summary>
        public static void TestFile1(string rawFilePath, bool extensive) {
            RawFileLayer rf = RawFileUtil.CreateRawFile(rawFilePath, RawFileParams.Read(Path.Combine(Path.GetDirectoryName(rawFilePath), "rfpar.xml"))).GetPosLayer();
            if (rf.Ms1Count + rf.Ms2Count == 0) {
                Exception zeroException = new Exception("The file '" + rawFilePath + "' contains no spectra. Please exclude it from the analysis.");

                if (!BuildType.clusterVersion) {
                    MessageBox.Show(zeroException.ToString());
                }
                throw zeroException;
            }
            // The count is written as a single line, which FinishTestFile parses with int.Parse.
            StreamWriter writer = new StreamWriter(MsUtil.GetNumPrecusorFile(rawFilePath));
            writer.WriteLine(rf.NumberOfPrecursors);
            writer.Dispose();
            if (extensive)
                TestFileExtensive(rf, rawFilePath);
            rf.Dispose();
        }

        /// <summary>
        /// Reads back every file's precursor count, keeps the largest and deletes each count file
        /// after reading it. Counts 120 and 340 give 340, and with no raw files the value written
        /// is -1. A raw file that was not tested has no count file, and the read throws.
        /// </summary>
        public static void FinishTestFile(string mqparFile) {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);

            int numberOfPrecursors = -1;
            foreach (string rawFilePath in mqpar.FilePaths) {
                string rawFileName = MsUtil.GetNumPrecusorFile(rawFilePath);
                StreamReader reader = new StreamReader(rawFileName);
                numberOfPrecursors = Math.Max(numberOfPrecursors, int.Parse(reader.ReadLine()));
                reader.Dispose();
                File.Delete(rawFileName);
            }
            CombinedData.WriteNumberOfPrecursor(mqpar.CombinedFolder, numberOfPrecursors);
        }

        /// <summary>
        /// Reads every MS1 and its following MS2 spectra, writing each scan to a temp log before
        /// reading it, so a crash leaves the last scan attempted on record. On a later call, a
        /// finished log makes this return at once. An unfinished temp log makes the scan number
        /// read back from it excluded and persisted, and the walk resumes from there. On success
        /// the temp log replaces the final log.
        /// </summary>
        public static void TestFileExtensive(RawFileLayer rf, string filePath) {
            int firstAnalyzedMsScan = 0;
            int stopIndex;
            int scanIndex = -1;
            bool done;
            bool forcedStop = false;
            string logFilename = ConverterUtils.GetLogFilename(filePath);
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "logfile: " + logFilename);
            string tempFilename = ConverterUtils.GetTmpFilename(filePath, false);
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "tempfile: " + tempFilename);
            string excludeFilename = ConverterUtils.GetExcludeFilename(filePath);
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "excludefile: " + excludeFilename);

            if (File.Exists(logFilename)) {
                Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Read logfile " + logFilename);
                // If the final log already reports completion, there is nothing left to test.
                ConverterUtils.ReadLastScannumbers(logFilename, out firstAnalyzedMsScan, out stopIndex, out forcedStop, out done);
                if (done)
                    return;
            }

            HashSet<int> excludedIds = new HashSet<int>();
            if (File.Exists(excludeFilename)) {
                // Loads scan numbers skipped by earlier attempts. scanIndex may also be set here,
                // and from then on it acts as a scan number at which the walk stops.
                ConverterUtils.ReadExcludedIds(excludedIds, excludeFilename, ref scanIndex);
            }

            if (File.Exists(tempFilename)) {
                Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Read tempfile " + tempFilename);
                ConverterUtils.ReadLastScannumbers(tempFilename, out firstAnalyzedMsScan, out stopIndex, out forcedStop, out done);
                // A finished temp log is promoted to the final log, replacing any older one, and
                // the method ends.
                if (done) {
                    if (File.Exists(logFilename)) {
                        Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Delete " + logFilename);
                        File.Delete(logFilename);
                    }
                    Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Move " + tempFilename + " to " + logFilename);
                    File.Move(tempFilename, logFilename);
                    return;
                }
                // The scan recorded in the unfinished temp log is added to the exclusions and
                // written back, so the next pass skips it.
                excludedIds.Add(firstAnalyzedMsScan);
                ConverterUtils.WriteExcludedIds(excludedIds, excludeFilename, ref scanIndex);
            }

            // Opened in append mode, so lines from an interrupted attempt stay in the log.
            StreamWriter logWriter = new StreamWriter(tempFilename, true);
            // The start header is written only when the last state read does not report a forced
            // stop.
            if (!forcedStop) {
                logWriter.WriteLine("<start> total scans: " + (rf.Ms1Count + rf.Ms2Count));
                logWriter.Flush();
            }
            // Resumes at the MS1 whose scan number equals firstAnalyzedMsScan. If none matches,
            // for example with the default 0 when no log exists, it starts from the first MS1.
            int startIndex = Array.IndexOf(rf.Ms1ScanNumbers, firstAnalyzedMsScan);
            if (startIndex == -1)
                startIndex = 0;
            for (int index = startIndex; index < rf.Ms1Count; index++) {
                int ms1Scannumber = rf.GetScanNumberFromMs1Index(index);
                // Once an MS1 scan number reaches the stop bound from the exclude file, a stop
                // line is logged and the walk ends.
                if (scanIndex != -1 && ms1Scannumber >= scanIndex) {
                    logWriter.WriteLine("stop " + ms1Scannumber + "\tfull\t" + index);
                    break;
                }
                if (excludedIds.Contains(ms1Scannumber)) {
                    logWriter.WriteLine("skip " + ms1Scannumber + "\tfull\t" + index);
                    continue;
                }


                // The MS1 spectrum is read before its line is logged, and the MS2 scans that
                // follow are then checked.
                Spectrum spec = rf.GetMs1Spectrum(index);
                logWriter.WriteLine(ms1Scannumber + "\tfull\t" + index);
                logWriter.Flush();
                TestMs2Scans(ms1Scannumber, -1, excludedIds, scanIndex, logWriter, rf, out done);
                if (done)
                    break;
            }
            // The end line is written even when the walk stopped early at a stop bound.
            logWriter.Write("<end> Reached the total amout of " + rf.Ms1Count + " ms scans.");
            logWriter.Dispose();

            // The completed temp log replaces any older final log, and it is moved only after the
            // writer is disposed.
            if (File.Exists(logFilename)) {
                Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Delete " + logFilename);
                File.Delete(logFilename);
            }
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Move " + tempFilename + " to " + logFilename);
            File.Move(tempFilename, logFilename);
        }

        /// <summary>
        /// Checks the MS2 scans that follow an MS1 by trying scan numbers ms1Scannumber + 1, + 2
        /// and so on until one is not an MS2. With MS2 scans at 101 and 102 but not 103, it checks
        /// 101 and 102 after MS1 100. When the stop bound is reached, it sets stop so the caller
        /// ends its walk.
        /// </summary>
        private static void TestMs2Scans(int ms1Scannumber, int ms2Scan, ICollection<int> excludedIds, int stopIndex, TextWriter logWriter, RawFileLayer rf, out bool stop) {
            stop = false;
            int ms2Number = 1;
            int ms2Index;
            while ((ms2Index = rf.GetMs2IndexFromScanNumber(ms1Scannumber + ms2Number)) != -1) {
                int scanNumber = ms1Scannumber + ms2Number;
                // An ms2Scan of -1 turns off skipping, and any other value skips scans numbered
                // below it.
                if (ms2Scan != -1 && scanNumber < ms2Scan) {
                    ms2Number++;
                    continue;
                }

                if (stopIndex != -1 && scanNumber >= stopIndex) {
                    logWriter.WriteLine("stop " + scanNumber + "\tmsms\t" + ms2Index);
                    stop = true;
                    break;
                }
                // Excluded scans are logged as skipped and not read, so a scan that failed before
                // is not opened again.
                if (excludedIds.Contains(scanNumber)) {
                    logWriter.WriteLine("skip " + scanNumber + "\tmsms\t" + ms2Index);
                    ms2Number++;
                    continue;
                }

                // The line is flushed before the spectrum is read, so if the read fails, this scan
                // is the last line in the temp log.
                logWriter.WriteLine(scanNumber + "\tmsms\t" + ms2Index);
                logWriter.Flush();
                Spectrum ms2Spec = rf.GetMs2Spectrum(ms2Index, false);
                // Order returns the indices that sort the masses, so any position where it differs
                // from the identity means the masses are not ascending. Masses [100, 300, 200]
                // give [0, 2, 1], which fails at position 1 and throws with the nearby order
                // indices.
                int[] order = BasicLib.Util.ArrayUtils.Order(ms2Spec.masses);
                for (int i = 0; i < ms2Spec.Count; i++)
                    if (order[i] != i)
                        throw new Exception(string.Format("Masses not in correct order: {0} != [{1}]", i, BasicLib.Util.StringUtils.Concat(", ", BasicLib.Util.ArrayUtils.SubArray(order, i == 0 ? 0 : i - 1, i == 0 ? 2 : i + 2))));
                ms2Number++;
            }
        }
    }
}
