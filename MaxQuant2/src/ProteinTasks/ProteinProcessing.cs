/*
 * Filters temporary protein groups by peptide, razor and unique counts, and builds identified
 * peptides from their sequences with one enzyme-cut flag per enzyme set. Once peptides and
 * proteins carry contaminant marks, Link numbers every peptide, modified peptide, evidence and
 * MS/MS hit in one pass, records parent links in parallel arrays for CombinedData, and swaps the
 * stored peptide list for a rewritten one. FilterProteins then scores each protein group from its
 * peptide PEPs and keeps those passing a target-decoy FDR. It also keeps any failing group that
 * has a site. The regions separate code that runs before contaminant marking from code that runs
 * after it.
 */
using MaxQuant2.Basic;
using MaxQuant2.Data;
using BasicLib.Data;
using BasicLib.Util;
using MsLib;
using MsLib.Data;
using MsLib.Mol;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using MaxQuant2.Evidence;

namespace MaxQuant2.ProteinTasks
{
    public static class ProteinProcessing
    {
        #region before marking contaminants for peptides and proteins

        /// <summary>
        /// Copies the sequences in list index order. GetCounts binary-searches the result, so a
        /// returned position is only meaningful when the list's sequences are in ascending order.
        /// </summary>
        public static string[] AllPeptideSequences(IdentifiedPeptideList peptides)
        {
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "AllPeptideSequences");

            string[] pepSeqs = new string[peptides.Count];
            for (int i = 0; i < pepSeqs.Length; i++)
            {
                pepSeqs[i] = peptides.GetSequence(i);
            }
            return pepSeqs;
        }

        /// <summary>
        /// Returns the indices of the groups that meet all three minimums from mqpar, ranked by
        /// each group's first protein id through ArrayUtils.Order. For example, with minPeptides 2,
        /// minRazorPeptides 1 and minUniquePeptides 1, a group with 3 sequences, 1 razor and 0
        /// unique peptides is dropped. proteinSet is not read.
        /// </summary>
        public static int[] ExtractProteinGroups(MaxQuantParams mqpar, TmpProteinGroup[] tmpProteinGroups,
            IdentifiedPeptideList peptides, ProteinSet proteinSet)
        {
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Extract ProteinGroups");

            string[] pepSeqs = AllPeptideSequences(peptides);

            List<int> inds = new List<int>();
            int pepCount, razorPepCount, uniquePepCount;
            for (int e = 0; e < tmpProteinGroups.Length; e++)
            {
                GetCounts(out pepCount, out razorPepCount, out uniquePepCount, peptides, pepSeqs, tmpProteinGroups[e]);
                if (pepCount < mqpar.minPeptides) continue;
                if (razorPepCount < mqpar.minRazorPeptides) continue;
                if (uniquePepCount < mqpar.minUniquePeptides) continue;
                inds.Add(e);
            }

            var names = new string[inds.Count];
            // Each passing group must have at least one protein id, because its first id is the
            // sort key.
            for (int i = 0; i < inds.Count; i++) names[i] = tmpProteinGroups[inds[i]].ProteinIds[0];
            var ord = ArrayUtils.Order(names);
            return ArrayUtils.SubArray(inds, ord);
        }

        /// <summary>
        /// pepCount is the group's sequence count, and razorPepCount comes straight from the group.
        /// uniquePepCount counts the sequences whose peptide index, found by binary search in
        /// sequences, is flagged unique by IsUniqueGroup. sequences must be sorted and contain
        /// every sequence of the group so that the search returns a real index.
        /// </summary>
        public static void GetCounts(out int pepCount, out int razorPepCount, out int uniquePepCount, IdentifiedPeptideList peptides, string[] sequences, TmpProteinGroup pg)
        {
            pepCount = pg.PeptideSequences.Length;
            uniquePepCount = 0;
            razorPepCount = pg.CountRazors;
            foreach (var seq in pg.PeptideSequences)
            {
                int ind = Array.BinarySearch(sequences, seq);
                if (peptides.IsUniqueGroup(ind)) uniquePepCount++;
            }
        }
        #endregion

        #region after marking contaminants for peptides and proteins

        /// <summary>
        /// Walks the peptides in order and gives each object an id equal to a running count of its
        /// kind. Peptide ids are list positions, and modified peptide, evidence, MS/MS hit and AIF
        /// ids are global counters. Each parallel list pair records the parent id and the position
        /// under that parent. For example, one peptide with two modified forms of one evidence each
        /// gives evidenceIds [0,1] and evidenceIds2 [0,0].
        /// </summary>
        public static IdentifiedPeptideList Link(CombinedData cdata, ProteinGroup[] proteinGroups, IdentifiedPeptideList peptides)
        {
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Link");

            List<int> msmsIds = new List<int>();
            List<int> msmsIds2 = new List<int>();
            List<int> modPepIds = new List<int>();
            List<int> modPepIds2 = new List<int>();
            List<int> evidenceIds = new List<int>();
            List<int> evidenceIds2 = new List<int>();
            List<int> aifIds = new List<int>();

            string folder = cdata.Folder;
            IdentifiedPeptideList newPeptides = new IdentifiedPeptideList(folder + "\\identifiedPeptidesTmp");
            for (int i = 0; i < peptides.Count; i++)
            {
                var identPep = peptides.Get(i);
                identPep.Id = i;

                // A peptide is reverse only if every group it maps to is reverse, so a peptide
                // with no groups stays reverse. It is contaminant if any of its groups is.
                bool reverse = true;
                bool contaminant = false;
                foreach (var j in identPep.ProteinGroupIds)
                {
                    var pg = proteinGroups[j];
                    if (!pg.IsReverse) reverse = false;
                    if (pg.IsContaminant) contaminant = true;
                }
                identPep.Reverse = reverse;
                identPep.Contaminant = contaminant;
                var mods = identPep.ModifcationSpecificPeptides;
                for (int j = 0; j < mods.Length; j++)
                {
                    var modPeptide = mods[j];
                    // The id is taken from the list count before adding, so ids run 0,1,2,… across
                    // all peptides, not per peptide.
                    modPeptide.Id = modPepIds.Count;
                    modPeptide.PeptideId = i;
                    // Only the reverse flag is passed down to modified peptides here.
                    modPeptide.Reverse = reverse;
                    var evidences = modPeptide.Evidence;
                    modPepIds.Add(identPep.Id);
                    modPepIds2.Add(j);
                    for (int k = 0; k < evidences.Count; k++)
                    {
                        var evidence = evidences[k];
                        evidence.Id = evidenceIds.Count;
                        // An AIF hit gets its own running id, and aifIds maps that id back to the
                        // owning evidence id.
                        if (evidence is IAifEvidence)
                        {
                            ((IAifEvidence)evidence).AifHit.Id = aifIds.Count;
                            aifIds.Add(evidence.Id);
                        }
                        evidence.ModifiedPeptideId = modPeptide.Id;
                        var msmsHits = evidence.MsmsHits;
                        evidenceIds.Add(modPeptide.Id);
                        evidenceIds2.Add(k);
                        for (int l = 0; l < msmsHits.Count; l++)
                        {
                            var msmsHit = msmsHits[l];
                            msmsHit.Id = msmsIds.Count;
                            msmsHit.EvidenceId = evidence.Id;
                            msmsIds.Add(evidence.Id);
                            msmsIds2.Add(l);
                        }
                    }
                }
                newPeptides.Add(identPep);
            }
            // The new list is completed, the old list's storage is deleted, and the new list is
            // moved to the identifiedPeptides path. Callers continue with the returned list, not
            // the argument.
            newPeptides.FillingFinished();
            peptides.Delete();
            newPeptides.Move(folder + "\\identifiedPeptides");

            cdata.SetData(proteinGroups, newPeptides, modPepIds.ToArray(), modPepIds2.ToArray(), evidenceIds.ToArray(),
                evidenceIds2.ToArray(), msmsIds.ToArray(), msmsIds2.ToArray(),
                aifIds.ToArray());

            return newPeptides;
        }

        /// <summary>
        /// Sequences are returned in cdata's peptide index order.
        /// </summary>
        public static string[] GetAllPepSeqs(CombinedData data)
        {
            var al = new List<string>();
            for (int i = 0; i < data.PeptideCount; i++) al.Add(data.GetPeptideAt(i).Sequence);
            return al.ToArray();
        }

        /// <summary>
        /// Maps each protein id of every group to its description from proteinSet. Dictionary.Add
        /// throws on a repeated key, so a protein id may appear in only one group across the array.
        /// </summary>
        public static Dictionary<string, ProteinAnnotation> GetAnnotations(ProteinSet proteinSet,
            TmpProteinGroup[] tmpProteinGroups)
        {
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "GetAnnotations");

            Dictionary<string, ProteinAnnotation> accToAnnot = new Dictionary<string, ProteinAnnotation>();
            foreach (var tmpProteinGroup in tmpProteinGroups)
            {
                foreach (var proteinId in tmpProteinGroup.ProteinIds)
                {
                    var protein = proteinSet.Get(proteinId);
                    accToAnnot.Add(proteinId, new ProteinAnnotation(proteinId, protein.Description));
                }
            }
            return accToAnnot;
        }

        public static string[] AllPeptideSequences(IdentifiedPeptide[] peptides)
        {
            var pepSeqs = new string[peptides.Length];
            for (int i = 0; i < pepSeqs.Length; i++)
            {
                pepSeqs[i] = peptides[i].Sequence;
            }
            return pepSeqs;
        }

        /// <summary>
        /// Inverts the group-to-sequences mapping into sequence-to-group-indices. For example,
        /// group 0 with ["AK","CR"] and group 1 with ["CR"] give AK→[0] and CR→[0,1]. Peptides are
        /// created in sorted sequence order, each with one cut flag per enzyme set in
        /// cdata.AllEnzymes.
        /// </summary>
        public static IdentifiedPeptide[] CreatePeptides(TmpProteinGroup[] tmpProteinGroups,
            MaxQuantParams mqpar, ProteinSet proteinSet, CombinedData cdata)
        {
            EquatableArray<string>[] enzs = cdata.AllEnzymes;
            var fixedMods = Tables.ToModifications(mqpar.fixedModifications);

            Dictionary<string, List<int>> pepToindArr = new Dictionary<string, List<int>>();
            for (int pgi = 0; pgi < tmpProteinGroups.Length; pgi++)
            {
                string[] pepSeqsForProteinGroup = tmpProteinGroups[pgi].PeptideSequences;
                for (int i = 0; i < pepSeqsForProteinGroup.Length; i++)
                {
                    string pepSeq = pepSeqsForProteinGroup[i];
                    if (!pepToindArr.ContainsKey(pepSeq)) pepToindArr[pepSeq] = new List<int>();
                    // Group indices are appended in ascending order, so each list is sorted. A
                    // sequence repeated within one group adds that group twice.
                    pepToindArr[pepSeq].Add(pgi);
                }
            }
            var pepSeqs = ArrayUtils.GetKeys(pepToindArr);
            Array.Sort(pepSeqs);
            var peptides = new IdentifiedPeptide[pepSeqs.Length];
            for (int i = 0; i < peptides.Length; i++)
            {
                string pepSeq = pepSeqs[i];
                var ids = pepToindArr[pepSeq].ToArray();
                var cuts = new bool[enzs.Length];
                for (int j = 0; j < cuts.Length; j++)
                {
                    // cuts[j] is true when enzyme set j, applied to some protein of some group
                    // containing the peptide, yields exactly this sequence.
                    cuts[j] = CheckIfCuts(pepSeq, ids, tmpProteinGroups, Tables.ToEnzymes(enzs[j].Array), proteinSet, mqpar);
                }
                peptides[i] = new IdentifiedPeptide(pepSeq, ids, fixedMods, enzs, cuts);
            }
            return peptides;
        }

        /// <summary>
        /// Returns true on the first group whose proteins produce the peptide, and false when no
        /// group does or pgIds is empty.
        /// </summary>
        private static bool CheckIfCuts(string pepSeq, IEnumerable<int> pgIds, IList<TmpProteinGroup> proteinGroups,
            System.Collections.IEnumerable enzyme, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            foreach (var id in pgIds)
            {
                var cut = CheckIfCuts(pepSeq, proteinGroups[id].ProteinIds, enzyme, proteinSet, mqpar);
                if (cut) return true;
            }
            return false;
        }
        private static bool CheckIfCuts(string pepSeq, IEnumerable<string> protIds,
            System.Collections.IEnumerable enzyme, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            foreach (var protId in protIds)
            {
                var p = proteinSet.Get(protId);
                if (CheckIfCuts(pepSeq, p, enzyme, mqpar)) return true;
            }
            return false;
        }
        /// <summary>
        /// A null enzyme counts as cutting. Otherwise the protein is digested with the mqpar
        /// settings, and the peptide must be among the products.
        /// </summary>
        private static bool CheckIfCuts(string pepSeq, Protein p, System.Collections.IEnumerable enzyme, MaxQuantParams mqpar)
        {
            if (enzyme == null) return true;
            var pepSeqs = ProteinGroup.GetAllPeptides(p, mqpar, enzyme.Cast<Enzyme>());
            return pepSeqs.Contains(pepSeq);
        }

        /// <summary>
        /// Gathers per-group peptide PEPs (razor peptides only when razorProteinFdr is set),
        /// reverse flags and site flags. It then selects groups by FDR, adds back failing groups
        /// that have a site with SavedBySite set, and keeps only the sorted union in cData through
        /// an index inverse.
        /// </summary>
        internal static void FilterProteins(MaxQuantParams mqpar, CombinedData cData)
        {
            Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Filter Proteins");

            int proteinGroupCount = cData.ProteinGroupCount;
            var peps = new double[proteinGroupCount][];
            var reverse = new bool[proteinGroupCount];
            bool[] hasSite = new bool[proteinGroupCount];
            for (int i = 0; i < proteinGroupCount; i++)
            {
                var proteinGroup = cData.GetProteinGroupAt(i);
                peps[i] = mqpar.razorProteinFdr ? proteinGroup.GetRazorPeptidePeps(cData) : proteinGroup.GetPeptidePeps(cData);
                reverse[i] = proteinGroup.IsReverse;
                hasSite[i] = proteinGroup.HasSite;
            }

            GC.Collect();
            var valids = GetValids(mqpar.proteinFdr, peps, reverse);
            // Sorting is required for the Array.BinarySearch membership test below.
            Array.Sort(valids);

            var newlyAdded = new List<int>();
            for (int i = 0; i < proteinGroupCount; i++)
            {
                if (Array.BinarySearch(valids, i) >= 0) continue;
                if (!hasSite[i]) continue;
                newlyAdded.Add(i);
                var proteinGroup = cData.GetProteinGroupAt(i);
                proteinGroup.SavedBySite = true;
            }
            valids = ArrayUtils.Concat(valids, newlyAdded.ToArray());
            Array.Sort(valids);

            var inverse = SiteDetection.CreateInverse(valids);
            cData.ExtractProteinGroups(valids, inverse);
        }

        /// <summary>
        /// Tries scale factors f from 0.0001 up to 10000 in steps of ×1.003, about 6150 trials, and
        /// keeps the f that admits the most groups. Because the comparison is strict, ties keep the
        /// smaller f. If no f admits any group, f stays 1.
        /// </summary>
        private static int[] GetValids(double fdrThresh, IList<double[]> peptidePeps, IList<bool> reverse)
        {
            double bestF = 1;
            int bestCount = 0;
            for (double f = 0.0001; f < 10000; f *= 1.003)
            {
                int count = GetValids(fdrThresh, peptidePeps, reverse, f).Length;
                if (count > bestCount)
                {
                    bestCount = count;
                    bestF = f;
                }
            }

            return GetValids(fdrThresh, peptidePeps, reverse, bestF);
        }

        /// <summary>
        /// A group's score is the product of its PEPs each multiplied by f, which equals f to the
        /// power of its peptide count times the PEP product. With f = 1, PEPs [0.1,0.2] score 0.02
        /// against a single 0.05. With f = 2 they score 0.08 against 0.1. A group with no peptides
        /// scores 1.
        /// </summary>
        private static int[] GetValids(double fdrThresh, IList<double[]> peptidePeps, IList<bool> reverse, double f)
        {
            var peps = new double[peptidePeps.Count];
            for (int i = 0; i < peps.Length; i++)
            {
                peps[i] = 1;
                for (int j = 0; j < peptidePeps[i].Length; j++)
                {
                    peps[i] *= peptidePeps[i][j] * f;
                }

            }
            return GetValids(fdrThresh, peps, reverse);
        }
        /// <summary>
        /// Walks groups in the order ArrayUtils.Order gives for the scores, with fdr[i] = reverse
        /// count / target count among the first i+1. It returns the longest prefix whose fdr is
        /// within the threshold, reverse groups included. For flags [target, target, reverse,
        /// target] and threshold 0.5, fdr is [0,0,0.5,0.33], so all 4 are kept. A leading reverse
        /// group gives 1/0, which is float infinity. With no passing prefix the result is empty.
        /// </summary>
        private static int[] GetValids(double fdrThresh, IList<double> peps, IList<bool> reverse)
        {
            var order = ArrayUtils.Order(peps);
            var fdr = new float[peps.Count];
            int countRevPeps = 0;
            int countTargPeps = 0;
            for (int i = 0; i < order.Length; i++)
            {
                if (reverse[order[i]]) countRevPeps++;
                else countTargPeps++;
                fdr[i] = (float)countRevPeps / (float)countTargPeps;
            }
            for (int i = order.Length - 1; i >= 0; i--)
            {
                if (fdr[i] <= fdrThresh)
                {
                    Array.Resize(ref order, i + 1);
                    return order;
                }
            }
            return new int[0];
        }

        #endregion
    }
}
