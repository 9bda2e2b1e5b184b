/*
 * Builds MS/MS peak lists for second peptides. For each raw file, every label state of multiplets
 * that have no identification is matched to MS2 scans inside its m/z and retention time window.
 * Peaks explained by a peptide already identified in a scan are removed. The remaining spectra are
 * written to .apl files split by fragmentation type, mass analyzer and label state, and each .apl
 * gets a matching .apar search parameter file. Per-file work runs in place or through a temporary
 * folder, and WriteCombinedFiles later merges the per-run files across runs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using BasicLib.Util;
using System.Linq;
using MaxQuant2.Features;
using MsLib.Data;
using MsLib.Annot;
using MsLib.Fragment;
using MsLib.Mol;
using MsLib.Search;
using MaxQuant2.Work;
using Rawfiles;
using MsLib.Analyzer;

namespace MaxQuant2.Search
{
    public static class SecondPeptide
    {
        const string classname = "SecondPeptide";

        /// <summary>
        /// Swaps the last four characters of each path, such as the .apl extension, for .res; for
        /// example run.sil0.apl becomes run.sil0.res. Paths shorter than four characters make
        /// Substring throw.
        /// </summary>
        public static string[] ToResFiles(string[] aplFiles)
        {
            string[] res = new string[aplFiles.Length];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = aplFiles[i].Substring(0, aplFiles[i].Length - 4) + ".res";
            }
            return res;
        }

        public static void AssembleSecondPeptideMsmsMain(int index, string mqparFile, string infoFolder, bool runOnCluster, int ncores, int nfiles)
        {
            // Seeding with the task index gives each task its own delay of up to 300 ms, which
            // staggers tasks that start together.
            Random r = new Random(index);
            Thread.Sleep(r.Next(300));
            // With fewer than two cores the index names a single file. Otherwise it is the first
            // of a block of up to ncores files handed to SecPepMsmsGenerator2. Example: index 8,
            // ncores 4 and nfiles 10 give imax 10 and a block of 2 files.
            if (ncores < 2)
            {
                AssembleSecondPeptideMsms(index, mqparFile);
            }
            else
            {
                int np = nfiles;
                int imax = Math.Min(index + ncores, np);
                SecPepMsmsGenerator2 secPepMsmsGenerator = new SecPepMsmsGenerator2(mqparFile, index, (int)(imax - index), infoFolder, runOnCluster);
                secPepMsmsGenerator.Start();
            }
        }

        /// <summary>
        /// With a temp folder, the raw file is copied there and its companion folder (the raw path
        /// minus its extension) is moved beside it, so the work uses the temporary copy. Afterwards
        /// the folder is moved back, and the copied raw file and any .index file beside it are
        /// deleted.
        /// </summary>
        public static void AssembleSecondPeptideMsms(int fileIndex, string mqparFile)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            if (mqpar.HasTempFolder())
            {
                string rawFile = mqpar.FilePaths[fileIndex];
                string mainTempFolder = mqpar.GetMainTempFolder();
                Logger.Debug(classname, "copy rawfile " + Path.GetFileName(rawFile) + " to " + mqpar.GetMainTempFolder());
                FileUtils.Copy(rawFile, mainTempFolder, true);
                string subName = rawFile.Substring(0, rawFile.LastIndexOf("."));
                string tempName = Path.Combine(mainTempFolder, Path.GetFileNameWithoutExtension(rawFile));
                Logger.Debug(classname, "Start moving files to " + tempName);
                FileUtils.MoveFolderOld(subName, tempName);
                AssembleSecondPeptideMsmsImpl(Path.Combine(mainTempFolder, Path.GetFileName(rawFile)), mqparFile, fileIndex);
                Logger.Debug(classname, "Start moving files back to " + subName);
                FileUtils.MoveFolderOld(tempName, subName);
                string indexFile = Path.Combine(mainTempFolder, Path.GetFileNameWithoutExtension(rawFile) + ".index");
                if (File.Exists(indexFile))
                {
                    File.Delete(indexFile);
                }
                File.Delete(Path.Combine(mainTempFolder, Path.GetFileName(rawFile)));
            }
            else
            {
                AssembleSecondPeptideMsmsImpl(mqpar.FilePaths[fileIndex], mqparFile, fileIndex);
            }
        }

        private static void AssembleSecondPeptideMsmsImpl(string fileName, string mqparFile, int fileIndex)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            Run run = new Run(fileName);
            RunLayer pl = run.GetPosLayer();
            GroupParams gpar = mqpar.GetGroupParamsForFile(fileIndex);
            // Only standard LC-MS runs are handled; for other run types neither .apl nor .apar
            // files are written.
            if (gpar.lcmsRunType != LcmsRunType.Standard)
            {
                return;
            }
            ProteinSet proteinSet = mqpar.GetProteinSet();
            Dictionary<string, FragmentSpectrumSettings> msmsParams = mqpar.msmsParams;
            RawFileLayer rawFile = pl.RawFileLayer;
            PeakListLayer peakList = pl.PeakListLayer;
            MsmsData msmsData = pl.MsmsData;
            // The widest MS2 isolation width of the file sets the m/z window searched around each
            // precursor below.
            double maxMassDeviation = rawFile.GetMaxMs2IsolationWidth();
            Dictionary<string, StreamWriter[]> msmsWriters = new Dictionary<string, StreamWriter[]>();
            string baseName = pl.BasePath;
            FragmentationType[] allFtypes = FragmentationType.AllTypes;
            MassAnalyzer[] allMassAnalyzers = MassAnalyzer.AllMassAnalyzers;
            int m2 = allMassAnalyzers.Length;
            int mult = (int)gpar.multiplicity;
            // Rows follow fragmentation type, then mass analyzer, in the same nested order that
            // WriteSearchEngineParams walks, so row i refers to the same type and analyzer there.
            // Columns are label states, one per multiplicity.
            string[,] names = new string[allFtypes.Length * m2, mult];
            int i = 0;
            foreach (FragmentationType ftype in allFtypes)
            {
                string fname = ftype.Name;
                foreach (MassAnalyzer massAnalyzer in allMassAnalyzers)
                {
                    string maname = massAnalyzer.Name;
                    StreamWriter[] writers = new StreamWriter[mult];
                    for (int k = 0; k < writers.Length; k++)
                    {
                        // File names have the form basePath.frag.analyzer.secpep.silK.apl, where K
                        // is the label state index; the dictionary key is the two names
                        // concatenated.
                        names[i, k] = baseName + "." + fname + "." + maname + ".secpep.sil" + k + ".apl";
                        writers[k] = new StreamWriter(names[i, k]);
                    }
                    msmsWriters.Add(fname + maname, writers);
                    i++;
                }
            }
            var sils = new List<int>();
            var silInds = new List<int>();
            var silMasses = new List<double>();
            // Each label state of every multiplet with no identification becomes one candidate
            // precursor, recorded by its multiplet index, state index and mass.
            for (int k = 0; k < peakList.MultipletCount; k++)
            {
                int[] msmsInds;
                if (pl.IsMultipletIdentified(k, out msmsInds, proteinSet))
                {
                    continue;
                }
                Multiplet sil = peakList.GetMultiplet(k);
                double[] massDiffs = sil.MassDiffs;
                for (int j = 0; j < massDiffs.Length; j++)
                {
                    double mass = sil.Mass + massDiffs[j];
                    sils.Add(k);
                    silInds.Add(j);
                    silMasses.Add(mass);
                }
            }
            // Candidates are processed in ascending precursor mass; this only changes the order in
            // which blocks are written.
            int[] order = ArrayUtils.Order(silMasses);
            int[] sils2 = ArrayUtils.SubArray(sils, order);
            int[] silInds2 = ArrayUtils.SubArray(silInds, order);
            for (int k = 0; k < sils2.Length; k++)
            {
                int[] msmsInds = peakList.GetMsmsIdsForMultiplet(sils2[k]);
                Multiplet sil = peakList.GetMultiplet(sils2[k]);
                int[] clusterIndices = sil.IsotopeClusterIndices;
                double[] massDiffs = sil.MassDiffs;
                IsotopeCluster isotopeCluster = peakList.GetIsotopeCluster(clusterIndices[silInds2[k]]);
                double preMass = sil.Mass + massDiffs[silInds2[k]];
                int preCharge = isotopeCluster.Charge;
                // Converts neutral mass to m/z; for example, mass 1998 at charge 2 gives 999 plus
                // the proton mass, about 1000.007.
                double mz = preMass / preCharge + MolUtil.MassProton;
                // The window spans the full isolation width centred on the precursor m/z, and the
                // retention time range comes from the isotope cluster.
                double massLowerPrecision = mz - maxMassDeviation / 2.0;
                double massHigherPrecision = mz + maxMassDeviation / 2.0;
                float minRetentionTime = isotopeCluster.RetentionTimeMin,
                    maxRetentionTime = isotopeCluster.RetentionTimeMax;
                List<Tuple<int, byte>> msmsInds2 = rawFile.GetMs2InRectangle(
                    massLowerPrecision,
                    massHigherPrecision,
                    minRetentionTime,
                    maxRetentionTime
                    );
                // Scans already linked to this multiplet are dropped, leaving only MS2 scans in
                // the window that were acquired for something else.
                msmsInds2 = Filter(msmsInds2, msmsInds);
                foreach (Tuple<int, byte> ms2 in msmsInds2)
                {
                    // Scans with more than one precursor are skipped.
                    if (rawFile.GetPrecursorCount(ms2.Item1) > 1)
                    {
                        continue;
                    }
                    int ind = rawFile.Ms2ScanNumbers[ms2.Item1];
                    // The byte in each tuple selects which entry of the scan's fragmentation type
                    // list applies.
                    FragmentationTypeEnum fType = rawFile.GetMs2FragmentationType(ms2.Item1)[ms2.Item2];
                    string diagnoseStr = "RawFile: " + pl.RawFileName + " Index: " + ind +
                        " Silind: " + sils2[k];
                    string ma, fr;
                    Spectrum spectrum = GetSpectrum(ind, msmsData, proteinSet, pl, preCharge,
                        msmsParams, out ma, out fr);
                    if (spectrum == null)
                    {
                        continue;
                    }
                    // The writer is chosen by the fragmentation and analyzer names reported for
                    // the scan and by the label state index; a name pair without a writer throws
                    // KeyNotFoundException.
                    StreamWriter sw = msmsWriters[fr + ma][silInds2[k]];
                    AplParser.WriteBlock(sw, mz, fType, preCharge, diagnoseStr,
                        spectrum);
                }
            }
            foreach (StreamWriter sw in ArrayUtils.GetValues(msmsWriters).SelectMany(w => w))
            {
                sw.Close();
            }
            // Writers are closed and the run is disposed before the parameter files are written.
            // Parameters are written for every .apl, including empty ones.
            run.DeepDispose();
            WriteSearchEngineParams(
                gpar.GetSearchEngineParams(false, mqpar),
                names,
                gpar.labels,
                FragmentationType.AllTypes,
                MassAnalyzer.AllMassAnalyzers,
                mqpar.msmsParams);
        }

        /// <summary>
        /// Walks fragmentation types and analyzers in the same order used to fill multiAplNames, so
        /// counter i selects the matching row; settings are looked up by analyzer name. Each file
        /// gets its own clone, so fixed modifications added for one label set do not carry into the
        /// next.
        /// </summary>
        private static void WriteSearchEngineParams(
            SearchEngineParams msh, 
            string[,] multiAplNames, 
            IList<string[]> lbls, 
            IEnumerable<FragmentationType> fragTypes, 
            IEnumerable<MassAnalyzer> mas,
            IDictionary<string, FragmentSpectrumSettings> msmsParams
            )
        {
            int i = 0;
            foreach (FragmentationType ft in fragTypes)
            {
                foreach (MassAnalyzer ma in mas)
                {
                    FragmentSpectrumSettings msmsSettings = msmsParams[ma.Name];
                    for (int j = 0; j < multiAplNames.GetLength(1); j++)
                    {
                        WriteSearchEngineParams(
                            multiAplNames[i, j],
                            lbls[j],
                            (SearchEngineParams)msh.Clone(),
                            ft,
                            msmsSettings
                            );
                    }
                    i++;
                }
            }
        }

        /// <summary>
        /// Adds the label set's labels as fixed modifications and applies the fragmentation
        /// settings. Topx is raised to at least 20, so 12 becomes 20 and 30 stays 30. The result is
        /// written next to the .apl, with its last four characters replaced by .apar.
        /// </summary>
        private static void WriteSearchEngineParams(
            string aplName, 
            IEnumerable<string> labels, 
            SearchEngineParams msh,
            FragmentationType ftype,
            FragmentSpectrumSettings ftd)
        {
            foreach (string label in labels)
            {
                msh.AddFixedModification(label);
            }
            msh.SetFromFragmentationType(ftd, ftype);
            msh.Topx = Math.Max(msh.Topx, 20);
            msh.Write(aplName.Substring(0, aplName.Length - 4) + ".apar");
        }

        /// <summary>
        /// Get the ms/ms spectrum for an unidentified species with assistance of already
        /// identified ms/ms spectrum.
        /// </summary>
        private static Spectrum GetSpectrum(
            int scanNumber, 
            MsmsData msmsData, 
            ProteinSet proteinSet, 
            RunLayer run, 
            int charge,
            IDictionary<string, FragmentSpectrumSettings> msmsParams,
            out string massAnalyzer,
            out string fragmentation)
        {
            double[] mzs;
            float[] intensities;
            // Fills mzs, intensities and the analyzer and fragmentation names. A null
            // fragmentation name yields null, and the caller skips the scan.
            msmsData.GetSpectrumFromScanNumber(scanNumber, out mzs, out intensities, out massAnalyzer, out fragmentation);
            if (fragmentation == null)
            {
                return null;
            }
            var settings = msmsParams[massAnalyzer];
            FragmentationType fType = FragmentationType.FromName(fragmentation);
            string sequence;
            PeptideModificationState mods;
            ushort[] fixedMods;
            // If the scan already carries an identification at index 0, the theoretical fragment
            // masses of that peptide are computed at the precursor charge with fixed modifications
            // filled in. Every peak that matches one of them within the analyzer's tolerance is
            // removed, so only unexplained peaks remain for the second peptide.
            if (run.IsIdentified(scanNumber, 0,
                out sequence, out mods, out fixedMods, proteinSet))
            {
                PeakAnnotation[] annotations;
                int[] ctypes;
                Dictionary<char, ushort> fixedMods2 = Modification.ToDictionary(Modification.FromIndices(fixedMods));
                var mods2 = PeptideModificationState.FillFixedModifications(sequence, fixedMods2);
                double[] queryMasses = fType.GetQueryMasses(sequence, mods2, mods, charge,
                    out annotations, out ctypes, true, true, true, true, true, true,
                    new double[0], new char[0], null, null);
                // ClosestIndex searches this array, so it must be sorted.
                Array.Sort(queryMasses);
                List<int> inds = new List<int>();
                for (int i = 0; i < mzs.Length; i++)
                {
                    int iNear = ArrayUtils.ClosestIndex(queryMasses, mzs[i]);
                    // Only peaks whose nearest theoretical mass fails MassMatch are kept. For
                    // example, a peak at 500.25 with nearest theoretical mass 500.26 is dropped
                    // when MassMatch accepts that pair and kept otherwise.
                    if (!settings.MassMatch(mzs[i], queryMasses[iNear]))
                    {
                        inds.Add(i);
                    }
                }
                int[] inds2 = inds.ToArray();
                mzs = ArrayUtils.SubArray(mzs, inds2);
                intensities = ArrayUtils.SubArray(intensities, inds2);
            }
            return new Spectrum(mzs, intensities);
        }

        /// <summary>
        /// Keeps entries whose scan index is absent from msmsIds; Array.BinarySearch gives correct
        /// answers only if msmsIds is sorted in ascending order.
        /// </summary>
        private static List<Tuple<int, byte>> Filter(
            IEnumerable<Tuple<int, byte>> msmsInds, int[] msmsIds)
        {
            var res = new List<Tuple<int, byte>>();
            foreach (Tuple<int, byte> i in msmsInds)
            {
                if (Array.BinarySearch(msmsIds, i.Item1) < 0)
                {
                    res.Add(i);
                }
            }
            return res;
        }

        /// <summary>
        /// Runs the per-type merge for every pair of fragmentation type and mass analyzer, using
        /// the shared size limit; dim0 is the number of label states.
        /// </summary>
        internal static void WriteCombinedFiles(
            string[] names, string baseName, int dim0, IDictionary<string, string> allAplFiles)
        {
            foreach (FragmentationType fType in FragmentationType.AllTypes)
            {
                foreach (MassAnalyzer massAnalyzer in MassAnalyzer.AllMassAnalyzers)
                {
                    WriteCombinedFiles(names, baseName, dim0, MsmsFileWriting.maxAplSize,
                        fType.Name, massAnalyzer.Name, allAplFiles);
                }
            }
        }

        private static void WriteCombinedFiles(IEnumerable<string> names,
            string baseName, int dim0, long maxSize, string fragName, string maName,
            IDictionary<string, string> allAplFiles)
        {
            // Stale combined .apar files are removed first, because the File.Copy below does not
            // overwrite and would throw on an existing target.
            string[] aplFiles = new string[dim0];
            for (int i = 0; i < dim0; i++)
            {
                string s = ".apar";
                aplFiles[i] = baseName + "." + fragName + "." + maName + ".secpep.sil" + i + s;
                if (File.Exists(aplFiles[i]))
                {
                    File.Delete(aplFiles[i]);
                }
            }
            List<string>[] allAplFiles2 = new List<string>[dim0];
            for (int i = 0; i < dim0; i++)
            {
                allAplFiles2[i] = new List<string>();
            }
            // Collects, per label state, the .apl path of each run; each run layer is opened only
            // to read its base path.
            foreach (string name in names)
            {
                Run run = new Run(name);
                RunLayer pl = run.GetPosLayer();
                string[] aplFiles2 = new string[dim0];
                for (int i = 0; i < aplFiles2.GetLength(0); i++)
                {
                    aplFiles2[i] = pl.BasePath + "." + fragName + "." + maName + ".secpep.sil" + i + ".apl";
                    allAplFiles2[i].Add(aplFiles2[i]);
                }
                pl.Dispose();
            }
            bool written = false;
            for (int i = 0; i < dim0; i++)
            {
                string aplName = baseName + "." + fragName + "." + maName + ".secpep.sil" + i + "_";
                // WriteAplFiles receives an output prefix ending in an underscore and the per-run
                // files of one label state. written becomes true if any label state produced
                // output.
                bool curWritten = MsmsFileWriting.WriteAplFiles(aplName, allAplFiles, aplFiles[i], allAplFiles2[i], maxSize);
                written = written || curWritten;
            }
            // When anything was written, the .apar files of the first run that has a sil0 .apar
            // are copied under the combined base name for every label state. Later runs are not
            // consulted.
            if (written)
            {
                foreach (string name in names)
                {
                    Run run = new Run(name);
                    RunLayer runLayer = run.GetPosLayer();
                    if (File.Exists(runLayer.BasePath + "." + fragName + "." + maName + ".secpep.sil0.apar"))
                    {
                        aplFiles = new string[dim0];
                        for (int i = 0; i < dim0; i++)
                        {
                            string s = ".apar";
                            aplFiles[i] = baseName + "." + fragName + "." + maName + ".secpep.sil" + i + s;
                            File.Copy(runLayer.BasePath + "." + fragName + "." + maName + ".secpep.sil" + i + s, aplFiles[i]);
                        }
                        runLayer.Dispose();
                        break;
                    }
                    runLayer.Dispose();
                }
            }
        }
    }
}
