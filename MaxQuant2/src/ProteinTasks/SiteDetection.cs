/*
 * Finds, for each modification configured in the combined data, the protein positions that carry
 * it, scores how well each position is localized, and filters the positions by a target/decoy FDR.
 * DetermineSites walks protein groups and their modified peptides to build Site objects. Every
 * residue of the target amino acid inside each peptide becomes a candidate. Candidates are kept
 * only if their best evidence does not disfavour that position, and identical sites from different
 * groups are merged. UpdateSites later recomputes localization for existing sites, and FilterSites
 * reads the stored sites, applies the FDR per residue class and keeps only the sites that pass.
 */
using System;
using System.Collections.Generic;
using MaxQuant2.Data;
using MaxQuant2.Basic;
using MaxQuant2.Evidence;
using MaxQuant2.Search;
using BasicLib.Util;
using MsLib.Data;
using MsLib.Mol;
using System.Linq;

namespace MaxQuant2.ProteinTasks
{
    public static class SiteDetection
    {
        public const int nModColumns = 3;

        /// <summary>
        /// Builds the sites of every internal modification and stores them in cdata by modification
        /// index.
        /// </summary>
        public static void DetermineSites(CombinedData cdata, MaxQuantParams mqpar, ProteinSet proteinSet)
        {
            Logger.Debug(System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name, "Start Determine Sites");
            // The index i of each modification string is the slot that SetSites, GetSiteCount and
            // GetSiteAt use later, so this order must stay stable between runs.
            string[] modStrings = cdata.GetInternalModifications();
            for (int i = 0; i < modStrings.Length; i++)
            {
                string modString = modStrings[i];
                Logger.Debug(System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name, "Determine Site " + modString);
                Modification m = Tables.Modifications[modString];
                Site[] sites = DetermineSites(cdata, m, proteinSet, mqpar);
                cdata.SetSites(sites, i, modStrings.Length);
            }
            // With no modifications the loop never calls SetSites, so the site storage has to be
            // initialized separately.
            if(modStrings.Length == 0)
                cdata.InitSites();
            Logger.Debug(System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name, "Finished Determine Sites");
        }

        /// <summary>
        /// Recomputes the overall and per-experiment localization of every stored site, for example
        /// after peptides or evidence have changed. It neither adds nor removes sites.
        /// </summary>
        public static void UpdateSites(CombinedData cdata, MaxQuantParams mqpar)
        {
            Logger.Debug(System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name, "Start Update Sites");
            string[] modStrings = cdata.GetInternalModifications();
            int nmod = modStrings.Length;
            for (int i = 0; i < nmod; i++)
            {
                Logger.Debug(System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name, "Update Site " + modStrings[i]);
                Modification m = Tables.Modifications[modStrings[i]];
                // GetSiteAt takes the site index first and the modification index second.
                for (int j = 0; j < cdata.GetSiteCount(i); j++)
                {
                    Site s = cdata.GetSiteAt(j, i);
                    // The map holds only the peptides referenced by this site, which is all that
                    // CalcBestLocalization looks up.
                    Dictionary<int, IdentifiedPeptide> peptideMap = s.GetPeptideMapSmall(cdata.GetPeptides());
                    CalcBestLocalization(s, m.Index, peptideMap);
                    if (mqpar.HasExperiments)
                    {
                        foreach (string e in mqpar.AllExperimentValues)
                            CalcBestLocalization(s, m.Index, e, mqpar.GetFileIndices(e), peptideMap);
                    }
                }
            }
            Logger.Debug(System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name, "Finished Update Sites");
        }

        /// <summary>
        /// Collects the candidate sites of one modification, one target residue at a time, across
        /// all protein groups.
        /// </summary>
        private static Site[] DetermineSites(CombinedData cdata, Modification mod, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            int nprot = cdata.ProteinGroupCount;
            List<Site> output = new List<Site>();
            IdentifiedPeptideList peptides = cdata.GetPeptides();
            // Each residue the modification can sit on is handled in its own pass, so sites are
            // merged only with sites on the same residue.
            for (int aaInd = 0; aaInd < mod.AaCount; aaInd++)
            {
                List<Site> ps = new List<Site>();
                for (int i = 0; i < nprot; i++)
                {
                    ProteinGroup p = cdata.GetProteinGroupAt(i);
                    IDictionary<int, IdentifiedPeptide> peptideMap = p.GetPeptideMap(peptides);
                    // Only the first protein of the group supplies the sequence used for offsets,
                    // so every site position is relative to that protein.
                    string protId = p.GetProteinId(0);
                    Protein protein = proteinSet.Get(protId);
                    // A group whose leading protein is missing from the sequence set aborts the
                    // whole run rather than silently losing sites.
                    if (protein == null)
                        throw new Exception("The fasta file does not contain a sequence for " + protId + ".");
                    // pepToInd gives the start offset of each peptide sequence within the leading
                    // protein.
                    Dictionary<string, int> pepToInd = ProteinGroup.GetPeptideToIndex(protein, mqpar);
                    Dictionary<int, Site> indSite = new Dictionary<int, Site>();
                    // Several modification-specific forms share one PeptideId. Only the first form
                    // carrying the modification adds that peptide's positions, so no peptide is
                    // added to a site twice.
                    HashSet<int> uniqueMashRunPeptides = new HashSet<int>();
                    int[] modPepIds = p.GetModifiedPeptideIds(peptideMap);
                    foreach (var modPepId in modPepIds)
                    {
                        ModificationSpecificPeptide msp = cdata.GetModifiedPeptideAt(modPepId, peptideMap);
                        // Forms without this modification contribute nothing to its sites.
                        if (msp.Counts.GetModificationCount(mod.Index) == 0)
                            continue;
                        if (uniqueMashRunPeptides.Contains(msp.PeptideId))
                            continue;
                        uniqueMashRunPeptides.Add(msp.PeptideId);

                        IdentifiedPeptide ip = peptideMap[msp.PeptideId];
                        string rawSeq = ip.Sequence;
                        if (!pepToInd.ContainsKey(rawSeq))
                            throw new Exception(protein.Accession + " does not contain " + rawSeq + "");
                        int offset = pepToInd[rawSeq];

                        // Every occurrence of the residue becomes a candidate, not only the
                        // modified one. For "ASTSK" with residue 'S', positions 1 and 3 result.
                        // With offset 10, these are protein positions 11 and 13.
                        IEnumerable<int> positions = GetPositions(rawSeq, mod.GetAaAt(aaInd));
                        foreach (int pos in positions)
                        {
                            int proteinPos = offset + pos;
                            // Sites are keyed by protein position within this group. Several
                            // peptides covering the same position therefore add to one Site.
                            if(!indSite.ContainsKey(proteinPos))
                                indSite.Add(proteinPos, new Site(i, proteinPos, mod.GetAaAt(aaInd),mod.Index));
                            indSite[proteinPos].AddPeptide(msp.PeptideId, pos);
                        }
                    }
                    foreach (var site in indSite.GetValues())
                    {                        
                        Dictionary<int, IdentifiedPeptide> pepmap = site.GetPeptideMapSmall(peptides);
                        CalcBestLocalization(site, mod.Index, pepmap);
                        if (mqpar.HasExperiments)
                        {
                            foreach (var e in mqpar.AllExperimentValues)
                                CalcBestLocalization(site, mod.Index, e, mqpar.GetFileIndices(e), pepmap);
                        }
                        // BestLocScoreDiff stays NaN when no evidence qualified, and NaN fails
                        // this comparison, so such sites are dropped along with sites whose best
                        // score difference is negative.
                        if(site.BestLocScoreDiff >= -.0000001)
                            ps.Add(site);
                    }
                }
                // Sorting the contents of each site first lets SameAs compare sites coming from
                // different protein groups.
                foreach (var site in ps)
                    site.Sort2();
                // Pairwise merge: each later duplicate is folded into the first matching site and
                // set to null, so it is neither compared again nor returned.
                for (int i = 0; i < ps.Count; i++)
                {
                    if (ps[i] == null)
                        continue;                    
                    for (int j = i + 1; j < ps.Count; j++)
                    {
                        if (ps[j] == null)
                            continue;
                        if (ps[i].SameAs(ps[j]))
                        {
                            ps[i].Incorporate(ps[j]);
                            ps[j] = null;
                        }
                    }
                }
                foreach (var site in ps)
                {
                    Site s = site;
                    if (s != null)
                        output.Add(s);
                }
            }
            return output.ToArray();
        }

        /// <summary>
        /// Overall localization over all raw files, written into the site's Best* fields.
        /// </summary>
        private static void CalcBestLocalization(Site site, ushort modIndex, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double locProb, scoreDiff;
            int locEvId, scoreEvId, deltaEvId, pepEvId;
            CalcBestLocalization(site, modIndex, null, out locProb, out scoreDiff, out locEvId, out scoreEvId, out deltaEvId, out pepEvId, peptideMap);
            site.BestLocProb = locProb;
            site.BestLocScoreDiff = scoreDiff;
            site.BestLocEvidenceIndex = locEvId;
            site.BestScoreEvidenceIndex = scoreEvId;
            site.BestDeltaScoreEvidenceIndex = deltaEvId;
            site.BestPepEvidenceIndex = pepEvId;            
        }

        /// <summary>
        /// Localization limited to one experiment's raw files, stored on the site under the
        /// experiment name.
        /// </summary>
        private static void CalcBestLocalization(Site site, ushort modIndex, string exp, ICollection<int> rawFileIndices, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double locProb, scoreDiff;
            int locEvId, scoreEvId, deltaEvId, pepEvId;
            CalcBestLocalization(site, modIndex, rawFileIndices, out locProb, out scoreDiff, out locEvId, out scoreEvId, out deltaEvId, out pepEvId, peptideMap);
            site.AddLocalization(exp, locProb, scoreDiff, locEvId);
            site.AddBestScore(exp, scoreEvId, pepEvId);
        }

        /// <summary>
        /// Passes a minimum modification count of 1, so only forms carrying at least one copy of
        /// the modification are scored.
        /// </summary>
        private static void CalcBestLocalization(Site site, ushort modIndex, ICollection<int> rawFileIndices,
            out double bestProb, out double bestScoreDiff, out int bestLocEvidenceIndex, out int bestScoreEvidenceIndex, out int bestDeltaScoreEvidenceIndex, out int bestPepEvidenceIndex,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            CalcBestLocalizationGeN(site, modIndex, rawFileIndices, out bestProb, out bestScoreDiff, out bestLocEvidenceIndex, out bestScoreEvidenceIndex, out bestDeltaScoreEvidenceIndex, out bestPepEvidenceIndex,
                1, peptideMap);
        }

        /// <summary>
        /// Scans every evidence of every qualifying form of the site's peptides and keeps,
        /// separately, the evidence with the highest positional probability, highest score, highest
        /// delta score and lowest PEP. Ties go to the later evidence because all comparisons use
        /// &gt;= or &lt;=.
        /// </summary>
        private static void CalcBestLocalizationGeN(Site site, ushort modIndex, ICollection<int> rawFileIndices,
            out double bestProb, out double bestScoreDiff, out int bestLocEvidenceIndex, out int bestScoreEvidenceIndex, out int bestDeltaScoreEvidenceIndex, out int bestPepEvidenceIndex,
            int nmod, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            bestProb = 0;
            // NaN means no evidence ever passed the localization test. DetermineSites relies on
            // this to drop the site.
            bestScoreDiff = double.NaN;
            bestLocEvidenceIndex = -1;
            bestScoreEvidenceIndex = -1;
            bestDeltaScoreEvidenceIndex = -1;
            bestPepEvidenceIndex = -1;
            double bestScore = 0;
            double bestDeltaScore = 0;
            // MaxValue marks that no PEP has been seen yet, which the last branch below checks.
            double bestPep = double.MaxValue;
            List<int> pepIds = site.PepIds;
            List<int> positions = site.PosWithinPep;
            for (int i = 0; i < pepIds.Count; i++)
            {
                // positions[i] is the site's position within the peptide pepIds[i], so the two
                // lists must stay parallel.
                IdentifiedPeptide ip = peptideMap[pepIds[i]];
                foreach (var msp in ip.ModifcationSpecificPeptides)
                {
                    int nmod2 = msp.Counts.GetModificationCount(modIndex);
                    // Forms carrying fewer copies of the modification than nmod are skipped.
                    if (nmod2 < nmod)
                        continue;
                    foreach (var ev in msp.Evidence)
                    {
                        // A null rawFileIndices means all raw files count. Otherwise only evidence
                        // from the given files is considered.
                        if(rawFileIndices != null && !rawFileIndices.Contains(ev.RawFileIndex))
                            continue;
                        {
                            MsmsHit bs = ev.GetBestScoreMsmsHit();
                            MsmsHit bds = ev.GetBestDeltaScoreMsmsHit();
                            MsmsHit bp = ev.GetBestPepMsmsHit();
                            if (bs != null)
                            {
                                double score = bs.Score;
                                double delta = bds.DeltaScore;
                                double prob = bs.GetPositionalProbability(modIndex, positions[i]);
                                double diff = bs.GetScoreDiff(modIndex, positions[i]);
                                // A score difference below -1e-4 means this spectrum favours
                                // another placement. The evidence is then ignored for all four
                                // categories, not only for probability.
                                if (prob >= bestProb && diff >= -1e-4)
                                {
                                    bestProb = prob;
                                    bestLocEvidenceIndex = ev.Id;
                                    bestScoreDiff = diff;
                                }
                                if (score >= bestScore  && diff >= -1e-4)
                                {
                                    bestScore = score;
                                    bestScoreEvidenceIndex = ev.Id;
                                }
                                if (delta >= bestDeltaScore && diff >= -1e-4)
                                {
                                    bestDeltaScore = delta;
                                    bestDeltaScoreEvidenceIndex = ev.Id;
                                }
                                if (bp != null)
                                {
                                    double pep = bp.Pep;
                                    if (pep <= bestPep && diff >= -1e-4)
                                    {
                                        bestPep = pep;
                                        bestPepEvidenceIndex = ev.Id;
                                    }
                                }
                            }
                            else if (ev is IAifEvidence)
                            {
                                // Evidence without an MS/MS hit but with an AIF hit is scored the
                                // same way from that hit.
                                MsmsHitAif bs2 = ((IAifEvidence)ev).AifHit;
                                double score = bs2.Score;
                                double delta = bs2.DeltaScore;
                                double prob = bs2.GetPositionalProbability(modIndex, positions[i]);
                                double diff = bs2.GetScoreDiff(modIndex, positions[i]);
                                if (prob >= bestProb && diff >= -1e-4)
                                {
                                    bestProb = prob;
                                    bestLocEvidenceIndex = ev.Id;
                                    bestScoreDiff = diff;
                                }
                                if (score >= bestScore && diff >= -1e-4)
                                {
                                    bestScore = score;
                                    bestScoreEvidenceIndex = ev.Id;
                                }
                                if (delta >= bestDeltaScore && diff >= -1e-4)
                                {
                                    bestDeltaScore = delta;
                                    bestDeltaScoreEvidenceIndex = ev.Id;
                                }
                                double pep = bs2.Pep;
                                if (pep <= bestPep && diff >= -1e-4)
                                {
                                    bestPep = pep;
                                    bestPepEvidenceIndex = ev.Id;
                                }
                            }
                            else
                            {
                                // Evidence with no hit at all counts as probability 0 and score
                                // difference 0. It is therefore picked only while nothing better
                                // has been recorded, and its score difference of 0 keeps the site
                                // from being dropped.
                                double prob = 0;
                                double diff = 0;
                                if (prob >= bestProb)
                                {
                                    bestProb = prob;
                                    bestLocEvidenceIndex = ev.Id;
                                    bestScoreDiff = diff;
                                }
                                if (0 >= bestScore)
                                {
                                    bestScore = 0;
                                    bestScoreEvidenceIndex = ev.Id;
                                }
                                if (0 >= bestDeltaScore)
                                {
                                    bestDeltaScore = 0;
                                    bestDeltaScoreEvidenceIndex = ev.Id;
                                }
                                // PEP evidence is taken from a hit-less evidence only if no real
                                // PEP has been recorded yet. bestPep itself stays unchanged.
                                if (bestPep == double.MaxValue)
                                {
                                    bestPepEvidenceIndex = ev.Id;
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the 0-based indices of every occurrence of c in seq, for example "KSSK" with 'S'
        /// gives 1 and 2. A sequence without c gives an empty result.
        /// </summary>
        private static IEnumerable<int> GetPositions(string seq, char c)
        {
            List<int> output = new List<int>();
            for (int i = 0; i < seq.Length; i++)
            {
                char aa = seq[i];
                if (aa == c)
                    output.Add(i);
            }
            return output.ToArray();
        }

        /// <summary>
        /// Reads the stored sites and, per modification, keeps only those passing the site FDR,
        /// using score and PEP from each site's best-PEP evidence.
        /// </summary>
        internal static void FilterSites(MaxQuantParams mqpar, CombinedData cData)
        {
            Logger.Debug(System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name, "Start Filter Sites");
            cData.ReadSites();
            string[] modStrings = cData.GetInternalModifications();
            int nmod = modStrings.Length;
            for (int i = 0; i < nmod; i++)
            {
                Logger.Debug(System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name, "Filter Site " + modStrings[i]);
                Modification m = Tables.Modifications[modStrings[i]];
                // Maps each residue of the modification to its FDR class.
                Dictionary<char, int> aa2ind = GetAa2Ind(m, mqpar.separateAasForSiteFdr);
                int ns = cData.GetSiteCount(i);
                double[] scores = new double[ns];
                double[] peps = new double[ns];
                int[] aas = new int[ns];
                bool[] isReverses = new bool[ns];
                for (int j = 0; j < ns; j++)
                {
                    Site s = cData.GetSiteAt(j, i);
                    // Score and PEP both come from the evidence chosen as best by PEP, so the
                    // ranking uses that evidence.
                    Evidence.AbstractEvidence e = cData.GetEvidenceAt(s.BestPepEvidenceIndex);
                    scores[j] = e.GetScore();
                    peps[j] = e.GetPep();
                    aas[j] = aa2ind[s.Aa];
                    isReverses[j] = s.IsReverse(cData);
                }
                // validInds holds the surviving site indices in ascending order.
                int[] validInds = GetValidSites(mqpar.siteFdr, scores, peps, aas, isReverses);
                Dictionary<int, int> validIndsInverse = CreateInverse(validInds);
                // The inverse map lets ExtractSites turn old site indices into positions in the
                // filtered list.
                cData.ExtractSites(i, validInds, validIndsInverse);
            }
            Logger.Debug(System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name, "Finished Filter Sites");
        }

        /// <summary>
        /// With separateAas each residue gets its own class index, so the FDR is computed per
        /// residue. Otherwise every residue maps to 0 and one pooled FDR is used.
        /// </summary>
        private static Dictionary<char, int> GetAa2Ind(Modification m, bool separateAas)
        {
            Dictionary<char, int> map = new Dictionary<char, int>();
            for (int i = 0; i < m.AaCount; i++)
            {
                map.Add(m.GetAaAt(i), separateAas ? i : 0);
            }
            return map;
        }

        /// <summary>
        /// Maps each value to its position in the list, for example {2, 5, 9} gives 2→0, 5→1, 9→2.
        /// A repeated value makes Add throw.
        /// </summary>
        internal static Dictionary<int, int> CreateInverse(IList<int> valids)
        {
            Dictionary<int, int> output = new Dictionary<int, int>();
            for (int i = 0; i < valids.Count; i++)
                output.Add(valids[i], i);
            return output;
        }

        /// <summary>
        /// Splits the sites by residue class, runs the FDR on each class separately and translates
        /// the survivors back to original indices through tinds.
        /// </summary>
        private static int[] GetValidSites(double fdr, IList<double> scores, IList<double> peps, IList<int> aa, IList<bool> reverse)
        {
            List<int> valids = new List<int>();
            int[] uniqueAas = aa.UniqueValues();
            foreach (var ua in uniqueAas)
            {
                int[] tinds = aa.IndicesOf(ua);
                int[] aInds = GetValidsScores(fdr, scores.SubArray(tinds), peps.SubArray(tinds),
                    reverse.SubArray(tinds));
                valids.AddRange(tinds.SubArray(aInds));
            }
            // Sorting restores ascending site order after the per-class groups were appended one
            // after another.
            valids.Sort();
            return valids.ToArray();
        }

        /// <summary>
        /// Walks the sites in the order given by peps.Order(), computing a running reverse/target
        /// ratio. It returns the indices up to the last position whose ratio is within the
        /// threshold.
        /// </summary>
        private static int[] GetValidsScores(double fdrThresh, IList<double> scores, IList<double> peps, IList<bool> reverse)
        {
            int[] indMaxPepByProb = peps.Order();
            float[] fdr = new float[scores.Count];
            int nreverse = 0;
            int ntarget = 0;
            for (int i = 0; i < indMaxPepByProb.Length; i++)
            {
                int pepInd = indMaxPepByProb[i];
                if (reverse[pepInd])
                    nreverse++;
                else
                    ntarget++;
                // Running FDR after i+1 sites. With reverse flags F, F, T, F the values are 0, 0,
                // 0.5, 0.333. While no target has been seen, the ratio is infinite or NaN and
                // never passes the test.
                fdr[i] = (float)nreverse / (float)ntarget;
            }
            // Scanning from the end finds the deepest passing position. With the example above and
            // threshold 0.01, i=1 is the first to pass, so the first two sites are kept. Reverse
            // sites before the cutoff are kept too.
            for (int i = indMaxPepByProb.Length - 1; i >= 0; i--)
            {
                if (fdr[i] <= fdrThresh)
                {
                    Array.Resize(ref indMaxPepByProb, i + 1);
                    List<int> inds = new List<int>();
                    for (int j = 0; j < indMaxPepByProb.Length; j++)
                        inds.Add(indMaxPepByProb[j]);
                    return inds.ToArray();
                }
            }
            // No position passed, so every site of this class is rejected.
            return new int[0];
        }
    }
}
