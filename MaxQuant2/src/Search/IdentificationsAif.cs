/*
 * Holds the search hits for AIF (all-ion fragmentation) queries. Each query index maps to its
 * candidate peptides, ranked best first. Data either comes from the query list or is loaded on
 * demand from a binary file. Most accessors call Read when the arrays are still null, so the file
 * stays on disk until first use. Lookups rely on the indices being sorted ascending, which the
 * constructor and Merge enforce and Write/Read preserve. The top-ranked candidate of each query is
 * rescored against its spectrum to filter protein–peptide pairs and to attach hits to identified
 * peptides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Features;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Search;
using MsLib.Mol;
using MaxQuant2.Data;
using MsLib.Fragment;
using MsLib.Annot;
using System.Linq;

namespace MaxQuant2.Search
{
    internal class IdentificationsAif : IDisposable
    {
        /// <summary>
        /// Location of the binary cache used by Read, Write and Exists; Dispose and DeepDispose set
        /// it to null.
        /// </summary>
        private string filePath;
        /// <summary>
        /// Candidate peptides per query, parallel to indices; each row is ordered by descending
        /// score, so element 0 is the top hit.
        /// </summary>
        private SearchEnginePeptide[][] peptides;
        /// <summary>
        /// Query indices in ascending order with no duplicates once built. GetIndByIndex and
        /// Contains binary-search this array.
        /// </summary>
        private int[] indices;
        /// <summary>
        /// Decides how ProcessPeptides reads an index (multiplet for msms, isotope cluster for
        /// peaks). It is saved as one trailing byte of the file.
        /// </summary>
        private QueryType type;

        /// <summary>
        /// Creates a lazy instance: nothing is loaded until an accessor triggers Read.
        /// </summary>
        internal IdentificationsAif(string filePath)
        {
            this.filePath = filePath;
        }

        /// <summary>
        /// Builds the data from live queries: sorts by query index, ranks each query's peptides,
        /// drops queries without hits, then collapses duplicate indices.
        /// </summary>
        internal IdentificationsAif(IList<SearchEngineQueryAif> queries, string filePath, QueryType type)
        {
            this.filePath = filePath;
            this.type = type;
            indices = new int[queries.Count];
            peptides = new SearchEnginePeptide[queries.Count][];
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i] = queries[i].Index;
            }
            // Sorting indices and queries by the same permutation keeps them aligned, which the
            // binary searches later need.
            var inds = ArrayUtils.Order(indices);
            indices = ArrayUtils.SubArray(indices, inds);
            queries = ArrayUtils.SubArray(queries, inds);
            for (int i = 0; i < queries.Count; i++)
            {
                peptides[i] = queries[i].GetPeptides();
                var scores = new double[peptides[i].Length];
                for (int j = 0; j < scores.Length; j++)
                {
                    // Negating the scores makes the ascending order put the highest score first.
                    // For example, scores 40, 90, 65 become -40, -90, -65 and rank as 90, 65, 40.
                    scores[j] = -peptides[i][j].Score;
                }
                var inds2 = ArrayUtils.Order(scores);
                peptides[i] = ArrayUtils.SubArray(peptides[i], inds2);
            }
            // Queries with an empty candidate list are removed here. Later code reads
            // peptides[i][0] without checking for an empty row.
            var indsList = new List<int>();
            for (int i = 0; i < indices.Length; i++)
            {
                if (peptides[i].Length > 0)
                {
                    indsList.Add(i);
                }
            }
            var gind = indsList.ToArray();
            indices = ArrayUtils.SubArray(indices, gind);
            peptides = ArrayUtils.SubArray(peptides, gind);
            // After sorting, equal indices are adjacent, which Reduce requires to merge them into
            // one entry.
            Reduce(indices, peptides, out indices, out peptides);
        }

        /// <summary>
        /// Counts non-label modifications on the top-ranked peptide of the row at position index.
        /// The argument is an array position, not a query index.
        /// </summary>
        internal int GetNmods(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            return peptides[index][0].Modifications.CountNonlabel;
        }

        /// <summary>
        /// Builds a key from the top peptide's non-label modification counts for its sequence, so
        /// hits with the same modification make-up group together.
        /// </summary>
        internal ModificationKey GetMods(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            SearchEnginePeptide spep = peptides[index][0];
            var dict = spep.Modifications.CountNonlabels(spep.Sequence);
            return new ModificationKey(dict);
        }

        /// <summary>
        /// Reading Count can load the file as a side effect.
        /// </summary>
        internal int Count
        {
            get
            {
                if (indices == null)
                {
                    Read();
                }
                return indices.Length;
            }
        }

        internal int[] Indices
        {
            get
            {
                if (indices == null)
                {
                    Read();
                }
                return indices;
            }
        }

        /// <summary>
        /// Exposes the internal jagged array itself, so changes made by callers alter this
        /// instance.
        /// </summary>
        internal SearchEnginePeptide[][] Peptides
        {
            get
            {
                if (peptides == null)
                {
                    Read();
                }
                return peptides;
            }
        }

        /// <summary>
        /// Only a setter is provided. Changing the path redirects later Read, Write and Exists
        /// calls but does not reload data already in memory.
        /// </summary>
        internal string FilePath
        {
            set
            {
                filePath = value;
            }
        }

        /// <summary>
        /// Position-based access to the ranked candidates; use GetPeptidesByIndex to look up by
        /// query index instead.
        /// </summary>
        internal SearchEnginePeptide[] GetPeptidesAt(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            return peptides[index];
        }

        internal double GetHighestScore(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            return peptides[index][0].Score;
        }

        /// <summary>
        /// Delta score is the top score minus the best score of a candidate with a different
        /// sequence. Candidates that differ only in modifications are skipped. For example, PEPTIDE
        /// 80, PEPTIDE 75, OTHERK 50 gives 80 - 50 = 30. If every candidate shares the top
        /// sequence, deltaScore stays 0 and the result equals the top score.
        /// </summary>
        internal double GetDeltaScore(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            SearchEnginePeptide[] peps = peptides[index];
            double score = peps[0].Score;
            string seq = peps[0].Sequence;
            double deltaScore = 0;
            for (int j = 1; j < peps.Length; j++)
            {
                if (!peps[j].Sequence.Equals(seq))
                {
                    deltaScore = peps[j].Score;
                    break;
                }
            }
            return score - deltaScore;
        }

        internal string GetBestSequence(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            return peptides[index][0].Sequence;
        }

        /// <summary>
        /// Returns what IsForward reports for the top-ranked candidate at this position, checked
        /// against the given protein set.
        /// </summary>
        internal bool IsHighestScoringCorrect(int index, ProteinSet proteinSet)
        {
            SearchEnginePeptide peptide = GetPeptidesAt(index)[0];
            return peptide.IsForward(proteinSet);
        }

        /// <summary>
        /// Returns null when the query index is absent; otherwise returns the best candidate.
        /// </summary>
        internal SearchEnginePeptide GetTopPeptideByIndex(int index)
        {
            SearchEnginePeptide[] p = GetPeptidesByIndex(index);
            return p == null ? null : p[0];
        }

        internal SearchEnginePeptide[] GetPeptidesByIndex(int index)
        {
            int i = GetIndByIndex(index);
            if (i < 0)
            {
                return null;
            }
            return peptides[i];
        }

        /// <summary>
        /// Maps a query index to an array position by binary search, returning -1 when the data is
        /// absent or the index is not stored. This depends on indices being sorted ascending.
        /// </summary>
        internal int GetIndByIndex(int scanNumber)
        {
            if (peptides == null)
            {
                Read();
            }
            if (indices == null)
            {
                return -1;
            }
            // Array.BinarySearch returns a negative complement when the value is not found, so any
            // negative result is folded to -1.
            int i = Array.BinarySearch(indices, scanNumber);
            if (i < 0)
            {
                return -1;
            }
            return i;
        }

        /// <summary>
        /// Loads the layout written by Write: a count, then for each query its index, a candidate
        /// count and the candidates, then a type byte. A missing file returns silently and leaves
        /// the arrays as they were.
        /// </summary>
        internal void Read()
        {
            if (!File.Exists(filePath))
            {
                return;
            }
            using (BinaryReader reader = FileUtils.GetBinaryReader(filePath))
            {
                int n = reader.ReadInt32();
                indices = new int[n];
                peptides = new SearchEnginePeptide[n][];
                // The order is taken from the file as stored, so sortedness depends on the order
                // Write used.
                for (int i = 0; i < indices.Length; i++)
                {
                    indices[i] = reader.ReadInt32();
                    int m = reader.ReadInt32();
                    peptides[i] = new SearchEnginePeptide[m];
                    for (int j = 0; j < peptides[i].Length; j++)
                    {
                        peptides[i][j] = new SearchEnginePeptide(reader);
                    }
                }
                // Byte codes 0, 1 and 2 map to msms, peaks and mass. Any other byte leaves type
                // unchanged.
                switch (reader.ReadByte())
                {
                    case 0:
                        type = QueryType.msms;
                        break;
                    case 1:
                        type = QueryType.peaks;
                        break;
                    case 2:
                        type = QueryType.mass;
                        break;
                }
                reader.Close();
            }
        }

        /// <summary>
        /// Serialises the current arrays in the format Read expects. Any existing file is deleted
        /// first, so the new output replaces it.
        /// </summary>
        internal void Write()
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            using (BinaryWriter writer = FileUtils.GetBinaryWriter(filePath))
            {
                // Write and Read must keep this field order; any change breaks files already on
                // disk.
                writer.Write(indices.Length);
                for (int i = 0; i < indices.Length; i++)
                {
                    writer.Write(indices[i]);
                    writer.Write(peptides[i].Length);
                    for (int j = 0; j < peptides[i].Length; j++)
                    {
                        peptides[i][j].Write(writer);
                    }
                }
                switch (type)
                {
                    case QueryType.msms:
                        writer.Write((byte)0);
                        break;
                    case QueryType.peaks:
                        writer.Write((byte)1);
                        break;
                    case QueryType.mass:
                        writer.Write((byte)2);
                        break;
                }
                writer.Flush();
                writer.Close();
            }
        }

        /// <summary>
        /// Replaces both arrays without sorting or reducing. Callers must pass parallel arrays with
        /// ascending, unique indices for lookups to work.
        /// </summary>
        internal void SetData(int[] indicesIn, SearchEnginePeptide[][] peptidesIn)
        {
            indices = indicesIn;
            peptides = peptidesIn;
        }

        /// <summary>
        /// Keeps only the given positions, in the order given. Passing ascending positions
        /// preserves the sort that lookups need.
        /// </summary>
        internal void Extract(int[] inds)
        {
            indices = ArrayUtils.SubArray(indices, inds);
            peptides = ArrayUtils.SubArray(peptides, inds);
        }

        /// <summary>
        /// Rescores each query's top candidate against its AIF spectrum and applies the score and
        /// delta-score thresholds. For each survivor, its sequence is added to the set of every
        /// protein it maps to.
        /// </summary>
        internal void FillProteinToPepTable(Dictionary<string, HashSet<string>> protIdToPepSeqs, ProteinSet proteinSet, MaxQuantParams mqpar, MsmsDataAif msmsData, GroupParams param)
        {
            if (peptides == null)
            {
                Read();
            }
            for (int i = 0; i < peptides.Length; i++)
            {
                SearchEnginePeptide[] peps = peptides[i];
                SearchEnginePeptide spep = peps[0];
                int[] peptideProteinIds = spep.ProteinIndex;
                if (!DigestionUtil.ValidPeptide(spep.Sequence))
                {
                    continue;
                }
                int msmsIndex = indices[i];
                string pepSequence = spep.Sequence;
                if (!DigestionUtil.ValidPeptide(pepSequence))
                {
                    continue;
                }
                // Enzymes and mode come from param; they are only used to count cleavages when the
                // mode is specific, otherwise ncleave is 0.
                Enzyme[] enzymes = Tables.ToEnzymes(param.enzymes);
                EnzymeMode enzymeMode = param.enzymeMode;

                double[] specMasses;
                float[] specIntensities;
                int[] specSilInds, specWeights;
                string[] specAacounts;
                float[] specCorr;
                msmsData.GetSpectrumAt(msmsIndex, out specMasses, out specIntensities, out specSilInds, out specWeights, out specAacounts, out specCorr);

                PeptideModificationState modState = spep.Modifications.GetTrueModifications();
                // Fragmentation is always treated as HCD and tolerances are given in ppm for these
                // AIF spectra.
                FragmentationType fragType = FragmentationType.hcd;
                bool consecutiveCleave = false;
                int ncleave = enzymeMode != EnzymeMode.specific ? 0 : DigestionUtil.GetNcleave(enzymes, pepSequence, ref consecutiveCleave);
                double s = CalcAndromedaScoreAif(spep, mqpar.aifMsmsTol, "ppm", mqpar.aifTopx, mqpar.topxWindow, mqpar.fixedModifications, specMasses, specIntensities, specWeights, specSilInds, specAacounts, specCorr, fragType, param.labels, true, ncleave, consecutiveCleave);
                double deltaScore = CalcAndromedaDeltaScoreAif(peps, pepSequence, s, mqpar.aifMsmsTol, "ppm", mqpar.aifTopx, mqpar.topxWindow, mqpar.fixedModifications, specMasses, specIntensities, specWeights, specSilInds, specAacounts, specCorr, fragType, param.labels, true, ncleave, consecutiveCleave);
                // Peptides without true modifications use the unmodified thresholds; any true
                // modification switches to the stricter or looser modified settings from mqpar.
                if (s < (modState.Count == 0 ? mqpar.minScoreUnmodifiedPeptides : mqpar.minScoreModifiedPeptides))
                {
                    continue;
                }
                if (deltaScore < (modState.Count == 0 ? mqpar.minDeltaScoreUnmodifiedPeptides : mqpar.minDeltaScoreModifiedPeptides))
                {
                    continue;
                }
                // Protein indices are turned into names through proteinSet. The map gets an empty
                // set the first time a name appears.
                foreach (string protId in from index in peptideProteinIds select proteinSet.GetName(index))
                {
                    if (!protIdToPepSeqs.ContainsKey(protId))
                    {
                        protIdToPepSeqs.Add(protId, new HashSet<string>());
                    }
                    string pepSeq = spep.Sequence;
                    if (!protIdToPepSeqs[protId].Contains(pepSeq))
                    {
                        protIdToPepSeqs[protId].Add(pepSeq);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the first lower-ranked candidate with a different sequence, rescores it on the
        /// same spectrum and returns score minus that rescored value. If there is no such
        /// candidate, the full score is returned.
        /// </summary>
        private double CalcAndromedaDeltaScoreAif(IList<SearchEnginePeptide> peps, string sequence, double score, double ms2Tol, string ms2TolUnit, int topx, double topxWindow, string[] fixedModifications, double[] specMasses, float[] specIntensities, int[] specWeights, int[] specSilInds, string[] specAacounts, float[] specCorr, FragmentationType fragType, IList<string[]> labelMods, bool dependentLosses, int ncleave, bool consecutiveCleave)
        {
            for (int i = 1; i < peps.Count; ++i)
            {
                if (!peps[i].Sequence.Equals(sequence))
                {
                    double scoreNext = CalcAndromedaScoreAif(peps[i], ms2Tol, ms2TolUnit, topx, topxWindow, fixedModifications, specMasses, specIntensities, specWeights, specSilInds, specAacounts, specCorr, fragType, labelMods, dependentLosses, ncleave, consecutiveCleave);
                    return score - scoreNext;
                }
            }
            return score;
        }

        /// <summary>
        /// Prepares the modification inputs for AndromedaScore.CalcAndromedaScore from one
        /// candidate and returns the score, discarding all other outputs.
        /// </summary>
        private static double CalcAndromedaScoreAif(SearchEnginePeptide p, double ms2Tol, string ms2TolUnit, int topx, double topxWindow, string[] fixedModifications, double[] specMasses, float[] specIntensities, int[] specWeights, int[] specSilInds, string[] specAacounts, float[] specCorr, FragmentationType fragType, IList<string[]> labelMods, bool dependentLosses, int ncleave, bool consecutiveCleave)
        {
            int charge = p.Charge;
            double mass = p.Mass;
            string sequence = p.Sequence;
            var modState = p.Modifications.GetTrueModifications();

            var astates = new List<string>();
            foreach (string str in fixedModifications)
            {
                astates.Add(str);
            }
            // Conflicting fixed-modification masses are passed as sorted keys with a parallel
            // values array; both must stay in the same order.
            var confMods = Modification.GetConflictingModMasses(astates.ToArray());
            var keysConfs = ArrayUtils.GetKeys(confMods);
            Array.Sort(keysConfs);
            var valuesConfs = new double[keysConfs.Length];
            for (int i = 0; i < valuesConfs.Length; i++)
            {
                valuesConfs[i] = confMods[keysConfs[i]];
            }
            Modification fixedNmod = null;
            Modification fixedCmod = null;
            Modification.GetTerminalModifications(fixedModifications, ref fixedNmod, ref fixedCmod);
            // A null label list yields no label channels, which leaves modMassDicList null.
            Modification[][] variableLabelMods = labelMods == null ? new Modification[0][] : new Modification[labelMods.Count][];
            for (int i = 0; i < variableLabelMods.Length; i++)
            {
                variableLabelMods[i] = new Modification[labelMods[i].Length];
                for (int j = 0; j < variableLabelMods[i].Length; j++)
                {
                    variableLabelMods[i][j] = Tables.Modifications[labelMods[i][j]];
                }
            }
            Dictionary<char, double>[] modMassDicList = null;
            // Per-residue mass tables are only built for multiplexed labelling (more than one
            // channel). Dictionary.Add throws if a residue appears twice within one channel.
            if (variableLabelMods.Length > 1)
            {
                modMassDicList = new Dictionary<char, double>[variableLabelMods.Length];
                for (int i = 0; i < modMassDicList.Length; i++)
                {
                    modMassDicList[i] = new Dictionary<char, double>();
                    foreach (Modification mod in variableLabelMods[i])
                    {
                        for (int j = 0; j < mod.AaCount; j++)
                        {
                            modMassDicList[i].Add(mod.GetAaAt(j), mod.DeltaMass);
                        }
                    }
                }
            }
            // Variable modifications are passed as parallel name and count arrays derived from the
            // true modification state.
            PeptideModificationCounts modCounts = modState.ProjectToCounts();
            ushort[] modTypes = modCounts.ModificationTypes;
            string[] modNames = new string[modTypes.Length];
            int[] modCountValues = new int[modTypes.Length];
            for (int i = 0; i < modTypes.Length; i++)
            {
                modNames[i] = Tables.ModificationList[modTypes[i]].Title;
                modCountValues[i] = modCounts.GetModificationCount(modTypes[i]);
            }
            return AndromedaScore.CalcAndromedaScore(ms2Tol, ms2TolUnit, topx, topxWindow, sequence, Tables.ToModifications(astates.ToArray()), Tables.ToModifications(modNames), modCountValues, specMasses, specIntensities, specWeights, specSilInds, specAacounts, null, specCorr, charge, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, fragType, false, false, false, dependentLosses, modMassDicList, true, mass, ncleave, consecutiveCleave, out _, false, null, out _, out _, valuesConfs, keysConfs, fixedNmod, fixedCmod);
        }

        /// <summary>
        /// Reports only whether the cache file is on disk, not whether data is loaded.
        /// </summary>
        internal bool Exists()
        {
            return File.Exists(filePath);
        }

        /// <summary>
        /// For each query, finds the top sequence among the known peptide sequences and rescores it
        /// with an MsmsHitAif. Valid hits are attached to the matching IdentifiedPeptide along with
        /// uniqueness flags.
        /// </summary>
        internal void ProcessPeptides(MaxQuantParams mqpar, int fileIndex, Dictionary<string, int> proteinIdToGroupIndex, PeakListLayer peakList, MsmsDataAif msmsData, IdentifiedPeptide[] identifiedPeptides, string[] peptideSequences, ReQuantResult reQuantitationResult, ProteinSet proteinSet)
        {
            if (peptides == null)
            {
                Read();
            }
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            Enzyme[] enzymes = Tables.ToEnzymes(param.enzymes);
            EnzymeMode enzymeMode = param.enzymeMode;
            for (int i = 0; i < peptides.Length; i++)
            {
                SearchEnginePeptide[] peps = peptides[i];
                int scanNum = indices[i];
                int msmsInd = -1;
                int isotopeInd = -1;
                Multiplet mtp = null;
                IsotopeCluster ic = null;
                int charge = 0;
                // For mass-type queries neither case applies, so msmsInd and isotopeInd stay -1,
                // mtp and ic stay null and charge stays 0.
                switch (type)
                {
                    case QueryType.msms:
                        msmsInd = scanNum;
                        mtp = peakList.GetMultiplet(msmsInd);
                        charge = peakList.GetMultipletCharge(msmsInd);
                        break;
                    case QueryType.peaks:
                        isotopeInd = scanNum;
                        ic = peakList.GetIsotopeCluster(isotopeInd);
                        charge = ic.Charge;
                        break;
                }
                // peptideSequences must be sorted in the order Array.BinarySearch compares with.
                // Sequences not in the list are skipped.
                int index = Array.BinarySearch(peptideSequences, peps[0].Sequence);
                if (index < 0)
                {
                    continue;
                }
                var groupIndices = new HashSet<int>();
                int[] peptideProteinIds = peps[0].ProteinIndex;
                // Only proteins present in proteinIdToGroupIndex count; the set collects their
                // distinct group indices.
                foreach (int proteinId in peptideProteinIds)
                {
                    string accession = proteinSet.GetName(proteinId);
                    if (!proteinIdToGroupIndex.ContainsKey(accession))
                    {
                        continue;
                    }
                    int groupIndex = proteinIdToGroupIndex[accession];
                    if (!groupIndices.Contains(groupIndex))
                    {
                        groupIndices.Add(groupIndex);
                    }
                }
                double[] specMasses;
                float[] specIntensities;
                int[] specSilInds, specWeights;
                string[] specAacounts;
                float[] specCorr;
                msmsData.GetSpectrumAt(scanNum, out specMasses, out specIntensities, out specSilInds, out specWeights, out specAacounts, out specCorr);
                // Unique protein means the top peptide maps to exactly one protein index. Unique
                // group means its mapped proteins fall in exactly one known group.
                bool uniquePeptide = peps[0].ProteinIndex.Length == 1;
                bool uniqueGroup = groupIndices.Count == 1;

                string seq = peps[0].Sequence;
                MsmsHitAif msmsHit = new MsmsHitAif(peps, fileIndex, type, charge);
                bool consecutiveCleave = false;
                int ncleave = enzymeMode != EnzymeMode.specific ? 0 : DigestionUtil.GetNcleave(enzymes, seq, ref consecutiveCleave);
                msmsHit.CalcAndromedaScore(mqpar.aifMsmsTol, "ppm", mqpar.aifTopx, mqpar.topxWindow, mqpar.fixedModifications, seq, specMasses, specIntensities, specWeights, specSilInds, specAacounts, specCorr, FragmentationType.hcd, param.labels, true, ncleave, consecutiveCleave);
                if (!Identifications.ValidMatch(msmsHit, mqpar))
                {
                    continue;
                }
                identifiedPeptides[index].AddAifPeptideHit(msmsHit, peps, fileIndex, type, msmsInd, isotopeInd, mtp, ic, peakList, param.multiplicity, charge);
                // The flags are overwritten by each later hit for the same peptide, so the last
                // processed query decides them.
                identifiedPeptides[index].UniqueProtein = uniquePeptide;
                identifiedPeptides[index].UniqueGroup = uniqueGroup;
            }
        }

        /// <summary>
        /// Releases references only. It expects every row to be non-null when peptides is set.
        /// </summary>
        public void Dispose()
        {
            filePath = null;
            indices = null;
            if (peptides != null)
            {
                for (int i = 0; i < peptides.Length; i++)
                {
                    for (int j = 0; j < peptides[i].Length; j++)
                    {
                        peptides[i][j] = null;
                    }
                    peptides[i] = null;
                }
            }
            peptides = null;
        }

        /// <summary>
        /// Like Dispose but tolerates null rows and entries and also disposes each peptide.
        /// </summary>
        internal void DeepDispose()
        {
            filePath = null;
            indices = null;
            if (peptides != null)
            {
                for (int i = 0; i < peptides.Length; i++)
                {
                    if (peptides[i] != null)
                    {
                        for (int j = 0; j < peptides[i].Length; j++)
                        {
                            if (peptides[i][j] != null)
                            {
                                peptides[i][j].Dispose();
                                peptides[i][j] = null;
                            }
                        }
                        peptides[i] = null;
                    }
                }
            }
            peptides = null;
        }

        /// <summary>
        /// Position-based setter that does not trigger Read; the arrays must already be loaded.
        /// </summary>
        internal void SetPeptidesAt(int i, SearchEnginePeptide[] peps)
        {
            peptides[i] = peps;
        }

        /// <summary>
        /// Returns the query index at an array position without triggering Read.
        /// </summary>
        internal int GetIndexAt(int i)
        {
            return indices[i];
        }

        /// <summary>
        /// Combines another instance of the same type: concatenates, re-sorts by index, then
        /// collapses duplicate indices so the result stays searchable.
        /// </summary>
        internal void Merge(IdentificationsAif other)
        {
            if (type != other.type)
            {
                throw new Exception("Different types.");
            }
            indices = ArrayUtils.Concat(indices, other.indices);
            peptides = ArrayUtils.Concat(peptides, other.peptides);
            var perm = ArrayUtils.Order(indices);
            indices = ArrayUtils.SubArray(indices, perm);
            peptides = ArrayUtils.SubArray(peptides, perm);
            Reduce(indices, peptides, out indices, out peptides);
        }

        /// <summary>
        /// Collapses runs of equal indices in sorted input, keeping the row whose top score is
        /// highest. On ties the first row is kept. For example, indices 3,3,5 with top scores
        /// 20,35,10 give 3→35, 5→10.
        /// </summary>
        private static void Reduce(IList<int> indices1, IList<SearchEnginePeptide[]> peptides1, out int[] indices2, out SearchEnginePeptide[][] peptides2)
        {
            if (indices1.Count == 0)
            {
                indices2 = new int[0];
                peptides2 = new SearchEnginePeptide[0][];
                return;
            }
            var indices20 = new List<int>();
            var peptides20 = new List<SearchEnginePeptide[]>();
            indices20.Add(indices1[0]);
            peptides20.Add(peptides1[0]);
            for (int i = 1; i < indices1.Count; i++)
            {
                if (indices1[i] == indices20[indices20.Count - 1])
                {
                    if (peptides20[peptides20.Count - 1][0].Score < peptides1[i][0].Score)
                    {
                        peptides20[peptides20.Count - 1] = peptides1[i];
                        indices20[indices20.Count - 1] = indices1[i];
                    }
                }
                else
                {
                    peptides20.Add(peptides1[i]);
                    indices20.Add(indices1[i]);
                }
            }
            indices2 = indices20.ToArray();
            peptides2 = peptides20.ToArray();
        }    

        /// <summary>
        /// Adds only each query's top-ranked sequence to the given set.
        /// </summary>
        internal void AddSequences(HashSet<string> x)
        {
            if (peptides == null)
            {
                Read();
            }
            foreach (SearchEnginePeptide[] peps in peptides)
            {
                x.Add(peps[0].Sequence);
            }
        }

        /// <summary>
        /// Uses the Indices property, so it can trigger Read before searching.
        /// </summary>
        internal bool Contains(int index)
        {
            return Array.BinarySearch(Indices, index) >= 0;
        }
    }
}
