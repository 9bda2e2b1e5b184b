/*
 * Models one modified residue as two pairs of parallel lists: protein group ids with the site's
 * position in each group, and peptide ids with the site's position inside each peptide. It also
 * keeps run-wide and per-experiment best-localization and best-score records, which Write and the
 * BinaryReader constructor store and restore field for field. Most queries start in GetEvidence or
 * GetEvidenceGe, which filter evidence by how many copies of the site's modification it carries
 * and by positional probability at the site. Private helpers then narrow that evidence by type,
 * raw file and requantification before ProteinRatiosAndSignificance turns it into ratios or
 * intensities.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using BasicLib.Util;
using MsLib.Data;
using MaxQuant2.Basic;
using MaxQuant2.Enums;
using MaxQuant2.ProteinTasks;
using MaxQuant2.Evidence;


namespace MaxQuant2.Data
{
    public class Site
    {
        /// <summary>
        /// Positional-probability cutoff used whenever a helper's localized flag is true. The
        /// comparison is p &gt;= locThreshold, so a probability of exactly 0.75 passes.
        /// </summary>
        public const double locThreshold = 0.75;
        /// <summary>
        /// Upper bound of the exact modification counts that GetMinNmods tries, first with the
        /// strict cutoff and then with the relaxed one.
        /// </summary>
        public const int maxMods = 7;
        /// <summary>
        /// Half width of the sequence and modification windows. Each window holds 2 * 15 + 1 = 31
        /// positions, with the site at index 15.
        /// </summary>
        public const int windowLen = 15;
        /// <summary>
        /// Relaxed positional-probability cutoff, used when a helper's localized flag is false. It
        /// is also the default threshold for GetEvidenceIds, GetMsmsIds and GetModCounts. Because
        /// the test is &gt;=, a probability of 0.5 passes.
        /// </summary>
        private const double intensityLocThres = 0.4999;

        /// <summary>
        /// Per-experiment records keyed by experiment name. The first three are set together by
        /// AddLocalization and the last two by AddBestScore, and the reading constructor also fills
        /// them. The getters index these dictionaries directly, so asking for an experiment that
        /// was never added throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, double> expBestLocProb = new Dictionary<string, double>();
        private readonly Dictionary<string, double> expBestLocScoreDiff = new Dictionary<string, double>();
        private readonly Dictionary<string, int> expBestLocEvidenceIndex = new Dictionary<string, int>();
        private readonly Dictionary<string, int> expBestScoreEvidenceIndex = new Dictionary<string, int>();
        private readonly Dictionary<string, int> expBestPepEvidenceIndex = new Dictionary<string, int>();
        // fields
        List<int> protGroupIds;
        /// <summary>
        /// Parallel to protGroupIds: entry i is the site's position within the protein group
        /// protGroupIds[i]. The constructors, Incorporate, GetPosWithinProteinGroup and the window
        /// methods all rely on the two lists keeping the same length and order.
        /// </summary>
        List<int> posWithinProt;
        /// <summary>
        /// Ids of the peptides that contain the site. ContainsPeptide runs a binary search on this
        /// list, so the ids must be in ascending order, which Sort2 restores after AddPeptide
        /// calls.
        /// </summary>
        List<int> pepIds;
        /// <summary>
        /// Parallel to pepIds: entry i is the site's offset inside peptide pepIds[i]. The evidence
        /// filters pass it to GetPositionalProbability, and the window code uses it to align each
        /// peptide on the site.
        /// </summary>
        List<int> posWithinPep;
        /// <summary>
        /// NaN until a caller assigns it through the property, so NaN means no localization has
        /// been recorded.
        /// </summary>
        double bestLocProb;
        double bestLocScoreDiff;
        /// <summary>
        /// Identifier of the site's modification. It is compared with per-residue modification ids
        /// and passed to HasModification, GetModCount and GetPositionalProbability. Only the
        /// constructors set it.
        /// </summary>
        readonly ushort umod;
        char aa;

        /// <summary>
        /// Evidence indices start at -1, meaning unset. GetPeptideSequencePositionInBestLocalized
        /// passes bestLocEvidenceIndex straight to a lookup, so a real index must be assigned
        /// before that call.
        /// </summary>
        int bestLocEvidenceIndex;
        int bestScoreEvidenceIndex;
        int bestDeltaScoreEvidenceIndex;
        int bestPepEvidenceIndex;

        /// <summary>
        /// The list setters replace the list object itself. A caller that swaps one list must
        /// supply its partner list with the same length and pairing.
        /// </summary>
        public List<int> ProtGroupIds
        {
            get { return protGroupIds; }
            set { protGroupIds = value; }
        }
        public List<int> PosWithinProt
        {
            get { return posWithinProt; }
            set { posWithinProt = value; }
        }
        public List<int> PepIds
        {
            get { return pepIds; }
            set { pepIds = value; }
        }
        public List<int> PosWithinPep
        {
            get { return posWithinPep; }
            set { posWithinPep = value; }
        }
        public double BestLocProb
        {
            get { return bestLocProb; }
            set { bestLocProb = value; }
        }
        public double BestLocScoreDiff
        {
            get { return bestLocScoreDiff; }
            set { bestLocScoreDiff = value; }
        }
        public char Aa
        {
            get { return aa; }
            set { aa = value; }
        }
        public int BestLocEvidenceIndex
        {
            get { return bestLocEvidenceIndex; }
            set { bestLocEvidenceIndex = value; }
        }
        public int BestScoreEvidenceIndex
        {
            get { return bestScoreEvidenceIndex; }
            set { bestScoreEvidenceIndex = value; }
        }
        public int BestDeltaScoreEvidenceIndex
        {
            get { return bestDeltaScoreEvidenceIndex; }
            set { bestDeltaScoreEvidenceIndex = value; }
        }
        public int BestPepEvidenceIndex
        {
            get { return bestPepEvidenceIndex; }
            set { bestPepEvidenceIndex = value; }
        }

        /// <summary>
        /// Creates a site in a single protein group and with no peptides yet; AddPeptide adds those
        /// later. Evidence indices start at -1 and probabilities at NaN to mark values that are not
        /// yet known.
        /// </summary>
        public Site(int protGroupId, int position, char aa, ushort umod)
        {
            bestScoreEvidenceIndex = -1;
            bestDeltaScoreEvidenceIndex = -1;
            bestPepEvidenceIndex = -1;
            bestLocEvidenceIndex = -1;
            posWithinProt = new List<int>();
            bestLocScoreDiff = double.NaN;
            bestLocProb = double.NaN;
            posWithinPep = new List<int>();
            pepIds = new List<int>();
            protGroupIds = new List<int> { protGroupId };
            posWithinProt.Add(position);
            Aa = aa;
            this.umod = umod;
        }

        /// <summary>
        /// Rebuilds a site in exactly the order Write emits. No defaults are applied here, so -1
        /// indices and NaN probabilities come back as they were stored. Changing the layout on
        /// either side without the other misaligns every later field in the stream.
        /// </summary>
        public Site(BinaryReader reader)
        {
            posWithinProt = new List<int>();
            posWithinPep = new List<int>();
            pepIds = new List<int>();
            protGroupIds = new List<int>();
            // The count covers protein-group and position pairs, which are read interleaved as
            // Write wrote them, so both parallel lists end up with n entries.
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                protGroupIds.Add(reader.ReadInt32());
                posWithinProt.Add(reader.ReadInt32());
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                pepIds.Add(reader.ReadInt32());
                posWithinPep.Add(reader.ReadInt32());
            }
            bestLocProb = reader.ReadDouble();
            bestLocScoreDiff = reader.ReadDouble();
            bestLocEvidenceIndex = reader.ReadInt32();
            bestScoreEvidenceIndex = reader.ReadInt32();
            bestDeltaScoreEvidenceIndex = reader.ReadInt32();
            bestPepEvidenceIndex = reader.ReadInt32();
            Aa = reader.ReadChar();
            umod = reader.ReadUInt16();
            // Each dictionary is stored as a count followed by key/value pairs. Add would throw on
            // a repeated key, but Write emits from a dictionary, so its keys are distinct.
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string exp = FileUtils.ReadString(reader);
                double prob = reader.ReadDouble();
                expBestLocProb.Add(exp, prob);
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string exp = FileUtils.ReadString(reader);
                double diff = reader.ReadDouble();
                expBestLocScoreDiff.Add(exp, diff);
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string exp = FileUtils.ReadString(reader);
                int index = reader.ReadInt32();
                expBestLocEvidenceIndex.Add(exp, index);
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string exp = FileUtils.ReadString(reader);
                int index = reader.ReadInt32();
                expBestScoreEvidenceIndex.Add(exp, index);
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string exp = FileUtils.ReadString(reader);
                int index = reader.ReadInt32();
                expBestPepEvidenceIndex.Add(exp, index);
            }
        }

        /// <summary>
        /// Follows the run-wide best-localized evidence to its modified peptide and then to its
        /// peptide id. It returns the site's offset in that peptide by locating the id in pepIds.
        /// If the peptide is not one of the site's peptides, it throws.
        /// </summary>
        public int GetPeptideSequencePositionInBestLocalized(CombinedData combinedData, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            int pepId = combinedData.GetModifiedPeptideAt(combinedData.GetEvidenceAt(bestLocEvidenceIndex, peptideMap).ModifiedPeptideId, peptideMap). PeptideId;
            int pepPos = -1;
            // Uses a linear scan, so this works whether or not Sort2 has run; the first matching
            // index wins.
            for (int i = 0; i < pepIds.Count; i++)
            {
                if (pepIds[i] == pepId)
                {
                    pepPos = i;
                    break;
                }
            }
            if (pepPos == -1)
            {
                throw new Exception("Peptide id not found.");
            }
            return PosWithinPep[pepPos];
        }

        /// <summary>
        /// Per-experiment variant that uses the evidence index stored by AddLocalization for
        /// expName. It throws KeyNotFoundException if no localization was added for that
        /// experiment. Its lookups go through CombinedData without a peptide map.
        /// </summary>
        public int GetPeptideSequencePositionInBestLocalized(CombinedData combinedData, string expName)
        {
            int pepId = combinedData.GetModifiedPeptideAt(combinedData.GetEvidenceAt(expBestLocEvidenceIndex[expName]).ModifiedPeptideId).PeptideId;
            int pepPos = -1;
            for (int i = 0; i < pepIds.Count; i++)
            {
                if (pepIds[i] == pepId)
                {
                    pepPos = i;
                    break;
                }
            }
            if (pepPos == -1)
            {
                throw new Exception("Peptide id not found.");
            }
            return PosWithinPep[pepPos];
        }

        /// <summary>
        /// This and GetBestPepEvidenceIndex read values stored by AddBestScore. Both throw
        /// KeyNotFoundException for an experiment that was never added.
        /// </summary>
        public int GetBestScoreEvidenceIndex(string exp)
        {
            return expBestScoreEvidenceIndex[exp];
        }
        public int GetBestPepEvidenceIndex(string exp)
        {
            return expBestPepEvidenceIndex[exp];
        }

        /// <summary>
        /// Appends a peptide and its offset as a pair. Ascending order is not kept here, so Sort2
        /// must run before ContainsPeptide is used and before SameAs compares sites.
        /// </summary>
        public void AddPeptide(int pepId, int pos)
        {
            pepIds.Add(pepId);
            posWithinPep.Add(pos);
        }

        /// <summary>
        /// Builds one permutation from the peptide ids and applies it to both lists, so each offset
        /// stays with its peptide. Example: pepIds [9, 4] and offsets [2, 7] become [4, 9] and [7,
        /// 2] under an ascending order.
        /// </summary>
        public void Sort2()
        {
            int[] order = ArrayUtils.Order(pepIds.ToArray());
            pepIds = ArrayUtils.SubList(pepIds, order);
            posWithinPep = ArrayUtils.SubList(posWithinPep, order);
        }

        /// <summary>
        /// List.BinarySearch returns a non-negative index only when it finds the id, and its answer
        /// is meaningful only on an ascending list.
        /// </summary>
        public bool ContainsPeptide(int pepId)
        {
            return pepIds.BinarySearch(pepId) >= 0;
        }

        /// <summary>
        /// Two sites count as the same when they have equal peptide ids and equal offsets element
        /// by element. The comparison depends on order, so both sites should be sorted by Sort2
        /// first. Protein groups, residue and modification are not compared.
        /// </summary>
        public bool SameAs(Site site)
        {
            if (pepIds.Count != site.pepIds.Count)
            {
                return false;
            }
            for (int i = 0; i < pepIds.Count; i++)
            {
                if (pepIds[i] != site.pepIds[i])
                {
                    return false;
                }
                if (posWithinPep[i] != site.posWithinPep[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Appends the other site's protein groups and its positions in those groups as aligned
        /// pairs. Repeated group ids are not removed, and the other site's peptides are not copied.
        /// </summary>
        public void Incorporate(Site site)
        {
            ProtGroupIds.AddRange(site.ProtGroupIds);
            posWithinProt.AddRange(site.posWithinProt);
        }

        public int PeptideCount
        {
            get
            {
                return pepIds.Count;
            }
        }

        /// <summary>
        /// Serializes in a fixed order: protein pairs, peptide pairs, six best-value scalars,
        /// residue, modification, then the five per-experiment dictionaries. The reading
        /// constructor must consume exactly this sequence.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(ProtGroupIds.Count);
            for (int i = 0; i < ProtGroupIds.Count; i++)
            {
                writer.Write(ProtGroupIds[i]);
                writer.Write(PosWithinProt[i]);
            }
            writer.Write(pepIds.Count);
            for (int i = 0; i < pepIds.Count; i++)
            {
                writer.Write(pepIds[i]);
                writer.Write(posWithinPep[i]);
            }
            writer.Write(bestLocProb);
            writer.Write(bestLocScoreDiff);
            writer.Write(bestLocEvidenceIndex);
            writer.Write(bestScoreEvidenceIndex);
            writer.Write(bestDeltaScoreEvidenceIndex);
            writer.Write(bestPepEvidenceIndex);
            writer.Write(aa);
            writer.Write(umod);
            // Keys are written in whatever order the dictionary enumerates them. That order does
            // not matter, because the reader rebuilds a dictionary.
            writer.Write(expBestLocProb.Count);
            foreach (string exp in expBestLocProb.Keys)
            {
                FileUtils.WriteString(exp, writer);
                writer.Write(expBestLocProb[exp]);
            }
            writer.Write(expBestLocScoreDiff.Count);
            foreach (string exp in expBestLocScoreDiff.Keys)
            {
                FileUtils.WriteString(exp, writer);
                writer.Write(expBestLocScoreDiff[exp]);
            }
            writer.Write(expBestLocEvidenceIndex.Count);
            foreach (string exp in expBestLocEvidenceIndex.Keys)
            {
                FileUtils.WriteString(exp, writer);
                writer.Write(expBestLocEvidenceIndex[exp]);
            }
            writer.Write(expBestScoreEvidenceIndex.Count);
            foreach (string exp in expBestScoreEvidenceIndex.Keys)
            {
                FileUtils.WriteString(exp, writer);
                writer.Write(expBestScoreEvidenceIndex[exp]);
            }
            writer.Write(expBestPepEvidenceIndex.Count);
            foreach (string exp in expBestPepEvidenceIndex.Keys)
            {
                FileUtils.WriteString(exp, writer);
                writer.Write(expBestPepEvidenceIndex[exp]);
            }
        }

        /// <summary>
        /// Collects the ids of the modification-specific forms of the site's peptides that carry
        /// the site's modification anywhere, not necessarily at the site. Every id in pepIds must
        /// be a key of peptideMap, or the lookup throws.
        /// </summary>
        public int[] GetModPepIds(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> ids = new List<int>();
            foreach (int pepId in pepIds)
            {
                IdentifiedPeptide pep = peptideMap[pepId];
                foreach (ModificationSpecificPeptide modpep in pep.ModifcationSpecificPeptides)
                {
                    if (modpep.HasModification(umod))
                    {
                        ids.Add(modpep.Id);
                    }
                }
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Gathers evidence from forms of the site's peptides that carry exactly modCount copies of
        /// the modification. For modCount &gt; 0 it keeps an evidence only if its probability at
        /// the site's offset reaches posThres. The offset used is the one of the peptide being
        /// scanned.
        /// </summary>
        public AbstractEvidence[] GetEvidence(double posThres, int modCount, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<AbstractEvidence> evidence = new List<AbstractEvidence>();
            for (int i = 0; i < pepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[pepIds[i]];
                foreach (ModificationSpecificPeptide modpep in pep.ModifcationSpecificPeptides)
                {
                    // This is an exact match: with modCount 1, a form carrying two copies is
                    // excluded. GetEvidenceGe is the at-least variant.
                    if (modpep.GetModCount(umod) == modCount)
                    {
                        foreach (AbstractEvidence ev in modpep.Evidence)
                        {
                            // With modCount 0 every evidence of the matching form is kept with no
                            // positional test. For those calls the threshold, and the localized
                            // flag of the restricted helpers, change nothing.
                            if (modCount > 0)
                            {
                                // The best-scoring MS/MS hit gives the probability. Example: p =
                                // 0.8 passes both locThreshold and intensityLocThres, while p =
                                // 0.6 passes only the relaxed cutoff.
                                MsmsHit msms = ev.GetBestScoreMsmsHit();
                                if (msms != null)
                                {
                                    double p = msms.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (p >= posThres)
                                    {
                                        evidence.Add(ev);
                                    }
                                }
                                else if (ev is MultipletMatchEvidence)
                                {
                                    // Evidence without an MS/MS hit is tested only if it is a
                                    // MultipletMatchEvidence, using its own positional
                                    // probability. Any other evidence without a hit is dropped
                                    // when modCount > 0.
                                    MultipletMatchEvidence eve = (MultipletMatchEvidence)ev;
                                    double p = eve.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (p >= posThres)
                                    {
                                        evidence.Add(ev);
                                    }
                                }
                            }
                            else
                            {
                                evidence.Add(ev);
                            }
                        }
                    }
                }
            }
            return evidence.ToArray();
        }

        /// <summary>
        /// Same selection as GetEvidence, but it keeps only evidence implementing IMsmsEvidence. It
        /// has no multiplet-match branch, so an IMsmsEvidence without a best hit is dropped when
        /// modCount &gt; 0.
        /// </summary>
        public IMsmsEvidence[] GetMsmsEvidence(double posThres, int modCount, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IMsmsEvidence> evidence = new List<IMsmsEvidence>();
            for (int i = 0; i < pepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[pepIds[i]];
                foreach (ModificationSpecificPeptide modpep in pep.ModifcationSpecificPeptides)
                {
                    if (modpep.GetModCount(umod) == modCount)
                    {
                        foreach (AbstractEvidence eveAb in modpep.Evidence)
                        {
                            IMsmsEvidence eve = eveAb as IMsmsEvidence;
                            if (eve == null)
                            {
                                continue;
                            }
                            if (modCount > 0)
                            {
                                MsmsHit msms = eveAb.GetBestScoreMsmsHit();
                                if (msms != null)
                                {
                                    double p = msms.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (p >= posThres)
                                    {
                                        evidence.Add(eve);
                                    }
                                }
                            }
                            else
                            {
                                evidence.Add(eve);
                            }
                        }
                    }
                }
            }
            return evidence.ToArray();
        }

        /// <summary>
        /// Starts from the site's own peptides and adds every peptide of each of its protein
        /// groups. The ContainsKey check stops peptides shared between the site and a group, or
        /// between groups, from causing a duplicate-key exception. GetModsNotContainingSite looks
        /// up group peptides, so it needs this larger map.
        /// </summary>
        public Dictionary<int, IdentifiedPeptide> GetPeptideMap(CombinedData combinedData)
        {
            Dictionary<int, IdentifiedPeptide> peptideMap = GetPeptideMapSmall(combinedData.GetPeptides());
            foreach (int pgid in ProtGroupIds)
            {
                ProteinGroup pg = combinedData.GetProteinGroupAt(pgid);
                foreach (int pepid in pg.PeptideIds)
                {
                    if (!peptideMap.ContainsKey(pepid))
                    {
                        IdentifiedPeptide peptide = combinedData.GetPeptideAt(pepid);
                        peptideMap.Add(pepid, peptide);
                    }
                }
            }
            return peptideMap;
        }

        /// <summary>
        /// Maps only the site's own peptides. Dictionary.Add throws if pepIds holds the same id
        /// twice.
        /// </summary>
        public Dictionary<int, IdentifiedPeptide> GetPeptideMapSmall(IdentifiedPeptideList peptides)
        {
            Dictionary<int, IdentifiedPeptide> peptideMap = new Dictionary<int, IdentifiedPeptide>();
            foreach (int pepId in pepIds)
            {
                IdentifiedPeptide peptide = peptides.Get(pepId);
                peptideMap.Add(pepId, peptide);
            }
            return peptideMap;
        }

        /// <summary>
        /// Maps each of the site's protein groups by id. A repeated id in ProtGroupIds, which
        /// Incorporate can produce, makes Add throw ArgumentException.
        /// </summary>
        public Dictionary<int, ProteinGroup> GetProteinGroupMap(CombinedData combinedData)
        {
            Dictionary<int, ProteinGroup> proteinMap = new Dictionary<int, ProteinGroup>();
            foreach (int pgId in ProtGroupIds)
            {
                ProteinGroup pg = combinedData.GetProteinGroupAt(pgId);
                proteinMap.Add(pgId, pg);
            }
            return proteinMap;
        }

        /// <summary>
        /// At-least variant: it keeps forms with modCount or more copies of the modification.
        /// Unlike GetEvidence it applies the positional test even when modCount is 0. Evidence with
        /// no hit that is not a MultipletMatchEvidence is therefore always dropped.
        /// </summary>
        public AbstractEvidence[] GetEvidenceGe(double posThres, int modCount, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<AbstractEvidence> evidence = new List<AbstractEvidence>();
            for (int i = 0; i < pepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[pepIds[i]];
                foreach (ModificationSpecificPeptide modpep in pep.ModifcationSpecificPeptides)
                {
                    if (modpep.GetModCount(umod) >= modCount)
                    {
                        foreach (AbstractEvidence eve in modpep.Evidence)
                        {
                            MsmsHit msms = eve.GetBestScoreMsmsHit();
                            if (msms != null)
                            {
                                double p = msms.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (p >= posThres)
                                {
                                    evidence.Add(eve);
                                }
                            }
                            else if (eve is MultipletMatchEvidence)
                            {
                                MultipletMatchEvidence eve2 = (MultipletMatchEvidence)eve;
                                double p = eve2.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (p >= posThres)
                                {
                                    evidence.Add(eve);
                                }
                            }
                        }
                    }
                }
            }
            return evidence.ToArray();
        }

        /// <summary>
        /// Keeps evidence from any form that carries the modification at all, whatever the copy
        /// count, subject to the same positional test at the site's offset.
        /// </summary>
        public AbstractEvidence[] GetEvidence(double posThres, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<AbstractEvidence> evidence = new List<AbstractEvidence>();
            for (int i = 0; i < pepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[pepIds[i]];
                foreach (ModificationSpecificPeptide modpep in pep.ModifcationSpecificPeptides)
                {
                    if (modpep.HasModification(umod))
                    {
                        foreach (AbstractEvidence eve in modpep.Evidence)
                        {
                            MsmsHit msms = eve.GetBestScoreMsmsHit();
                            if (msms != null)
                            {
                                double p = msms.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (p >= posThres)
                                {
                                    evidence.Add(eve);
                                }
                            }
                            else if (eve is MultipletMatchEvidence)
                            {
                                MultipletMatchEvidence eve2 = (MultipletMatchEvidence)eve;
                                double p = eve2.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (p >= posThres)
                                {
                                    evidence.Add(eve);
                                }
                            }
                        }
                    }
                }
            }
            return evidence.ToArray();
        }

        /// <summary>
        /// Returns evidence ids in the same order as GetEvidence returns the evidence.
        /// </summary>
        public int[] GetEvidenceIds(double posThres, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            AbstractEvidence[] evidence = GetEvidence(posThres, peptideMap);
            int[] ids = new int[evidence.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = evidence[i].Id;
            }
            return ids;
        }

        /// <summary>
        /// Uses the relaxed cutoff intensityLocThres as the positional threshold.
        /// </summary>
        public int[] GetEvidenceIds(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return GetEvidenceIds(intensityLocThres, peptideMap);
        }

        /// <summary>
        /// Concatenates the MS/MS hit ids of every evidence that passes the threshold. Ids are not
        /// de-duplicated.
        /// </summary>
        public int[] GetMsmsIds(double posThres, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> ids = new List<int>();
            AbstractEvidence[] evidence = GetEvidence(posThres, peptideMap);
            foreach (AbstractEvidence e in evidence)
            {
                ids.AddRange(e.MsmsHitIds);
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Uses the relaxed cutoff intensityLocThres as the positional threshold.
        /// </summary>
        public int[] GetMsmsIds(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return GetMsmsIds(intensityLocThres, peptideMap);
        }

        /// <summary>
        /// For each non-decoy protein in each of the site's groups, it looks for the first site
        /// peptide, in pepIds order, whose sequence occurs in the protein. It records that protein
        /// once, with position = match offset + the site's offset in the peptide. Example: a
        /// peptide found at 40 with the site at offset 3 gives 43. The out array is parallel to the
        /// returned ids, and a protein that appears in two groups is listed twice.
        /// </summary>
        public string[] GetProteinIds(ProteinSet proteinSet, Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap, out int[] positionsWithinProteins)
        {
            int[] pgIds = ProtGroupIds.ToArray();
            List<string> proteinList = new List<string>();
            List<int> positionList = new List<int>();
            foreach (int pgId in pgIds)
            {
                ProteinGroup pg = proteinMap[pgId];
                string[] proteinIds = pg.ProteinIds;
                foreach (string proteinId in proteinIds)
                {
                    Protein protein = proteinSet.Get(proteinId);
                    if (protein.Decoy)
                    {
                        continue;
                    }
                    string proteinSequence = protein.Sequence;
                    for (int j = 0; j < PepIds.Count; j++)
                    {
                        int pepId = PepIds[j];
                        string pepSeq = peptideMap[pepId].Sequence;
                        // IndexOf returns the first occurrence only. A peptide that repeats inside
                        // the protein is therefore placed at its earliest match.
                        int positionInProtein = proteinSequence.IndexOf(pepSeq, StringComparison.InvariantCulture);
                        if (positionInProtein >= 0)
                        {
                            proteinList.Add(proteinId);
                            positionList.Add(positionInProtein + PosWithinPep[j]);
                            break;
                        }
                    }
                }
            }
            positionsWithinProteins = positionList.ToArray();
            return proteinList.ToArray();
        }

        /// <summary>
        /// Takes the first protein id of each group, in ProtGroupIds order. Each group must have at
        /// least one protein id, or the indexing throws.
        /// </summary>
        public string[] GetLeadingProteinIds(CombinedData combinedData, Dictionary<int, ProteinGroup> proteinMap)
        {
            int[] pgIds = ProtGroupIds.ToArray();
            List<string> idList = new List<string>();
            foreach (int pgId in pgIds)
            {
                ProteinGroup pg = proteinMap[pgId];
                string[] ids = pg.ProteinIds;
                idList.Add(ids[0]);
            }
            return idList.ToArray();
        }

        /// <summary>
        /// Uses a strict &gt; comparison, so among equally long peptides the earliest in pepIds
        /// wins. If there are no peptides, or every sequence is empty, maxInd stays -1 and the
        /// final indexing throws ArgumentOutOfRangeException.
        /// </summary>
        public int GetLongestPeptideId(CombinedData combinedData, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            int maxLen = 0;
            int maxInd = -1;
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[PepIds[i]];
                int len = pep.Sequence.Length;
                if (len > maxLen)
                {
                    maxLen = len;
                    maxInd = i;
                }
            }
            return PepIds[maxInd];
        }

        /// <summary>
        /// Negates the lengths so that an ascending order puts the longest peptide first. Example:
        /// lengths 8, 12, 10 become -8, -12, -10, so the ids are returned in the order of lengths
        /// 12, 10, 8.
        /// </summary>
        public int[] GetLongestPeptideIdsFirst(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            int[] lens = new int[PepIds.Count];
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[PepIds[i]];
                lens[i] = -pep.Sequence.Length;
            }
            int[] order = ArrayUtils.Order(lens);
            return ArrayUtils.SubArray(PepIds, order);
        }

        /// <summary>
        /// Walks the site's peptides longest first, and for each one checks the groups in
        /// ProtGroupIds order. It returns the first group whose IsRazor accepts that peptide id.
        /// When no group matches, a site with a single group still returns that group; otherwise it
        /// returns -1.
        /// </summary>
        public int GetRazorProteinGroupId(Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            int[] orderedPepIds = GetLongestPeptideIdsFirst(peptideMap);
            foreach (int id in orderedPepIds)
            {
                // In the anonymous object the member named pgId holds the peptide id from the
                // outer loop, and t holds the group id. IsRazor therefore receives the peptide id
                // and the query yields the group id. The query is evaluated lazily and the first
                // yielded value returns at once.
                foreach (int pgId in ProtGroupIds.Select(t => new { pgId = id, t = t }).Select(a => new { pg = proteinMap[a.t], a = a }).Where(a => a.pg.IsRazor(a.a.pgId)).Select(a => a.a.t))
                {
                    return pgId;
                }
            }
            if (ProtGroupIds.Count == 1)
            {
                return ProtGroupIds[0];
            }
            return -1;
        }

        /// <summary>
        /// Same search order as GetRazorProteinGroupId, but it returns the group's index into
        /// ProtGroupIds and PosWithinProt, which PosWithinRazorProt needs. It returns 0 for a
        /// single group without a razor match, and -1 otherwise.
        /// </summary>
        public int GetRazorProteinGroupIndex(Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            int[] orderedPepIds = GetLongestPeptideIdsFirst(peptideMap);
            foreach (int id in orderedPepIds)
            {
                for (int i = 0; i < ProtGroupIds.Count; i++)
                {
                    ProteinGroup pg = proteinMap[ProtGroupIds[i]];
                    if (pg.IsRazor(id))
                    {
                        return i;
                    }
                }
            }
            if (ProtGroupIds.Count == 1)
            {
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// Returns the first protein id of the razor group, or null when no razor group can be
        /// chosen.
        /// </summary>
        public string GetRazorProteinId(Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            int razorId = GetRazorProteinGroupId(peptideMap, proteinMap);
            return razorId == -1 ? null : proteinMap[razorId].ProteinIds[0];
        }

        /// <summary>
        /// Keeps non-empty protein names in annotation order. Duplicates are not removed.
        /// </summary>
        public string[] GetProteinNames(ProteinAnnotation[] protAnnot)
        {
            List<string> names = new List<string>();
            foreach (ProteinAnnotation pa in protAnnot)
            {
                string annot = pa.ProteinName;
                if (!string.IsNullOrEmpty(annot))
                {
                    names.Add(annot);
                }
            }
            return names.ToArray();
        }

        /// <summary>
        /// Keeps non-empty gene names in annotation order. Duplicates are not removed.
        /// </summary>
        public string[] GetGeneNames(ProteinAnnotation[] protAnnot)
        {
            List<string> names = new List<string>();
            foreach (ProteinAnnotation pa in protAnnot)
            {
                string annot = pa.GeneName;
                if (!string.IsNullOrEmpty(annot))
                {
                    names.Add(annot);
                }
            }
            return names.ToArray();
        }

        /// <summary>
        /// Keeps non-empty FASTA headers in annotation order. Duplicates are not removed.
        /// </summary>
        public string[] GetProteinDescriptions(ProteinAnnotation[] protAnnot)
        {
            List<string> names = new List<string>();
            foreach (ProteinAnnotation pa in protAnnot)
            {
                string annot = pa.FastaHeader;
                if (!string.IsNullOrEmpty(annot))
                {
                    names.Add(annot);
                }
            }
            return names.ToArray();
        }

        /// <summary>
        /// Narrows isotope evidence from the given raw files to entries whose IsRequantified is
        /// true. The four variants differ only in whether they filter by file and whether the
        /// modification count is exact or at-least.
        /// </summary>
        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(ICollection<int> fileIndices, bool localized, int nmods, 
            Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> useInds = new List<int>();
            IsotopeMsmsEvidence[] eve = GetIsotopeMsmsEvidenceRestricted(fileIndices, localized, nmods, peptideMap);
            for (int i = 0; i < eve.Length; i++)
            {
                IsotopeMsmsEvidence e = eve[i];
                if (e.IsRequantified)
                {
                    useInds.Add(i);
                }
            }
            int[] finalInds = useInds.ToArray();
            return ArrayUtils.SubArray(eve, finalInds);
        }

        /// <summary>
        /// At-least variant restricted to the given raw files; it applies the same IsRequantified
        /// filter.
        /// </summary>
        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(ICollection<int> fileIndices, bool localized,
            int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> useInds = new List<int>();
            IsotopeMsmsEvidence[] eve = GetIsotopeMsmsEvidenceRestrictedGe(fileIndices, localized, nmods, peptideMap);
            for (int i = 0; i < eve.Length; i++)
            {
                IsotopeMsmsEvidence e = eve[i];
                if (e.IsRequantified)
                {
                    useInds.Add(i);
                }
            }
            int[] finalInds = useInds.ToArray();
            return ArrayUtils.SubArray(eve, finalInds);
        }

        /// <summary>
        /// Exact-count variant over all raw files; it applies the same IsRequantified filter.
        /// </summary>
        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(bool localized, int nmods, 
            Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> useInds = new List<int>();
            IsotopeMsmsEvidence[] eve = GetIsotopeMsmsEvidenceRestricted(localized, nmods, peptideMap);
            for (int i = 0; i < eve.Length; i++)
            {
                IsotopeMsmsEvidence e = eve[i];
                if (e.IsRequantified)
                {
                    useInds.Add(i);
                }
            }
            int[] finalInds = useInds.ToArray();
            return ArrayUtils.SubArray(eve, finalInds);
        }

        /// <summary>
        /// At-least variant over all raw files; it applies the same IsRequantified filter.
        /// </summary>
        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(bool localized, int nmods,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> useInds = new List<int>();
            IsotopeMsmsEvidence[] eve = GetIsotopeMsmsEvidenceRestrictedGe(localized, nmods, peptideMap);
            for (int i = 0; i < eve.Length; i++)
            {
                IsotopeMsmsEvidence e = eve[i];
                if (e.IsRequantified)
                {
                    useInds.Add(i);
                }
            }
            int[] finalInds = useInds.ToArray();
            return ArrayUtils.SubArray(eve, finalInds);
        }

        /// <summary>
        /// Computes a ratio from evidence of forms without the site's modification in the given raw
        /// files. Count and deviation from GetRatio are discarded.
        /// </summary>
        public void GetUnmodPeptideRatio(CombinedData combinedData, HashSet<int> rawFileIndices, out double ratio, out double normalizedRatio, int ind1, int ind2, Dictionary<int, IdentifiedPeptide> peptideMap, MaxQuantParams mqpar)
        {
            MultipletEvidence[] multiplets = GetMultipletEvidenceRestricted(rawFileIndices, false, 0, peptideMap);
            IsotopeMsmsEvidence[] isotopes = GetQuantifiableIsotopeMsmsEvidenceRestricted(rawFileIndices, false, 0, peptideMap);
            int count;
            double dev;
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multiplets, isotopes, 1, out ratio, out normalizedRatio, out count, out dev, mqpar.advancedRatios);
        }

        /// <summary>
        /// Same unmodified-form ratio over all raw files.
        /// </summary>
        public void GetUnmodPeptideRatio(CombinedData combinedData, out double ratio, out double normalizedRatio, int ind1, int ind2, Dictionary<int, IdentifiedPeptide> peptideMap, MaxQuantParams mqpar)
        {
            MultipletEvidence[] multiplets = GetMultipletEvidenceRestricted(false, 0, peptideMap);
            IsotopeMsmsEvidence[] isotopes = GetQuantifiableIsotopeMsmsEvidenceRestricted(false, 0, peptideMap);
            int count;
            double dev;
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multiplets, isotopes, 1, out ratio, out normalizedRatio, out count, out dev, mqpar.advancedRatios);
        }

        /// <summary>
        /// Ratio from forms with at least nmod copies, using up to three tiers. First it tries
        /// evidence that passes locThreshold. If none survives, it retries at intensityLocThres. If
        /// that is empty too, it still calls GetRatio with empty arrays so that every out parameter
        /// is assigned. localized reports whether the first tier was used.
        /// </summary>
        public void GetRatioNmodGe(CombinedData combinedData, out double ratio, out double normalizedRatio, out int count, 
            out double dev, out bool localized, int nmod, HashSet<int> fileIndices, int ind1, int ind2, Dictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, out RatioEstimation ratioEstimation)
        {
            localized = true;
            MultipletEvidence[] multiplets = GetMultipletEvidenceRestrictedGe(fileIndices, true, nmod, peptideMap);
            IsotopeMsmsEvidence[] isotopes = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(fileIndices, true, nmod, peptideMap);
            if (multiplets.Length + isotopes.Length > 0)
            {
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multiplets, isotopes, 1, out ratio, out normalizedRatio, out count, out dev, advancedRatios, out ratioEstimation);
            }
            else
            {
                // localized becomes false as soon as the strict tier is empty, even when the
                // relaxed tier turns out empty as well.
                localized = false;
                multiplets = GetMultipletEvidenceRestrictedGe(fileIndices, false, nmod, peptideMap);
                isotopes = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(fileIndices, false, nmod, peptideMap);
                if (multiplets.Length + isotopes.Length > 0)
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multiplets, isotopes, 1, out ratio, out normalizedRatio, out count, out dev, advancedRatios, out ratioEstimation);
                }
                else
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0], 1, out ratio, out normalizedRatio, out count, out dev, advancedRatios, out ratioEstimation);
            }
        }

        /// <summary>
        /// Same three-tier at-least-nmod ratio over all raw files.
        /// </summary>
        public void GetRatioNmodGe(CombinedData combinedData, out double ratio, out double normalizedRatio, out int count, 
            out double dev, out bool localized, int nmod, int ind1, int ind2, 
            Dictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, out RatioEstimation ratioEstimation)
        {
            localized = true;
            MultipletEvidence[] multiplets = GetMultipletEvidenceRestrictedGe(true, nmod, peptideMap);
            IsotopeMsmsEvidence[] isotopes = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(true, nmod, peptideMap);
            if (multiplets.Length + isotopes.Length > 0)
            {
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multiplets, isotopes, 1, out ratio, out normalizedRatio, out count, out dev, advancedRatios, out ratioEstimation);
            }
            else
            {
                localized = false;
                multiplets = GetMultipletEvidenceRestrictedGe(false, nmod, peptideMap);
                isotopes = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(false, nmod, peptideMap);
                if (multiplets.Length + isotopes.Length > 0)
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multiplets, isotopes, 1, out ratio, out normalizedRatio, out count, out dev, advancedRatios, out ratioEstimation);
                }
                else
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0], 1, out ratio, out normalizedRatio, out count, out dev, advancedRatios, out ratioEstimation);
            }
        }

        /// <summary>
        /// Same three tiers as GetRatioNmodGe, but for forms with exactly nmod copies. This
        /// overload calls the GetRatio form that has no ratioEstimation output.
        /// </summary>
        public void GetRatioFixedNmod(CombinedData combinedData, out double ratio, out double normalizedRatio, out int count, 
            out double dev, out bool localized, int nmod, HashSet<int> fileIndices, int ind1, int ind2, 
            Dictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios)
        {
            localized = true;
            MultipletEvidence[] multiplets = GetMultipletEvidenceRestricted(fileIndices, true, nmod, peptideMap);
            IsotopeMsmsEvidence[] isotopes = GetQuantifiableIsotopeMsmsEvidenceRestricted(fileIndices, true, nmod, peptideMap);
            if (multiplets.Length + isotopes.Length > 0)
            {
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multiplets, isotopes, 1, out ratio, out normalizedRatio, out count, out dev, advancedRatios);
            }
            else
            {
                localized = false;
                multiplets = GetMultipletEvidenceRestricted(fileIndices, false, nmod, peptideMap);
                isotopes = GetQuantifiableIsotopeMsmsEvidenceRestricted(fileIndices, false, nmod, peptideMap);
                if (multiplets.Length + isotopes.Length > 0)
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multiplets, isotopes, 1, out ratio, out normalizedRatio, out count, out dev, advancedRatios);
                }
                else
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0], 1, out ratio, out normalizedRatio, out count, out dev, advancedRatios);
            }
        }

        /// <summary>
        /// Exact-count tiers over all raw files, and this overload does return ratioEstimation.
        /// </summary>
        public void GetRatioFixedNmod(CombinedData combinedData, out double ratio, out double normalizedRatio, out int count, 
            out double dev, out bool localized, int nmod, int ind1, int ind2, 
            Dictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, out RatioEstimation ratioEstimation)
        {
            localized = true;
            MultipletEvidence[] multiplets = GetMultipletEvidenceRestricted(true, nmod, peptideMap);
            IsotopeMsmsEvidence[] isotopes = GetQuantifiableIsotopeMsmsEvidenceRestricted(true, nmod, peptideMap);
            if (multiplets.Length + isotopes.Length > 0)
            {
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multiplets, isotopes, 1, out ratio, out normalizedRatio, out count, out dev, advancedRatios, out ratioEstimation);
            }
            else
            {
                localized = false;
                multiplets = GetMultipletEvidenceRestricted(false, nmod, peptideMap);
                isotopes = GetQuantifiableIsotopeMsmsEvidenceRestricted(false, nmod, peptideMap);
                if (multiplets.Length + isotopes.Length > 0)
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multiplets, isotopes, 1, out ratio, out normalizedRatio, out count, out dev, advancedRatios, out ratioEstimation);
                }
                else
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0], 1, out ratio, out normalizedRatio, out count, out dev, advancedRatios, out ratioEstimation);
            }
        }

        /// <summary>
        /// Fills nmod slots. Slot i holds forms with exactly i + 1 copies, and the last slot holds
        /// nmod or more. Example: nmod = 3 gives slots for exactly 1, exactly 2 and at least 3
        /// copies. nmod must be at least 1, or the last-slot indexing throws.
        /// </summary>
        public void GetRatioMultiple(CombinedData combinedData, out double[] ratio, out double[] normalizedRatio, out int[] count,
            out double[] dev, HashSet<int> fileIndices, out bool[] localized, out int bestIndex, int nmod, int ind1, int ind2, 
            MaxQuantParams mqpar, Dictionary<int, IdentifiedPeptide> peptideMap, out RatioEstimation ratioEstimation)
        {
            ratio = new double[nmod];
            normalizedRatio = new double[nmod];
            count = new int[nmod];
            dev = new double[nmod];
            localized = new bool[nmod];
            for (int i = 0; i < nmod - 1; i++)
            {
                GetRatioFixedNmod(combinedData, out ratio[i], out normalizedRatio[i], out count[i], out dev[i], out localized[i], i + 1, fileIndices, ind1, ind2, peptideMap, mqpar.advancedRatios);
            }
            // The last slot uses the at-least variant, so peptides with more copies than nmod are
            // still counted. The ratioEstimation returned comes from this call.
            GetRatioNmodGe(combinedData, out ratio[nmod - 1], out normalizedRatio[nmod - 1], out count[nmod - 1], out dev[nmod - 1], out localized[nmod - 1], nmod, fileIndices, ind1, ind2, peptideMap, mqpar.advancedRatios, out ratioEstimation);
            bestIndex = GetBestIndex(mqpar.siteQuantMode, normalizedRatio, nmod);
        }

        public void GetRatioMultiple(CombinedData combinedData, out double[] ratio, out double[] normalizedRatio, out int[] count,
            out double[] dev, out bool[] localized, out int bestIndex, 
            int nmod, int ind1, int ind2, MaxQuantParams mqpar, Dictionary<int, IdentifiedPeptide> peptideMap, out RatioEstimation ratioEstimation)
        {
            ratio = new double[nmod];
            normalizedRatio = new double[nmod];
            count = new int[nmod];
            dev = new double[nmod];
            localized = new bool[nmod];
            for (int i = 0; i < nmod - 1; i++)
            {
                GetRatioFixedNmod(combinedData, out ratio[i], out normalizedRatio[i], out count[i], out dev[i], out localized[i], i + 1, ind1, ind2, peptideMap, mqpar.advancedRatios, out ratioEstimation);
            }
            // The last slot counts nmod or more copies. Any ratioEstimation written inside the
            // loop is overwritten here, so the returned value belongs to the last slot.
            GetRatioNmodGe(combinedData, out ratio[nmod - 1], out normalizedRatio[nmod - 1], out count[nmod - 1], out dev[nmod - 1], out localized[nmod - 1], nmod, ind1, ind2, peptideMap, mqpar.advancedRatios, out ratioEstimation);
            bestIndex = GetBestIndex(mqpar.siteQuantMode, normalizedRatio, nmod);
        }

        /// <summary>
        /// Chooses a slot of normalizedRatio and ignores NaN, infinite and non-positive ratios.
        /// BiggestChange picks the largest |ln ratio|: for [0.5, 3.0, NaN], |ln 0.5| = 0.69 and |ln
        /// 3| = 1.10, so the result is 1. LeastMods picks the first valid slot. Any other mode, or
        /// no valid slot, returns -1.
        /// </summary>
        public int GetBestIndex(SiteQuantMode mode, double[] normalizedRatio, int nmod)
        {
            int bestInd = -1;
            switch (mode)
            {
                case SiteQuantMode.BiggestChange:
                    double ch = -1.0;
                    bestInd = -1;
                    for (int i = 0; i < nmod; i++)
                    {
                        double d = normalizedRatio[i];
                        if (double.IsNaN(d) || double.IsInfinity(d) || d <= 0)
                        {
                            continue;
                        }
                        // A starting value of -1 lets a ratio of exactly 1, whose |ln| is 0, still
                        // be chosen. Because the comparison is strict, a tie keeps the earlier
                        // slot.
                        double current = Math.Abs(Math.Log(d));
                        if (current > ch)
                        {
                            ch = current;
                            bestInd = i;
                        }
                    }
                    break;
                case SiteQuantMode.LeastMods:
                    bestInd = -1;
                    for (int i = 0; i < nmod; i++)
                    {
                        double d = normalizedRatio[i];
                        if (double.IsNaN(d) || double.IsInfinity(d) || d <= 0)
                        {
                            continue;
                        }
                        bestInd = i;
                        break;
                    }
                    break;
            }
            return bestInd;
        }

        /// <summary>
        /// Three intensity slots from the given raw files: exactly 1 copy, exactly 2 copies, and at
        /// least 3 copies. All slots use the relaxed cutoff. Unlike the ratio paths, isotope
        /// evidence is not filtered by IsRequantified.
        /// </summary>
        public double[] GetIntensityMultiple(HashSet<int> rawFileIndices, int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            double[] intens = new double[3];
            for (int i = 0; i < intens.Length - 1; i++)
            {
                intens[i] = ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(rawFileIndices, false, i + 1, peptideMap),
                    GetIsotopeMsmsEvidenceRestricted(rawFileIndices, false, i + 1, peptideMap), which);
            }
            intens[intens.Length - 1] = ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestrictedGe(rawFileIndices, false, intens.Length, peptideMap),
                GetIsotopeMsmsEvidenceRestrictedGe(rawFileIndices, false, intens.Length, peptideMap), which);
            return intens;
        }

        /// <summary>
        /// Same three intensity slots over all raw files.
        /// </summary>
        public double[] GetIntensityMultiple(int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            double[] intens = new double[3];
            for (int i = 0; i < intens.Length - 1; i++)
            {
                intens[i] = ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(false, i + 1, peptideMap),
                    GetIsotopeMsmsEvidenceRestricted(false, i + 1, peptideMap), which);
            }
            intens[intens.Length - 1] = ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestrictedGe(false, intens.Length, peptideMap),
                GetIsotopeMsmsEvidenceRestrictedGe(false, intens.Length, peptideMap), which);
            return intens;
        }

        /// <summary>
        /// Intensity from forms with at least one copy in the given raw files, using the relaxed
        /// cutoff.
        /// </summary>
        public double GetIntensity(HashSet<int> rawFileIndices, int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestrictedGe(rawFileIndices, false, 1, peptideMap), GetIsotopeMsmsEvidenceRestrictedGe(rawFileIndices, false, 1, peptideMap), which);
        }

        /// <summary>
        /// Intensity from forms without the modification. With zero copies GetEvidence skips the
        /// positional test, so the localized flag has no effect here.
        /// </summary>
        public double GetIntensityUnmod(HashSet<int> rawFileIndices, int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(rawFileIndices, false, 0, peptideMap), GetIsotopeMsmsEvidenceRestricted(rawFileIndices, false, 0, peptideMap), which);
        }

        /// <summary>
        /// Same unmodified-form intensity over all raw files.
        /// </summary>
        public double GetIntensityUnmod(int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(false, 0, peptideMap), GetIsotopeMsmsEvidenceRestricted(false, 0, peptideMap), which);
        }

        /// <summary>
        /// Picks the exact-count evidence at the cutoff chosen by localized, then keeps
        /// MultipletEvidence whose RawFileIndex is in fileIndices.
        /// </summary>
        private MultipletEvidence[] GetMultipletEvidenceRestricted(ICollection<int> fileIndices, bool localized, int nmods, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<MultipletEvidence> multiplets = new List<MultipletEvidence>();
            AbstractEvidence[] evidence = localized ? GetEvidence(locThreshold, nmods, peptideMap) : GetEvidence(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (eve is MultipletEvidence)
                {
                    int i = eve.RawFileIndex;
                    if (fileIndices.Contains(i))
                    {
                        multiplets.Add((MultipletEvidence)eve);
                    }
                }
            }
            return multiplets.ToArray();
        }

        /// <summary>
        /// At-least-count variant of the multiplet filter, restricted to the given raw files.
        /// </summary>
        private MultipletEvidence[] GetMultipletEvidenceRestrictedGe(ICollection<int> fileIndices, bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<MultipletEvidence> multiplets = new List<MultipletEvidence>();
            AbstractEvidence[] evidence = localized ? GetEvidenceGe(locThreshold, nmods, peptideMap) : GetEvidenceGe(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (eve is MultipletEvidence)
                {
                    int i = eve.RawFileIndex;
                    if (fileIndices.Contains(i))
                    {
                        multiplets.Add((MultipletEvidence)eve);
                    }
                }
            }
            return multiplets.ToArray();
        }

        /// <summary>
        /// Exact-count multiplet evidence from every raw file.
        /// </summary>
        private MultipletEvidence[] GetMultipletEvidenceRestricted(bool localized, int nmods, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<MultipletEvidence> multiplets = new List<MultipletEvidence>();
            AbstractEvidence[] evidence = localized ? GetEvidence(locThreshold, nmods, peptideMap) : GetEvidence(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (eve is MultipletEvidence)
                {
                    multiplets.Add((MultipletEvidence)eve);
                }
            }
            return multiplets.ToArray();
        }

        /// <summary>
        /// At-least-count multiplet evidence from every raw file.
        /// </summary>
        private MultipletEvidence[] GetMultipletEvidenceRestrictedGe(bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<MultipletEvidence> multiplets = new List<MultipletEvidence>();
            AbstractEvidence[] evidence = localized ? GetEvidenceGe(locThreshold, nmods, peptideMap) : GetEvidenceGe(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (eve is MultipletEvidence)
                {
                        multiplets.Add((MultipletEvidence)eve);
                }
            }
            return multiplets.ToArray();
        }

        /// <summary>
        /// At-least-count IsotopeMsmsEvidence from the given raw files; no requantification filter
        /// is applied here.
        /// </summary>
        private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestrictedGe(ICollection<int> fileIndices, bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IsotopeMsmsEvidence> isotopes = new List<IsotopeMsmsEvidence>();
            AbstractEvidence[] evidence = localized ? GetEvidenceGe(locThreshold, nmods, peptideMap) : GetEvidenceGe(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (eve is IsotopeMsmsEvidence)
                {
                    int i = eve.RawFileIndex;
                    if (fileIndices.Contains(i))
                    {
                        isotopes.Add((IsotopeMsmsEvidence)eve);
                    }
                }
            }
            return isotopes.ToArray();
        }

        /// <summary>
        /// Exact-count IsotopeMsmsEvidence from the given raw files.
        /// </summary>
        private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(ICollection<int> fileIndices, bool localized, int nmods, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IsotopeMsmsEvidence> isotopes = new List<IsotopeMsmsEvidence>();
            AbstractEvidence[] evidence = localized ? GetEvidence(locThreshold, nmods, peptideMap) : GetEvidence(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (eve is IsotopeMsmsEvidence)
                {
                    int i = eve.RawFileIndex;
                    if (fileIndices.Contains(i))
                    {
                        isotopes.Add((IsotopeMsmsEvidence)eve);
                    }
                }
            }
            return isotopes.ToArray();
        }

        /// <summary>
        /// Exact-count IsotopeMsmsEvidence from every raw file.
        /// </summary>
        private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(bool localized, int nmods, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IsotopeMsmsEvidence> isotopes = new List<IsotopeMsmsEvidence>();
            AbstractEvidence[] evidence = localized ? GetEvidence(locThreshold, nmods, peptideMap) : GetEvidence(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (eve is IsotopeMsmsEvidence)
                {
                    isotopes.Add((IsotopeMsmsEvidence)eve);
                }
            }
            return isotopes.ToArray();
        }

        /// <summary>
        /// At-least-count IsotopeMsmsEvidence from every raw file.
        /// </summary>
        private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestrictedGe(bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IsotopeMsmsEvidence> isotopes = new List<IsotopeMsmsEvidence>();
            AbstractEvidence[] evidence = localized ? GetEvidenceGe(locThreshold, nmods, peptideMap) : GetEvidenceGe(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (eve is IsotopeMsmsEvidence)
                {
                    isotopes.Add((IsotopeMsmsEvidence)eve);
                }
            }
            return isotopes.ToArray();
        }

        /// <summary>
        /// Returns the razor protein group's ratio for the given raw files. When no razor group can
        /// be chosen, both outputs are NaN.
        /// </summary>
        public void GetProteinRatio(CombinedData combinedData, out double ratio, out double normalizedRatio, HashSet<int> rawFileIndices, int ind1, int ind2, MaxQuantParams mqpar, 
            Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            int razorId = GetRazorProteinGroupId(peptideMap, proteinMap);
            if (razorId < 0)
            {
                ratio = double.NaN;
                normalizedRatio = double.NaN;
            }
            else
            {
                ProteinGroup pg = proteinMap[razorId];
                int countEstimated;
                double dev;
                pg.GetRatio(ind1, ind2, rawFileIndices, combinedData, out ratio, out normalizedRatio, out countEstimated, out dev, mqpar, peptideMap);
            }
        }

        /// <summary>
        /// One ratio per protein group, in ProtGroupIds order, for the given raw files. proteinMap
        /// must hold every group id.
        /// </summary>
        public void GetProteinRatios(CombinedData combinedData, out double[] ratio, out double[] normalizedRatio, HashSet<int> rawFileIndices, int ind1, int ind2, MaxQuantParams mqpar, Dictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            ratio = new double[ProtGroupIds.Count];
            normalizedRatio = new double[ProtGroupIds.Count];
            for (int i = 0; i < ProtGroupIds.Count; i++)
            {
                int pgId = ProtGroupIds[i];
                ProteinGroup pg = proteinMap[pgId];
                double dev;
                int countEstimated;
                pg.GetRatio(ind1, ind2, rawFileIndices, combinedData, out ratio[i], out normalizedRatio[i], out countEstimated, out dev, mqpar, peptideMap);
            }
        }

        /// <summary>
        /// Razor protein group ratio over all raw files; both outputs are NaN without a razor
        /// group.
        /// </summary>
        public void GetProteinRatio(CombinedData combinedData, out double ratio, out double normalizedRatio, int ind1, int ind2, MaxQuantParams mqpar, Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            int razorId = GetRazorProteinGroupId(peptideMap, proteinMap);
            if (razorId < 0)
            {
                ratio = double.NaN;
                normalizedRatio = double.NaN;
            }
            else
            {
                ProteinGroup pg = proteinMap[razorId];
                int countEstimated;
                double dev;
                pg.GetRatio(ind1, ind2, combinedData, out ratio, out normalizedRatio, out countEstimated, out dev, mqpar, peptideMap);
            }
        }

        /// <summary>
        /// One ratio per protein group over all raw files, parallel to ProtGroupIds.
        /// </summary>
        public void GetProteinRatios(CombinedData combinedData, out double[] ratios, out double[] normalizedRatios, 
            int ind1, int ind2, MaxQuantParams mqpar, Dictionary<int, ProteinGroup> proteinMap,IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            ratios = new double[ProtGroupIds.Count];
            normalizedRatios = new double[ProtGroupIds.Count];
            for (int i = 0; i < ratios.Length; i++)
            {
                int pgId = ProtGroupIds[i];
                ProteinGroup pg = proteinMap[pgId];
                int countEstimated;
                double dev;
                pg.GetRatio(ind1, ind2, combinedData, out ratios[i], out normalizedRatios[i], out countEstimated, out dev, mqpar, peptideMap);
            }
        }

        /// <summary>
        /// One window per protein group, in ProtGroupIds order.
        /// </summary>
        private string[] GetSequenceWindows(int len, ProteinSet proteinSet, IDictionary<int, ProteinGroup> proteinMap)
        {
            string[] seq = new string[ProtGroupIds.Count];
            for (int i = 0; i < seq.Length; i++)
            {
                seq[i] = GetSequenceWindow(i, len, proteinSet, proteinMap);
            }
            return seq;
        }

        /// <summary>
        /// Centres the window on the site's position in the group's first forward protein sequence.
        /// It returns an empty string when the group has no such sequence.
        /// </summary>
        private string GetSequenceWindow(int pgInd, int len, ProteinSet proteinSet, IDictionary<int, ProteinGroup> proteinMap)
        {
            ProteinGroup pg = proteinMap[ProtGroupIds[pgInd]];
            string seq = pg.GetFirstForwardProteinSequence(proteinSet);
            if (seq == null)
            {
                return "";
            }
            int pos = PosWithinProt[pgInd];
            return GetSequenceWindow(seq, pos, len);
        }

        /// <summary>
        /// Builds the modification window with the standard half width of 15, giving 31 slots.
        /// </summary>
        public ushort[][] GetModificationWindow(ProteinSet proteinSet, IDictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap, out bool[] peptideTrace)
        {
            return GetModificationWindow(windowLen, proteinSet, proteinMap, peptideMap, out peptideTrace);
        }

        /// <summary>
        /// Starts from modifications seen on peptides that carry the site, aligned on the site. It
        /// then merges in modifications from each group's other peptides, aligned through the
        /// protein. peptideTrace is filled only from the site-carrying peptides.
        /// </summary>
        private ushort[][] GetModificationWindow(int len, ProteinSet proteinSet, IDictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap, 
            out bool[] peptideTrace)
        {
            ushort[][] mods = GetModsContainingSite(len, out peptideTrace, peptideMap);
            for (int i = 0; i < ProtGroupIds.Count; i++)
            {
                ushort[][] mods2 = GetModsNotContainingSite(i, len, proteinMap, peptideMap, proteinSet);
                AddMods(mods, mods2);
            }
            return mods;
        }

        /// <summary>
        /// Merges the two sets slot by slot and de-duplicates with UniqueValues. A null mods2,
        /// returned for a group without a forward sequence, leaves each slot's values as they are
        /// apart from de-duplication.
        /// </summary>
        private static void AddMods(IList<ushort[]> mods, IList<ushort[]> mods2)
        {
            for (int i = 0; i < mods.Count; i++)
            {
                ushort[] arr = mods2 != null ? ArrayUtils.Concat(mods[i], mods2[i]) : mods[i];
                mods[i] = ArrayUtils.UniqueValues(arr);
            }
        }

        /// <summary>
        /// Collects modifications from a group's peptides that do not carry the site. Each peptide
        /// is placed at its first match in the group's first forward protein and mapped onto the
        /// 31-slot window around the site.
        /// </summary>
        private ushort[][] GetModsNotContainingSite(int pgInd, int len, IDictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap, ProteinSet proteinSet)
        {
            ProteinGroup pg = proteinMap[ProtGroupIds[pgInd]];
            int pos = PosWithinProt[pgInd];
            string proteinSeq = pg.GetFirstForwardProteinSequence(proteinSet);
            if (proteinSeq == null)
            {
                return null;
            }
            // Clamps the window's protein range to the sequence. Example: pos 5 with len 15 gives
            // start 0.
            int start = pos - len;
            if (start < 0)
            {
                start = 0;
            }
            int end = pos + len;
            if (end > proteinSeq.Length - 1)
            {
                end = proteinSeq.Length - 1;
            }

            HashSet<ushort>[] mods = new HashSet<ushort>[2 * len + 1];
            for (int i = 0; i < mods.Length; i++)
            {
                mods[i] = new HashSet<ushort>();
            }
            // Site peptides are skipped because GetModsContainingSite already covers them.
            HashSet<int> pepsContainingSite = new HashSet<int>(PepIds);
            foreach (int pepId in pg.PeptideIds)
            {
                if (pepsContainingSite.Contains(pepId))
                {
                    continue;
                }
                IdentifiedPeptide pep = peptideMap[pepId];
                string pepSeq = pep.Sequence;
                int offset = proteinSeq.IndexOf(pepSeq, StringComparison.InvariantCulture);
                int lastOffset = offset + proteinSeq.Length - 1;

                // Peptides that start beyond the window's last protein position are skipped.
                if (offset > end)
                {
                    continue;
                }
                if (lastOffset < start)
                {
                    continue;
                }
                foreach (ModificationSpecificPeptide modpep in pep.ModifcationSpecificPeptides)
                {
                    foreach (AbstractEvidence eve in modpep.Evidence)
                    {
                        MsmsHit msms = eve.GetBestScoreMsmsHit();
                        if (msms == null)
                        {
                            continue;
                        }
                        // Only the first entry of TrueModificationArray is read, and hits without
                        // one are skipped.
                        PeptideModificationState state = msms.TrueModificationArray[0];
                        if (state == null)
                        {
                            continue;
                        }
                        for (int i = 0; i < state.Length; i++)
                        {
                            // Maps peptide residue i, found at protein position offset + i, to a
                            // window slot relative to the site. Example: len 15, pos 100, offset
                            // 95, i 5 gives 5 - 100 + 15 + 95 = 15, the centre slot.
                            int ind = i - pos + len + offset;
                            if (ind >= 0 && ind < 2 * len + 1)
                            {
                                ushort modi = state.GetModificationAt(i);
                                // Entries equal to ushort.MaxValue are not recorded as
                                // modifications.
                                if (modi == ushort.MaxValue)
                                {
                                    continue;
                                }
                                mods[ind].Add(modi);
                            }
                        }
                    }
                }
            }
            // Turns each slot's set into an ascending array so the result is deterministic.
            ushort[][] modsArr = new ushort[mods.Length][];
            for (int i = 0; i < modsArr.Length; i++)
            {
                modsArr[i] = mods[i].ToArray();
                Array.Sort(modsArr[i]);
            }
            return modsArr;
        }

        /// <summary>
        /// Aligns every site-carrying peptide on the site itself and records the modifications per
        /// window slot. It counts only best hits that place the site's modification at the site's
        /// offset. peptideTrace marks every slot the peptide covers, even slots without a
        /// modification.
        /// </summary>
        private ushort[][] GetModsContainingSite(int len, out bool[] peptideTrace, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            HashSet<ushort>[] mods = new HashSet<ushort>[2 * len + 1];
            for (int i = 0; i < mods.Length; i++)
            {
                mods[i] = new HashSet<ushort>();
            }
            peptideTrace = new bool[2 * len + 1];
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[pepIds[i]];
                int pos = PosWithinPep[i];
                foreach (ModificationSpecificPeptide modpep in pep.ModifcationSpecificPeptides)
                {
                    foreach (AbstractEvidence eve in modpep.Evidence)
                    {
                        MsmsHit msms = eve.GetBestScoreMsmsHit();
                        if (msms == null)
                        {
                            continue;
                        }
                        PeptideModificationState state = msms.TrueModificationArray[0];
                        if (state == null)
                        {
                            continue;
                        }
                        // A hit that puts a different modification, or none, at the site is
                        // ignored entirely.
                        ushort ms = state.GetModificationAt(pos);
                        if (ms != umod)
                        {
                            continue;
                        }
                        for (int j = 0; j < state.Length; j++)
                        {
                            // Slot = residue index - site offset + len. Example: offset 4 with len
                            // 15 maps residue 4 to slot 15 and residue 0 to slot 11.
                            int ind = j - pos + len;
                            if (ind >= 0 && ind < 2 * len + 1)
                            {
                                peptideTrace[ind] = true;
                                ushort modi = state.GetModificationAt(j);
                                if (modi == ushort.MaxValue)
                                {
                                    continue;
                                }
                                mods[ind].Add(modi);
                            }
                        }
                    }
                }
            }
            ushort[][] modsArr = new ushort[mods.Length][];
            for (int i = 0; i < modsArr.Length; i++)
            {
                modsArr[i] = mods[i].ToArray();
                Array.Sort(modsArr[i]);
            }
            return modsArr;
        }

        /// <summary>
        /// Returns 2 * len + 1 characters and pads with '_' where the window runs past either end.
        /// Example: a 10-residue sequence with pos 2 and len 15 gives 13 underscores, all 10
        /// residues, then 8 underscores, for 31 characters.
        /// </summary>
        private static string GetSequenceWindow(string sequence, int pos, int len)
        {
            int start = pos - len;
            int before = 0;
            if (start < 0)
            {
                before = -start;
                start = 0;
            }
            int end = pos + len;
            int after = 0;
            if (end > sequence.Length - 1)
            {
                after = end - sequence.Length + 1;
                end = sequence.Length - 1;
            }
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < before; i++)
            {
                builder.Append("_");
            }
            // Guards Substring when pos lies outside the sequence. Example: length 10, pos 30, len
            // 15 gives start 15, so the result is only the 36 trailing underscores.
            if (start >= 0 && start < sequence.Length && end < sequence.Length)
            {
                builder.Append(sequence.Substring(start, end - start + 1));
            }
            for (int i = 0; i < after; i++)
            {
                builder.Append("_");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Overwrites any earlier localization for exp in all three dictionaries. Removing first
        /// keeps Add from throwing on an existing key.
        /// </summary>
        public void AddLocalization(string exp, double prob, double diff, int index)
        {
            if (expBestLocProb.ContainsKey(exp))
            {
                expBestLocProb.Remove(exp);
            }
            if (expBestLocScoreDiff.ContainsKey(exp))
            {
                expBestLocScoreDiff.Remove(exp);
            }
            if (expBestLocEvidenceIndex.ContainsKey(exp))
            {
                expBestLocEvidenceIndex.Remove(exp);
            }
            expBestLocProb.Add(exp, prob);
            expBestLocScoreDiff.Add(exp, diff);
            expBestLocEvidenceIndex.Add(exp, index);
        }

        /// <summary>
        /// Overwrites any earlier best-score and best-PEP indices for exp in the same
        /// remove-then-add way.
        /// </summary>
        public void AddBestScore(string exp, int bestScoreIndex, int bestPepIndex)
        {
            if (expBestScoreEvidenceIndex.ContainsKey(exp))
            {
                expBestScoreEvidenceIndex.Remove(exp);
            }
            expBestScoreEvidenceIndex.Add(exp, bestScoreIndex);
            if (expBestPepEvidenceIndex.ContainsKey(exp))
            {
                expBestPepEvidenceIndex.Remove(exp);
            }
            expBestPepEvidenceIndex.Add(exp, bestPepIndex);
        }

        /// <summary>
        /// Throws KeyNotFoundException if AddLocalization never ran for exp.
        /// </summary>
        public double GetBestP(string exp)
        {
            return expBestLocProb[exp];
        }

        /// <summary>
        /// Throws KeyNotFoundException if AddLocalization never ran for exp.
        /// </summary>
        public double GetBestScoreDiff(string exp)
        {
            return expBestLocScoreDiff[exp];
        }

        /// <summary>
        /// Linear search over the parallel lists. If the group id occurs more than once, the first
        /// position wins. It throws when the site is not in that group.
        /// </summary>
        public int GetPosWithinProteinGroup(int proteinGroupId)
        {
            for (int i = 0; i < ProtGroupIds.Count; i++)
            {
                if (ProtGroupIds[i] == proteinGroupId)
                {
                    return PosWithinProt[i];
                }
            }
            throw new Exception("Protein group not contained.");
        }

        /// <summary>
        /// Collects annotations of non-decoy proteins in the site's groups that contain at least
        /// one site peptide. The set keeps each annotation once, in first-seen order, even when
        /// several peptides match the same protein.
        /// </summary>
        public ProteinAnnotation[] GetProteinAnnotations(ProteinSet proteinSet, Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            int[] pgIds = ProtGroupIds.ToArray();
            List<ProteinAnnotation> proteinAnnotations = new List<ProteinAnnotation>();
            HashSet<ProteinAnnotation> proteinAnnotationSet = new HashSet<ProteinAnnotation>();
            foreach (int pgId in pgIds)
            {
                ProteinGroup pg = proteinMap[pgId];
                string[] proteinIds = pg.ProteinIds;
                for (int j = 0; j < proteinIds.Length; j++)
                {
                    Protein protein = proteinSet.Get(proteinIds[j]);
                    if (protein.Decoy)
                    {
                        continue;
                    }
                    string proteinSequence = protein.Sequence;
                    foreach (int pepId in PepIds)
                    {
                        string pepSeq = peptideMap[pepId].Sequence;
                        int offset = proteinSequence.IndexOf(pepSeq, StringComparison.InvariantCulture);
                        if (offset >= 0)
                        {
                            // Index j is the protein's position in the group's id list, so the
                            // annotation is taken from the group rather than from the protein set.
                            ProteinAnnotation annot = pg.GetProteinAnnotation(j);
                            if (!proteinAnnotationSet.Contains(annot))
                            {
                                proteinAnnotations.Add(annot);
                                proteinAnnotationSet.Add(annot);
                            }
                        }
                    }
                }
            }
            return proteinAnnotations.ToArray();
        }

        /// <summary>
        /// True when any of the site's peptides is marked reverse.
        /// </summary>
        public bool IsReverse(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            foreach (int pepId in pepIds)
            {
                IdentifiedPeptide pep = peptideMap[pepId];
                if (pep.Reverse)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike the peptide-map overload, this returns true only when every peptide is reverse. A
        /// site with no peptides also yields true.
        /// </summary>
        public bool IsReverse(CombinedData combinedData)
        {
            foreach (int pepId in pepIds)
            {
                IdentifiedPeptide pep = combinedData.GetPeptideAt(pepId);
                if (!pep.Reverse)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when any of the site's peptides is marked as a contaminant.
        /// </summary>
        public bool IsContaminant(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            foreach (int pepId in pepIds)
            {
                IdentifiedPeptide pep = peptideMap[pepId];
                if (pep.Contaminant)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the smallest exact copy count, from 1 to maxMods, that has requantified isotope
        /// or multiplet evidence at locThreshold. If no count qualifies, it repeats the search at
        /// the relaxed cutoff and returns 0 when both searches fail.
        /// </summary>
        public int GetMinNmods(CombinedData combinedData, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            for (int nmods = 1; nmods <= maxMods; nmods++)
            {
                MultipletEvidence[] multiplets = GetMultipletEvidenceRestricted(true, nmods, peptideMap);
                IsotopeMsmsEvidence[] isotopes = GetQuantifiableIsotopeMsmsEvidenceRestricted(true, nmods, peptideMap);
                if (multiplets.Length + isotopes.Length > 0)
                {
                    return nmods;
                }
            }
            for (int nmods = 1; nmods <= maxMods; nmods++)
            {
                MultipletEvidence[] multiplets = GetMultipletEvidenceRestricted(false, nmods, peptideMap);
                IsotopeMsmsEvidence[] isotopes = GetQuantifiableIsotopeMsmsEvidenceRestricted(false, nmods, peptideMap);
                if (multiplets.Length + isotopes.Length > 0)
                {
                    return nmods;
                }
            }
            return 0;
        }

        /// <summary>
        /// The site's position in the razor protein group, or -1 when no razor group can be chosen.
        /// </summary>
        public int PosWithinRazorProt(Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            int razorInd = GetRazorProteinGroupIndex(peptideMap, proteinMap);
            if (razorInd < 0)
            {
                return -1;
            }
            return PosWithinProt[razorInd];
        }

        /// <summary>
        /// Uses the standard half width of 15, giving 31-character windows.
        /// </summary>
        public string[] GetSequenceWindows(ProteinSet proteinSet, Dictionary<int, ProteinGroup> proteinMap)
        {
            return GetSequenceWindows(windowLen, proteinSet, proteinMap);
        }

        /// <summary>
        /// At-least-count evidence implementing IMsmsEvidence whose RawFileIndex is in fileIndices.
        /// </summary>
        private IMsmsEvidence[] GetMsmsEvidenceRestrictedGe(ICollection<int> fileIndices, bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IMsmsEvidence> multiplets = new List<IMsmsEvidence>();
            AbstractEvidence[] evidence = localized ? GetEvidenceGe(locThreshold, nmods, peptideMap) : GetEvidenceGe(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (eve is IMsmsEvidence)
                {
                    int i = eve.RawFileIndex;
                    if (fileIndices.Contains(i))
                    {
                        multiplets.Add((IMsmsEvidence)eve);
                    }
                }
            }
            return multiplets.ToArray();
        }

        /// <summary>
        /// At-least-count evidence implementing IMsmsEvidence from every raw file.
        /// </summary>
        private IMsmsEvidence[] GetMsmsEvidenceRestrictedGe(bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IMsmsEvidence> multiplets = new List<IMsmsEvidence>();
            AbstractEvidence[] evidence = localized ? GetEvidenceGe(locThreshold, nmods, peptideMap) : GetEvidenceGe(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                if (eve is IMsmsEvidence)
                {
                    multiplets.Add((IMsmsEvidence)eve);
                }
            }
            return multiplets.ToArray();
        }

        /// <summary>
        /// Intensity over all raw files from forms with at least one copy, at the relaxed cutoff.
        /// </summary>
        public double GetIntensity(int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestrictedGe(false, 1, peptideMap), GetIsotopeMsmsEvidenceRestrictedGe(false, 1, peptideMap), which);
        }

        /// <summary>
        /// Reporter intensities from MS/MS evidence of forms with at least one copy at the relaxed
        /// cutoff, restricted to the given raw files.
        /// </summary>
        public void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, CombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            IMsmsEvidence[] eves = GetMsmsEvidenceRestrictedGe(rawFileIndices, false, 1, peptideMap);
            ProteinRatiosAndSignificance.GetReporterIntensities(mqpar, mult, eves, out intens, out intensNotCorrected, out counts);
        }

        /// <summary>
        /// Same reporter intensities over all raw files.
        /// </summary>
        public void GetReporterIntensities(int mult, CombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            IMsmsEvidence[] eves = GetMsmsEvidenceRestrictedGe(false, 1, peptideMap);
            ProteinRatiosAndSignificance.GetReporterIntensities(mqpar, mult, eves, out intens, out intensNotCorrected, out counts);
        }

        /// <summary>
        /// Returns the distinct counts of the named modification found in the best hits of evidence
        /// with at least one copy of the site's modification at the relaxed cutoff. The counts come
        /// back in ascending order, and evidence without a hit contributes nothing.
        /// </summary>
        public int[] GetModCounts(string mod, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            HashSet<int> set = new HashSet<int>();
            AbstractEvidence[] evidence = GetEvidenceGe(intensityLocThres, 1, peptideMap);
            foreach (AbstractEvidence eve in evidence)
            {
                MsmsHit msms = eve.GetBestScoreMsmsHit();
                if (msms != null)
                {
                    set.Add(msms.GetModCount(mod));
                }
            }
            int[] counts = set.ToArray();
            Array.Sort(counts);
            return counts;
        }
    }
}
