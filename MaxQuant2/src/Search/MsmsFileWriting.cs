using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Search;
using Rawfiles;

namespace MaxQuant2.Search
{
    /// <summary>
    /// Writes the MS/MS spectra of the raw files as peak lists for the search engine: per raw file
    /// one list per fragmentation type, mass analyzer and kind of precursor (each label state of a
    /// multiplet, isotope cluster, polymer, single peak), each with its parameter file; and then the
    /// lists of all raw files of a parameter group combined into the files the searches run on.
    /// </summary>
    public static class MsmsFileWriting
    {
        /// <summary>
        /// Combined peak lists are split into files of at most this many bytes.
        /// </summary>
        internal const long maxAplSize = 52428800L;

        /// <summary>
        /// The raw files of each parameter group, by the group's name ("group" and its index).
        /// </summary>
        public static Dictionary<string, int[]> GetNameMapping(MaxQuantParams mqpar)
        {
            var lists = new SortedDictionary<int, List<int>>();
            for (int i = 0; i < mqpar.FileCount; i++)
            {
                int group = mqpar.ParamGroupIndices[i];
                if (!lists.ContainsKey(group)) lists.Add(group, new List<int>());
                lists[group].Add(i);
            }
            var result = new Dictionary<string, int[]>();
            foreach (KeyValuePair<int, List<int>> pair in lists)
            {
                result.Add("group" + pair.Key, pair.Value.ToArray());
            }
            return result;
        }

        /// <summary>
        /// The peak list file of the run for the fragmentation type, mass analyzer and kind.
        /// </summary>
        private static string AplName(string basePath, FragmentationType fragType, MassAnalyzer analyzer, string kind, bool firstSearch)
        {
            return basePath + "." + fragType.Name + "." + analyzer.Name + (firstSearch ? ".first" : "") + "." + kind + ".apl";
        }

        private static IEnumerable<string> Kinds(int multiplicity)
        {
            for (int j = 0; j < multiplicity; j++) yield return "sil" + j;
            yield return "iso";
            yield return "peak";
            yield return "poly";
        }

        /// <summary>
        /// Writes the run's peak lists and their parameter files and, after the first search, its
        /// processed spectra (.aplbin) with their index (.aplind) and the counts of the spectra
        /// submitted per kind (.res).
        /// </summary>
        public static void PrepareMsms(RunLayer run, RawFileLayer rawFile, PeakListLayer peakList, GroupParams param, bool firstSearch,
            MaxQuantParams mqpar)
        {
            FragmentationType[] fragTypes = FragmentationType.AllTypes;
            MassAnalyzer[] analyzers = MassAnalyzer.AllMassAnalyzers;
            int multiplicity = Math.Max(1, (int) param.multiplicity);
            int n = fragTypes.Length * analyzers.Length;
            var sil = new string[n, multiplicity];
            var iso = new string[n];
            var peak = new string[n];
            var poly = new string[n];
            for (int f = 0; f < fragTypes.Length; f++)
            {
                for (int a = 0; a < analyzers.Length; a++)
                {
                    int k = f * analyzers.Length + a;
                    for (int j = 0; j < multiplicity; j++) sil[k, j] = AplName(run.BasePath, fragTypes[f], analyzers[a], "sil" + j, firstSearch);
                    iso[k] = AplName(run.BasePath, fragTypes[f], analyzers[a], "iso", firstSearch);
                    peak[k] = AplName(run.BasePath, fragTypes[f], analyzers[a], "peak", firstSearch);
                    poly[k] = AplName(run.BasePath, fragTypes[f], analyzers[a], "poly", firstSearch);
                }
            }
            int silacCount, isoCount, peakCount, polyCount;
            long[] filePointers;
            int[] scanNumbers;
            string rawName = Path.GetFileNameWithoutExtension(run.BasePath);
            MsmsPreparationUtil.CreateSingleFileApl(run.BasePath + ".aplbin", rawName, sil, iso, peak, poly, peakList, out silacCount,
                out isoCount, out peakCount, out polyCount, rawFile, out filePointers, out scanNumbers, mqpar.msmsParams,
                MaxQuantConstants.pointsForCentroidMsms, firstSearch, mqpar.msmsRecalibration, true, param);
            if (!firstSearch)
            {
                run.MsmsData = new MsmsData(run.BasePath + ".aplbin", run.BasePath + ".aplind", filePointers, scanNumbers);
                new Results(run.BasePath + ".res", silacCount, isoCount, peakCount, polyCount).Write();
            }
            SearchEngineParams sp = param.GetSearchEngineParams(firstSearch, mqpar);
            MsmsPreparationUtil.WriteSearchEngineParams(sp, sil, iso, peak, param.labels ?? new string[0][], mqpar.msmsParams, firstSearch,
                param.firstSearchTol, mqpar.numberOfCandidatesMsms);
        }

        /// <summary>
        /// Joins the peak lists of the raw files of each parameter group into the combined folder's
        /// emptied "aplfiles" folder, one set of files per fragmentation type, mass analyzer and kind, each
        /// with the parameter file of the first raw file that has one, and the all-ion fragmentation ones.
        /// </summary>
        public static void WriteCombinedFiles(string parameterFile, string combinedFolder, bool firstSearch)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(parameterFile);
            string folder = Path.Combine(combinedFolder, "aplfiles");
            FileUtils.Rmdir(folder);
            Directory.CreateDirectory(folder);
            var allAplFiles = new Dictionary<string, string>();
            foreach (KeyValuePair<string, int[]> group in GetNameMapping(mqpar))
            {
                var basePaths = new List<string>();
                int multiplicity = 1;
                foreach (int fileIndex in group.Value)
                {
                    RunLayer run = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
                    basePaths.Add(run.BasePath);
                    multiplicity = Math.Max(multiplicity, (int) mqpar.GetGroupParamsForFile(fileIndex).multiplicity);
                    run.Dispose();
                }
                foreach (FragmentationType fragType in FragmentationType.AllTypes)
                {
                    foreach (MassAnalyzer analyzer in MassAnalyzer.AllMassAnalyzers)
                    {
                        foreach (string kind in Kinds(multiplicity))
                        {
                            var files = new List<string>();
                            string apar = null;
                            foreach (string basePath in basePaths)
                            {
                                string apl = AplName(basePath, fragType, analyzer, kind, firstSearch);
                                if (!File.Exists(apl)) continue;
                                files.Add(apl);
                                string candidate = apl.Substring(0, apl.Length - 4) + ".apar";
                                if (apar == null && File.Exists(candidate)) apar = candidate;
                            }
                            if (apar == null) continue;
                            string name = Path.Combine(folder, group.Key + "." + fragType.Name + "." + analyzer.Name +
                                                               (firstSearch ? ".first" : "") + "." + kind + "_");
                            WriteAplFiles(name, allAplFiles, apar, files, maxAplSize);
                        }
                    }
                }
                // The all-ion fragmentation peak lists, written during feature detection, serve
                // both searches.
                var fullFiles = basePaths.Select(b => b + ".full.apl").Where(File.Exists).ToList();
                if (fullFiles.Count > 0)
                    WriteAplFiles(Path.Combine(folder, group.Key + ".full" + (firstSearch ? ".first" : "") + "_"), allAplFiles,
                        fullFiles[0].Substring(0, fullFiles[0].Length - 4) + ".apar", fullFiles, maxAplSize);
            }
            // The searches pair each peak list with the parameter file of the same name.
            foreach (KeyValuePair<string, string> pair in allAplFiles)
                File.Copy(pair.Value, pair.Key.Substring(0, pair.Key.Length - 4) + ".apar", true);
        }

        /// <summary>
        /// Copies the spectra of the peak list files into numbered files name0.apl, name1.apl, ...
        /// of at most maxSize bytes (a single larger list gets its own file), and records each written
        /// peak list with the parameter file aparFile in allAplFiles. Returns whether a file was
        /// written; lists without spectra are skipped.
        /// </summary>
        public static bool WriteAplFiles(string name, IDictionary<string, string> allAplFiles, string aparFile, IList<string> aplFiles,
            long maxSize)
        {
            int index = 0;
            long size = 0;
            StreamWriter writer = null;
            bool written = false;
            foreach (string apl in aplFiles)
            {
                var info = new FileInfo(apl);
                if (!info.Exists || info.Length == 0) continue;
                if (writer != null && size + info.Length > maxSize)
                {
                    writer.Close();
                    writer = null;
                    index++;
                }
                if (writer == null)
                {
                    string chunk = name + index + ".apl";
                    writer = new StreamWriter(chunk);
                    allAplFiles[chunk] = aparFile;
                    size = 0;
                    written = true;
                }
                writer.Write(File.ReadAllText(apl));
                size += info.Length;
            }
            if (writer != null) writer.Close();
            return written;
        }
    }
}
