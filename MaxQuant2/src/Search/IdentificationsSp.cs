/*
 * Stores search-engine results for MS/MS queries as five parallel arrays, one entry per query:
 * scan number, precursor slot, query index, candidate peptides ranked best first, and fixed
 * modifications. The query constructor builds these arrays from search queries. It sorts the
 * entries by query index, drops queries with no hits and uses Reduce to keep one entry per index.
 * The path-only constructor leaves the arrays null, and most accessors call Read to load them from
 * the binary file that Write produces. FillProteinToPepTable and ProcessPeptides rescore each
 * query's top hit against its spectrum and pass the hits that meet the thresholds to protein
 * tables or identified peptides.
 */
using System.Collections.Generic;
using System.IO;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Features;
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
    public class IdentificationsSp
    {
        /// <summary>
        /// Path of the binary file used by Read, Write and Exists.
        /// </summary>
        private string filePath;
        private int[] scanNumbers;
        /// <summary>
        /// Precursor slot of each query within its MS2 scan. ProcessPeptides uses it to index the
        /// parent and monoisotopic m/z arrays of that scan. Read does not load it from the file, so
        /// after Read every slot is zero.
        /// </summary>
        private byte[] precursors;
        /// <summary>
        /// Candidate peptides for each query, sorted by descending score. Code throughout the class
        /// treats element [0] as the best hit, so no inner array may be empty.
        /// </summary>
        private SearchEnginePeptide[][] peptides;
        /// <summary>
        /// Query index of each entry, kept in ascending order with no duplicates after construction
        /// or Merge. ContainsIndex relies on this order, and ProcessPeptides uses the index to look
        /// up the multiplet in the peak list.
        /// </summary>
        private int[] indices;
        private ushort[][] fixedModifications;
        public ushort[][] FixedModifications
        {
            get { return fixedModifications; }
            private set { fixedModifications = value; }
        }
        
        /// <summary>
        /// Sets only the path, so the arrays stay null until the first accessor that needs them
        /// calls Read.
        /// </summary>
        public IdentificationsSp(string filePath)
        {
            this.filePath = filePath;
        }
        /// <summary>
        /// The caller's query list is not changed, because the sorting step reassigns the local
        /// parameter to a reordered copy.
        /// </summary>
        public IdentificationsSp(IList<SearchEngineQuerySp> queries, string filePath)
        {
            this.filePath = filePath;
            scanNumbers = new int[queries.Count];
            precursors = new byte[queries.Count];
            indices = new int[queries.Count];
            peptides = new SearchEnginePeptide[queries.Count][];
            FixedModifications = new ushort[queries.Count][];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                indices[i] = queries[i].Index;
            }
            // Sorting by query index puts duplicate indices next to each other, which Reduce needs
            // in order to collapse them.
            int[] o = ArrayUtils.Order(indices);
            indices = ArrayUtils.SubArray(indices, o);
            queries = ArrayUtils.SubArray(queries, o);
            for (int i = 0; i < queries.Count; i++)
            {
                peptides[i] = queries[i].GetPeptides();
                FixedModifications[i] = queries[i].FixedMods;
                // Scores are negated so that an ascending order gives peptides from highest to
                // lowest score. For example, scores 10, 30 and 20 become -10, -30 and -20, which
                // sort to positions 1, 2, 0, giving peptides with scores 30, 20, 10.
                double[] score = new double[peptides[i].Length];
                for (int j = 0; j < score.Length; j++)
                {
                    score[j] = -peptides[i][j].Score;
                }
                int[] o1 = ArrayUtils.Order(score);
                peptides[i] = ArrayUtils.SubArray(peptides[i], o1);
                scanNumbers[i] = queries[i].ScanNum;
                indices[i] = queries[i].Index;
            }
            // Queries without candidates are dropped here, because Reduce and every accessor read
            // peptides[i][0].
            var indi = new List<int>();
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                if (peptides[i].Length > 0)
                {
                    indi.Add(i);
                }
            }
            int[] ind = indi.ToArray();
            scanNumbers = ArrayUtils.SubArray(scanNumbers, ind);
            precursors = ArrayUtils.SubArray(precursors, ind);
            indices = ArrayUtils.SubArray(indices, ind);
            peptides = ArrayUtils.SubArray(peptides, ind);
            FixedModifications = ArrayUtils.SubArray(FixedModifications, ind);

            // Keeps the highest-scoring entry for each query index and writes the results straight
            // into the fields through the out arguments.
            Reduce(indices, scanNumbers, precursors, peptides, FixedModifications, out indices, out scanNumbers, out precursors, out peptides, out fixedModifications);
        }
        public int GetNmods(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            // Counts the non-label modifications of the best hit only.
            return peptides[index][0].Modifications.CountNonlabel;
        }
        public ModificationKey GetMods(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            SearchEnginePeptide p = peptides[index][0];
            // Builds the key from the non-label modification counts of the top peptide, measured
            // against its sequence.
            var d = p.Modifications.CountNonlabels(p.Sequence);
            return new ModificationKey(d);
        }
        /// <summary>
        /// Loads the file lazily when scanNumbers is null. If the file does not exist, the field
        /// stays null and the getter throws.
        /// </summary>
        public int Count
        {
            get
            {
                if (scanNumbers == null)
                {
                    Read();
                }
                return scanNumbers.Length;
            }
        }

        public int[] ScanNumbers
        {
            get
            {
                if (scanNumbers == null)
                {
                    Read();
                }
                return scanNumbers;
            }
        }
        public byte[] Precursors
        {
            get
            {
                if (precursors == null)
                {
                    Read();
                }
                return precursors;
            }
        }
        public SearchEnginePeptide[][] Peptides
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
        public int[] Indices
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
        /// Write-only setter, so Read, Write and Exists can be pointed at another file without
        /// reloading.
        /// </summary>
        public string FilePath
        {
            set { filePath = value; }
        }

        public SearchEnginePeptide[] GetPeptidesAt(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            return peptides[index];
        }
        public double GetHighestScore(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            return peptides[index][0].Score;
        }
        /// <summary>
        /// Returns the top score minus the score of the first lower-ranked hit with a different
        /// sequence. Hits with the same sequence and other modifications are skipped. For example,
        /// sequences A, A, B with scores 50, 48 and 30 give 50 - 30 = 20. If every hit shares the
        /// top sequence, max2 stays 0 and the full top score is returned.
        /// </summary>
        public double GetDeltaScore(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            var p = peptides[index];
            double max = p[0].Score;
            string seq = p[0].Sequence;
            double max2 = 0;
            for (int i = 1; i < p.Length; i++)
            {
                if (!p[i].Sequence.Equals(seq))
                {
                    max2 = p[i].Score;
                    break;
                }
            }
            return max - max2;
        }
        public string GetBestSequence(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            return peptides[index][0].Sequence;
        }
        /// <summary>
        /// Checks only the top hit, using the protein set to decide whether that peptide comes from
        /// a forward protein sequence.
        /// </summary>
        public bool IsHighestScoringCorrect(int index, ProteinSet proteinSet)
        {
            SearchEnginePeptide p = GetPeptidesAt(index)[0];
            return p.IsForward(proteinSet);
        }
        /// <summary>
        /// Reads the layout that Write produces: an Int32 count, then, for each entry, the scan
        /// number, the index, the peptide count and the serialized peptides, followed by the
        /// fixed-modification count and its UInt16 values. If the file is missing, the method
        /// returns and leaves every array unchanged.
        /// </summary>
        public void Read()
        {
            if (!File.Exists(filePath))
            {
                return;
            }
            using (var br = FileUtils.GetBinaryReader(filePath))
            {
                int count = br.ReadInt32();
                scanNumbers = new int[count];
                // The file holds no precursor slots, so they are all set to zero here.
                precursors = new byte[count];
                indices = new int[count];
                peptides = new SearchEnginePeptide[count][];
                FixedModifications = new ushort[count][];
                for (int i = 0; i < scanNumbers.Length; i++)
                {
                    scanNumbers[i] = br.ReadInt32();
                    indices[i] = br.ReadInt32();
                    int len = br.ReadInt32();
                    peptides[i] = new SearchEnginePeptide[len];
                    for (int j = 0; j < peptides[i].Length; j++)
                    {
                        peptides[i][j] = new SearchEnginePeptide(br);
                    }
                    len = br.ReadInt32();
                    FixedModifications[i] = new ushort[len];
                    for (int j = 0; j < FixedModifications[i].Length; j++)
                    {
                        FixedModifications[i][j] = br.ReadUInt16();
                    }
                }
                br.Close();
            }
        }
        /// <summary>
        /// Deletes any existing file first and then rewrites it. The arrays must already be loaded,
        /// because this method never calls Read. The field order here must match Read exactly.
        /// </summary>
        public void Write()
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            using (var bw = FileUtils.GetBinaryWriter(filePath))
            {
                bw.Write(scanNumbers.Length);
                for (int i = 0; i < scanNumbers.Length; i++)
                {
                    bw.Write(scanNumbers[i]);
                    bw.Write(indices[i]);
                    bw.Write(peptides[i].Length);
                    for (int j = 0; j < peptides[i].Length; j++)
                    {
                        peptides[i][j].Write(bw);
                    }
                    bw.Write(FixedModifications[i].Length);
                    for (int j = 0; j < FixedModifications[i].Length; j++)
                    {
                        bw.Write(FixedModifications[i][j]);
                    }
                }
                bw.Flush();
                bw.Close();
            }
        }
        /// <summary>
        /// Replaces only the peptide lists. The other arrays keep their lengths, so peptidesIn must
        /// align with them.
        /// </summary>
        public void SetData(SearchEnginePeptide[][] peptidesIn)
        {
            peptides = peptidesIn;
        }
        /// <summary>
        /// Replaces all parallel arrays at once. Precursor slots are reset to zero because none are
        /// passed in.
        /// </summary>
        public void SetData(SearchEnginePeptide[][] peptidesIn, int[] indexIn, int[] scanNumbersIn, ushort[][] fixedModificationsIn)
        {
            peptides = peptidesIn;
            indices = indexIn;
            scanNumbers = scanNumbersIn;
            precursors = new byte[scanNumbersIn.Length];
            FixedModifications = fixedModificationsIn;
        }

        /// <summary>
        /// Keeps only the entries at the given positions, applying the same selection to all five
        /// arrays so they stay aligned. It does not call Read first. If indi is not ascending, the
        /// index order that ContainsIndex depends on is lost.
        /// </summary>
        public void Extract(int[] indi)
        {
            scanNumbers = ArrayUtils.SubArray(scanNumbers, indi);
            precursors = ArrayUtils.SubArray(precursors, indi);
            indices = ArrayUtils.SubArray(indices, indi);
            peptides = ArrayUtils.SubArray(peptides, indi);
            FixedModifications = ArrayUtils.SubArray(FixedModifications, indi);
        }
        /// <summary>
        /// Collects, for each protein name, the set of best-hit sequences that pass the score and
        /// delta-score thresholds after rescoring against the MS/MS spectrum.
        /// </summary>
        public void FillProteinToPepTable(Dictionary<string, HashSet<string>> protIdToPepSeqs, ProteinSet proteinSet,
            MaxQuantParams mqpar, MsmsData msmsData, GroupParams param)
        {
            if (peptides == null)
            {
                Read();
            }
            for (int i = 0; i < peptides.Length; i++)
            {
                SearchEnginePeptide[] isos = peptides[i];
                SearchEnginePeptide p = isos[0];
                int[] protIndices = p.ProteinIndex;
                // Entries whose top sequence fails the digestion check are skipped before any
                // spectrum is fetched.
                if (!DigestionUtil.ValidPeptide(p.Sequence))
                {
                    continue;
                }
                string sequence = p.Sequence;
                int scanNum = scanNumbers[i];
                if (DigestionUtil.ValidPeptide(sequence))
                {
                    var enzymes = Tables.ToEnzymes(param.enzymes);
                    EnzymeMode mode = param.enzymeMode;
                    string type;
                    string msmsName;
                    double[] massArray;
                    float[] intensityArray;
                    msmsData.GetSpectrumFromScanNumber(scanNum, out massArray, out intensityArray, out msmsName, out type);
                    // A null fragmentation type means the spectrum for this scan was not found, so
                    // the entry is skipped.
                    if (type == null)
                    {
                        continue;
                    }
                    // Only the true modifications decide whether the modified or unmodified
                    // thresholds apply. For example, a top hit with no true modifications is
                    // tested against minScoreUnmodifiedPeptides and
                    // minDeltaScoreUnmodifiedPeptides.
                    PeptideModificationState modi = p.Modifications.GetTrueModifications();
                    // The fragment settings are chosen by the spectrum's name, so tolerance, top-x
                    // and loss options follow the spectrum type of each scan.
                    FragmentSpectrumSettings fsp = mqpar.msmsParams[msmsName];
                    FragmentationType fragType = FragmentationType.FromName(type);
                    double andromedaScore = Identifications.CalcAndromedaScore(p, fsp.Tolerance.Value, fsp.Unit, fsp.Topx,
                        mqpar.topxWindow, mqpar.fixedModifications, massArray, intensityArray, fragType, fsp.HigherCharges,
                        fsp.IncludeWater, fsp.IncludeAmmonia, fsp.DependentLosses, fixedModifications[i], enzymes, mode);
                    double deltaScore = Identifications.CalcDeltaScore(isos, sequence, andromedaScore, fsp.Tolerance.Value,
                        fsp.Unit, fsp.Topx, mqpar.topxWindow, mqpar.fixedModifications, massArray, intensityArray,
                        fragType, fsp.HigherCharges, fsp.IncludeWater, fsp.IncludeAmmonia, fsp.DependentLosses,
                        fixedModifications[i], enzymes, mode);
                    if (andromedaScore < (modi.Count == 0 ? mqpar.minScoreUnmodifiedPeptides : mqpar.minScoreModifiedPeptides))
                    {
                        continue;
                    }
                    if (deltaScore < (modi.Count == 0 ? mqpar.minDeltaScoreUnmodifiedPeptides : mqpar.minDeltaScoreModifiedPeptides))
                    {
                        continue;
                    }
                    // Adds the sequence once under each protein the top hit maps to, and creates
                    // the protein's set on first use.
                    foreach (int j in protIndices)
                    {
                        string name = proteinSet.GetName(j);
                        if (!protIdToPepSeqs.ContainsKey(name))
                        {
                            protIdToPepSeqs.Add(name, new HashSet<string>());
                        }
                        string seq = p.Sequence;
                        if (!protIdToPepSeqs[name].Contains(seq))
                        {
                            protIdToPepSeqs[name].Add(seq);
                        }
                    }
                }
            }
        }
        public bool Exists()
        {
            return File.Exists(filePath);
        }

        /// <summary>
        /// For each query, collects precursor and scan metadata, builds and scores an MsmsHit, and
        /// attaches it to the matching identified peptide when the hit is a valid match.
        /// </summary>
        public void ProcessPeptides(MaxQuantParams mqpar, int fileIndex, 
            Dictionary<string, int> proteinIdToGroupIndex, PeakListLayer peakList, RawFileLayer rf,
            MsmsData msmsData, IdentifiedPeptide[] identifiedPeptides, string[] peptideSequences,
            ReQuantResult reQuantResult, ProteinSet proteinSet)
        {
            if (peptides == null)
            {
                Read();
            }
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            var enzymes = Tables.ToEnzymes(param.enzymes);
            EnzymeMode mode = param.enzymeMode;
            double[][] ms2MonoMz = rf.Ms2MonoisotopicMz;
            // Loads the file lazily first, because the loop reads the peptides, scan numbers and
            // precursors.
            for (int query = 0; query < peptides.Length; query++)
            {
                SearchEnginePeptide[] isos = peptides[query];
                int scanNumber = this.scanNumbers[query];
                byte precursor = this.precursors[query];
                // A negative result means the scan has no MS2 entry in the raw file layer. In that
                // case the metadata below keeps its NaN or -1 defaults, and the hit is still
                // built.
                int i2 = rf.GetMs2IndexFromScanNumber(scanNumber);
                int evIndex = -1;
                double parentMass = double.NaN;
                bool isMultiplexed = false;
                double monoMz = double.NaN;
                float retTime = float.NaN;
                float ms2MixtureB = float.NaN;
                float intensityFractionWindow = float.NaN;
                float intensityFractionTotal = float.NaN;
                float basePeakFraction = float.NaN;
                float inverseK0 = float.NaN;
                float maxRt = float.NaN;
                float pif = float.NaN;
                int monoMeasured = -1;
                int monoiCharge = -1;
                if (i2 >= 0)
                {
                    evIndex = rf.GetScanEventNumberForMs2Ind(i2);
                    // The precursor slot selects among the several precursors a multiplexed MS2
                    // scan can have. isMultiplexed is set when the scan has more than one
                    // precursor.
                    parentMass = rf.GetMs2ParentMz(i2)[precursor];
                    isMultiplexed = rf.GetPrecursorCount(i2) > 1;
                    monoMz = ms2MonoMz[i2][precursor];
                    retTime = rf.GetMs2Time(i2);
                    ms2MixtureB = rf.Ms2MixtureB[i2];
                    intensityFractionWindow = peakList.GetMs2ParentIntensityFractionWindow(i2, precursor);
                    intensityFractionTotal = peakList.GetMs2ParentIntensityFractionTotal(i2, precursor);
                    basePeakFraction = peakList.GetMs2ParentBasePeakFraction(i2, precursor);
                    peakList.GetMs2PrecursorData(i2, precursor, out monoMeasured, out pif, out inverseK0, out monoiCharge, out maxRt);
                }
                Multiplet multiplet = peakList.GetMultiplet(indices[query]);
                string msmsName;
                string type;
                double[] massArray;
                float[] intensityArray;
                msmsData.GetSpectrumFromScanNumber(scanNumber, out massArray, out intensityArray, out msmsName, out type);
                // No spectrum name means no spectrum was found for this scan, so the query is
                // skipped before the settings lookup.
                if (msmsName == null)
                {
                    continue;
                }
                FragmentSpectrumSettings fsp = mqpar.msmsParams[msmsName];
                FragmentationType fragType = FragmentationType.FromName(type);
                MassAnalyzer analyzer = MassAnalyzer.FromName(msmsName);
                MsmsHit msmsHit = new MsmsHit(isos, scanNumber, precursor, evIndex, fileIndex, QueryType.msms, -1, retTime,
                    ms2MixtureB, parentMass, monoMz, FixedModifications[query], param.multiplicity, param.labels,
                    fragType.Index, analyzer.Index, intensityFractionWindow, intensityFractionTotal, basePeakFraction,
                    monoMeasured, pif, inverseK0, monoiCharge, maxRt, isMultiplexed, i2);
                msmsHit.CalcAndromedaScore(fsp.Tolerance.Value, fsp.Unit, fsp.Topx,
                    mqpar.topxWindow, mqpar.fixedModifications, massArray, intensityArray,
                    fragType, fsp.HigherCharges, fsp.IncludeWater, fsp.IncludeAmmonia, fsp.DependentLosses,
                    enzymes, mode);
                // Binary search requires peptideSequences to be sorted in the same string order
                // that Array.BinarySearch uses. Top sequences not found in it are skipped.
                int ind = System.Array.BinarySearch(peptideSequences, isos[0].Sequence);
                if (ind < 0)
                {
                    continue;
                }
                if (Identifications.ValidMatch(msmsHit, mqpar))
                {
                    // Collects the distinct group indices of the top hit's proteins, ignoring
                    // proteins that have no group.
                    HashSet<int> groupIndices = new HashSet<int>();
                    foreach (int i in isos[0].ProteinIndex)
                    {
                        string name = proteinSet.GetName(i);
                        if (!proteinIdToGroupIndex.ContainsKey(name))
                        {
                            continue;
                        }
                        int ind2 = proteinIdToGroupIndex[name];
                        if (!groupIndices.Contains(ind2))
                        {
                            groupIndices.Add(ind2);
                        }
                    }
                    // Set when the top hit maps to exactly one protein. The group flag below is
                    // set when it maps to exactly one group. Both flags are overwritten on each
                    // hit added to the same peptide, so the last processed hit wins.
                    bool uniqueProtein = isos[0].ProteinIndex.Length == 1;
                    bool uniqueGroup = groupIndices.Count == 1;
                    identifiedPeptides[ind].AddSecondPeptideHit(msmsHit, isos, fileIndex, indices[query], multiplet,
                        peakList);
                    identifiedPeptides[ind].UniqueProtein = uniqueProtein;
                    identifiedPeptides[ind].UniqueGroup = uniqueGroup;
                }
            }
        }
        /// <summary>
        /// Releases references only and does not dispose the peptides. Every inner peptide array
        /// must be non-null. After this call filePath is null, so a later lazy Read finds no file
        /// and the arrays stay null.
        /// </summary>
        public void Dispose()
        {
            filePath = null;
            scanNumbers = null;
            precursors = null;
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
            if (FixedModifications != null)
            {
                for (int i = 0; i < FixedModifications.Length; i++)
                {
                    FixedModifications[i] = null;
                }
            }
            FixedModifications = null;
        }
        /// <summary>
        /// Like Dispose, but it also calls Dispose on each peptide and tolerates null inner arrays
        /// and null elements.
        /// </summary>
        public void DeepDispose()
        {
            filePath = null;
            scanNumbers = null;
            precursors = null;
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
            if (FixedModifications != null)
            {
                for (int i = 0; i < FixedModifications.Length; i++)
                {
                    FixedModifications[i] = null;
                }
                FixedModifications = null;
            }
        }
        /// <summary>
        /// Replaces a hit list without loading the file. The new array should be non-empty and
        /// sorted by descending score, because other methods read [0] as the best hit.
        /// </summary>
        public void SetPeptidesAt(int i, SearchEnginePeptide[] peps)
        {
            peptides[i] = peps;
        }
        
        /// <summary>
        /// Reads the other instance's fields directly, so both instances must already be loaded.
        /// Entries are concatenated, reordered by query index and reduced. For example, if this
        /// instance holds index 5 with a top score of 40 and the other holds index 5 with 55, only
        /// the entry from the other instance remains.
        /// </summary>
        public void Merge(IdentificationsSp other)
        {
            scanNumbers = ArrayUtils.Concat(scanNumbers, other.scanNumbers);
            precursors = ArrayUtils.Concat(precursors, other.precursors);
            peptides = ArrayUtils.Concat(peptides, other.peptides);
            indices = ArrayUtils.Concat(indices, other.indices);
            FixedModifications = ArrayUtils.Concat(FixedModifications, other.FixedModifications);
            int[] o = ArrayUtils.Order(indices);
            scanNumbers = ArrayUtils.SubArray(scanNumbers, o);
            precursors = ArrayUtils.SubArray(precursors, o);
            peptides = ArrayUtils.SubArray(peptides, o);
            indices = ArrayUtils.SubArray(indices, o);
            FixedModifications = ArrayUtils.SubArray(FixedModifications, o);
            Reduce(indices, scanNumbers, precursors, peptides, FixedModifications, out this.indices, out scanNumbers, out precursors, out peptides, out fixedModifications);
        }
        
        /// <summary>
        /// Collapses runs of equal indices into one entry, keeping the entry whose top peptide
        /// scores highest. Only adjacent equal indices are merged, so the input must be sorted by
        /// index. A later entry replaces the kept one only if its score is strictly higher, so ties
        /// keep the first. For example, indices 3, 3, 7 with top scores 20, 25, 10 reduce to
        /// indices 3, 7 with scores 25, 10. Empty input gives empty arrays, and every peptide array
        /// must be non-empty.
        /// </summary>
        private static void Reduce(IList<int> indices1, IList<int> scanNumbers1, IList<byte> precursors1, IList<SearchEnginePeptide[]> peptides1, IList<ushort[]> fixedModifications1, out int[] indices2, out int[] scanNumbers2, out byte[] precursors2, out SearchEnginePeptide[][] peptides2, out ushort[][] fixedModifications2)
        {
            if (indices1.Count == 0)
            {
                indices2 = new int[0];
                scanNumbers2 = new int[0];
                precursors2 = new byte[0];
                peptides2 = new SearchEnginePeptide[0][];
                fixedModifications2 = new ushort[0][];
            }
            else
            {
                var ind2 = new List<int>();
                var sn2 = new List<int>();
                var pre2 = new List<byte>();
                var p = new List<SearchEnginePeptide[]>();
                var fm = new List<ushort[]>();
                ind2.Add(indices1[0]);
                sn2.Add(scanNumbers1[0]);
                pre2.Add(precursors1[0]);
                p.Add(peptides1[0]);
                fm.Add(fixedModifications1[0]);
                for (int i = 1; i < indices1.Count; i++)
                {
                    // Compares with the last kept index, which equals the previous input index
                    // because entries are only added or replaced at the end.
                    if (indices1[i] == ind2[ind2.Count - 1])
                    {
                        if (p[p.Count - 1][0].Score < peptides1[i][0].Score)
                        {
                            p[p.Count - 1] = peptides1[i];
                            ind2[ind2.Count - 1] = indices1[i];
                            sn2[sn2.Count - 1] = scanNumbers1[i];
                            pre2[pre2.Count - 1] = precursors1[i];
                            fm[fm.Count - 1] = fixedModifications1[i];
                        }
                    }
                    else
                    {
                        p.Add(peptides1[i]);
                        ind2.Add(indices1[i]);
                        sn2.Add(scanNumbers1[i]);
                        pre2.Add(precursors1[i]);
                        fm.Add(fixedModifications1[i]);
                    }
                }
                indices2 = ind2.ToArray();
                peptides2 = p.ToArray();
                scanNumbers2 = sn2.ToArray();
                precursors2 = pre2.ToArray();
                fixedModifications2 = fm.ToArray();
            }
        }
        /// <summary>
        /// Adds each query's best-hit sequence to the set, so repeated sequences appear once.
        /// </summary>
        public void AddSequences(HashSet<string> x)
        {
            if (peptides == null)
            {
                Read();
            }
            foreach (SearchEnginePeptide[] isos in peptides)
            {
                x.Add(isos[0].Sequence);
            }
        }

        /// <summary>
        /// Uses binary search, so the result is valid only while the indices are in ascending
        /// order, as the constructor and Merge leave them. The Indices getter loads the file first
        /// if it is not yet loaded.
        /// </summary>
        public bool ContainsIndex(int ind)
        {
            return System.Array.BinarySearch(Indices, ind) >= 0;
        }
    }
}
