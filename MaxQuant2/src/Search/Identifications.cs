/*
 * Holds search candidates in three parallel arrays, one row per scan and precursor, plus a query
 * type. Rows come either from the queries, whose candidates are ordered and then passed through
 * SetSorted, or from a file that Load reads through Read the first time any accessor needs them.
 * Write stores the rows in the layout that Read expects. ProcessPeptides and FillProteinToPepTable
 * rescore each row's top candidate against its spectrum and record only those that pass the score
 * and delta score thresholds. Dispose drops the arrays, and DeepDispose also disposes every
 * candidate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Features;
using MaxQuant2.Reporter;
using MsLib.Analyzer;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Fragment;
using MsLib.Mol;
using MsLib.Search;
using Rawfiles;
using ArrayUtils = BasicLib.Util.ArrayUtils;

namespace MaxQuant2.Search
{
    /// <summary>
    /// The search engine's candidates of one query type per MS/MS scan and precursor, ranked best
    /// score first, in memory or in a binary file that is read on first access. Rows are kept
    /// sorted by their IdentificationIndex and free of duplicates.
    /// </summary>
    public class Identifications
    {
        /// <summary>
        /// Path used by Read and Write. The FilePath setter can change it without touching rows
        /// already loaded.
        /// </summary>
        private string filePath;
        /// <summary>
        /// Row i of index, peptides and fixedModifications belong together. Index is kept
        /// ascending, and GetIndexByScanNumber's binary search depends on that.
        /// </summary>
        private IdentificationIndex[] index;
        /// <summary>
        /// Null means not loaded, and Load then calls Read. Each row is ordered best score first,
        /// so element 0 is the top candidate that most methods read.
        /// </summary>
        private SearchEnginePeptide[][] peptides;
        /// <summary>
        /// Modification indices per row. A query without fixed modifications gets an empty array,
        /// so Write and Read always handle a count for each row.
        /// </summary>
        private ushort[][] fixedModifications;
        /// <summary>
        /// For a set built from a file, this stays at its default until Read sets it from the last
        /// field of the file.
        /// </summary>
        private QueryType type;

        /// <summary>
        /// No rows are set here, so the first accessor that calls Load triggers Read.
        /// </summary>
        public Identifications(string filePath)
        {
            this.filePath = filePath;
        }

        /// <summary>
        /// Builds the rows from the queries; queries without candidates are dropped, and of queries
        /// of the same scan and precursor the one with the best top score is kept.
        /// </summary>
        public Identifications(IList<SearchEngineQueryStandard> queries, string filePath, QueryType type)
        {
            this.filePath = filePath;
            this.type = type;
            var ind = new List<IdentificationIndex>();
            var peps = new List<SearchEnginePeptide[]>();
            var fmods = new List<ushort[]>();
            foreach (SearchEngineQueryStandard query in queries)
            {
                SearchEnginePeptide[] p = query.GetPeptides();
                // Dropping empty queries keeps the rule that every row has a candidate.
                // GetHighestScore, GetBestSequence and SetSorted read element 0 without checking.
                if (p.Length == 0)
                {
                    continue;
                }
                // Scores are negated so that an ascending order puts the highest score first. For
                // example, scores 10, 30, 20 become -10, -30, -20, the order is 1, 2, 0, and the
                // row reads 30, 20, 10.
                var scores = new double[p.Length];
                for (int j = 0; j < scores.Length; j++)
                {
                    scores[j] = -p[j].Score;
                }
                ind.Add(new IdentificationIndex(query.ScanNum, query.Precursor));
                peps.Add(ArrayUtils.SubArray(p, ArrayUtils.Order(scores)));
                fmods.Add(query.FixedMods ?? new ushort[0]);
            }
            // The rows are still in query order and can repeat a scan and precursor, so SetSorted
            // sorts them and keeps one row per index.
            SetSorted(ind.ToArray(), peps.ToArray(), fmods.ToArray());
        }

        /// <summary>
        /// Reads only while peptides is null. If Read finds no file, the fields stay null and every
        /// later call checks the file again.
        /// </summary>
        private void Load()
        {
            if (peptides == null)
            {
                Read();
            }
        }

        /// <summary>
        /// Returns the stored array itself, not a copy. Changing its entries changes the rows and
        /// can break the order that the binary search relies on.
        /// </summary>
        public IdentificationIndex[] IdentificationIndex
        {
            get
            {
                Load();
                return index;
            }
        }

        public ushort[][] FixedModifications
        {
            get
            {
                Load();
                return fixedModifications;
            }
        }

        public int Count
        {
            get
            {
                Load();
                return index.Length;
            }
        }

        /// <summary>
        /// Builds a new array on each call, parallel to the rows.
        /// </summary>
        public int[] ScanNumbers
        {
            get
            {
                Load();
                return Array.ConvertAll(index, x => x.ScanNumber);
            }
        }

        /// <summary>
        /// Builds a new array on each call, parallel to the rows.
        /// </summary>
        public byte[] Precursors
        {
            get
            {
                Load();
                return Array.ConvertAll(index, x => x.Precursor);
            }
        }

        /// <summary>
        /// Only a setter is offered. A later Write goes to the new path, and rows already loaded
        /// are kept.
        /// </summary>
        public string FilePath
        {
            set { filePath = value; }
        }

        public SearchEnginePeptide[] GetPeptidesAt(int i)
        {
            Load();
            return peptides[i];
        }

        public Modification[] GetFixedModifications(int i)
        {
            Load();
            // Turns the stored indices of row i into Modification objects.
            return Modification.FromIndices(fixedModifications[i]);
        }

        /// <summary>
        /// The row of the scan and precursor, or -1 where there is none.
        /// </summary>
        public int GetIndexByScanNumber(int scanNumber, byte precursor)
        {
            Load();
            // Index is null only when Read found no file, for example after Dispose has cleared
            // filePath.
            if (index == null)
            {
                return -1;
            }
            // Array.BinarySearch returns a negative value when the key is missing, which is mapped
            // to -1 here. The lookup is correct only because the rows are sorted and contain no
            // duplicates.
            int i = Array.BinarySearch(index, new IdentificationIndex(scanNumber, precursor));
            return i < 0 ? -1 : i;
        }

        /// <summary>
        /// The candidates of the scan and precursor, or null where there are none.
        /// </summary>
        public SearchEnginePeptide[] GetPeptidesByScanNumber(int scanNumber, byte precursor)
        {
            int i = GetIndexByScanNumber(scanNumber, precursor);
            // No Load call is needed here, because GetIndexByScanNumber has already made it.
            return i < 0 ? null : peptides[i];
        }

        public double GetHighestScore(int i)
        {
            Load();
            // Element 0 has the best score because every row is ordered in descending score.
            return peptides[i][0].Score;
        }

        /// <summary>
        /// The top score minus that of the first candidate with another sequence, or the top score
        /// where there is none.
        /// </summary>
        public double GetDeltaScore(int i)
        {
            Load();
            SearchEnginePeptide[] p = peptides[i];
            // For example, PEPTIDE at 50, PEPTIDE with other modifications at 48 and another
            // sequence at 30 give 50 - 30 = 20. Candidates of the same sequence are passed over.
            for (int j = 1; j < p.Length; j++)
            {
                if (!p[j].Sequence.Equals(p[0].Sequence))
                {
                    return p[0].Score - p[j].Score;
                }
            }
            // With a single sequence, the top score is returned, as if the next candidate scored
            // 0.
            return p[0].Score;
        }

        public string GetBestSequence(int i)
        {
            Load();
            return peptides[i][0].Sequence;
        }

        public ModificationKey GetMods(int i)
        {
            Load();
            SearchEnginePeptide p = peptides[i][0];
            // The key is built from the top candidate's modifications, counted by CountNonlabels
            // for its sequence.
            return new ModificationKey(p.Modifications.CountNonlabels(p.Sequence));
        }

        public bool IsHighestScoringCorrect(int i, ProteinSet proteinSet)
        {
            // Delegates to the top candidate's IsForward test against the protein set.
            return GetPeptidesAt(i)[0].IsForward(proteinSet);
        }

        /// <summary>
        /// File layout: row count; per row the index, the candidate count, the candidates, the
        /// fixed-modification count and the fixed modifications; last the query type. A missing file
        /// leaves the rows unset.
        /// </summary>
        public void Read()
        {
            // A missing file returns at once and leaves every field, including type, as it was.
            if (!File.Exists(filePath))
            {
                return;
            }
            using (BinaryReader reader = FileUtils.GetBinaryReader(filePath))
            {
                // The arrays are sized from the stored counts, so the fields must be read in
                // exactly the order Write puts them.
                int n = reader.ReadInt32();
                index = new IdentificationIndex[n];
                peptides = new SearchEnginePeptide[n][];
                fixedModifications = new ushort[n][];
                for (int i = 0; i < n; i++)
                {
                    index[i] = new IdentificationIndex(reader);
                    peptides[i] = new SearchEnginePeptide[reader.ReadInt32()];
                    for (int j = 0; j < peptides[i].Length; j++)
                    {
                        peptides[i][j] = new SearchEnginePeptide(reader);
                    }
                    fixedModifications[i] = new ushort[reader.ReadInt32()];
                    for (int j = 0; j < fixedModifications[i].Length; j++)
                    {
                        fixedModifications[i][j] = reader.ReadUInt16();
                    }
                }
                // The type comes after all rows, matching the last field written by Write.
                type = (QueryType) reader.ReadInt32();
            }
        }

        public void Write()
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            using (BinaryWriter writer = FileUtils.GetBinaryWriter(filePath))
            {
                // Needs rows to be set. The row count goes first because Read sizes its arrays
                // from it.
                writer.Write(index.Length);
                for (int i = 0; i < index.Length; i++)
                {
                    index[i].Write(writer);
                    writer.Write(peptides[i].Length);
                    foreach (SearchEnginePeptide p in peptides[i])
                    {
                        p.Write(writer);
                    }
                    writer.Write(fixedModifications[i].Length);
                    foreach (ushort m in fixedModifications[i])
                    {
                        writer.Write(m);
                    }
                }
                // The type is written last, after every row, where Read expects it.
                writer.Write((int) type);
                writer.Flush();
            }
        }

        /// <summary>
        /// The rows must be sorted by index, free of duplicates and each with candidates.
        /// </summary>
        public void SetData(IdentificationIndex[] indexIn, SearchEnginePeptide[][] peptidesIn, ushort[][] fixedModificationsIn)
        {
            // The arrays are stored as given, without sorting or checking. Rows out of order make
            // GetIndexByScanNumber miss entries.
            index = indexIn;
            peptides = peptidesIn;
            fixedModifications = fixedModificationsIn;
        }

        /// <summary>
        /// Keeps the rows at the given ascending positions.
        /// </summary>
        public void Extract(int[] positions)
        {
            Load();
            // All three arrays are cut with the same positions so the rows stay aligned. For
            // example, positions 0 and 2 of rows A, B and C keep A and C.
            index = ArrayUtils.SubArray(index, positions);
            peptides = ArrayUtils.SubArray(peptides, positions);
            fixedModifications = ArrayUtils.SubArray(fixedModifications, positions);
        }

        /// <summary>
        /// Adds the rows of the other set, which must be of the same query type.
        /// </summary>
        public void Merge(Identifications other)
        {
            // Both sets are loaded before the check, because a set backed by a file learns its
            // type only in Read.
            Load();
            other.Load();
            if (type != other.type)
            {
                throw new Exception("Different types.");
            }
            // The joined rows are out of order and can repeat an index, so SetSorted sorts them
            // again and keeps one row per index.
            SetSorted(ArrayUtils.Concat(index, other.index), ArrayUtils.Concat(peptides, other.peptides),
                ArrayUtils.Concat(fixedModifications, other.fixedModifications));
        }

        /// <summary>
        /// Sorts the rows by index; of rows with the same index the one with the higher top score
        /// stays, the earlier one on a tie.
        /// </summary>
        private void SetSorted(IdentificationIndex[] ind, SearchEnginePeptide[][] peps, ushort[][] fmods)
        {
            // The positions are sorted instead of the rows, so the three arrays can be rebuilt in
            // step.
            int[] order = new int[ind.Length];
            for (int i = 0; i < order.Length; i++)
            {
                order[i] = i;
            }
            // Array.Sort is not stable, so ties on the index are broken by original position. This
            // keeps equal rows in their input order.
            Array.Sort(order, (a, b) => ind[a].CompareTo(ind[b]) != 0 ? ind[a].CompareTo(ind[b]) : a.CompareTo(b));
            var ind2 = new List<IdentificationIndex>();
            var peps2 = new List<SearchEnginePeptide[]>();
            var fmods2 = new List<ushort[]>();
            foreach (int o in order)
            {
                // After sorting, rows with the same index are adjacent, so comparing with the last
                // kept row finds every duplicate.
                if (ind2.Count > 0 && ind2[ind2.Count - 1].Equals(ind[o]))
                {
                    // The comparison is strict, so a tie keeps the earlier row. For example, with
                    // positions 0 at 40 and 3 at 55 for one index, position 0 is kept first and
                    // then its candidates and fixed modifications are replaced by those of
                    // position 3.
                    if (peps2[peps2.Count - 1][0].Score < peps[o][0].Score)
                    {
                        peps2[peps2.Count - 1] = peps[o];
                        fmods2[fmods2.Count - 1] = fmods[o];
                    }
                    continue;
                }
                ind2.Add(ind[o]);
                peps2.Add(peps[o]);
                fmods2.Add(fmods[o]);
            }
            SetData(ind2.ToArray(), peps2.ToArray(), fmods2.ToArray());
        }

        public void AddSequences(HashSet<string> sequences)
        {
            Load();
            foreach (SearchEnginePeptide[] p in peptides)
            {
                // Only the top candidate's sequence is added. The set absorbs repeats across rows.
                sequences.Add(p[0].Sequence);
            }
        }

        /// <summary>
        /// Whether the hit's score and delta score reach the thresholds for modified or unmodified
        /// peptides, as its true modifications say.
        /// </summary>
        public static bool ValidMatch(IMsmsHit msmsHit, MaxQuantParams mqpar)
        {
            // Null or empty true modifications count as unmodified and get the unmodified
            // thresholds.
            bool unmodified = msmsHit.TrueModifications == null || msmsHit.TrueModifications.Count == 0;
            double minScore = unmodified ? mqpar.minScoreUnmodifiedPeptides : mqpar.minScoreModifiedPeptides;
            double minDelta = unmodified ? mqpar.minDeltaScoreUnmodifiedPeptides : mqpar.minDeltaScoreModifiedPeptides;
            // Both limits are inclusive. With a minimum score of 40 and a minimum delta of 6,
            // score 40 with delta 6 passes, and delta 5.9 fails.
            return msmsHit.Score >= minScore && msmsHit.DeltaScore >= minDelta;
        }

        /// <summary>
        /// The Andromeda score of the peptide, with its true modifications, the fixed modifications of
        /// the search and those of its query (fixedMods), against the spectrum.
        /// </summary>
        public static double CalcAndromedaScore(SearchEnginePeptide p, double ms2Tol, string ms2TolUnit, int topx,
            double topxWindow, string[] fixedModifications, double[] specMasses, float[] specIntensities,
            FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses,
            ushort[] fixedMods, Enzyme[] enzymes, EnzymeMode enzymeMode)
        {
            // The search's fixed modifications come first, then those of the query that are not
            // already listed, so none is passed twice.
            var fixedList = new List<Modification>(Modification.FromStrings(fixedModifications));
            foreach (Modification m in Modification.FromIndices(fixedMods ?? new ushort[0]))
            {
                if (!fixedList.Contains(m)) fixedList.Add(m);
            }
            Modification nterm, cterm;
            // Terminal fixed modifications are split out and passed separately as nterm and cterm.
            Modification.GetTerminalModifications(fixedList, out nterm, out cterm);
            // The true modifications are reduced to counts per type. varMods and varCounts are
            // parallel, so a peptide with two modifications of one type gives one entry with count
            // 2.
            PeptideModificationCounts counts = p.Modifications.GetTrueModifications().ProjectToCounts();
            ushort[] types = counts.ModificationTypes;
            var varMods = new Modification[types.Length];
            var varCounts = new int[types.Length];
            for (int i = 0; i < types.Length; i++)
            {
                varMods[i] = Tables.ModificationList[types[i]];
                varCounts[i] = counts.GetModificationCount(types[i]);
            }
            bool consecutive = false;
            // ncleave is computed only in Specific enzyme mode and is 0 otherwise. The same call
            // sets consecutive.
            int ncleave = enzymeMode != EnzymeMode.Specific ? 0 : DigestionUtil.GetNcleave(enzymes, p.Sequence, ref consecutive);
            // Only the score is returned. Every other output of the call is discarded.
            return AndromedaScore.CalcAndromedaScore(ms2Tol, ms2TolUnit, topx, topxWindow, p.Sequence, fixedList.ToArray(), varMods,
                varCounts, specMasses, specIntensities, null, null, null, null, null, p.Charge, out _, out _, out _, out _, out _,
                out _, out _, out _, out _, out _, out _, fragType, higherCharges, includeWater, includeAmmonia, dependentLosses, null,
                false, p.Mass, ncleave, consecutive, out _, false, null, out _, out _, null, null, nterm, cterm);
        }

        /// <summary>
        /// The score minus that of the first candidate with another sequence, scored the same way;
        /// the score itself where there is none.
        /// </summary>
        public static double CalcDeltaScore(IList<SearchEnginePeptide> candidates, string sequence, double score, double ms2Tol,
            string ms2TolUnit, int topx, double topxWindow, string[] fixedModifications, double[] specMasses,
            float[] specIntensities, FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia,
            bool dependentLosses, ushort[] fixedMods, Enzyme[] enzymes, EnzymeMode enzymeMode)
        {
            // Only the first candidate with another sequence is rescored. For example, score 60
            // and a rescored 45 give a delta of 15.
            foreach (SearchEnginePeptide p in candidates)
            {
                if (p.Sequence.Equals(sequence)) continue;
                return score - CalcAndromedaScore(p, ms2Tol, ms2TolUnit, topx, topxWindow, fixedModifications, specMasses,
                    specIntensities, fragType, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMods, enzymes, enzymeMode);
            }
            return score;
        }

        /// <summary>
        /// Adds each top candidate that is rescored as a valid match to the identified peptide of
        /// its sequence, as a hit of the multiplet or isotope cluster its scan and precursor belong
        /// to, with the reporter ion intensities of its scan where the run has them (basePath.repQuant).
        /// </summary>
        public void ProcessPeptides(MaxQuantParams mqpar, int fileIndex, Dictionary<string, int> proteinIdToGroupIndex,
            PeakListLayer peakList, RawFileLayer rf, MsmsData msmsData, IdentifiedPeptide[] identifiedPeptides,
            string[] peptideSequences, ReQuantResult reQuantResult, ProteinSet proteinSet, string basePath)
        {
            // If no file was found, there are no rows and nothing is added.
            Load();
            if (peptides == null)
            {
                return;
            }
            // The parameter group of this file supplies the enzymes, the enzyme mode, the run
            // type, the multiplicity and the labels.
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            Enzyme[] enzymes = Tables.ToEnzymes(param.enzymes);
            EnzymeMode mode = param.enzymeMode;
            IPeakListLayer fullScan = new PeakListFullScan(peakList, rf);
            ReporterQuantResult repQuant = null;
            // Without the .repQuant file or outside reporter-ion runs, repQuant stays null. The
            // hit then gets null intensities and a NaN reporter fraction.
            if (param.lcmsRunType == LcmsRunType.ReporterIon && File.Exists(basePath + ".repQuant"))
            {
                repQuant = new ReporterQuantResult(basePath + ".repQuant");
                repQuant.Read();
            }
            for (int query = 0; query < peptides.Length; query++)
            {
                SearchEnginePeptide[] isos = peptides[query];
                int scanNumber = index[query].ScanNumber;
                byte precursor = index[query].Precursor;
                // peptideSequences must be sorted for Array.BinarySearch, and identifiedPeptides
                // must be parallel to it. Top sequences not found in it are skipped.
                int seqIndex = Array.BinarySearch(peptideSequences, isos[0].Sequence);
                if (seqIndex < 0)
                {
                    continue;
                }
                string msmsName;
                string fragName;
                double[] massArray;
                float[] intensityArray;
                msmsData.GetSpectrumFromScanNumber(scanNumber, out massArray, out intensityArray, out msmsName, out fragName);
                // Scans without a spectrum in msmsData are skipped.
                if (msmsName == null)
                {
                    continue;
                }
                int i2 = rf.GetMs2IndexFromScanNumber(scanNumber);
                int evIndex = -1;
                double parentMz = double.NaN, monoMz = double.NaN;
                float retTime = float.NaN, mixtureB = float.NaN, fractionWindow = float.NaN, fractionTotal = float.NaN,
                    basePeakFraction = float.NaN, pif = float.NaN, inverseK0 = float.NaN, maxRt = float.NaN;
                int monoMeasured = -1, monoCharge = -1;
                bool isMultiplexed = false;
                // With no MS/MS index for the scan, the precursor values keep their NaN or -1
                // defaults.
                if (i2 >= 0)
                {
                    evIndex = rf.GetScanEventNumberForMs2Ind(i2);
                    // The per-scan arrays hold one entry per precursor, picked by the row's
                    // precursor.
                    parentMz = rf.GetMs2ParentMz(i2)[precursor];
                    // A scan counts as multiplexed when it has more than one precursor.
                    isMultiplexed = rf.GetPrecursorCount(i2) > 1;
                    monoMz = rf.Ms2MonoisotopicMz[i2][precursor];
                    retTime = rf.GetMs2Time(i2);
                    mixtureB = rf.Ms2MixtureB[i2];
                    fractionWindow = peakList.GetMs2ParentIntensityFractionWindow(i2, precursor);
                    fractionTotal = peakList.GetMs2ParentIntensityFractionTotal(i2, precursor);
                    basePeakFraction = peakList.GetMs2ParentBasePeakFraction(i2, precursor);
                    peakList.GetMs2PrecursorData(i2, precursor, out monoMeasured, out pif, out inverseK0, out monoCharge, out maxRt);
                }
                int multipletId = -1;
                int isotopeId = -1;
                Multiplet multiplet = null;
                IsotopeCluster isotopeCluster = null;
                // Isotope queries look up their isotope cluster, and multiplet queries take the
                // first listed multiplet. Other query types get neither, so the ids stay -1.
                if (type == QueryType.Isotope)
                {
                    isotopeId = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber, precursor);
                    if (isotopeId >= 0) isotopeCluster = peakList.GetIsotopeCluster(isotopeId);
                }
                else if (type == QueryType.Multiplet)
                {
                    int[] multiplets = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber, precursor);
                    if (multiplets != null && multiplets.Length > 0)
                    {
                        multipletId = multiplets[0];
                        multiplet = peakList.GetMultiplet(multipletId);
                    }
                }
                // The fragment settings are looked up by the analyzer name of the scan's spectrum.
                FragmentSpectrumSettings fsp = mqpar.msmsParams[msmsName];
                FragmentationType fragType = FragmentationType.FromName(fragName);
                MassAnalyzer analyzer = MassAnalyzer.FromName(msmsName);
                var msmsHit = new MsmsHit(isos, scanNumber, precursor, evIndex, fileIndex, type, multipletId, retTime, mixtureB,
                    parentMz, monoMz, fixedModifications[query], param.multiplicity, param.labels, fragType.Index, analyzer.Index,
                    fractionWindow, fractionTotal, basePeakFraction, monoMeasured, pif, inverseK0, monoCharge, maxRt, isMultiplexed, i2);
                // The hit is rescored against the spectrum before ValidMatch reads its Score and
                // DeltaScore.
                msmsHit.CalcAndromedaScore(fsp.Tolerance.Value, fsp.Unit, fsp.Topx, mqpar.topxWindow, mqpar.fixedModifications,
                    massArray, intensityArray, fragType, fsp.HigherCharges, fsp.IncludeWater, fsp.IncludeAmmonia,
                    fsp.DependentLosses, enzymes, mode);
                if (!ValidMatch(msmsHit, mqpar))
                {
                    continue;
                }
                var groupIndices = new HashSet<int>();
                // Proteins without a group in proteinIdToGroupIndex are ignored. Two proteins in
                // the same group give one index.
                foreach (int protein in isos[0].ProteinIndex)
                {
                    string name = proteinSet.GetName(protein);
                    if (proteinIdToGroupIndex.ContainsKey(name))
                    {
                        groupIndices.Add(proteinIdToGroupIndex[name]);
                    }
                }
                identifiedPeptides[seqIndex].AddSearchEngineHit(msmsHit, mqpar, param, isos, fileIndex, type, multipletId, isotopeId,
                    multiplet, isotopeCluster, retTime, mixtureB, fullScan, monoMz, reQuantResult, repQuant?.GetIntensitiesFromScanNumber(scanNumber),
                    repQuant?.GetIntensitiesNotCorrectedFromScanNumber(scanNumber), fractionWindow, repQuant?.GetReporterFractionFromScanNumber(scanNumber) ?? float.NaN);
                // Every valid hit of the sequence overwrites both flags, so the last processed hit
                // decides them.
                identifiedPeptides[seqIndex].UniqueProtein = isos[0].ProteinIndex.Length == 1;
                identifiedPeptides[seqIndex].UniqueGroup = groupIndices.Count == 1;
            }
        }

        /// <summary>
        /// Adds the sequence of each top candidate that is rescored as a valid match under every
        /// protein it occurs in.
        /// </summary>
        public void FillProteinToPepTable(Dictionary<string, HashSet<string>> protIdToPepSeqs, ProteinSet proteinSet,
            MaxQuantParams mqpar, MsmsData msmsData, GroupParams param)
        {
            // If no file was found, there are no rows and the table is left unchanged.
            Load();
            if (peptides == null)
            {
                return;
            }
            Enzyme[] enzymes = Tables.ToEnzymes(param.enzymes);
            for (int i = 0; i < peptides.Length; i++)
            {
                SearchEnginePeptide p = peptides[i][0];
                // The top candidate must pass ValidPeptide before any rescoring is done.
                if (!DigestionUtil.ValidPeptide(p.Sequence))
                {
                    continue;
                }
                string msmsName;
                string fragName;
                double[] massArray;
                float[] intensityArray;
                msmsData.GetSpectrumFromScanNumber(index[i].ScanNumber, out massArray, out intensityArray, out msmsName, out fragName);
                if (msmsName == null)
                {
                    continue;
                }
                FragmentSpectrumSettings fsp = mqpar.msmsParams[msmsName];
                FragmentationType fragType = FragmentationType.FromName(fragName);
                // The score is computed with the static rescoring, using the row's fixed
                // modifications. The delta is taken against the row's own candidates.
                double score = CalcAndromedaScore(p, fsp.Tolerance.Value, fsp.Unit, fsp.Topx, mqpar.topxWindow,
                    mqpar.fixedModifications, massArray, intensityArray, fragType, fsp.HigherCharges, fsp.IncludeWater,
                    fsp.IncludeAmmonia, fsp.DependentLosses, fixedModifications[i], enzymes, param.enzymeMode);
                double delta = CalcDeltaScore(peptides[i], p.Sequence, score, fsp.Tolerance.Value, fsp.Unit, fsp.Topx,
                    mqpar.topxWindow, mqpar.fixedModifications, massArray, intensityArray, fragType, fsp.HigherCharges,
                    fsp.IncludeWater, fsp.IncludeAmmonia, fsp.DependentLosses, fixedModifications[i], enzymes, param.enzymeMode);
                bool unmodified = p.Modifications.GetTrueModifications().Count == 0;
                // The thresholds are the same inclusive ones that ValidMatch applies, with
                // unmodified meaning no true modifications.
                if (score < (unmodified ? mqpar.minScoreUnmodifiedPeptides : mqpar.minScoreModifiedPeptides) ||
                    delta < (unmodified ? mqpar.minDeltaScoreUnmodifiedPeptides : mqpar.minDeltaScoreModifiedPeptides))
                {
                    continue;
                }
                foreach (int protein in p.ProteinIndex)
                {
                    string name = proteinSet.GetName(protein);
                    // A protein gets its set the first time one of its peptides passes.
                    if (!protIdToPepSeqs.ContainsKey(name))
                    {
                        protIdToPepSeqs.Add(name, new HashSet<string>());
                    }
                    protIdToPepSeqs[name].Add(p.Sequence);
                }
            }
        }

        /// <summary>
        /// Drops the references to the rows; the candidates are not disposed.
        /// </summary>
        public void Dispose()
        {
            // With filePath cleared, a later Load finds no file and the rows stay null.
            filePath = null;
            index = null;
            peptides = null;
            fixedModifications = null;
        }

        /// <summary>
        /// Also disposes each candidate.
        /// </summary>
        public void DeepDispose()
        {
            // Null rows and null candidates are skipped. Dispose then drops the references.
            if (peptides != null)
            {
                foreach (SearchEnginePeptide[] row in peptides)
                {
                    if (row == null) continue;
                    foreach (SearchEnginePeptide p in row)
                    {
                        p?.Dispose();
                    }
                }
            }
            Dispose();
        }
    }
}
