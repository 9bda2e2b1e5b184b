/*
 * Represents one identified peptide sequence, which groups its modification-specific forms and all
 * the evidence attached to them. The peptide is built with its protein group ids, a mass computed
 * with fixed modifications, and the missed-cleavage count for each cutting enzyme set. Search
 * hits, matches and data-independent hits are then routed by their true modification counts into
 * the matching form, which is created on first use. Most queries flatten the forms' evidence and
 * may drop forms whose modifications are not quantifiable or evidence from unwanted raw files
 * before handing it to ProteinRatiosAndSignificance. Write and the BinaryReader constructor must
 * keep exactly the same field order, and Dispose leaves the object unusable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BasicLib.Attr;
using BasicLib.Data;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Evidence;
using MaxQuant2.Features;
using MaxQuant2.Search;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Mol;
using MsLib.Search;

namespace MaxQuant2.Data
{
    /// <summary>
    /// Owns the map from modification counts to modification-specific peptides; every evidence
    /// accessor below reads through that map, so a form only exists once a hit or match has been
    /// added for it.
    /// </summary>
    public class IdentifiedPeptide
    {
        /// <summary>
        /// Missed cleavages keyed by enzyme set; only sets that cut and are non-null at
        /// construction get an entry, so lookups for other sets fall back to -1 in
        /// GetMissedCleavages.
        /// </summary>
        private readonly Dictionary<EquatableArray<string>, int> missedCleavages = new Dictionary<EquatableArray<string>, int>();
        /// <summary>
        /// Keyed by projected modification counts, so hits that differ only in modification
        /// positions but not in counts land in the same form.
        /// </summary>
        private Dictionary<PeptideModificationCounts, ModificationSpecificPeptide> modifiedPeptides = new Dictionary<PeptideModificationCounts, ModificationSpecificPeptide>();
        private string sequence;
        private int[] proteinGroupIds;
        private double mass;
        private bool uniqueProtein;
        private bool uniqueGroup;
        private int id;
        private bool reverse;
        private bool contaminant;

        public string Sequence { get { return sequence; } private set { sequence = value; } }
        /// <summary>
        /// Indices into CombinedData's protein groups; ApplyProteinGroupIdMapping replaces the
        /// whole array, so callers holding the old array keep the old ids.
        /// </summary>
        internal int[] ProteinGroupIds { get { return proteinGroupIds; } set { proteinGroupIds = value; } }
        public double Mass { get { return mass; } private set { mass = value; } }
        public bool UniqueProtein { get { return uniqueProtein; } set { uniqueProtein = value; } }
        public bool UniqueGroup { get { return uniqueGroup; } set { uniqueGroup = value; } }
        internal int Id { get { return id; } set { id = value; } }
        internal bool Reverse { get { return reverse; } set { reverse = value; } }
        internal bool Contaminant { get { return contaminant; } set { contaminant = value; } }

        /// <summary>
        /// Builds the peptide from its sequence; enzymes and enzymeCuts are read in parallel by
        /// index, so enzymeCuts needs at least as many entries as enzymes.
        /// </summary>
        internal IdentifiedPeptide(string sequence, [NotNull] int[] proteinGroupIds, MsLib.Mol.Modification[] fixedModifications, IList<EquatableArray<string>> enzymes, IList<bool> enzymeCuts)
        {
            Sequence = sequence;
            // A temporary Peptide is used only to compute the monoisotopic mass with fixed
            // modifications; it is not kept.
            var p = new Peptide(sequence);
            p.AddProtein(1, false, false);
            p.ApplyFixedModifications(fixedModifications);

            // Mass includes fixed modifications only; every ModificationSpecificPeptide created
            // later is given this same mass.
            Mass = p.MonoIsotopicMass;
            for (var i = 0; i < enzymes.Count; i++)
            {
                if (enzymeCuts[i])
                {
                    if (enzymes[i] != null)
                    {
                        // Digesting the whole sequence with no missed cleavages allowed yields its
                        // fully cleaved pieces, so pieces minus one is the number of sites the
                        // enzyme skipped; for example, three pieces means two missed cleavages.
                        int missed = DigestionUtil.Digest(sequence, 0, Tables.ToEnzymes(enzymes[i].Array), 0, false).Length - 1;
                        // Dictionary.Add throws if the same enzyme set appears twice in enzymes
                        // with its cut flag set.
                        missedCleavages.Add(enzymes[i], missed);
                    }
                }
            }
            ProteinGroupIds = proteinGroupIds;
        }

        /// <summary>
        /// Restores a peptide in the exact field order that Write emits; any change to one of the
        /// two must be mirrored in the other or later fields will be read from the wrong bytes.
        /// </summary>
        internal IdentifiedPeptide(BinaryReader reader)
        {
            Sequence = FileUtils.ReadString(reader);
            Mass = reader.ReadDouble();
            missedCleavages = ReadMissedCleavages(reader);
            // Length prefix for the protein group id array, followed by that many Int32 values.
            var l = reader.ReadInt32();
            ProteinGroupIds = new int[l];
            int i = 0;
            for (; i < ProteinGroupIds.Length; i++)
            {
                ProteinGroupIds[i] = reader.ReadInt32();
            }
            UniqueProtein = reader.ReadBoolean();
            UniqueGroup = reader.ReadBoolean();
            // Count of modification-specific forms; each is stored as its counts key immediately
            // followed by the form itself.
            l = reader.ReadInt32();
            i = 0;
            for (; i < l; i++)
            {
                var counts = new PeptideModificationCounts(reader);
                var p = new ModificationSpecificPeptide(reader);
                modifiedPeptides.Add(counts, p);
            }
            Id = reader.ReadInt32();
            Reverse = reader.ReadBoolean();
            Contaminant = reader.ReadBoolean();
        }

        /// <summary>
        /// Reads the missed-cleavage table as a count followed by pairs of an enzyme string array
        /// and an Int32, matching WriteMissedCleavages.
        /// </summary>
        private static Dictionary<EquatableArray<string>, int> ReadMissedCleavages(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            var res = new Dictionary<EquatableArray<string>, int>();
            for (int i = 0; i < count; i++)
            {
                var enzymes = new EquatableArray<string>(FileUtils.ReadStringArray(reader));
                var missed = reader.ReadInt32();
                res.Add(enzymes, missed);
            }
            return res;
        }

        /// <summary>
        /// Writes each key's array and then its value looked up by that key, so each pair stays
        /// together regardless of key order.
        /// </summary>
        private static void WriteMissedCleavages(Dictionary<EquatableArray<string>, int> x, BinaryWriter writer)
        {
            writer.Write(x.Count);
            foreach (EquatableArray<string> enzymes in x.Keys)
            {
                FileUtils.Write(enzymes.Array, writer);
                writer.Write(x[enzymes]);
            }
        }

        /// <summary>
        /// Scans the best hit of every evidence and keeps the one with the lowest PEP; ties keep
        /// the first seen, and null is returned when no evidence has a hit.
        /// </summary>
        internal MsmsHit GetBestPeptideHit()
        {
            double minPep = double.MaxValue;
            MsmsHit bestHit = null;
            foreach (var evidence in Evidence)
            {
                var hit = evidence.GetBestPepMsmsHit();
                if (hit != null)
                {
                    if (hit.Pep < minPep)
                    {
                        minPep = hit.Pep;
                        bestHit = hit;
                    }
                }
            }
            return bestHit;
        }

        /// <summary>
        /// Serializes in the same order the BinaryReader constructor reads; protein group ids and
        /// forms are length-prefixed so the reader knows how many to consume.
        /// </summary>
        internal void Write(BinaryWriter writer)
        {
            FileUtils.WriteString(Sequence, writer);
            writer.Write(Mass);
            WriteMissedCleavages(missedCleavages, writer);
            writer.Write(ProteinGroupIds.Length);
            foreach (var pgi in ProteinGroupIds)
            {
                writer.Write(pgi);
            }
            writer.Write(UniqueProtein);
            writer.Write(UniqueGroup);
            writer.Write(modifiedPeptides.Count);
            // Each key is written immediately before its form so the reader can rebuild the same
            // pairs.
            foreach (var x in modifiedPeptides.Keys)
            {
                x.Write(writer);
                modifiedPeptides[x].Write(writer);
            }
            writer.Write(Id);
            writer.Write(Reverse);
            writer.Write(Contaminant);
        }

        /// <summary>
        /// Collects a fresh array on every access by concatenating the evidence of each form, so
        /// callers can modify the result without affecting the peptide, and repeated access repeats
        /// the work.
        /// </summary>
        internal AbstractEvidence[] Evidence
        {
            get
            {
                var res = new List<AbstractEvidence>();
                foreach (var p in ModifcationSpecificPeptides)
                {
                    foreach (var evidence in p.Evidence)
                    {
                        res.Add(evidence);
                    }
                }
                return res.ToArray();
            }
        }

        /// <summary>
        /// Ids of all evidence, sorted ascending so output does not depend on form or evidence
        /// order.
        /// </summary>
        internal int[] EvidenceIDs
        {
            get
            {
                var evidences = Evidence;
                var evidenceIds = new int[evidences.Length];
                for (var i = 0; i < evidenceIds.Length; i++)
                {
                    evidenceIds[i] = evidences[i].Id;
                }
                Array.Sort(evidenceIds);
                return evidenceIds;
            }
        }

        /// <summary>
        /// All multiplet evidence across forms with no filtering by modification or raw file.
        /// </summary>
        internal MultipletEvidence[] GetMultipletEvidence()
        {
            var evidence = new List<MultipletEvidence>();
            foreach (var p in ModifcationSpecificPeptides)
            {
                foreach (var q in p.MultipletEvidence)
                {
                    evidence.Add(q);
                }
            }
            return evidence.ToArray();
        }

        /// <summary>
        /// When restrictProteinQuantification is set, whole forms are skipped if
        /// AreQuantifiableModifications rejects their modification types; otherwise every form
        /// contributes.
        /// </summary>
        internal MultipletEvidence[] GetMultipletEvidenceRestricted(CombinedData combinedData, MaxQuantParams mqpar)
        {
            var evidence = new List<MultipletEvidence>();
            foreach (var p in ModifcationSpecificPeptides)
            {
                if (mqpar.restrictProteinQuantification)
                {
                    if (!combinedData.AreQuantifiableModifications(p.Counts.ModificationTypes))
                    {
                        continue;
                    }
                }
                foreach (var q in p.MultipletEvidence)
                {
                    evidence.Add(q);
                }
            }
            return evidence.ToArray();
        }

        /// <summary>
        /// Same modification filter as the multiplet version, applied to isotope MS/MS evidence,
        /// with no raw file filter.
        /// </summary>
        internal IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(CombinedData combinedData, MaxQuantParams mqpar)
        {
            var evidence = new List<IsotopeMsmsEvidence>();
            foreach (var p in ModifcationSpecificPeptides)
            {
                if (mqpar.restrictProteinQuantification)
                {
                    if (!combinedData.AreQuantifiableModifications(p.Counts.ModificationTypes))
                    {
                        continue;
                    }
                }
                foreach (var q in p.IsotopeMsmsEvidence)
                {
                    evidence.Add(q);
                }
            }
            return evidence.ToArray();
        }

        /// <summary>
        /// Applies the modification filter and then keeps only entries whose IsRequantified flag is
        /// true, by collecting their indices and taking that sub-array.
        /// </summary>
        internal IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(CombinedData combinedData, MaxQuantParams mqpar)
        {
            var indices = new List<int>();
            var ee = GetIsotopeMsmsEvidenceRestricted(combinedData, mqpar);
            for (int i = 0; i < ee.Length; i++)
            {
                var e = ee[i];
                if (e.IsRequantified)
                {
                    indices.Add(i);
                }
            }
            int[] idx = indices.ToArray();
            return ArrayUtils.SubArray(ee, idx);
        }

        /// <summary>
        /// Same as the overload above but also limited to the given raw files; the HashSet argument
        /// makes the call resolve to the private ICollection overload.
        /// </summary>
        internal IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(CombinedData combinedData, HashSet<int> fileIndices, MaxQuantParams mqpar)
        {
            var indices = new List<int>();
            var ee = GetIsotopeMsmsEvidenceRestricted(combinedData, fileIndices, mqpar);
            for (int i = 0; i < ee.Length; i++)
            {
                var e = ee[i];
                if (e.IsRequantified)
                {
                    indices.Add(i);
                }
            }
            int[] idx = indices.ToArray();
            return ArrayUtils.SubArray(ee, idx);
        }


        /// <summary>
        /// fileIndices must not be null here, because Contains is called without a null check,
        /// unlike the MS/MS and isotope variants, which treat null as all files.
        /// </summary>
        internal MultipletEvidence[] GetMultipletEvidenceRestricted(CombinedData combinedData, ICollection<int> fileIndices, MaxQuantParams mqpar)
        {
            var evidence = new List<MultipletEvidence>();
            foreach (var p in ModifcationSpecificPeptides)
            {
                if(mqpar.restrictProteinQuantification)
                {
                    if(!combinedData.AreQuantifiableModifications(p.Counts.ModificationTypes))
                    {
                        continue;
                    }
                }
                foreach (var q in p.MultipletEvidence)
                {
                    if (fileIndices.Contains(q.RawFileIndex))
                    {
                        evidence.Add(q);
                    }
                }
            }
            return evidence.ToArray();
        }

        /// <summary>
        /// A null fileIndices keeps evidence from every raw file; the reporter intensity overload
        /// without files relies on this.
        /// </summary>
        internal IMsmsEvidence[] GetMsmsEvidenceRestricted(CombinedData combinedData, ICollection<int> fileIndices, MaxQuantParams mqpar)
        {
            var evidence = new List<IMsmsEvidence>();
            foreach (var p in ModifcationSpecificPeptides)
            {
                if (mqpar.restrictProteinQuantification)
                {
                    if (!combinedData.AreQuantifiableModifications(p.Counts.ModificationTypes))
                    {
                        continue;
                    }
                }
                foreach (var q in p.MsmsEvidence)
                {
                    if (fileIndices == null || fileIndices.Contains(q.RawFileIndex))
                    {
                        evidence.Add(q);
                    }
                }
            }
            return evidence.ToArray();
        }

        /// <summary>
        /// Private worker shared by the file-restricted overloads; null fileIndices disables the
        /// raw file filter, which the intensity methods use via an explicit cast.
        /// </summary>
        private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(CombinedData combinedData, ICollection<int> fileIndices, MaxQuantParams mqpar)
        {
            var evidence = new List<IsotopeMsmsEvidence>();
            foreach (var p in ModifcationSpecificPeptides)
            {
                if (mqpar.restrictProteinQuantification)
                {
                    if (!combinedData.AreQuantifiableModifications(p.Counts.ModificationTypes))
                    {
                        continue;
                    }
                }
                foreach (var q in p.IsotopeMsmsEvidence)
                {
                    if (fileIndices == null || fileIndices.Contains(q.RawFileIndex))
                    {
                        evidence.Add(q);
                    }
                }
            }
            return evidence.ToArray();
        }

        /// <summary>
        /// A new array of the forms is built on every access.
        /// </summary>
        internal ModificationSpecificPeptide[] ModifcationSpecificPeptides
        {
            get { return ArrayUtils.GetValues(modifiedPeptides); }
        }

        /// <summary>
        /// Projects the variable modification state to counts, creates the form for those counts if
        /// it is new, then forwards the match to it.
        /// </summary>
        internal void AddMatches(PeptideModificationState varMods, int fileIndex, int labelId, Multiplet labelCluster, PeakListLayer peakList, ushort[] fixedMods, byte multiplicity, Dictionary<ushort, float[]> modProbabilities,
            double matchTime, double timeTol, float matchedScore)
        {
            var counts = varMods.ProjectToCounts();
            if (!modifiedPeptides.ContainsKey(counts))
            {
                // A new form gets this peptide's fixed-modification mass together with its counts.
                var mod = new ModificationSpecificPeptide(mass, counts);
                modifiedPeptides.Add(counts, mod);
            }
            modifiedPeptides[counts].AddMatches(fileIndex, labelId, labelCluster, peakList, fixedMods, multiplicity, modProbabilities,
                matchTime, varMods, timeTol, matchedScore);
        }

        /// <summary>
        /// Only the first search engine peptide determines which form receives the hit; p must
        /// contain at least one entry, and the full array is still passed on.
        /// </summary>
        internal void AddSearchEngineHit(MsmsHit msmsHit, MaxQuantParams mqpar, GroupParams param, SearchEnginePeptide[] p, int fileIndex,
            QueryType type, int multipletId, int isotopeId, Multiplet multiplet, IsotopeCluster isotopeCluster, float retentionTime,
            float mixtureB, IPeakListLayer peakList, double mz, ReQuantResult reQuantificationResult, float[] repQuant, float[] repQuantNc, float repPif, float repFrac)
        {
            var p0 = p[0];
            // Only the true modifications count toward the key, so hits are grouped by that
            // modification state.
            var counts = p0.Modifications.GetTrueModifications().ProjectToCounts();
            if (!modifiedPeptides.ContainsKey(counts))
            {
                modifiedPeptides.Add(counts, new ModificationSpecificPeptide(mass, counts));
            }
            modifiedPeptides[counts].AddSearchEngineHit(msmsHit, mqpar, param, p, fileIndex, type, multipletId, 
                isotopeId, multiplet, isotopeCluster, retentionTime, mixtureB, peakList, mz, reQuantificationResult, repQuant, repQuantNc, repPif, repFrac);
        }
        
        /// <summary>
        /// Uses the same get-or-create pattern as the other Add methods, keyed by the first
        /// peptide's true modification counts.
        /// </summary>
        internal void AddSecondPeptideHit(MsmsHit msmsHit, SearchEnginePeptide[] p, int fileIndex, int labelId, Multiplet multiplet, PeakListLayer peakList)
        {
            var counts = p[0].Modifications.GetTrueModifications().ProjectToCounts();
            if (!modifiedPeptides.ContainsKey(counts))
            {
                var mod = new ModificationSpecificPeptide(mass, counts);
                modifiedPeptides.Add(counts, mod);
            }
            modifiedPeptides[counts].AddSecondPeptideHit(msmsHit, fileIndex, labelId, multiplet, peakList);
        }

        /// <summary>
        /// A temporary MsmsHitAif built from p serves only to derive the true modification counts;
        /// the msmsHit argument is what gets stored, together with PEP and score taken from p[0].
        /// </summary>
        internal void AddAifPeptideHit(MsmsHitAif msmsHit, SearchEnginePeptide[] p, int fileIndex, QueryType type, int labelId, int isotopeId,
           Multiplet multiplet, IsotopeCluster isotopeCluster, PeakListLayer peakList, byte multiplicity, int charge)
        {
            var hit = new MsmsHitAif(p, fileIndex, type, charge);
            var counts = hit.TrueModifications.ProjectToCounts();
            if (!modifiedPeptides.ContainsKey(counts))
            {
                var mod = new ModificationSpecificPeptide(mass, counts);
                modifiedPeptides.Add(counts, mod);
            }
            modifiedPeptides[counts].AddAifPeptideHit(msmsHit, fileIndex, type, labelId, isotopeId, multiplet, isotopeCluster, peakList, multiplicity, p[0].Pep, p[0].Score);
        }

        /// <summary>
        /// Returns the protein group ids reordered so groups with more peptides come first; counts
        /// are negated so an ascending order lists the largest first, for example 5, 2 and 8
        /// peptides become -5, -2, -8 and the order is 8, 5, 2.
        /// </summary>
        internal int[] GetProteinGroupIds(CombinedData combinedData)
        {
            var indices = ProteinGroupIds;
            var nPeps = new int[indices.Length];
            for (int i = 0; i < indices.Length; i++)
            {
                var group = combinedData.GetProteinGroupAt(indices[i]);
                nPeps[i] = -group.PeptideIds.Length;
            }
            var idx2 = ArrayUtils.Order(nPeps);
            return ArrayUtils.SubArray(indices, idx2);
        }

        /// <summary>
        /// Lists ids of non-decoy proteins in the peptide's groups whose sequence contains the
        /// peptide as a substring; results are a list, so an id in two groups appears twice.
        /// </summary>
        public string[] GetProteinIds(CombinedData combinedData, ProteinSet proteinSet)
        {
            var indices = ProteinGroupIds;
            var list = new List<string>();
            foreach (var i in indices)
            {
                var group = combinedData.GetProteinGroupAt(i);
                var ids = group.ProteinIds;
                foreach (var id in ids)
                {
                    var pp = proteinSet.Get(id);
                    if (pp.Decoy)
                    {
                        continue;
                    }
                    var iii = pp.Sequence;
                    // The containment test keeps only proteins that actually include this
                    // peptide's sequence.
                    if (iii.IndexOf(Sequence, StringComparison.InvariantCulture) >= 0)
                    {
                        list.Add(id);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Takes the first protein id of each group, giving one entry per group in ProteinGroupIds
        /// order; each group needs at least one protein id.
        /// </summary>
        internal string[] GetLeadingProteinIds(CombinedData combinedData)
        {
            var indices = ProteinGroupIds;
            var ids = new string[indices.Length];
            for (var i = 0; i < indices.Length; i++)
            {
                var group = combinedData.GetProteinGroupAt(indices[i]);
                var ii = group.ProteinIds;
                ids[i] = ii[0];
            }
            return ids;
        }

        /// <summary>
        /// Returns -1 for an enzyme set that had no entry at construction, either because it did
        /// not cut or because it was null.
        /// </summary>
        internal int GetMissedCleavages(EquatableArray<string> enzymes)
        {
            if (missedCleavages.ContainsKey(enzymes))
            {
                return missedCleavages[enzymes];
            }
            return -1;
        }

        /// <summary>
        /// Ids of the modification-specific forms in the order ModifcationSpecificPeptides returns
        /// them.
        /// </summary>
        internal int[] ModifiedPeptideIds
        {
            get
            {
                var pp = ModifcationSpecificPeptides;
                var res = new int[pp.Length];
                for (var i = 0; i < res.Length; i++)
                {
                    res[i] = pp[i].Id;
                }
                return res;
            }
        }

        /// <summary>
        /// MS/MS hit ids of all evidence, flattened and sorted ascending; duplicates are kept.
        /// </summary>
        internal int[] MsmsIDs
        {
            get
            {
                var l = new List<int>();
                foreach (var e in ModifcationSpecificPeptides.SelectMany(w => w.Evidence))
                {
                    l.AddRange(e.MsmsHitIds);
                }
                l.Sort();
                return l.ToArray();
            }
        }

        /// <summary>
        /// Distinct charge states observed across all forms.
        /// </summary>
        internal int[] Charges
        {
            get
            {
                var l = new List<int>();
                foreach (var peptide in ModifcationSpecificPeptides)
                {
                    l.AddRange(peptide.Charges);
                }
                return ArrayUtils.UniqueValues(l);
            }
        }

        /// <summary>
        /// Translates each protein group id through the mapping and drops ids absent from it; for
        /// example, ids [3, 7] with mapping {3 to 0} become [0].
        /// </summary>
        internal void ApplyProteinGroupIdMapping(Dictionary<int, int> order)
        {
            var pgi = new List<int>();
            foreach (var p in ProteinGroupIds)
            {
                if (order.ContainsKey(p))
                {
                    pgi.Add(order[p]);
                }
            }
            ProteinGroupIds = pgi.ToArray();
        }

        /// <summary>
        /// Lowest PEP over all forms; with no forms it returns 1.
        /// </summary>
        internal double GetPep()
        {
            var minPep = double.MaxValue;
            foreach (var p in ModifcationSpecificPeptides)
            {
                var pep = p.GetPep();
                if (pep < minPep)
                {
                    minPep = pep;
                }
            }
            return minPep == double.MaxValue ? 1 : minPep;
        }

        /// <summary>
        /// Highest best score over all forms; with no forms it returns NaN, so callers must handle
        /// a missing score.
        /// </summary>
        internal double GetScore()
        {
            var maxScore = double.MinValue;
            foreach (var p in ModifcationSpecificPeptides)
            {
                var sc = p.GetBestScore();
                if (sc > maxScore)
                {
                    maxScore = sc;
                }
            }
            return maxScore == double.MinValue ? double.NaN : maxScore;
        }

        /// <summary>
        /// Intensity for one label index, from multiplet and isotope MS/MS evidence across all raw
        /// files after the modification filter.
        /// </summary>
        internal double GetIntensity(CombinedData combinedData, int which, MaxQuantParams mqpar)
        {
            // The cast to ICollection<int> picks the private overload, where null means no raw
            // file filter.
            return ProteinTasks.ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(combinedData, mqpar), GetIsotopeMsmsEvidenceRestricted(combinedData, (ICollection<int>) null, mqpar), which);
        }

        /// <summary>
        /// Total intensity across all labels and all raw files after the modification filter.
        /// </summary>
        internal double GetIntensity(CombinedData combinedData, MaxQuantParams mqpar)
        {
            return ProteinTasks.ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(combinedData, mqpar), GetIsotopeMsmsEvidenceRestricted(combinedData, (ICollection<int>)null, mqpar));
        }

        /// <summary>
        /// Like the label-specific overload but limited to the given raw files; rawFileIndices must
        /// be non-null because the multiplet filter calls Contains on it.
        /// </summary>
        internal double GetIntensity(CombinedData combinedData, HashSet<int> rawFileIndices, int which, MaxQuantParams mqpar)
        {
            return ProteinTasks.ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(combinedData, rawFileIndices, mqpar), GetIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, mqpar), which);
        }

        internal double GetIntensity(CombinedData combinedData, HashSet<int> rawFileIndices, MaxQuantParams mqpar)
        {
            return ProteinTasks.ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(combinedData, rawFileIndices, mqpar), GetIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, mqpar));
        }

        /// <summary>
        /// Ratio of label ind2 to ind1 from multiplet evidence and requantified isotope MS/MS
        /// evidence, with all outputs filled by ProteinRatiosAndSignificance.GetRatio.
        /// </summary>
        internal void GetRatio(CombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out double dev, int ind1, int ind2, MaxQuantParams mqpar, 
            out RatioEstimation ratioEstimation)
        {
            var e1 = GetMultipletEvidenceRestricted(combinedData, mqpar);
            var e2 = GetQuantifiableIsotopeMsmsEvidenceRestricted(combinedData, mqpar);
            ProteinTasks.ProteinRatiosAndSignificance.GetRatio(ind1, ind2, e1, e2, 1, out ratio, out normalizedRatio, out count, out dev, mqpar.advancedRatios, out ratioEstimation);
        }

        /// <summary>
        /// Same ratio computation restricted to the given raw files, which must be non-null.
        /// </summary>
        internal void GetRatio(CombinedData combinedData, out double ratio, out double normalizedRatio, out int count,
            out double dev, HashSet<int> rawFileIndices, int ind1, int ind2, MaxQuantParams mqpar,
            out RatioEstimation ratioEstimation)
        {
            var e1 = GetMultipletEvidenceRestricted(combinedData, rawFileIndices, mqpar);
            var e2 = GetQuantifiableIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, mqpar);
            ProteinTasks.ProteinRatiosAndSignificance.GetRatio(ind1, ind2, e1, e2, 1, out ratio, out normalizedRatio, out count, out dev, mqpar.advancedRatios, out ratioEstimation);
        }

        /// <summary>
        /// True as soon as any evidence comes from one of the given raw files; false when there is
        /// no evidence at all.
        /// </summary>
        internal bool OccursInFiles(HashSet<int> rawFileIndices)
        {
            foreach (var e1 in Evidence)
            {
                if (rawFileIndices.Contains(e1.RawFileIndex))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Collects site ids of modification imod from each of the peptide's groups, keeps only
        /// sites that list this peptide's Id, and removes duplicates, since groups can share sites.
        /// </summary>
        internal int[] GetSiteIds(int imod, CombinedData combinedData)
        {
            var res = new List<int>();
            foreach (var pgi in ProteinGroupIds)
            {
                var sites = combinedData.GetProteinGroupAt(pgi).GetSiteIds(imod);
                foreach (var site in sites)
                {
                    var siteClass = combinedData.GetSiteAt(site, imod);
                    if (siteClass.ContainsPeptide(Id))
                    {
                        res.Add(site);
                    }
                }
            }
            return ArrayUtils.UniqueValues(res.ToArray());
        }

        /// <summary>
        /// Distinct non-empty protein names of non-decoy proteins that contain the peptide; iid
        /// indexes both ProteinIds and the group's annotations, so the two must stay aligned.
        /// </summary>
        public string[] GetProteinNames(CombinedData combinedData, ProteinSet proteinSet)
        {
            var indices = ProteinGroupIds;
            var list = new HashSet<string>();
            foreach (var i in indices)
            {
                var group = combinedData.GetProteinGroupAt(i);
                var ids = group.ProteinIds;
                for (var iid = 0; iid < ids.Length; iid++)
                {
                    var pp = proteinSet.Get(ids[iid]);
                    if (pp.Decoy)
                    {
                        continue;
                    }
                    var iii = pp.Sequence;
                    if (iii.IndexOf(Sequence, StringComparison.InvariantCulture) >= 0)
                    {
                        string name = group.GetProteinAnnotation(iid).ProteinName;
                        if (!string.IsNullOrEmpty(name))
                        {
                            list.Add(name);
                        }
                    }
                }
            }
            return ArrayUtils.ToArray(list);
        }

        /// <summary>
        /// Same selection as GetProteinNames, returning distinct non-empty FASTA headers instead.
        /// </summary>
        internal string[] GetFastaHeaders(CombinedData combinedData, ProteinSet proteinSet)
        {
            var indices = ProteinGroupIds;
            var list = new HashSet<string>();
            foreach (var i in indices)
            {
                var group = combinedData.GetProteinGroupAt(i);
                var ids = group.ProteinIds;
                for (var iid = 0; iid < ids.Length; iid++)
                {
                    var pp = proteinSet.Get(ids[iid]);
                    if (pp.Decoy)
                    {
                        continue;
                    }
                    var iii = pp.Sequence;
                    if (iii.IndexOf(Sequence, StringComparison.InvariantCulture) >= 0)
                    {
                        string name = group.GetProteinAnnotation(iid).FastaHeader;
                        if (!string.IsNullOrEmpty(name))
                        {
                            list.Add(name);
                        }
                    }
                }
            }
            return ArrayUtils.ToArray(list);
        }

        /// <summary>
        /// Same selection as GetProteinNames, returning distinct non-empty gene names instead.
        /// </summary>
        public string[] GetGeneNames(CombinedData combinedData, ProteinSet proteinSet)
        {
            var indices = ProteinGroupIds;
            var list = new HashSet<string>();
            foreach (var i in indices)
            {
                var group = combinedData.GetProteinGroupAt(i);
                var ids = group.ProteinIds;
                for (var iid = 0; iid < ids.Length; iid++)
                {
                    var pp = proteinSet.Get(ids[iid]);
                    if (pp.Decoy)
                    {
                        continue;
                    }
                    var iii = pp.Sequence;
                    if (iii.IndexOf(Sequence, StringComparison.InvariantCulture) >= 0)
                    {
                        string name = group.GetProteinAnnotation(iid).GeneName;
                        if (!string.IsNullOrEmpty(name))
                        {
                            list.Add(name);
                        }
                    }
                }
            }
            return ArrayUtils.ToArray(list);
        }

        /// <summary>
        /// True when any multiplet evidence has both the given raw file index and a MultipletId
        /// equal to labelIndex.
        /// </summary>
        internal bool ContainsMultipletEvidence(int fileIndex, int labelIndex)
        {
            foreach (var e in GetMultipletEvidence())
            {
                if (e.RawFileIndex == fileIndex && e.MultipletId == labelIndex)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Disposes every form and its key and then drops the map and protein group ids; afterwards
        /// any member that reads the forms or ProteinGroupIds will throw.
        /// </summary>
        internal void Dispose()
        {
            Sequence = null;
            ProteinGroupIds = null;
            if (modifiedPeptides != null)
            {
                foreach (var x in modifiedPeptides.Keys)
                {
                    modifiedPeptides[x].Dispose();
                    x.Dispose();
                }
                modifiedPeptides.Clear();
                modifiedPeptides = null;
            }
        }

        /// <summary>
        /// First group in ProteinGroupIds order for which IsRazor reports this peptide's Id, or -1
        /// when no group claims it.
        /// </summary>
        public int GetRazorProteinGroupId(CombinedData combinedData)
        {
            return ProteinGroupIds.Select(t => new { t, pg = combinedData.GetProteinGroupAt(t) }).Where(a => a.pg.IsRazor(Id)).Select(a => a.t).DefaultIfEmpty(-1).First();
        }

        /// <summary>
        /// Leading protein id of the razor group, or null when the peptide has no razor group.
        /// </summary>
        internal string GetLeadingRazorProteinId(CombinedData combinedData)
        {
            int index = GetRazorProteinGroupId(combinedData);
            if(index < 0)
            {
                return null;
            }
            var group = combinedData.GetProteinGroupAt(index);
            var ii = group.ProteinIds;
            return ii[0];
        }

        /// <summary>
        /// Reporter ion intensities from MS/MS evidence in the given raw files after the
        /// modification filter, with corrected values, uncorrected values and counts per channel.
        /// </summary>
        internal void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, CombinedData combinedData,
            out double[] intens, out double[] intensNotCorrected, out int[] counts, MaxQuantParams mqpar)
        {
            var e2 = GetMsmsEvidenceRestricted(combinedData, rawFileIndices, mqpar);
            ProteinTasks.ProteinRatiosAndSignificance.GetReporterIntensities(mqpar, mult, e2, out intens, out intensNotCorrected, out counts);
        }

        /// <summary>
        /// Passes null as the file set, which the MS/MS filter treats as all raw files.
        /// </summary>
        internal void GetReporterIntensities(int mult, CombinedData combinedData, out double[] intens, out double[] intensNotCorrected,
            out int[] counts, MaxQuantParams mqpar)
        {
            var e2 = GetMsmsEvidenceRestricted(combinedData, null, mqpar);
            ProteinTasks.ProteinRatiosAndSignificance.GetReporterIntensities(mqpar, mult, e2, out intens, out intensNotCorrected, out counts);
        }

        /// <summary>
        /// True if any form's modification types include one of the given modification ids; forms
        /// are read through their keys, so no evidence is touched.
        /// </summary>
        internal bool HasAnyModification(HashSet<ushort> mods)
        {
            foreach (var x in modifiedPeptides.Keys)
            {
                foreach (var m in x.ModificationTypes)
                {
                    if (mods.Contains(m))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
