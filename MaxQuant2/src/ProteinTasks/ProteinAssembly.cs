/*
 * Assembles proteins in phases that pass their data through files in the combined folder, so each
 * phase can run in a separate process. PrepareProteinAssembly builds temporary protein groups from
 * every run's search results. It writes them to "tpg", splits the peptides into "peptideSplit_i"
 * files and records how many there are in "nsplits". ProcessPeptidesMain, ProcessPeptidesX and
 * ProcessPeptides each take one split, attach per-run search engine hits (and, with match between
 * runs, matched mass lists) and write "identifiedPeptides_i". FinishProteinAssembly waits for
 * every such file, merges them, assigns razor peptides, builds protein groups, detects sites and
 * applies FDR filtering before writing "pepSeqs", which UpdateIdentifications then uses to filter
 * each run's identifications.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Evidence;
using MaxQuant2.Matching;
using MaxQuant2.Search;
using MaxQuant2.Work;
using MaxQuant2.Worker;
using MsLib.Data;
using MsLib.Search;
using Utils.Num;
using Utils.Parser;

namespace MaxQuant2.ProteinTasks 
{
    public static class ProteinAssembly
    {
        /// <summary>
        /// Writes three outputs that the later phases read back: the peptide split files, the split
        /// count and the temporary protein groups.
        /// </summary>
        public static void PrepareProteinAssembly(string combinedFolder, string mqparFile)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            CombinedData cdata = new CombinedData(combinedFolder);

            // When a main temp folder is configured, the protein set gets its own "proteins1"
            // subfolder, which is removed at the end of this method; otherwise null is passed as
            // the folder to GetProteinSet.
            string tmpFolder = mqpar.GetMainTempFolder();
            if (tmpFolder != null)
            {
                tmpFolder = Path.Combine(mqpar.GetMainTempFolder(), "proteins1");
                if (!Directory.Exists(tmpFolder))
                    Directory.CreateDirectory(tmpFolder);
            }
            PeptideListController plc = new PeptideListController(mqpar.GetSearchFolder());
            ProteinSet proteinSet = plc.GetProteinSet(mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants,
                mqpar.equalIl, tmpFolder, true);
            string[][] proteinNames;
            string[][] peptideSequences;
            // proteinNames[i] and peptideSequences[i] describe the same clustered group, so both
            // arrays have the same length and index i becomes temporary group i.
            CreateProteinAndPeptideList(out proteinNames, out peptideSequences, proteinSet, mqpar);

            TmpProteinGroup[] tmpProteinGroups = new TmpProteinGroup[proteinNames.Length];
            for (int index = 0; index < tmpProteinGroups.Length; index++)
                tmpProteinGroups[index] = new TmpProteinGroup(proteinNames[index], peptideSequences[index]);

            // The peptides built here refer to protein groups by their index in tmpProteinGroups,
            // which is why that array is saved to "tpg" in the same order.
            IdentifiedPeptide[] peptides = ProteinProcessing.CreatePeptides(tmpProteinGroups, mqpar, proteinSet, cdata);

            // The number of pieces Cut returns becomes the number of worker files: "nsplits" holds
            // a single Int32 with that count, and ReadNfiles reads it back in every later phase.
            IdentifiedPeptide[][] splits = peptides.Cut(3500);
            BinaryWriter sw = FileUtils.GetBinaryWriter(combinedFolder + "\\nsplits");
            sw.Write(splits.Length);
            sw.Close();
            for (int index = 0; index < splits.Length; index++)
            {
                // Each split file holds an Int32 count followed by that many serialized peptides,
                // which is the layout ReadPeptides expects.
                BinaryWriter peptideSw = FileUtils.GetBinaryWriter(combinedFolder + "\\peptideSplit_" + index);
                peptideSw.Write(splits[index].Length);
                for (int j = 0; j < splits[index].Length; j++)
                    splits[index][j].Write(peptideSw);
                peptideSw.Close();
            }


            // The protein set is disposed before its temp folder is removed. Without a temp
            // folder, neither step runs.
            if (tmpFolder != null)
            {
                proteinSet.Dispose();
                FileUtils.Rmdir(tmpFolder);
            }


            // The "tpg" layout is an Int32 group count followed by each group's own serialization,
            // matching ReadTmpProteinGroups.
            string fileName = combinedFolder + "\\tpg";
            BinaryWriter tmpProteinGroupSw = FileUtils.GetBinaryWriter(fileName);
            tmpProteinGroupSw.Write(tmpProteinGroups.Length);
            foreach (TmpProteinGroup tmpProteinGroup in tmpProteinGroups)
                tmpProteinGroup.Write(tmpProteinGroupSw);
            tmpProteinGroupSw.Close();
        }

        /// <summary>
        /// Must run after every split has been processed. It merges the worker outputs, finishes
        /// assembly, detects sites, filters by FDR and writes the surviving peptide sequences for
        /// UpdateIdentifications.
        /// </summary>
        public static void FinishProteinAssembly(string combinedFolder, string mqparFile)
        {
            // Pauses for one second before collecting the worker outputs.
            Thread.Sleep(1000);
            // Blocks until each "identifiedPeptides_i" file and its ".Data" companion exist, so
            // this call does not return while any split is still missing.
            IdentifiedPeptideList peptides = AssemblePeptideList(combinedFolder);
            peptides.FillingFinished();
            // Peptide ProteinGroupIds index into this array, so it must be read in the order
            // PrepareProteinAssembly wrote it.
            TmpProteinGroup[] tmpProteinGroups = ReadTmpProteinGroups(combinedFolder);
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            CombinedData cdata = new CombinedData(combinedFolder);

            // Uses a separate "proteins3" temp subfolder, which is deleted once sites and FDR are
            // done.
            string tmpFolder = mqpar.GetMainTempFolder();
            if (tmpFolder != null)
            {
                tmpFolder = Path.Combine(mqpar.GetMainTempFolder(), "proteins3");
                if (!Directory.Exists(tmpFolder))
                    Directory.CreateDirectory(tmpFolder);
            }
            PeptideListController plc = new PeptideListController(mqpar.GetSearchFolder());
            ProteinSet proteinSet = plc.GetProteinSet(mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants,
                mqpar.equalIl, tmpFolder, true);

            // Assigns razor peptides, keeps the selected groups, rewrites "identifiedPeptides" and
            // builds ProteinGroup objects linked to cdata.
            FinishAssembly(peptides, tmpProteinGroups, mqpar, proteinSet, combinedFolder, cdata);
            peptides.CloseIo();

            // Site detection runs on the assembled groups before anything is written or filtered.
            SiteDetection.DetermineSites(cdata, mqpar, proteinSet);

            // The assembled data is written and the peptide IO closed, then CombinedData is
            // reloaded from the folder, so the FDR step starts from what is on disk.
            cdata.Write();
            cdata.Peptides.CloseIo();
            cdata = new CombinedData(combinedFolder);

            ApplyFdrs(cdata, mqpar, proteinSet);

            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Write CombinedData");
            cdata.Write();

            if (tmpFolder != null)
            {
                proteinSet.Dispose();
                FileUtils.Rmdir(tmpFolder);
            }

            // Only the sequences left after FDR filtering are written to "pepSeqs", which
            // UpdateIdentifications loads as its keep set.
            string[] pepSeqs = ProteinProcessing.GetAllPepSeqs(cdata);
            BinaryWriter sw = FileUtils.GetBinaryWriter(combinedFolder + "\\pepSeqs");
            FileUtils.Write(pepSeqs, sw);
            sw.Close();


        }

        /// <summary>
        /// The order matters. Sites and proteins are filtered first, so FilterPeptides can drop
        /// peptides whose groups are gone. Sites are then updated against the renumbered peptides,
        /// and razor roles are recomputed last on the final groups.
        /// </summary>
        private static void ApplyFdrs(CombinedData cdata, MaxQuantParams mqpar, ProteinSet proteinSet)
        {
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Apply FDR");
            SiteDetection.FilterSites(mqpar, cdata);
            ProteinProcessing.FilterProteins(mqpar, cdata);
            FilterPeptides(cdata, mqpar);
            SiteDetection.UpdateSites(cdata, mqpar);
            CorrectRazors(cdata, proteinSet, mqpar);
        }

        /// <summary>
        /// Drops every peptide with no protein group left and renumbers all surviving peptides,
        /// modification-specific peptides, evidences, MS/MS hits and AIF hits from zero. It records
        /// their parent links in parallel lists: modPepIds[k] is the parent peptide id of modified
        /// peptide k and evPepIds[k] is its index within that peptide. peptideIds[e] is the
        /// modified peptide id of evidence e and msmsPepIds[e] is its index there. msmsIds[m] is
        /// the evidence id of MS/MS hit m and evIds[m] is its index there. aifIds[a] is the
        /// evidence id of AIF hit a.
        /// </summary>
        private static void FilterPeptides(CombinedData cData, BasicParams mqpar)
        {
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Filter Peptides");
            IdentifiedPeptideList peptides = cData.GetPeptides();
            List<int> msmsIds = new List<int>();
            List<int> msmsPepIds = new List<int>();
            List<int> evIds = new List<int>();
            List<int> evPepIds = new List<int>();
            List<int> peptideIds = new List<int>();
            List<int> modPepIds = new List<int>();
            List<int> aifIds = new List<int>();

            string tmpFolder = mqpar.GetMainTempFolder();
            // Survivors are collected in a temporary list under the main temp folder, or under the
            // combined folder when none is set, and then moved over the original.
            IdentifiedPeptideList filteredPeptides = new IdentifiedPeptideList((tmpFolder ?? cData.Folder) + "\\identifiedPeptidesTmp");
            List<int> keep = new List<int>();
            for (int i = 0; i < peptides.Count; i++)
            {
                IdentifiedPeptide peptide = peptides.Get(i);
                // Skipped peptides consume no id, so the ids of later peptides close the gap.
                if (peptide.ProteinGroupIds.Length == 0)
                    continue;
                // keep.Count is the position this peptide will have in the filtered list, so the
                // new Id equals that position; the child modified peptides get the same value as
                // their PeptideId.
                peptide.Id = keep.Count;
                ModificationSpecificPeptide[] modPeps = peptide.ModifcationSpecificPeptides;
                for (int modIndex = 0; modIndex < modPeps.Length; modIndex++)
                {
                    ModificationSpecificPeptide modPep = modPeps[modIndex];
                    // Modified peptide ids run across all peptides. For example, if peptide 0 has
                    // two modified peptides, they get ids 0 and 1, and peptide 1's first modified
                    // peptide gets 2.
                    modPep.Id = modPepIds.Count;
                    modPep.PeptideId = keep.Count;
                    List<AbstractEvidence> evidences = modPep.Evidence;
                    modPepIds.Add(peptide.Id);
                    evPepIds.Add(modIndex);
                    for (int evIndex = 0; evIndex < evidences.Count; evIndex++) {
                        AbstractEvidence evidence = evidences[evIndex];
                        // Evidence ids are likewise global: peptideIds.Count is the number of
                        // evidences numbered so far, and the entry added below records this
                        // evidence's parent.
                        evidence.Id = peptideIds.Count;
                        if (evidence is IAifEvidence) {
                            ((IAifEvidence) evidence).AifHit.Id = aifIds.Count;
                            aifIds.Add(evidence.Id);
                        }
                        evidence.ModifiedPeptideId = modPep.Id;
                        List<MsmsHit> msmsList = evidence.MsmsHits;
                        peptideIds.Add(modPep.Id);
                        msmsPepIds.Add(evIndex);
                        for (int msmsIndex = 0; msmsIndex < msmsList.Count; msmsIndex++) {
                            MsmsHit msms = msmsList[msmsIndex];
                            // MS/MS ids are global as well, and EvidenceId uses the evidence's new
                            // id assigned above.
                            msms.Id = msmsIds.Count;
                            msms.EvidenceId = evidence.Id;
                            msmsIds.Add(evidence.Id);
                            evIds.Add(msmsIndex);
                        }
                    }
                }
                keep.Add(i);
                filteredPeptides.Add(peptide);
            }
            // The old list is deleted only after the new one is finished, and the new one then
            // takes over the "identifiedPeptides" path.
            filteredPeptides.FillingFinished();
            peptides.Delete();
            filteredPeptides.Move(cData.Folder + "\\identifiedPeptides");
            cData.SetData(null, filteredPeptides, modPepIds.ToArray(), evPepIds.ToArray(), peptideIds.ToArray(), msmsPepIds.ToArray(), msmsIds.ToArray(), evIds.ToArray(), aifIds.ToArray());

            // keep lists, in the new order, the old index of each retained peptide. For example,
            // keep = [0, 2, 5] when peptides 1, 3 and 4 were dropped. Both this array and its
            // inverse from CreateInverse go to ExtractPeptides.
            int[] tmp = keep.ToArray();
            Dictionary<int, int> idMap = SiteDetection.CreateInverse(tmp);
            cData.ExtractPeptides(tmp, idMap);
        }

        // after Protein FDR, some peptides might have lost their razor role
        // correct this here! Choose the PG with the most peptides.
        private static void CorrectRazors(CombinedData cdata, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            // Razors are cleared on every group and group scores are computed once up front. Each
            // peptide then goes to the group with the most peptides, and a tie is broken by the
            // higher score. For example, groups A (5 peptides, score 10), B (5, score 12) and C
            // (3) choose B. On a full tie, the first group listed keeps the razor. This relies on
            // FilterPeptides having removed peptides with no groups, since the index would
            // otherwise stay -1.
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Correct Razors");
            double[] proteinGroupScores = new double[cdata.ProteinGroupCount];
            for (int i = 0; i < cdata.ProteinGroupCount; i++)
            {
                ProteinGroup pg = cdata.GetProteinGroupAt(i);
                pg.EmptyRazors();
                proteinGroupScores[i] = pg.GetScore(cdata);
            }
            for (int i = 0; i < cdata.PeptideCount; i++)
            {
                IdentifiedPeptide peptide = cdata.GetPeptideAt(i);
                int max = 0;
                double score = 0;
                int maxProteinGroupIndex = -1;
                foreach (int proteinGroupIndex in peptide.ProteinGroupIds)
                {
                    ProteinGroup pg = cdata.GetProteinGroupAt(proteinGroupIndex);
                    int nPeptides = pg.PeptideIds.Length;
                    double currentScore = proteinGroupScores[proteinGroupIndex];
                    if (nPeptides > max)
                    {
                        max = nPeptides;
                        maxProteinGroupIndex = proteinGroupIndex;
                        score = currentScore;
                    }
                    else if (nPeptides == max && currentScore > score)
                    {
                        max = nPeptides;
                        maxProteinGroupIndex = proteinGroupIndex;
                        score = currentScore;
                    }
                }
                ProteinGroup proteinGroup = cdata.GetProteinGroupAt(maxProteinGroupIndex);
                proteinGroup.SetRazorPeptide(peptide.Id);
            }
            IdentifiedPeptideList peptides = cdata.GetPeptides();
            // Peptide counts are recomputed after the razor roles change, because CountPeptides
            // receives the current peptide list.
            for (int i = 0; i < cdata.ProteinGroupCount; i++)
            {
                ProteinGroup pg = cdata.GetProteinGroupAt(i);
                pg.CountPeptides(proteinSet, peptides, mqpar);
            }
        }

        /// <summary>
        /// Merges the per-split outputs in split order into one list at "identifiedPeptides". The
        /// loop polls once a second with no timeout until both files of split i exist, and deletes
        /// each split's list after copying its peptides.
        /// </summary>
        private static IdentifiedPeptideList AssemblePeptideList(string combinedFolder)
        {
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name,"AssemblePeptideList");
            IdentifiedPeptideList peptides = new IdentifiedPeptideList(combinedFolder + "\\identifiedPeptides");
            int nfiles = ReadNfiles(combinedFolder);
            for (int i = 0; i < nfiles; i++)
            {
                string fileName = combinedFolder + "\\identifiedPeptides_" + i;
                while (!File.Exists(fileName) || !File.Exists(fileName + ".Data"))
                    Thread.Sleep(1000);
                BinaryReader r = FileUtils.GetBinaryReader(fileName);
                IdentifiedPeptideList peptidesCpu = new IdentifiedPeptideList(r, fileName);
                r.Close();
                for (int j = 0; j < peptidesCpu.Count; j++)
                    peptides.Add(peptidesCpu.Get(j));
                peptidesCpu.Delete();
            }
            return peptides;
        }

        /// <summary>
        /// Entry point for one peptide-processing job. On a cluster with a main temp folder, it
        /// copies the protein set locally for the duration of the job.
        /// </summary>
        public static void ProcessPeptidesMain(string combinedFolder, string mqparFile, int index, string infoFolder, bool runOnCluster, int ncores, int nfiles)
        {
            // Seeding with the index gives each job a fixed delay below 300 ms, so jobs with
            // different indices start at slightly different moments.
            Random random = new Random(index);
            Thread.Sleep(random.Next(300));
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            String tmpFolder = mqpar.GetMainTempFolder();
            if (tmpFolder != null && runOnCluster)
            {
                if (!Directory.Exists(tmpFolder))
                    Directory.CreateDirectory(tmpFolder);
                // Copies every file of the protein set folder except ".lock" files into the local
                // temp "ps" folder, the same path ProcessPeptides opens under this condition.
                string searchFolder = combinedFolder + "\\ps";
                string newSearchFolder = tmpFolder + "\\ps";
                Directory.CreateDirectory(newSearchFolder);
                // Copy protein files, skipping lock files
                foreach (string file in Directory.GetFiles(searchFolder).Where(file => !file.EndsWith(".lock")))
                    FileUtils.Copy(file, newSearchFolder);
            }

            // With fewer than two cores, one job walks its share of splits serially. Otherwise a
            // worker covers ncores consecutive indices, clamped to the split count: for example,
            // nfiles=10, index=8 and ncores=4 give ncores2=2, covering splits 8 and 9.
            if (ncores < 2)
            {
                ProcessPeptidesX(combinedFolder, mqparFile, index, runOnCluster);
            }
            else
            {
                int nfiles2 = nfiles;
                int ncores2 = ncores;
                if (index + ncores2 > nfiles2)
                    ncores2 = nfiles2 - index;

                ProteinAssembler2 worker = new ProteinAssembler2(mqparFile, index, ncores2, infoFolder, combinedFolder, runOnCluster);
                worker.Start();
            }
            // The local protein set copy is removed only under the same condition that created it.
            if (tmpFolder != null && runOnCluster)
            {
                FileUtils.Rmdir(tmpFolder + "\\ps");
            }
        }

        /// <summary>
        /// Processes splits jobIndex, jobIndex+nWorkers and so on, where the stride is the number
        /// of raw files, not the number of splits. For example, 3 raw files and 7 splits give job 1
        /// the splits 1 and 4.
        /// </summary>
        public static void ProcessPeptidesX(string combinedFolder, string mqparFile, int jobIndex, bool runOnCluster)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            int nfiles = ReadNfiles(combinedFolder);
            int nWorkers = mqpar.FilePaths.Length;
            for (int index = jobIndex; index < nfiles; index += nWorkers)
            {
                ProcessPeptides(combinedFolder, mqpar, index, runOnCluster);
            }
        }
        
        /// <summary>
        /// Batch size given to Cut when ProcessMatches reads matched mass lists from
        /// "tmpMassLists".
        /// </summary>
        public const int nMassMatches = 200000;

        /// <summary>
        /// Processes one split. It maps protein ids to temporary group indices, attaches each run's
        /// search engine hits, and with match between runs also attaches matched mass lists. The
        /// result is written as "identifiedPeptides_&lt;fileIndex&gt;", the file
        /// AssemblePeptideList waits for.
        /// </summary>
        private static void ProcessPeptides(string combinedFolder, MaxQuantParams mqpar, int fileIndex, bool runOnCluster)
        {
            int nfiles = ReadNfiles(combinedFolder);
            // An index beyond the split count is ignored, which happens when the job stride
            // overshoots.
            if (fileIndex >= nfiles)
                return;
            TmpProteinGroup[] tmpProteinGroups = ReadTmpProteinGroups(combinedFolder);

            String tmpFolder = mqpar.GetMainTempFolder();
            // Opens the local protein set copy made by ProcessPeptidesMain on a cluster; otherwise
            // it opens the protein set from the parameters.
            ProteinSet proteinSet = tmpFolder != null && runOnCluster ? new ProteinSet(tmpFolder + "\\ps") : mqpar.GetProteinSet();
            string tmpFileName = combinedFolder + "\\tmpMassLists";
            long[] matchesFilePos = null;
            // "matchesFilePos" holds byte offsets into "tmpMassLists" and is read only when match
            // between runs is enabled.
            if (mqpar.matchBetweenRuns)
            {
                string file = combinedFolder + "\\matchesFilePos";
                BinaryReader r = FileUtils.GetBinaryReader(file);
                matchesFilePos = FileUtils.ReadInt64Array(r);
                r.Close();
            }

            // List that will contain identified peptides:
            IdentifiedPeptideList filteredPeptides = new IdentifiedPeptideList(combinedFolder + "\\identifiedPeptides_" + fileIndex);

            // Dictionary.Add throws on a repeated key, so every protein id must belong to exactly
            // one temporary group.
            Dictionary<string, int> proteinIdToGroupIndex = new Dictionary<string, int>();
            for (int index = 0; index < tmpProteinGroups.Length; index++)
                foreach (string proteinId in tmpProteinGroups[index].ProteinIds)
                    proteinIdToGroupIndex.Add(proteinId, index);

            // ReadPeptides deletes the split file after reading it, so each split can be processed
            // only once.
            IdentifiedPeptide[] peptides = ReadPeptides(combinedFolder, fileIndex);
            ProcessSearchEnginePeptides(proteinIdToGroupIndex, tmpProteinGroups, peptides, proteinSet, mqpar);
            if (matchesFilePos != null)
                ProcessMatches(peptides, matchesFilePos, tmpFileName, mqpar);
            // Each peptide is added to the output list and then disposed, and the array slots are
            // cleared afterwards.
            foreach (IdentifiedPeptide peptide in peptides)
            {
                filteredPeptides.Add(peptide);
                peptide.Dispose();
            }
            for (int index = 0; index < peptides.Length; index++)
                peptides[index] = null;
            proteinIdToGroupIndex.Clear();
            // Write comes before FillingFinished; the files this produces are what
            // AssemblePeptideList polls for.
            filteredPeptides.Write();
            filteredPeptides.FillingFinished();
            proteinSet.Dispose();
        }

        private static IdentifiedPeptide[] ReadPeptides(string combinedFolder, int fileIndex)
        {
            BinaryReader r = FileUtils.GetBinaryReader(combinedFolder + "\\peptideSplit_" + fileIndex);
            int n = r.ReadInt32();
            IdentifiedPeptide[] peptides = new IdentifiedPeptide[n];
            for (int index = 0; index < peptides.Length; index++)
                peptides[index] = new IdentifiedPeptide(r);
            r.Close();

            // The split is consumed here, so a rerun of the same index finds no file.
            File.Delete(combinedFolder + "\\peptideSplit_" + fileIndex);
            return peptides;
        }

        public static int ReadNfiles(string combinedFolder)
        {
            BinaryReader r = FileUtils.GetBinaryReader(combinedFolder + "\\nsplits");
            int nfiles = r.ReadInt32();
            r.Close();
            return nfiles;
        }
        /// <summary>
        /// Reads the "tpg" layout written by PrepareProteinAssembly: an Int32 count followed by the
        /// serialized groups.
        /// </summary>
        internal static TmpProteinGroup[] ReadTmpProteinGroups(string combinedFolder)
        {
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Get temporary ProteinGroups");
            string peptidesFile = combinedFolder + "\\tpg";
            BinaryReader r = FileUtils.GetBinaryReader(peptidesFile);
            int nTmpProteinGroups = r.ReadInt32();
            TmpProteinGroup[] tmpProteinGroups = new TmpProteinGroup[nTmpProteinGroups];
            for (int index = 0; index < tmpProteinGroups.Length; index++)
                tmpProteinGroups[index] = new TmpProteinGroup(r);
            r.Close();
            return tmpProteinGroups;
        }

        /// <summary>
        /// Runs in three stages. First, razor peptides are assigned on temporary groups by
        /// sequence, with peptide scores looked up by sequence. Second, the selected groups are
        /// kept and peptides are remapped, and any peptide left without a group is dropped. Third,
        /// ProteinGroup objects are built and linked, and razors are assigned again by peptide id,
        /// with the same rule of most peptides first and higher score on ties.
        /// </summary>
        private static void FinishAssembly(IdentifiedPeptideList peptides, TmpProteinGroup[] tmpProteinGroups, MaxQuantParams mqpar,
            ProteinSet proteinSet, string combinedFolder, CombinedData cdata)
        {
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Start Finish Protein Assembly");

            Dictionary<string, double> pepSeq2Score = FillPepSeq2Score(peptides);

            for (int index = 0; index < peptides.Count; index++)
            {
                IdentifiedPeptide peptide = peptides.Get(index);
                // Same razor rule as in CorrectRazors. Here the group size is the number of
                // peptide sequences and the score comes from pepSeq2Score.
                int max = 0;
                double score = 0;
                int maxProteinGroupIndex = -1;
                foreach (int proteinGroupIndex in peptide.ProteinGroupIds)
                {
                    TmpProteinGroup pg = tmpProteinGroups[proteinGroupIndex];
                    int nPeptides = pg.PeptideSequences.Length;
                    double currentScore = pg.GetScore(pepSeq2Score);
                    if (nPeptides > max)
                    {
                        max = nPeptides;
                        maxProteinGroupIndex = proteinGroupIndex;
                        score = currentScore;
                    }
                    else if (nPeptides == max && currentScore > score)
                    {
                        max = nPeptides;
                        maxProteinGroupIndex = proteinGroupIndex;
                        score = currentScore;
                    }
                }
                TmpProteinGroup proteinGroup = tmpProteinGroups[maxProteinGroupIndex];
                proteinGroup.SetRazorPeptide(peptide.Sequence);
            }

            // selected lists the surviving group indices, and idMap sends each old index to its
            // new position. For example, selected = [0, 3, 4] gives {0→0, 3→1, 4→2}, so references
            // to groups 1 and 2 cannot be mapped.
            int[] selected = ProteinProcessing.ExtractProteinGroups(mqpar, tmpProteinGroups, peptides, proteinSet);
            Dictionary<int, int> idMap = new Dictionary<int, int>();
            for (int index = 0; index < selected.Length; index++)
                idMap.Add(selected[index], index);
            tmpProteinGroups = ArrayUtils.SubArray(tmpProteinGroups, selected);

            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Start ApplyProteinGroupIdMapping");
            // The filtered list is built in the "peptodes" temp folder when a main temp folder
            // exists, and under the combined folder otherwise, before it replaces
            // "identifiedPeptides".
            string tmpFolder = combinedFolder + "\\identifiedPeptidesTmp";
            string workTmpFolder = mqpar.GetMainTempFolder();
            if (workTmpFolder != null)
                tmpFolder = workTmpFolder + "\\peptodes";
            IdentifiedPeptideList filteredPeptides = new IdentifiedPeptideList(tmpFolder);

            for (int i = 0; i < peptides.Count; i++)
            {
                IdentifiedPeptide peptide = peptides.Get(i);
                peptide.ApplyProteinGroupIdMapping(idMap);
                if (peptide.ProteinGroupIds.Length > 0)
                    filteredPeptides.Add(peptide);
            }
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Finished ApplyProteinGroupIdMapping");
            filteredPeptides.FillingFinished();
            peptides.Delete();
            filteredPeptides.Move(combinedFolder + "\\identifiedPeptides");
            peptides = filteredPeptides;
            ProteinGroup[] result = new ProteinGroup[tmpProteinGroups.Length];
            string[] allPeptideSequences = ProteinProcessing.AllPeptideSequences(peptides);
            int nIntMods = cdata.GetInternalModifications().Length;
            // Annotations are gathered for the surviving groups and completed from the annotation
            // file, if one exists, before the groups are constructed.
            Dictionary<string, ProteinAnnotation> annotations = ProteinProcessing.GetAnnotations(proteinSet, tmpProteinGroups);
            CompleteDescriptions(annotations);

            for (int i = 0; i < result.Length; i++)
                result[i] = new ProteinGroup(tmpProteinGroups[i], allPeptideSequences, mqpar, annotations, nIntMods, proteinSet);

            // Link returns the peptide list that is used from here on, and the final razor pass
            // reads PeptideIds from the linked groups.
            peptides = ProteinProcessing.Link(cdata, result, peptides);

            // Scores are computed once per group before the loop, since many peptides can share a
            // group.
            double[] proteinGroupScores = new double[result.Length];
            for (int i = 0; i < result.Length; i++)
                proteinGroupScores[i] = result[i].GetScore(cdata);

            for (int i = 0; i < peptides.Count; i++)
            {
                IdentifiedPeptide peptide = peptides.Get(i);
                int max = 0;
                double score = 0;
                int maxProteinGroupIndex = -1;
                foreach (int proteinGroupIndex in peptide.ProteinGroupIds)
                {
                    ProteinGroup pg = result[proteinGroupIndex];
                    int nPeptides = pg.PeptideIds.Length;
                    double currentScore = proteinGroupScores[proteinGroupIndex];
                    if (nPeptides > max)
                    {
                        max = nPeptides;
                        maxProteinGroupIndex = proteinGroupIndex;
                        score = currentScore;
                    }
                    else if (nPeptides == max && currentScore > score)
                    {
                        max = nPeptides;
                        maxProteinGroupIndex = proteinGroupIndex;
                        score = currentScore;
                    }
                }
                ProteinGroup proteinGroup = result[maxProteinGroupIndex];
                proteinGroup.SetRazorPeptide(peptide.Id);
            }

            // Peptide counts are computed after the final razor assignment.
            foreach (ProteinGroup pg in result)
                pg.CountPeptides(proteinSet, peptides, mqpar);
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so every peptide sequence must occur once in
        /// the merged list.
        /// </summary>
        private static Dictionary<string, double> FillPepSeq2Score(IdentifiedPeptideList peptides)
        {
            Dictionary<string, double> pepSeqScore = new Dictionary<string, double>();
            for (int index = 0; index < peptides.Count; index++)
            {
                IdentifiedPeptide peptide = peptides.Get(index);
                pepSeqScore.Add(peptide.Sequence, peptide.GetScore());
            }
            return pepSeqScore;
        }

        /// <summary>
        /// Dispatches identification updates like ProcessPeptidesMain, but without copying the
        /// protein set. For example, with ncores=4, nfiles=6 and index=4, the worker covers indices
        /// 4 and 5.
        /// </summary>
        public static void UpdateIdentificationsMain(string combinedFolder, string mqparFile, int index, string infoFolder, bool runOnCluster, int ncores, int nfiles)
        {
            Random random = new Random(index);
            Thread.Sleep(random.Next(300));
            if (ncores < 2)
            {
                UpdateIdentifications(combinedFolder, mqparFile, index);
            }
            else
            {
                int nfiles2 = nfiles;
                int ncores2 = ncores;
                if (index + ncores2 > nfiles2)
                    ncores2 = nfiles2 - index;

                UpdateIdentifications2 worker = new UpdateIdentifications2(mqparFile, combinedFolder, index, ncores2, infoFolder, runOnCluster);
                worker.Start();
            }
        }

        /// <summary>
        /// index selects a raw file, not a split. That run's normal identifications are filtered
        /// against the sequences in "pepSeqs". AIF identifications are filtered only when AIF is
        /// present, and second-peptide identifications only when that option is on.
        /// </summary>
        public static void UpdateIdentifications(string combinedFolder, string mqparFile, int index)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            BinaryReader r = FileUtils.GetBinaryReader(combinedFolder + "\\pepSeqs");
            string[] pepSeqs = FileUtils.ReadStringArray(r);
            r.Close();
            HashSet<string> filteredPeptideSequences = new HashSet<string>(pepSeqs);

            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Start Update Identifications");
            string runName = mqpar.FilePaths[index];
            RunLayer layer = new Data.Run(runName).GetPosLayer();
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Start Update Identifications for " + runName);
            SearchEngineEnhancement.FilterBySequenceNormal(layer.MultiIdentifications, filteredPeptideSequences);
            SearchEngineEnhancement.FilterBySequenceNormal(layer.IsotopeIdentifications, filteredPeptideSequences);
            SearchEngineEnhancement.FilterBySequenceNormal(layer.PeakIdentifications, filteredPeptideSequences);
            if (mqpar.HasAif)
            {
                SearchEngineEnhancement.FilterBySequenceAif(layer.MultiIdentificationsAif, filteredPeptideSequences);
                SearchEngineEnhancement.FilterBySequenceAif(layer.IsotopeIdentificationsAif, filteredPeptideSequences);
            }
            if (mqpar.secondPeptide)
                SearchEngineEnhancement.FilterBySequenceSp(layer.MultiIdentificationsSp, filteredPeptideSequences);
            layer.Dispose();
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Finished Update Identifications");
        }

        /// <summary>
        /// Prefers the plain "maxquantAnnot.txt" in the config path over its ".gz" form. With
        /// neither file present, the annotations stay as they are and the PhosphoSitePlus data is
        /// not read either.
        /// </summary>
        public static void CompleteDescriptions(IDictionary<string, ProteinAnnotation> annots)
        {
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "CompleteDescriptions");
            string annotFile = Path.Combine(FileUtils.GetConfigPath(), "maxquantAnnot.txt");
            string annotFileGz = annotFile + ".gz";
            string used = null;
            if (File.Exists(annotFile))
                used = annotFile;
            else if (File.Exists(annotFileGz))
                used = annotFileGz;
            if (used != null)
            {
                HashSet<string> accessions = GetAccessions(annots);
                // Only the accessions present in the annotations are requested from the mapping
                // file.
                Dictionary<string, MiniProteinAnnotation> map = MiniProteinAnnotation.ReadMapping(used, accessions);
                string pspPath = FileUtils.executablePath + "\\conf\\PSP";
                Dictionary<string, string> psPmap = PhosphoSitePlus.ParsePhosphoSite(pspPath);
                FillInAnnotation(annots, map, psPmap);
            }
        }

        private static HashSet<string> GetAccessions(IDictionary<string, ProteinAnnotation> annotations)
        {
            HashSet<string> set = new HashSet<string>();
            foreach (ProteinAnnotation pa in annotations.Values)
                if (!set.Contains(pa.Accession))
                    set.Add(pa.Accession);
            return set;
        }

        /// <summary>
        /// Copies gene, protein, Pfam, PDB and feature data for accessions found in the mapping.
        /// PhosphoSitePlus strings are parsed separately into parallel type and position arrays.
        /// </summary>
        private static void FillInAnnotation(IDictionary<string, ProteinAnnotation> annotations,
            IDictionary<string, MiniProteinAnnotation> map, IDictionary<string, string> psMap)
        {
            foreach (ProteinAnnotation annotation in annotations.Values)
            {
                if (map.ContainsKey(annotation.Accession))
                {
                    MiniProteinAnnotation mini = map[annotation.Accession];
                    annotation.GeneName = mini.GeneName;
                    annotation.ProteinName = mini.ProteinName;
                    annotation.PfamIds = mini.PfamIds;
                    annotation.PfamNames = mini.PfamNames;
                    annotation.PfamDescriptions = mini.PfamDescriptions;
                    annotation.PfamStart = mini.PfamStart;
                    annotation.PfamEnd = mini.PfamEnd;
                    annotation.Pdbs = mini.Pdbs;
                    annotation.Features = mini.Features;
                }
                if (psMap.ContainsKey(annotation.Accession))
                {
                    string psString = psMap[annotation.Accession];
                    // The string is a ';'-separated list of "type,position" entries. For example,
                    // "A,15;B,x" gives the types [A, B] and the positions [15, -1], because a
                    // position that does not parse becomes -1. An empty string gives empty arrays.
                    string[] tmp0 = psString.Length != 0 ? psString.Split(';') : new string[0];
                    string[] psTypes = new string[tmp0.Length];
                    int[] psPos = new int[tmp0.Length];
                    for (int i = 0; i < tmp0.Length; i++)
                    {
                        string[] tmp1 = tmp0[i].Split(',');
                        psTypes[i] = tmp1[0];
                        bool success = int.TryParse(tmp1[1], out psPos[i]);
                        if (!success)
                            psPos[i] = -1;
                    }
                    annotation.ModTypesPsp = psTypes;
                    annotation.ModPosPsp = psPos;
                }
            }
        }

        /// <summary>
        /// Visits every raw file in order. Each run's positive layer adds its search engine hits to
        /// the peptides, using the run index, and the run is fully disposed before the next one is
        /// opened.
        /// </summary>
        public static void ProcessSearchEnginePeptides(Dictionary<string, int> proteinIdToGroupIndex,
            TmpProteinGroup[] tmpProteinGroups,
            IdentifiedPeptide[] peptides, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            // The sequence array is built once and shared by all runs.
            string[] allPeptideSequences = ProteinProcessing.AllPeptideSequences(peptides);
            for (int index = 0; index < mqpar.FilePaths.Length; index++)
            {
                string runName = mqpar.FilePaths[index];
                Data.Run run = new Data.Run(runName);
                Data.RunLayer layer = run.GetPosLayer();
                layer.ProcessSearchEnginePeptides(index, proteinIdToGroupIndex, peptides, allPeptideSequences, proteinSet, mqpar);
                run.DeepDispose();
            }
        }

        /// <summary>
        /// The offsets are split into batches by Cut with nMassMatches. Each batch's mass lists are
        /// read by seeking to every stored offset in "tmpMassLists" and are processed against all
        /// runs before the next batch is read.
        /// </summary>
        private static void ProcessMatches(IdentifiedPeptide[] peptides, long[] matchesFilePos, string tmpFileName, MaxQuantParams mqpar)
        {
            long[][] split = matchesFilePos.Cut(nMassMatches);
            BinaryReader r = FileUtils.GetBinaryReader(tmpFileName);
            foreach (long[] innerSplit in split)
            {
                MassList[] matches = new MassList[innerSplit.Length];
                for (int index = 0; index < matches.Length; index++)
                {
                    r.BaseStream.Seek(innerSplit[index], SeekOrigin.Begin);
                    matches[index] = new MassList(r);
                }
                ProcessMatches(peptides, matches, mqpar);
            }
            r.Close();
        }

        /// <summary>
        /// For each run, matched peptides are processed with that run's group multiplicity and the
        /// configured matching time window.
        /// </summary>
        internal static void ProcessMatches(IdentifiedPeptide[] peptides, MassList[] matches, MaxQuantParams mqpar)
        {
            string[] allPeptideSequences = ProteinProcessing.AllPeptideSequences(peptides);
            for (int index = 0; index < mqpar.FilePaths.Length; index++)
            {
                string runName = mqpar.FilePaths[index];
                Data.Run run = new Data.Run(runName);
                Data.RunLayer layer = run.GetPosLayer();
                GroupParams groupParams = mqpar.GetGroupParamsForFile(index);
                layer.ProcessMatchedPeptides(index, peptides, allPeptideSequences, matches, groupParams.multiplicity, mqpar.matchingTimeWindow, mqpar);
                run.DeepDispose();
            }
        }

        /// <summary>
        /// Builds a protein-to-peptide-sequence table over all runs and turns it into parallel name
        /// and sequence arrays. ClusterProteins then merges them into groups, and because it takes
        /// them by ref it may replace both arrays.
        /// </summary>
        public static void CreateProteinAndPeptideList(out string[][] proteinNames, out string[][] peptideSequences, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            Dictionary<string, HashSet<string>> proteinToPeptide = GetProtein2PeptideTable(mqpar.FilePaths, proteinSet, mqpar.secondPeptide, mqpar);

            SearchEngineAnalysis.CreateProteinAndPeptideLists(proteinToPeptide, out proteinNames, out peptideSequences);

            SearchEngineAnalysis.ClusterProteins(ref proteinNames, ref peptideSequences);
        }

        
        /// <summary>
        /// Each run's positive layer adds its entries to the shared result dictionary, so entries
        /// accumulate across runs, and the layer is disposed before the next run is opened.
        /// </summary>
        private static Dictionary<string, HashSet<string>> GetProtein2PeptideTable(IList<string> rawFiles, ProteinSet proteinSet, bool secondPeptide, MaxQuantParams mqpar)
        {
            Dictionary<string, HashSet<string>> result = new Dictionary<string, HashSet<string>>();
            for (int index = 0; index < rawFiles.Count; index++)
            {
                GroupParams groupParams = mqpar.GetGroupParamsForFile(index);
                RunLayer layer = new Data.Run(rawFiles[index]).GetPosLayer();
                layer.FillProteinToPepTable(result, proteinSet, secondPeptide, groupParams, mqpar);
                layer.Dispose();
            }
            return result;
        }

    }
}
