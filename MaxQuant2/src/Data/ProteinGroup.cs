/*
 * Builds a protein group from a temporary one, maps its peptide sequences to positions in a sorted
 * global list, and orders its proteins by peptide count, longer sequences first among ties.
 * Reverse and contaminant flags, name lists, headers and majority ids filter proteins through
 * IncludeProtein, which compares each count with the leader's, so they rely on that order.
 * Evidence getters turn peptide ids into evidence filtered by quantification mode, razor flags,
 * modification rules and optionally raw files, feeding ratio, intensity, iBAQ and reporter
 * calculations. SetRazorPeptide marks razor peptides before CountPeptides fills razor and unique
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BasicLib.Util;
using MaxQuant2.Evidence;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Mol;
using MaxQuant2.ProteinTasks;
using MaxQuant2.Basic;
using System.IO;
using Utils.Num.Test;
using MsLib.Decoy;

namespace MaxQuant2.Data
{
    /// <summary>
    /// A group of proteins that share identified peptides. Per-protein arrays (ProteinIds,
    /// ProteinAnnotations and the three PeptideCounts arrays) are parallel and must be reordered
    /// together. PeptideIds and RazorPeptide are parallel too.
    /// </summary>
    public class ProteinGroup
    {
        /// <summary>
        /// One array of site ids per modification index. The outer length is fixed when the group
        /// is built or read, and SetSiteIds only replaces inner arrays. HasSite, GetSiteIds,
        /// GetSitePositions and Write all read it.
        /// </summary>
        private readonly int[][] siteIds;

        /// <summary>
        /// Parallel to ProteinIds. For an id that is missing from the annotation dictionary, the
        /// constructor puts in a new annotation built from the id and an empty string, so no slot
        /// is left null.
        /// </summary>
        public ProteinAnnotation[] ProteinAnnotations { get; set; }
        public string[] ProteinIds { get; set; }
        /// <summary>
        /// For each protein, the number of the group's peptide sequences found in that protein's
        /// digest. It is filled by the constructor and kept in descending order, which
        /// IncludeProtein needs.
        /// </summary>
        public int[] PeptideCountsAll { get; set; }
        /// <summary>
        /// Filled only by CountPeptides from the razor flags, so it stays all zero until
        /// CountPeptides runs.
        /// </summary>
        public int[] PeptideCountsRazor { get; set; }
        /// <summary>
        /// Filled only by CountPeptides from each peptide's UniqueGroup flag. It is zero after
        /// construction.
        /// </summary>
        public int[] PeptideCountsUnique { get; set; }
        /// <summary>
        /// Positions in the sorted global sequence list given to the constructor. The same values
        /// serve as keys into peptideMap and as arguments to CombinedData.GetPeptideAt.
        /// </summary>
        public int[] PeptideIds { get; set; }
        /// <summary>
        /// One flag per entry of PeptideIds, matched by position. SetRazorPeptide sets flags and
        /// EmptyRazors clears them all.
        /// </summary>
        internal bool[] RazorPeptide { get; set; }
        /// <summary>
        /// The constructor from a temporary group leaves this false. This class only reads it from
        /// and writes it to the binary stream.
        /// </summary>
        public bool SavedBySite { get; set; }
        /// <summary>
        /// Computed by CalcDecoy once the proteins are sorted, or read back from the stream.
        /// </summary>
        public bool IsReverse { get; set; }
        /// <summary>
        /// True when any majority protein in the protein set is flagged as a contaminant.
        /// </summary>
        public bool IsContaminant { get; set; }

        /// <summary>
        /// Every protein id must be found in proteinSet, because Get is called on each one for its
        /// length, its digest and its decoy and contaminant flags. nmod sets how many modification
        /// site lists the group holds.
        /// </summary>
        public ProteinGroup(TmpProteinGroup x, string[] allPeptideSequences, MaxQuantParams mqpar,
            IDictionary<string, ProteinAnnotation> annotations, int nmod, ProteinSet proteinSet)
        {
            ProteinIds = x.ProteinIds;

            // Annotations are looked up before any sorting, so they start in the incoming id order
            // and are then moved with the ids by the same permutations.
            ProteinAnnotations = new ProteinAnnotation[ProteinIds.Length];
            for (int i = 0; i < ProteinIds.Length; i++)
            {
                var proteinId = ProteinIds[i];
                ProteinAnnotations[i] = annotations.ContainsKey(proteinId)
                    ? annotations[proteinId]
                    : new ProteinAnnotation(proteinId, "");
            }

            // PeptideIds keeps the order of x.PeptideSequences. Only proteins are ever reordered,
            // never peptides, which keeps positions in RazorPeptide aligned with PeptideIds.
            PeptideIds = new int[x.PeptideSequences.Length];
            for (int i = 0; i < PeptideIds.Length; i++)
            {
                // BinarySearch requires allPeptideSequences to be sorted with the default string
                // comparer. The index it finds becomes the peptide id.
                var ind = Array.BinarySearch(allPeptideSequences, x.PeptideSequences[i]);
                // Every peptide of the group must appear in the global list. A missing one aborts
                // construction rather than producing a negative id.
                if (ind < 0) throw new Exception("Peptide sequence is not contained.");
                PeptideIds[i] = ind;
            }
            // All razor flags start false. They are set later by SetRazorPeptide.
            RazorPeptide = new bool[PeptideIds.Length];

            // Starts with one empty site list per modification, so HasSite, Write and GetSiteIds
            // work before SetSiteIds is ever called.
            siteIds = new int[nmod][];
            for (int i = 0; i < nmod; i++)
            {
                siteIds[i] = new int[0];
            }

            //sort to put canonical protein to front
            var lengths = new int[ProteinIds.Length];
            for (int i = 0; i < lengths.Length; i++)
            {
                // Lengths are negated so that an ascending order puts the longest sequence first.
                lengths[i] = -proteinSet.Get(ProteinIds[i]).Length;
            }
            // This length sort runs before the count sort so that proteins with equal peptide
            // counts keep a longer-first order, provided the sort by counts below preserves order
            // among equal keys.
            var o = ArrayUtils.Order(lengths);
            // The same permutation is applied to ids and annotations so they stay parallel. The
            // lengths array is not used after this point, so it is not reordered.
            ProteinIds = ArrayUtils.SubArray(ProteinIds, o);
            ProteinAnnotations = ArrayUtils.SubArray(ProteinAnnotations, o);

            // These are the group's raw sequences, not ids. Matching against each digest below is
            // by exact string equality.
            var allPeptides = x.PeptideSequences;

            // The count arrays are created after the length sort, so position j already refers to
            // the reordered protein j.
            PeptideCountsAll = new int[ProteinIds.Length];
            PeptideCountsRazor = new int[ProteinIds.Length];
            PeptideCountsUnique = new int[ProteinIds.Length];

            for (int j = 0; j < ProteinIds.Length; j++)
            {
                var peptideId = ProteinIds[j];
                var protein = proteinSet.Get(peptideId);
                // The group's peptides are matched against an in-silico digest of each protein,
                // using the same enzyme settings as the search.
                var seen = GetAllPeptides(protein, mqpar);
                // Each entry of the group's sequence list adds at most one to the protein's count.
                // For example, with group peptides A, B and C and a digest yielding A and C, the
                // count is 2.
                foreach (var s in allPeptides)
                {
                    if (seen.Contains(s)) PeptideCountsAll[j]++;
                }
            }

            // Orders by all-peptide count, then reverses the order so the protein with the most
            // peptides comes first. Equal counts are taken last index first, so that after the
            // reversal they keep the longer-first order. IncludeProtein and CalcDecoy depend on
            // this order.
            var order = Enumerable.Range(0, PeptideCountsAll.Length).OrderBy(i => PeptideCountsAll[i])
                .ThenByDescending(i => i).ToArray();
            // Example: all-peptide counts [3, 5, 3] at indices 0, 1, 2. OrderBy with the
            // descending index tie-break gives [2, 0, 1], and the reversal gives [1, 0, 2]. The
            // 5-peptide protein leads, and the tied proteins keep their earlier longer-first order
            // of 0 before 2.
            ArrayUtils.Revert(order);
            ProteinIds = ArrayUtils.SubArray(ProteinIds, order);
            // PeptideCountsAll is reordered together with the ids. The razor and unique counts are
            // still all zero here, so they need no reordering until CountPeptides fills them.
            PeptideCountsAll = ArrayUtils.SubArray(PeptideCountsAll, order);
            ProteinAnnotations = ArrayUtils.SubArray(ProteinAnnotations, order);
            // Must run after the sort, because IncludeProtein compares against
            // PeptideCountsAll[0].
            IsReverse = CalcDecoy(proteinSet);

            // Runs over every protein, but IncludeProtein lets only those with at least half the
            // leader's count through.
            for (int j = 0; j < ProteinIds.Length; j++)
            {
                if (!IncludeProtein(j)) continue;
                // Only majority proteins can mark the group as a contaminant. The loop stops at
                // the first contaminant found.
                if (proteinSet.Get(ProteinIds[j]).Contaminant)
                {
                    this.IsContaminant = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Collects every distinct peptide from digesting the protein under each parameter group's
        /// enzyme settings, or only of the groups that use the given enzymes. Decoy peptides are
        /// passed through the decoy strategy first, so they compare against the stored sequences.
        /// </summary>
        public static HashSet<string> GetAllPeptides(Protein p, MaxQuantParams mqpar, IEnumerable<Enzyme> enzymes = null)
        {
            // The strategy may be null. In that case decoy peptides are stored exactly as the
            // digest produced them.
            var decoyStrategy = mqpar.GetDecoyStrategy();
            var allPeptides = new HashSet<string>();
            // Digest passes the peptide and three further values to the callback. Only the
            // sequence is used here, and repeats from different cleavage variants or parameter
            // groups collapse in the set.
            Action<string, bool, bool, int> action = (s, a1, a2, ind) =>
            {
                if (p.Decoy && decoyStrategy != null) s = decoyStrategy.ProcessPeptide(s);
                if (!allPeptides.Contains(s)) allPeptides.Add(s);
            };
            foreach (var group in mqpar.groups)
            {
                // When enzymes is given, a parameter group is digested only if its converted
                // enzyme list equals the given sequence element by element and in the same order.
                // If no group matches, the result is an empty set.
                if (enzymes != null && !Tables.ToEnzymes(group.enzymes).SequenceEqual(enzymes)) continue;
                // Specific digestion is given no practical length cap, while other enzyme modes
                // are capped by maxPeptideLengthForUnspecificSearch.
                p.Digest(group.enzymeMode, mqpar.minPepLen, group.enzymeMode != EnzymeMode.Specific ? mqpar.maxPeptideLengthForUnspecificSearch : 65535, group.maxMissedCleavages, Tables.ToEnzymes(group.enzymes), action);
            }
            // Callers test membership with Contains. The constructor builds PeptideCountsAll this
            // way, and CountPeptides builds the unique and razor counts.
            return allPeptides;
        }

        /// <summary>
        /// Like GetAllPeptides, but maps each peptide to the index the digest reported. When a
        /// peptide appears more than once, the first occurrence is kept.
        /// </summary>
        public static Dictionary<string, int> GetPeptideToIndex(Protein p, MaxQuantParams mqpar)
        {
            // Unlike GetAllPeptides, this method has no enzyme filter and digests under every
            // parameter group.
            var decoyStrategy = mqpar.GetDecoyStrategy();
            var allPeptides = new Dictionary<string, int>();
            Action<string, bool, bool, int> action = (s, a1, a2, ind) =>
            {
                if (p.Decoy && decoyStrategy != null) s = decoyStrategy.ProcessPeptide(s);
                // The first occurrence wins, so a sequence keeps the index from the earliest
                // parameter group and the earliest callback that reported it. The key is the
                // sequence after decoy processing.
                if (!allPeptides.ContainsKey(s)) allPeptides.Add(s, ind);
            };
            foreach (var group in mqpar.groups)
            {
                p.Digest(group.enzymeMode, mqpar.minPepLen, group.enzymeMode != EnzymeMode.Specific ? mqpar.maxPeptideLengthForUnspecificSearch : 65535, group.maxMissedCleavages, Tables.ToEnzymes(group.enzymes), action);
            }
            return allPeptides;
        }

        /// <summary>
        /// The group is reverse only when every majority protein is a decoy. One forward majority
        /// protein makes it forward.
        /// </summary>
        private bool CalcDecoy(ProteinSet proteinSet)
        {
            // Walks proteins in sorted order and skips non-majority ones. With no proteins the
            // loop body never runs, and the group counts as reverse.
            for (int i = 0; i < ProteinIds.Length; i++)
            {
                if (!IncludeProtein(i)) continue;
                if (!proteinSet.Get(ProteinIds[i]).Decoy) return false;
            }
            return true;
        }

        /// <summary>
        /// Uses multiplet evidence and only requantified isotope evidence from all raw files. Both
        /// are filtered in the same way as for ratios, then correlated against fraction numbers.
        /// </summary>
        public double GetRatioSliceCorrelation(CombinedData combinedData, bool normalized, int ind1, int ind2,
            MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var multi = GetMultipletEvidenceRestricted(combinedData, mqpar, peptideMap);
            var isosAll = GetQuantifiableIsotopeMsmsEvidenceRestricted(combinedData, mqpar, peptideMap);
            return GetRatioSliceCorrelation(multi, isosAll, ind1, ind2, normalized, mqpar);
        }
        /// <summary>
        /// Same as the overload above, but both evidence lists are limited to raw files in
        /// fileIndices.
        /// </summary>
        public double GetRatioSliceCorrelation(CombinedData combinedData, bool normalized, int ind1, int ind2,
            HashSet<int> fileIndices, MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var multi = GetMultipletEvidenceRestricted(combinedData, fileIndices, mqpar, peptideMap);
            var isosAll = GetQuantifiableIsotopeMsmsEvidenceRestricted(combinedData, fileIndices, mqpar, peptideMap);
            return GetRatioSliceCorrelation(multi, isosAll, ind1, ind2, normalized, mqpar);
        }

        /// <summary>
        /// Correlates the ratios from all evidence against the fraction number of each raw file.
        /// Files whose fraction is short.MaxValue are left out, as are NaN and infinite ratios.
        /// </summary>
        private static double GetRatioSliceCorrelation(IEnumerable<MultipletEvidence> multiEvidence,
            IEnumerable<IsotopeMsmsEvidence> isoEvidence, int ind1, int ind2, bool normalized, BasicParams mqpar)
        {
            // The two lists grow in step, so element k of each comes from the same evidence item
            // and forms one point of the correlation.
            var ratios = new List<double>();
            var fractions = new List<double>();
            foreach (var mse in multiEvidence)
            {
                // Fractions is indexed by raw file index, so every evidence item's RawFileIndex
                // must fall within the fraction array.
                var fraction = mqpar.Fractions[mse.RawFileIndex];
                if (fraction == short.MaxValue) continue;
                // The normalized flag chooses between the normalized and the raw ratio of channels
                // ind1 and ind2 for every item.
                var ratio = normalized ? mse.GetNormalizedRatio(ind1, ind2) : mse.GetRatio(ind1, ind2);
                if (double.IsNaN(ratio) || double.IsInfinity(ratio)) continue;
                // Negative ratios are clamped to zero before correlating.
                ratio = Math.Max(0, ratio);
                ratios.Add(ratio);
                fractions.Add(fraction);
            }
            // Isotope evidence goes through the same fraction, NaN and clamping rules as multiplet
            // evidence and adds to the same point lists.
            foreach (var ie in isoEvidence)
            {
                var fraction = mqpar.Fractions[ie.RawFileIndex];
                if (fraction == short.MaxValue) continue;
                var ratio = normalized ? ie.GetNormalizedRatio(ind1, ind2) : ie.GetRatio(ind1, ind2);
                if (double.IsNaN(ratio) || double.IsInfinity(ratio)) continue;
                ratio = Math.Max(0, ratio);
                ratios.Add(ratio);
                fractions.Add(fraction);
            }
            var x = ratios.ToArray();
            var y = fractions.ToArray();
            // Pearson correlation on the clamped ratio values themselves, not on ranks. Only r
            // from the test is returned; t and p are computed and dropped.
            var corr = ArrayUtils.Correlation(x, y);
            double r, t, p;
            PearsonCorrelationTest.Test(corr, x.Length, out r, out t, out p);
            return r;
        }

        /// <summary>
        /// Passes null for rawFileIndices, which makes the full overload use its all-files ratio
        /// path.
        /// </summary>
        public double GetSequenceRatioCorrelation(CombinedData combinedData, ProteinSet proteinSet, bool normalized, int ind1, int ind2,
            MaxQuantParams mqpar, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return GetSequenceRatioCorrelation(combinedData, proteinSet, normalized, null, ind1, ind2, mqpar, peptideMap);
        }

        /// <summary>
        /// Maps each peptide id of the group to its IdentifiedPeptide. Dictionary.Add throws if
        /// PeptideIds holds the same id twice. Most evidence, count and coverage methods below
        /// expect this kind of map as peptideMap.
        /// </summary>
        public Dictionary<int, IdentifiedPeptide> GetPeptideMap(IdentifiedPeptideList peptides)
        {
            var dict = new Dictionary<int, IdentifiedPeptide>();
            foreach (var ip in PeptideIds)
            {
                var isp = peptides.Get(ip);
                dict.Add(ip, isp);
            }
            return dict;
        }

        /// <summary>
        /// Spearman correlation between peptide ratio and the midpoint position of the peptide in
        /// the first forward protein. For example, a 10-residue peptide found at index 40 gives
        /// position 45.0.
        /// </summary>
        public double GetSequenceRatioCorrelation(CombinedData combinedData, ProteinSet proteinSet, bool normalized,
            HashSet<int> rawFileIndices, int ind1, int ind2, MaxQuantParams mqpar, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            // After the constructor's sort, this is the forward protein with the most peptides,
            // longest first among ties.
            var sequence = GetFirstForwardProteinSequence(proteinSet);
            // Returns 1 when no forward sequence exists, and also when fewer than 3 ratios are
            // usable.
            if (sequence == null) return 1;
            var list1 = new List<double>();
            var list2 = new List<double>();
            foreach (var pid in PeptideIds)
            {
                // peptideMap must hold every id in PeptideIds, otherwise the indexer throws
                // KeyNotFoundException.
                var peptide = peptideMap[pid];
                var sequence1 = peptide.Sequence;
                // Only the first occurrence of the peptide in the sequence is used for its
                // position.
                var ind = sequence.IndexOf(sequence1, StringComparison.InvariantCulture);
                // Peptides that do not occur in the chosen forward sequence are skipped, for
                // example ones found only in other proteins of the group.
                if (ind < 0) continue;
                int count;
                double ratio, normalizedRatio, dev;
                RatioEstimation re;
                // A null rawFileIndices selects the overload that estimates the ratio over all
                // files. Otherwise the ratio is limited to those files.
                if (rawFileIndices != null)
                {
                    peptide.GetRatio(combinedData, out ratio, out normalizedRatio, out count, out dev, rawFileIndices, ind1, ind2, mqpar, out re);
                }
                else
                {
                    peptide.GetRatio(combinedData, out ratio, out normalizedRatio, out count, out dev, ind1, ind2, mqpar, out re);
                }
                var ratio1 = normalized ? normalizedRatio : ratio;
                // Only NaN ratios are dropped here. Unlike the slice correlation, infinite values
                // are kept and negative values are not clamped.
                if (double.IsNaN(ratio1)) continue;
                list1.Add(ratio1);
                list2.Add(ind + sequence1.Length / 2.0);
            }
            if (list1.Count < 3) return 1;
            // Both lists are turned into ranks, and the Pearson correlation of the ranks is the
            // Spearman coefficient passed to the test. Only r is returned.
            var a = ArrayUtils.Rank(list1.ToArray());
            var b = ArrayUtils.Rank(list2.ToArray());
            var corr = ArrayUtils.Correlation(a, b);
            double r, t, p;
            SpearmanCorrelationTest.Test(corr, a.Length, out r, out t, out p);
            return r;
        }

        /// <summary>
        /// Reads fields in exactly the order Write emits them. Any change to one must be mirrored
        /// in the other.
        /// </summary>
        internal ProteinGroup(BinaryReader reader)
        {
            // The first count sizes all five per-protein arrays at once. If the stream ends early,
            // BinaryReader throws EndOfStreamException and the group is not built.
            var l = reader.ReadInt32();
            ProteinIds = new string[l];
            ProteinAnnotations = new ProteinAnnotation[l];
            PeptideCountsAll = new int[l];
            PeptideCountsRazor = new int[l];
            PeptideCountsUnique = new int[l];
            for (int i = 0; i < l; i++)
            {
                ProteinIds[i] = FileUtils.ReadString(reader);
                ProteinAnnotations[i] = new ProteinAnnotation(reader);
                PeptideCountsAll[i] = reader.ReadInt32();
                PeptideCountsRazor[i] = reader.ReadInt32();
                PeptideCountsUnique[i] = reader.ReadInt32();
            }
            // The peptide count sizes both PeptideIds and RazorPeptide, and each entry is read as
            // an id followed by its razor flag.
            l = reader.ReadInt32();
            PeptideIds = new int[l];
            RazorPeptide = new bool[l];
            for (int i = 0; i < l; i++)
            {
                PeptideIds[i] = reader.ReadInt32();
                RazorPeptide[i] = reader.ReadBoolean();
            }

            // The number of site lists comes from the stream rather than from a modification
            // count, so it always matches what Write recorded.
            var lm = reader.ReadInt32();
            siteIds = new int[lm][];
            for (int j = 0; j < lm; j++)
            {
                var k = reader.ReadInt32();
                siteIds[j] = new int[k];
                for (int i = 0; i < k; i++)
                {
                    siteIds[j][i] = reader.ReadInt32();
                }
            }
            SavedBySite = reader.ReadBoolean();

            // The stored reverse and contaminant flags are taken as they are and not recomputed,
            // because this constructor has no protein set.
            IsReverse = reader.ReadBoolean();
            IsContaminant = reader.ReadBoolean();
        }

        /// <summary>
        /// Builds a header-like line: a greater-than sign and the id, plus a comma and the protein
        /// name when the annotation has one. For example, id P1 with name Actin gives &gt;P1,
        /// Actin. index must be a valid protein position.
        /// </summary>
        public string GetMarkup(int index)
        {
            var sb = new StringBuilder();
            sb.Append(">"+ProteinIds[index]);
            var annotation = ProteinAnnotations[index];
            if (annotation.HasProteinNames)
            {
                sb.Append(", " + annotation.ProteinName);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The first protein always qualifies, since 2*n &gt;= n for any non-negative count.
        /// </summary>
        private bool IncludeProtein(int index)
        {
            // A protein counts as a majority member when it has at least half the peptides of the
            // first protein. For example, with a leader of 9 peptides, a protein with 5 qualifies
            // (10 >= 9) and one with 4 does not (8 < 9). This relies on PeptideCountsAll being
            // sorted in descending order, so index 0 is the maximum.
            return 2 * PeptideCountsAll[index] >= PeptideCountsAll[0];
        }

        /// <summary>
        /// Returns FASTA headers of the majority proteins in group order. Null annotations are
        /// skipped, so the result can be shorter than MajorityProteinIds.
        /// </summary>
        public string[] FastaHeaders
        {
            get
            {
                var list = new List<string>();
                for (int i = 0; i < ProteinAnnotations.Length; i++)
                {
                    if (!IncludeProtein(i)) continue;
                    if (ProteinAnnotations[i] == null) continue;
                    list.Add(ProteinAnnotations[i].FastaHeader);
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Ids of the proteins that pass IncludeProtein, in sorted order. For a non-empty group the
        /// leader is always first.
        /// </summary>
        public string[] MajorityProteinIds
        {
            get
            {
                var list = new List<string>();
                for (int i = 0; i < ProteinIds.Length; i++)
                {
                    if (!IncludeProtein(i)) continue;
                    list.Add(ProteinIds[i]);
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Distinct protein names of the majority proteins in first-seen order. The HashSet only
        /// detects repeats, while the list keeps the order.
        /// </summary>
        public string[] ProteinNames
        {
            get
            {
                var list = new HashSet<string>();
                var list1 = new List<string>();
                for (int i = 0; i < ProteinAnnotations.Length; i++)
                {
                    if (ProteinAnnotations[i] == null) continue;
                    if (!IncludeProtein(i)) continue;
                    if (!ProteinAnnotations[i].HasProteinNames) continue;
                    var name = ProteinAnnotations[i].ProteinName;
                    if (list.Contains(name)) continue;
                    list.Add(name);
                    list1.Add(name);
                }
                return list1.ToArray();
            }
        }

        /// <summary>
        /// Distinct gene names of the majority proteins, built the same way as ProteinNames:
        /// first-seen order, with repeats and missing names skipped.
        /// </summary>
        public string[] GeneNames
        {
            get
            {
                var list = new HashSet<string>();
                var list1 = new List<string>();
                for (int i = 0; i < ProteinAnnotations.Length; i++)
                {
                    if (ProteinAnnotations[i] == null) continue;
                    if (!IncludeProtein(i)) continue;
                    if (!ProteinAnnotations[i].HasGeneNames) continue;
                    var name = ProteinAnnotations[i].GeneName;
                    if (list.Contains(name)) continue;
                    list.Add(name);
                    list1.Add(name);
                }
                return list1.ToArray();
            }
        }

        /// <summary>
        /// Returns the name of the first majority protein in group order that has one, or an empty
        /// string when none does.
        /// </summary>
        public string ProteinName
        {
            get
            {
                for (int i = 0; i < ProteinAnnotations.Length; i++)
                {
                    if (ProteinAnnotations[i] == null) continue;
                    if (!IncludeProtein(i)) continue;
                    if (!ProteinAnnotations[i].HasProteinNames) continue;
                    return ProteinAnnotations[i].ProteinName;
                }
                return "";
            }
        }

        /// <summary>
        /// Returns the gene name of the first majority protein in group order that has one, or an
        /// empty string.
        /// </summary>
        public string GeneName
        {
            get
            {
                for (int i = 0; i < ProteinAnnotations.Length; i++)
                {
                    if (ProteinAnnotations[i] == null) continue;
                    if (!IncludeProtein(i)) continue;
                    if (!ProteinAnnotations[i].HasGeneNames) continue;
                    return ProteinAnnotations[i].GeneName;
                }
                return "";
            }
        }

        /// <summary>
        /// Unlike the name lists above, these three flags look at every protein in the group, not
        /// only the majority ones.
        /// </summary>
        internal bool HasKnownMods
        {
            get
            {
                foreach (var pa in ProteinAnnotations)
                {
                    if (pa == null) continue;
                    if (pa.HasKnownMods) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// True as soon as any non-null annotation has protein names, whatever the protein's
        /// peptide count.
        /// </summary>
        internal bool HasProteinNames
        {
            get
            {
                foreach (var pa in ProteinAnnotations)
                {
                    if (pa == null) continue;
                    if (pa.HasProteinNames) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// True as soon as any non-null annotation has gene names. It checks all proteins, not only
        /// the majority ones.
        /// </summary>
        internal bool HasGeneNames
        {
            get
            {
                for (var index = 0; index < ProteinAnnotations.Length; index++)
                {
                    var pa = ProteinAnnotations[index];
                    if (pa == null) continue;
                    if (pa.HasGeneNames) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Binary layout: protein count, then for each protein its id, annotation and
        /// all/razor/unique counts; then peptide count, then id and razor flag pairs; then the site
        /// lists, each with its length first; then the SavedBySite, IsReverse and IsContaminant
        /// flags.
        /// </summary>
        internal void Write(BinaryWriter writer)
        {
            // The binary reading constructor reads these fields back in exactly this order, so any
            // change here must also be made there.
            writer.Write(ProteinIds.Length);
            for (int i = 0; i < ProteinIds.Length; i++)
            {
                FileUtils.WriteString(ProteinIds[i], writer);
                // Annotations must be non-null here. The constructor always fills every slot.
                ProteinAnnotations[i].Write(writer);
                writer.Write(PeptideCountsAll[i]);
                writer.Write(PeptideCountsRazor[i]);
                writer.Write(PeptideCountsUnique[i]);
            }

            writer.Write(PeptideIds.Length);
            for (int i = 0; i < PeptideIds.Length; i++)
            {
                writer.Write(PeptideIds[i]);
                writer.Write(RazorPeptide[i]);
            }

            // Each site list is written with its own length, so the reader can rebuild lists of
            // different sizes, including empty ones.
            writer.Write(siteIds.Length);
            foreach (var ids in siteIds)
            {
                writer.Write(ids.Length);
                foreach (var id in ids)
                {
                    writer.Write(id);
                }
            }
            writer.Write(SavedBySite);
            writer.Write(IsReverse);
            writer.Write(IsContaminant);
        }

        /// <summary>
        /// The group error probability is the product of its peptide error probabilities. An empty
        /// group yields 1.0, and many small values can underflow to 0.
        /// </summary>
        public double GetPep(CombinedData cData)
        {
            // Starts at 1, so each factor below 1 lowers the product. For example, peptides with
            // values 0.1 and 0.02 give 0.002.
            var rr = 1.0;
            foreach (var pepId in PeptideIds)
            {
                var peptide = cData.GetPeptideAt(pepId);
                rr *= peptide.GetPep();
            }
            return rr;
        }

        /// <summary>
        /// One value per peptide, in PeptideIds order, with razor and non-razor peptides alike.
        /// </summary>
        public double[] GetPeptidePeps(CombinedData cData)
        {
            var arr = new double[PeptideIds.Length];
            for (int i = 0; i < PeptideIds.Length; i++)
            {
                var peptide = cData.GetPeptideAt(PeptideIds[i]);
                arr[i] = peptide.GetPep();
            }
            return arr;
        }

        /// <summary>
        /// Returns values only for peptides whose razor flag is set, in PeptideIds order. The
        /// result is empty when no flag is set.
        /// </summary>
        public double[] GetRazorPeptidePeps(CombinedData cData)
        {
            var list = new List<double>();
            for (int i = 0; i < PeptideIds.Length; i++)
            {
                if (!RazorPeptide[i]) continue;
                var peptide = cData.GetPeptideAt(PeptideIds[i]);
                list.Add(peptide.GetPep());
            }
            return list.ToArray();
        }

        /// <summary>
        /// The score is the sum of the peptide scores, so it is 0 for no peptides.
        /// </summary>
        public double GetScore(CombinedData combinedData)
        {
            // Adds every peptide's score, whether the peptide is razor or not.
            var score = 0.0;
            foreach (var pepId in PeptideIds)
            {
                score += combinedData.GetPeptideAt(pepId).GetScore();
            }
            return score;
        }

        /// <summary>
        /// Gathers multiplet evidence from the group's peptides. Unless quantMode is All, only
        /// razor peptides are used. In Unique mode, peptides that are not unique to the group are
        /// also dropped.
        /// </summary>
        public MultipletEvidence[] GetMultipletEvidenceRestricted(CombinedData combinedData, MaxQuantParams mqpar,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<MultipletEvidence>();
            // The peptides array is indexed in parallel with PeptideIds, which is why
            // RazorPeptide[j] applies to peptides[j].
            var peptides = SubArray(PeptideIds, peptideMap);
            for (int j = 0; j < peptides.Length; j++)
            {
                if (mqpar.quantMode != QuantMode.All && !RazorPeptide[j]) continue;
                var peptide = peptides[j];
                if (mqpar.quantMode == MaxQuant2.Data.QuantMode.Unique && !peptide.UniqueGroup) continue;
                // Without counterparts, a peptide is dropped entirely if any of its modified forms
                // carries a non-quantifiable modification. With counterparts, only those forms are
                // skipped in the loop below.
                if (!mqpar.useCounterparts)
                {
                    var arr1 = peptide.ModifcationSpecificPeptides;
                    var skip = false;
                    foreach (var mp in arr1)
                    {
                        // When restrictProteinQuantification is off, this condition is never true,
                        // so no peptide is dropped at this step.
                        if (mqpar.restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mp.Counts.ModificationTypes))
                        {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }
                var arr = peptide.ModifcationSpecificPeptides;
                foreach (var mp in arr)
                {
                    // With useCounterparts on, this check alone decides which modified forms
                    // contribute. With it off, the loop above has already dropped any peptide with
                    // a failing form, so nothing is skipped here.
                    if (mqpar.restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mp.Counts.ModificationTypes))
                    {
                        continue;
                    }
                    var evidences = mp.MultipletEvidence;
                    foreach (var se in evidences)
                    {
                        list.Add(se);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Applies the same peptide and modification filters as GetMultipletEvidenceRestricted, but
        /// collects MS/MS evidence, which feeds the reporter intensity calculation.
        /// </summary>
        public IMsmsEvidence[] GetMsmsEvidenceRestricted(CombinedData combinedData, MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<IMsmsEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (int j = 0; j < peptides.Length; j++)
            {
                if (mqpar.quantMode != QuantMode.All && !RazorPeptide[j]) continue;
                var peptide = peptides[j];
                if (mqpar.quantMode == MaxQuant2.Data.QuantMode.Unique && !peptide.UniqueGroup) continue;
                if (!mqpar.useCounterparts)
                {
                    var arr1 = peptide.ModifcationSpecificPeptides;
                    var skip = false;
                    foreach (var mp in arr1)
                    {
                        if (mqpar.restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mp.Counts.ModificationTypes))
                        {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }
                var arr = peptide.ModifcationSpecificPeptides;
                foreach (var mp in arr)
                {
                    if (mqpar.restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mp.Counts.ModificationTypes))
                    {
                        continue;
                    }
                    var evidences = mp.MsmsEvidence;
                    foreach (var se in evidences)
                    {
                        list.Add(se);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Applies the same filters and collects isotope MS/MS evidence. Intensity and iBAQ use
        /// this full list, while ratio callers take the requantified subset.
        /// </summary>
        public IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(CombinedData combinedData, MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<IsotopeMsmsEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (int j = 0; j < peptides.Length; j++)
            {
                if (mqpar.quantMode != QuantMode.All && !RazorPeptide[j]) continue;
                var peptide = peptides[j];
                if (mqpar.quantMode == MaxQuant2.Data.QuantMode.Unique && !peptide.UniqueGroup) continue;
                if (!mqpar.useCounterparts)
                {
                    var arr1 = peptide.ModifcationSpecificPeptides;
                    var skip = false;
                    foreach (var mp in arr1)
                    {
                        if (mqpar.restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mp.Counts.ModificationTypes))
                        {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }
                var arr = peptide.ModifcationSpecificPeptides;
                foreach (var mp in arr)
                {
                    if (mqpar.restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mp.Counts.ModificationTypes))
                    {
                        continue;
                    }
                    var evidences = mp.IsotopeMsmsEvidence;
                    foreach (var se in evidences)
                    {
                        list.Add(se);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Keeps only isotope evidence that was requantified. This subset is used for ratios and
        /// slice correlation, while intensity and iBAQ take all isotope evidence.
        /// </summary>
        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(CombinedData combinedData,
            MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            // Collects the positions of requantified entries, then picks them with SubArray, which
            // keeps their relative order.
            var list = new List<int>();
            var arr = GetIsotopeMsmsEvidenceRestricted(combinedData, mqpar, peptideMap);
            for (int i = 0; i < arr.Length; i++)
            {
                var ie = arr[i];
                if (ie.IsRequantified) list.Add(i);
            }
            var o = list.ToArray();
            return ArrayUtils.SubArray(arr, o);
        }

        /// <summary>
        /// Applies the same peptide and modification filters as the all-files overload, then keeps
        /// only evidence whose RawFileIndex is in fileIndices. A peptide with no evidence in those
        /// files stays in the loop and simply adds nothing.
        /// </summary>
        public MultipletEvidence[] GetMultipletEvidenceRestricted(CombinedData combinedData, HashSet<int> fileIndices, MaxQuantParams mqpar,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<MultipletEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (int j = 0; j < peptides.Length; j++)
            {
                if (mqpar.quantMode != QuantMode.All && !RazorPeptide[j]) continue;
                var peptide = peptides[j];
                if (mqpar.quantMode == MaxQuant2.Data.QuantMode.Unique && !peptide.UniqueGroup) continue;
                if (!mqpar.useCounterparts)
                {
                    var arr1 = peptide.ModifcationSpecificPeptides;
                    var skip = false;
                    foreach (var mp in arr1)
                    {
                        if (mqpar.restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mp.Counts.ModificationTypes))
                        {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }
                var arr = peptide.ModifcationSpecificPeptides;
                foreach (var mp in arr)
                {
                    if (mqpar.restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mp.Counts.ModificationTypes))
                    {
                        continue;
                    }
                    var evidences = mp.MultipletEvidence;
                    foreach (var se in evidences)
                    {
                        var ind = se.RawFileIndex;
                        if (!fileIndices.Contains(ind)) continue;
                        list.Add(se);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// File-restricted MS/MS evidence. The peptide filtering matches the all-files overload,
        /// and each item is kept only if its raw file is in fileIndices.
        /// </summary>
        public IMsmsEvidence[] GetMsmsEvidenceRestricted(CombinedData combinedData, HashSet<int> fileIndices, MaxQuantParams mqpar,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<IMsmsEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (int j = 0; j < peptides.Length; j++)
            {
                if (mqpar.quantMode != QuantMode.All && !RazorPeptide[j]) continue;
                var peptide = peptides[j];
                if (mqpar.quantMode == MaxQuant2.Data.QuantMode.Unique && !peptide.UniqueGroup) continue;
                if (!mqpar.useCounterparts)
                {
                    var arr1 = peptide.ModifcationSpecificPeptides;
                    var skip = false;
                    foreach (var mp in arr1)
                    {
                        if (mqpar.restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mp.Counts.ModificationTypes))
                        {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }
                var arr = peptide.ModifcationSpecificPeptides;
                foreach (var mp in arr)
                {
                    if (mqpar.restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mp.Counts.ModificationTypes))
                    {
                        continue;
                    }
                    var evidences = mp.MsmsEvidence;
                    foreach (var se in evidences)
                    {
                        var ind = se.RawFileIndex;
                        if (!fileIndices.Contains(ind)) continue;
                        list.Add(se);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Distinct sequences of peptides with at least one evidence in the given raw files.
        /// </summary>
        private IEnumerable<string> GetPeptideSequences(ICollection<int> fileIndices, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            // The query pairs each peptide with every evidence of each of its modified forms, so a
            // peptide comes out once per matching evidence. The HashSet collapses these repeats.
            // No razor, unique or modification filter is applied.
            var res = new HashSet<string>();
            var peptides = SubArray(PeptideIds, peptideMap);
            var res1 = from p in peptides
                from mp in p.ModifcationSpecificPeptides
                from se in mp.Evidence
                select new {p, se, rawFileIndex = se.RawFileIndex} into a
                where fileIndices.Contains(a.rawFileIndex)
                select a.p;
            foreach (var p in res1)
            {
                res.Add(p.Sequence);
            }
            // The array follows the HashSet's enumeration order, which is not defined. Coverage
            // does not depend on order.
            return ArrayUtils.ToArray(res);
        }

        /// <summary>
        /// File-restricted isotope evidence, filtered like the other restricted getters. Only
        /// GetQuantifiableIsotopeMsmsEvidenceRestricted narrows it further to requantified entries.
        /// </summary>
        public IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(CombinedData combinedData, HashSet<int> fileIndices, MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<IsotopeMsmsEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (int j = 0; j < peptides.Length; j++)
            {
                if (mqpar.quantMode != QuantMode.All && !RazorPeptide[j]) continue;
                var peptide = peptides[j];
                if (mqpar.quantMode == MaxQuant2.Data.QuantMode.Unique && !peptide.UniqueGroup) continue;
                if (!mqpar.useCounterparts)
                {
                    var arr1 = peptide.ModifcationSpecificPeptides;
                    var skip = false;
                    foreach (var mp in arr1)
                    {
                        if (mqpar.restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mp.Counts.ModificationTypes))
                        {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }
                var arr = peptide.ModifcationSpecificPeptides;
                foreach (var mp in arr)
                {
                    if (mqpar.restrictProteinQuantification && !combinedData.AreQuantifiableModifications(mp.Counts.ModificationTypes))
                    {
                        continue;
                    }
                    var evidences = mp.IsotopeMsmsEvidence;
                    foreach (var se in evidences)
                    {
                        var ind = se.RawFileIndex;
                        if (!fileIndices.Contains(ind)) continue;
                        list.Add(se);
                    }
                }
            }
            return list.ToArray();
        }

        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(CombinedData combinedData,
            HashSet<int> fileIndices, MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            // Same requantified-only selection as the all-files version, applied after the
            // raw-file filter.
            var list = new List<int>();
            var arr = GetIsotopeMsmsEvidenceRestricted(combinedData, fileIndices, mqpar, peptideMap);
            for (int i = 0; i < arr.Length; i++)
            {
                var ie = arr[i];
                if (ie.IsRequantified) list.Add(i);
            }
            var o = list.ToArray();
            return ArrayUtils.SubArray(arr, o);
        }

        /// <summary>
        /// Unlike the restricted getters, this applies no razor, unique, modification or file
        /// filter. It returns every evidence of every peptide in PeptideIds order.
        /// </summary>
        public AbstractEvidence[] GetEvidence(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<AbstractEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            foreach (var peptide in peptides)
            {
                var evidences = peptide.Evidence;
                foreach (var evidence in evidences)
                {
                    list.Add(evidence);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Concatenates the modified-peptide ids of all peptides in PeptideIds order, with no
        /// removal of repeats.
        /// </summary>
        public int[] GetModifiedPeptideIds(IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<int>();
            var peptides = SubArray(PeptideIds, peptideMap);
            foreach (var peptide in peptides)
            {
                var ids = peptide.ModifiedPeptideIds;
                foreach (var id in ids)
                {
                    list.Add(id);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns one id per evidence of every peptide, in the same order as GetEvidence.
        /// </summary>
        public int[] GetEvidenceIds(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<int>();
            var peptides = SubArray(PeptideIds, peptideMap);
            foreach (var peptide in peptides)
            {
                var evidences = peptide.Evidence;
                foreach (var evidence in evidences)
                {
                    list.Add(evidence.Id);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Flattens the MS/MS hit ids of every evidence of every peptide, keeping repeats.
        /// </summary>
        public int[] GetMsmsIds(IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<int>();
            var peptides = SubArray(PeptideIds, peptideMap);
            foreach (var peptide in peptides)
            {
                var evidences = peptide.Evidence;
                foreach (var evidence in evidences)
                {
                    var ids = evidence.MsmsHitIds;
                    foreach (var ind in ids)
                    {
                        list.Add(ind);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Gives one id per peptide that has a best hit. Peptides whose best hit is null are
        /// skipped, so the result can be shorter than PeptideIds.
        /// </summary>
        public int[] GetBestMsmsIds(IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<int>();
            var peptides = SubArray(PeptideIds, peptideMap);
            foreach (var peptide in peptides)
            {
                var ph = peptide.GetBestPeptideHit();
                if (ph != null) list.Add(ph.Id);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Every id must be a key in peptideMap, otherwise the indexer throws.
        /// </summary>
        private static IdentifiedPeptide[] SubArray(IList<int> peptideIds, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            // The output keeps the order of peptideIds, which lets callers use the same position j
            // for RazorPeptide.
            var arr = new IdentifiedPeptide[peptideIds.Count];
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = peptideMap[peptideIds[i]];
            }
            return arr;
        }

        /// <summary>
        /// Counts MS/MS hits over multiplet evidence only, after the razor, unique, modification
        /// and raw-file filters.
        /// </summary>
        public int GetMsmsCount(CombinedData combinedData, HashSet<int> rawFileIndices, MaxQuantParams mqpar,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            return GetMsmsCount(GetMultipletEvidenceRestricted(combinedData, rawFileIndices, mqpar, peptideMap));
        }

        /// <summary>
        /// Sums the hit counts of all given evidence, so an empty input gives 0.
        /// </summary>
        private static int GetMsmsCount(IEnumerable<MultipletEvidence> evidences)
        {
            var count = 0;
            foreach (var evidence in evidences)
            {
                count += evidence.MsmsHits.Count;
            }
            return count;
        }

        /// <summary>
        /// Intensity combines file-restricted multiplet evidence with all file-restricted isotope
        /// evidence, not only requantified items. which is passed through unchanged.
        /// </summary>
        public double GetIntensity(CombinedData combinedData, HashSet<int> rawFileIndices, int which, MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(combinedData, rawFileIndices, mqpar, peptideMap),
                GetIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, mqpar, peptideMap), which);
        }

        /// <summary>
        /// Only the evidence is chosen here. pepCount, a, b, logFit, enhanced and which are passed
        /// unchanged to ProteinRatiosAndSignificance.GetIbaq.
        /// </summary>
        public double GetIbaq(CombinedData combinedData, HashSet<int> rawFileIndices, int which, int pepCount, double a, double b, bool logFit, MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap, bool enhanced)
        {
            return ProteinRatiosAndSignificance.GetIbaq(GetMultipletEvidenceRestricted(combinedData, rawFileIndices, mqpar, peptideMap),
                GetIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, mqpar, peptideMap), which, pepCount, a, b, logFit, enhanced);
        }

        /// <summary>
        /// All-files intensity, built from the same two evidence lists as the file-restricted
        /// overload but without the raw-file filter.
        /// </summary>
        public double GetIntensity(CombinedData combinedData, int which, MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var evidences = GetMultipletEvidenceRestricted(combinedData, mqpar, peptideMap);
            var ies = GetIsotopeMsmsEvidenceRestricted(combinedData, mqpar, peptideMap);
            return ProteinRatiosAndSignificance.GetIntensity(evidences, ies, which);
        }

        /// <summary>
        /// All-files iBAQ. It selects evidence the same way as the file-restricted overload and
        /// passes the same parameters through.
        /// </summary>
        public double GetIbaq(CombinedData combinedData, int which, int pepCount, double a, double b, bool logFit, MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap, bool enhanced)
        {
            var evidences = GetMultipletEvidenceRestricted(combinedData, mqpar, peptideMap);
            var ies = GetIsotopeMsmsEvidenceRestricted(combinedData, mqpar, peptideMap);
            return ProteinRatiosAndSignificance.GetIbaq(evidences, ies, which, pepCount, a, b, logFit, enhanced);
        }

        /// <summary>
        /// Ratios use multiplet evidence plus only requantified isotope evidence. mqpar supplies
        /// the minimum ratio count and the advancedRatios switch to the shared estimator.
        /// </summary>
        public void GetRatio(int ind1, int ind2, HashSet<int> rawFileIndices, CombinedData combinedData,
            out double ratio, out double normalizedRatio, out int count, out double dev, MaxQuantParams mqpar,
            IDictionary<int, IdentifiedPeptide> peptideMap, out RatioEstimation ratioEstimation)
        {
            var multi = GetMultipletEvidenceRestricted(combinedData, rawFileIndices, mqpar, peptideMap);
            var ies = GetQuantifiableIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, mqpar, peptideMap);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multi, ies, mqpar.minRatioCount, out ratio, out normalizedRatio, out count, out dev, mqpar.advancedRatios, out ratioEstimation);
        }

        /// <summary>
        /// Convenience overload that computes the ratio estimation detail and drops it.
        /// </summary>
        public void GetRatio(int ind1, int ind2, HashSet<int> rawFileIndices, CombinedData combinedData,
            out double ratio, out double normalizedRatio, out int count, out double dev, MaxQuantParams mqpar,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            RatioEstimation ratioEstimation;
            GetRatio(ind1, ind2, rawFileIndices, combinedData, out ratio, out normalizedRatio, out count, out dev, mqpar, peptideMap, out ratioEstimation);
        }

        /// <summary>
        /// All-files form of the ratio calculation, with the same evidence choice and parameters as
        /// the file-restricted one.
        /// </summary>
        public void GetRatio(int ind1, int ind2, CombinedData combinedData, out double ratio, out double normalizedRatio,
            out int count, out double dev, MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap, out RatioEstimation ratioEstimation)
        {
            var multi = GetMultipletEvidenceRestricted(combinedData, mqpar, peptideMap);
            var ies = GetQuantifiableIsotopeMsmsEvidenceRestricted(combinedData, mqpar, peptideMap);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multi, ies, mqpar.minRatioCount, out ratio, out normalizedRatio, out count, out dev, mqpar.advancedRatios, out ratioEstimation);
        }

        /// <summary>
        /// All-files convenience overload that drops the ratio estimation detail.
        /// </summary>
        public void GetRatio(int ind1, int ind2, CombinedData combinedData, out double ratio, out double normalizedRatio,
            out int count, out double dev, MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            RatioEstimation ratioEstimation;
            GetRatio(ind1, ind2, combinedData, out ratio, out normalizedRatio, out count, out dev, mqpar, peptideMap, out ratioEstimation);
        }

        /// <summary>
        /// Reporter intensities come from file-restricted MS/MS evidence under the usual peptide
        /// filters. mult and mqpar are passed through to the shared calculation.
        /// </summary>
        public void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, CombinedData combinedData,
            out double[] intens, out double[] intensNotCorrected, out int[] counts, MaxQuantParams mqpar,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var evidences = GetMsmsEvidenceRestricted(combinedData, rawFileIndices, mqpar, peptideMap);
            ProteinRatiosAndSignificance.GetReporterIntensities(mqpar, mult, evidences, out intens, out intensNotCorrected, out counts);
        }

        /// <summary>
        /// All-files reporter intensities, from MS/MS evidence filtered like the other restricted
        /// getters.
        /// </summary>
        public void GetReporterIntensities(int mult, CombinedData combinedData, out double[] intens,
            out double[] intensNotCorrected, out int[] counts, MaxQuantParams mqpar,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var evidences = GetMsmsEvidenceRestricted(combinedData, mqpar, peptideMap);
            ProteinRatiosAndSignificance.GetReporterIntensities(mqpar, mult, evidences, out intens, out intensNotCorrected, out counts);
        }

        public int ProteinCount
        {
            get { return ProteinIds.Length; }
        }

        /// <summary>
        /// True when at least one modification has a non-empty site list. It is false for a group
        /// with no site lists at all.
        /// </summary>
        public bool HasSite
        {
            get
            {
                foreach (var siteId in siteIds)
                {
                    if (siteId.Length > 0) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Counts every peptide, razor or not, with no file restriction.
        /// </summary>
        public int GetPeptideCount()
        {
            return PeptideIds.Length;
        }

        /// <summary>
        /// Counts peptides that OccursInFiles reports as present in the given raw files. peptideMap
        /// must hold every id.
        /// </summary>
        public int GetPeptideCount(CombinedData combinedData, HashSet<int> rawFileIndices, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var count = 0;
            foreach (var id in PeptideIds)
            {
                var peptide = peptideMap[id];
                if (peptide.OccursInFiles(rawFileIndices)) count++;
            }
            return count;
        }

        /// <summary>
        /// Counts peptides flagged UniqueGroup across all files.
        /// </summary>
        public int GetUniquePeptideCount(CombinedData combinedData, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var count = 0;
            foreach (var id in PeptideIds)
            {
                if (peptideMap[id].UniqueGroup) count++;
            }
            return count;
        }

        /// <summary>
        /// Counts razor flags, whatever quantMode is set in the parameters.
        /// </summary>
        public int GetQuantPeptideCount()
        {
            var count = 0;
            for (int i = 0; i < PeptideIds.Length; i++)
            {
                if (RazorPeptide[i]) count++;
            }
            return count;
        }

        /// <summary>
        /// A peptide counts only when it is both unique to the group and present in the given raw
        /// files.
        /// </summary>
        public int GetUniquePeptideCount(CombinedData combinedData, HashSet<int> rawFileIndices,
            Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var count = 0;
            foreach (var id in PeptideIds)
            {
                var peptide = peptideMap[id];
                if (peptide.UniqueGroup && peptide.OccursInFiles(rawFileIndices)) count++;
            }
            return count;
        }

        /// <summary>
        /// Uses the position i to read both the razor flag and the id, relying on RazorPeptide
        /// being parallel to PeptideIds.
        /// </summary>
        public int GetRazorPeptideCount(CombinedData combinedData, HashSet<int> rawFileIndices, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var count = 0;
            for (int i = 0; i < PeptideIds.Length; i++)
            {
                var peptide = peptideMap[PeptideIds[i]];
                if (RazorPeptide[i] && peptide.OccursInFiles(rawFileIndices)) count++;
            }
            return count;
        }

        public string GetProteinId(int i)
        {
            return ProteinIds[i];
        }

        /// <summary>
        /// Returns the sequence of the first non-decoy protein in the current order, or null when
        /// all proteins are decoys.
        /// </summary>
        public string GetFirstForwardProteinSequence(ProteinSet set)
        {
            // Every id must be present in the set, because Get is called before the decoy check.
            foreach (string id in ProteinIds)
            {
                Protein protein = set.Get(id);
                if (protein.Decoy) continue;
                return protein.Sequence;
            }
            return null;
        }

        /// <summary>
        /// Coverage of the first forward protein by razor peptides only. It returns 0 when there is
        /// no forward protein or its sequence is empty, which also avoids the division in
        /// CalcSequenceCoverage.
        /// </summary>
        public double CalcRazorSequenceCoverage(ProteinSet set, CombinedData combinedData, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<string>();
            for (int i = 0; i < PeptideIds.Length; i++)
            {
                if (!RazorPeptide[i]) continue;
                var peptide = peptideMap[PeptideIds[i]];
                list.Add(peptide.Sequence);
            }
            var s = GetFirstForwardProteinSequence(set);
            return string.IsNullOrEmpty(s) ? 0 : CalcSequenceCoverage(s, list);
        }

        /// <summary>
        /// Coverage by peptides flagged UniqueGroup, with the same zero result when there is no
        /// usable forward sequence.
        /// </summary>
        public double CalcUniqueSequenceCoverage(ProteinSet set, CombinedData combinedData, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<string>();
            foreach (var id in PeptideIds)
            {
                var peptide = peptideMap[id];
                if (!peptide.UniqueGroup) continue;
                list.Add(peptide.Sequence);
            }
            var s = GetFirstForwardProteinSequence(set);
            return string.IsNullOrEmpty(s) ? 0 : CalcSequenceCoverage(s, list);
        }

        /// <summary>
        /// Coverage by all peptides of the group, razor or not.
        /// </summary>
        public double CalcSequenceCoverage(ProteinSet set, CombinedData combinedData, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new string[PeptideIds.Length];
            for (int i = 0; i < list.Length; i++)
            {
                list[i] = peptideMap[PeptideIds[i]].Sequence;
            }
            var s = GetFirstForwardProteinSequence(set);
            return string.IsNullOrEmpty(s) ? 0: CalcSequenceCoverage(s, list);
        }

        /// <summary>
        /// Uses only the sequences of peptides that have evidence in rawFileIndices, as gathered by
        /// GetPeptideSequences.
        /// </summary>
        public double CalcSequenceCoverage(ProteinSet set, CombinedData combinedData, HashSet<int> rawFileIndices, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = GetPeptideSequences(rawFileIndices, peptideMap);
            var s = GetFirstForwardProteinSequence(set);
            return string.IsNullOrEmpty(s) ? 0 : CalcSequenceCoverage(s, list);
        }

        /// <summary>
        /// Uses the leading protein only, with molecular weight divided by 1000.
        /// </summary>
        public double CalcMolecularWeight(ProteinSet set)
        {
            // Needs at least one protein. Index 0 is the leader after the constructor's sort. For
            // example, a weight of 42500 gives 42.5.
            var p = set.Get(this.ProteinIds[0]);
            return p.MolecularWeight/1000.0;
        }

        /// <summary>
        /// Returns plain positive lengths in the current group order, unlike the negated lengths
        /// used only for sorting in the constructor.
        /// </summary>
        public int[] GetSequenceLengths(ProteinSet set)
        {
            var lengths = new int[ProteinIds.Length];
            for (int i = 0; i < lengths.Length; i++)
            {
                lengths[i] = set.Get(ProteinIds[i]).Length;
            }
            return lengths;
        }

        /// <summary>
        /// Returns the percentage of residues covered by any occurrence of any peptide, rounded to
        /// one decimal. For example, 37 of 120 residues gives round(37*1000/120)/10 = 30.8. Callers
        /// guard against an empty sequence, which would divide by zero.
        /// </summary>
        public static double CalcSequenceCoverage(string sequence, IEnumerable<string> seqs)
        {
            // A residue counts once however many peptides cover it, so overlaps do not inflate
            // coverage. For example, AB and BC in ABCD mark 3 of 4 residues, giving
            // round(3000/4)/10 = 75.
            var covered = new bool[sequence.Length];
            foreach (var s in seqs)
            {
                // Every index returned by AllIndicesOf is marked, so a peptide that occurs several
                // times covers every place it occurs.
                var inds = StringUtils.AllIndicesOf(sequence, s);
                foreach (var ind in inds)
                {
                    for (int i = 0; i < s.Length; i++)
                    {
                        covered[ind + i] = true;
                    }
                }
            }
            var sum = 0.0;
            foreach (var b in covered)
            {
                if (b) sum++;
            }
            // Math.Round without a mode rounds halves to the nearest even integer. For example, 1
            // of 80 residues gives 12.5, which rounds to 12, so the result is 1.2.
            return Math.Round(sum*1000/covered.Length)/10;
        }

        /// <summary>
        /// Replaces the whole list for one modification. imod must be below the number of lists set
        /// at construction or read from the stream.
        /// </summary>
        internal void SetSiteIds(int[] ids, int imod)
        {
            siteIds[imod] = ids;
        }

        /// <summary>
        /// Returns the stored array itself, so changing its elements changes the group's state.
        /// </summary>
        public int[] GetSiteIds(int imod)
        {
            return siteIds[imod];
        }

        public ProteinAnnotation GetProteinAnnotation(int i)
        {
            return ProteinAnnotations[i];
        }

        /// <summary>
        /// Marks only the first matching entry and throws if the id is absent.
        /// </summary>
        public void SetRazorPeptide(int pepId)
        {
            for (int i = 0; i < PeptideIds.Length; i++)
            {
                if (PeptideIds[i] != pepId) continue;
                RazorPeptide[i] = true;
                return;
            }
            throw new Exception("Peptide not found.");
        }

        /// <summary>
        /// ind is a position in PeptideIds, not a peptide id. IsRazor looks up by id instead.
        /// </summary>
        public bool IsRazorPep(int ind)
        {
            return RazorPeptide[ind];
        }

        /// <summary>
        /// Throws when no peptide of the group has the sequence.
        /// </summary>
        public bool IsRazorPep(string pepSequence, CombinedData cdata)
        {
            for (int i = 0; i < PeptideIds.Length; i++)
            {
                var s = cdata.GetPeptideAt(PeptideIds[i]).Sequence;
                if (s.Equals(pepSequence))
                {
                    return RazorPeptide[i];
                }
            }
            throw new Exception("Peptide not contained.");
        }

        /// <summary>
        /// Searches by peptide id and returns the flag of the first matching position. It throws
        /// when the id is absent.
        /// </summary>
        public bool IsRazor(int peptideId)
        {
            for (int i = 0; i < PeptideIds.Length; i++)
            {
                if (PeptideIds[i] != peptideId) continue;
                return RazorPeptide[i];
            }
            throw new Exception("Peptide not contained.");
        }

        /// <summary>
        /// For modification j, looks up each stored site in combinedData and asks for its position
        /// in the protein group given by id. The output follows the order of the stored site list.
        /// </summary>
        public int[] GetSitePositions(int j, CombinedData combinedData, int id)
        {
            var arr = new int[siteIds[j].Length];
            for (int i = 0; i < arr.Length; i++)
            {
                var site = combinedData.GetSiteAt(siteIds[j][i], j);
                arr[i] = site.GetPosWithinProteinGroup(id);
            }
            return arr;
        }

        /// <summary>
        /// Recomputes the unique and razor counts from scratch. For each qualifying peptide, every
        /// protein whose digest contains the sequence is incremented. The digest is recomputed per
        /// peptide and protein.
        /// </summary>
        public void CountPeptides(ProteinSet set, IdentifiedPeptideList peptides, MaxQuantParams mqpar)
        {
            // The counts are reset first, so calling this again after razor flags change gives
            // fresh values instead of adding to old ones.
            for (int i = 0; i < PeptideCountsUnique.Length; i++)
            {
                PeptideCountsUnique[i] = 0;
            }
            for (int i = 0; i < PeptideCountsRazor.Length; i++)
            {
                PeptideCountsRazor[i] = 0;
            }
            // PeptideCountsAll keeps its constructor value. Only the unique and razor counts
            // change here, and they stay parallel to the current protein order.
            for (int i = 0; i < PeptideIds.Length; i++)
            {
                var ip = peptides.Get(PeptideIds[i]);
                var s = ip.Sequence;
                // A peptide that is both unique and razor is counted in both arrays.
                if (ip.UniqueGroup)
                {
                    for (int j = 0; j < ProteinIds.Length; j++)
                    {
                        var p = set.Get(ProteinIds[j]);
                        var seen = GetAllPeptides(p, mqpar);
                        if (seen.Contains(s)) PeptideCountsUnique[j]++;
                    }
                }
                if (RazorPeptide[i])
                {
                    for (int j = 0; j < ProteinIds.Length; j++)
                    {
                        var p = set.Get(ProteinIds[j]);
                        var seen = GetAllPeptides(p, mqpar);
                        if (seen.Contains(s)) PeptideCountsRazor[j]++;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the flags only. PeptideCountsRazor keeps its old values until CountPeptides runs
        /// again.
        /// </summary>
        public void EmptyRazors()
        {
            for (int i = 0; i < RazorPeptide.Length; i++)
            {
                RazorPeptide[i] = false;
            }
        }
    }
}
