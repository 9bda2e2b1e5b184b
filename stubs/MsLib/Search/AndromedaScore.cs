// Stand-in for MsLib.Search.AndromedaScore (maker's library, not available): the probability
// based score of a peptide against a fragment spectrum. Of each window of the spectrum
// (topxWindow Da) only the q most intense peaks count; matching k of the peptide's n fragment
// masses to them by chance has the binomial probability P(X >= k) with p = q / topxWindow, and the
// score is -10 log10 of it, at its best over q = 1..topx. Each missed cleavage (unless consecutive)
// and each variable modification halves the prior, lowering the score by 10 log10 2.
using System;
using System.Collections.Generic;
using BasicLib.Data;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Fragment;
using MsLib.Mol;

namespace MsLib.Search
{
    public static class AndromedaScore
    {
        private static readonly double priorPenalty = 10 * Math.Log10(2);

        /// <summary>
        /// The intensity rank (0 for the most intense) of each peak among the peaks of its window.
        /// </summary>
        public static int[] CalcSpecTopx(double[] masses, float[] intensities, double topxWindow)
        {
            var ranks = new int[masses.Length];
            var byWindow = new Dictionary<long, List<int>>();
            for (int i = 0; i < masses.Length; i++)
            {
                long w = (long) Math.Floor(masses[i] / topxWindow);
                if (!byWindow.ContainsKey(w)) byWindow.Add(w, new List<int>());
                byWindow[w].Add(i);
            }
            foreach (List<int> peaks in byWindow.Values)
            {
                peaks.Sort((a, b) => intensities[b].CompareTo(intensities[a]));
                for (int r = 0; r < peaks.Count; r++) ranks[peaks[r]] = r;
            }
            return ranks;
        }

        /// <summary>
        /// Marks the bins (one tolerance wide, in Da; for ppm, as wide as the tolerance at 1000 Da)
        /// that hold a peak, as a quick test whether a mass can match; medianDaDiff is the median
        /// distance between neighbouring peaks.
        /// </summary>
        public static bool[] CalcBins(out double medianDaDiff, double[] masses, double tolerance, bool isPpm)
        {
            double width = isPpm ? tolerance * 1e-3 : tolerance;
            var diffs = new List<double>();
            for (int i = 1; i < masses.Length; i++) diffs.Add(masses[i] - masses[i - 1]);
            diffs.Sort();
            medianDaDiff = diffs.Count == 0 ? 0 : diffs[diffs.Count / 2];
            if (masses.Length == 0 || width <= 0) return new bool[0];
            double max = 0;
            foreach (double m in masses) max = Math.Max(max, m);
            var bins = new bool[(int) (max / width) + 2];
            foreach (double m in masses) bins[(int) (m / width)] = true;
            return bins;
        }

        /// <summary>
        /// The prior correction of a score d for a peptide with nmods variable modifications and
        /// ncleave missed cleavages; consecutive missed cleavages (such as "RK") are not held against it.
        /// </summary>
        public static double Correction(double d, int nmods, int ncleave, bool consecutiveCleave)
        {
            return d - priorPenalty * (nmods + (consecutiveCleave ? 0 : ncleave));
        }

        /// <summary>
        /// -10 log10 of the binomial probability of at least k successes in n trials of probability p.
        /// </summary>
        private static double BinomialScore(int n, int k, double p)
        {
            if (k <= 0 || n <= 0) return 0;
            double sum = 0;
            for (int j = k; j <= n; j++)
            {
                sum += Math.Exp(LogChoose(n, j) + j * Math.Log(p) + (n - j) * Math.Log(1 - p));
            }
            return -10 * Math.Log10(Math.Max(sum, 1e-300));
        }

        private static double LogChoose(int n, int k)
        {
            double r = 0;
            for (int i = 1; i <= k; i++) r += Math.Log(n - k + i) - Math.Log(i);
            return r;
        }

        private static bool Within(double a, double b, Tolerance tolerance)
        {
            return tolerance.Matches(a, b);
        }

        /// <summary>
        /// Scores the fragment m/z values against the spectrum (masses ascending). A fragment whose
        /// dependence entry points to another one only counts where that one matched. matched gets the
        /// annotations of the fragments that matched at the best q.
        /// </summary>
        public static double Score(double[] masses, PeakAnnotation[] annotations, int[] dependence, double[] specMasses,
            float[] specIntensities, int[] specTopx, Tolerance tolerance, out PeakAnnotation[] matched, int topx, double mass,
            int nmods, int ncleave, bool consecutiveCleave)
        {
            int[] best;
            double score = BestScore(masses, dependence, specMasses, specTopx, tolerance, topx, out best);
            var result = new List<PeakAnnotation>();
            for (int i = 0; i < best.Length; i++)
            {
                if (best[i] >= 0 && annotations != null) result.Add(annotations[i]);
            }
            matched = result.ToArray();
            return score <= 0 ? score : Correction(score, nmods, ncleave, consecutiveCleave);
        }

        /// <summary>
        /// The best binomial score over q; peakOf[i] is the peak fragment i matched at that q, or -1.
        /// </summary>
        private static double BestScore(double[] masses, int[] dependence, double[] specMasses, int[] specTopx,
            Tolerance tolerance, int topx, out int[] peakOf)
        {
            double window = 100;
            double bestScore = 0;
            peakOf = new int[masses.Length];
            for (int i = 0; i < peakOf.Length; i++) peakOf[i] = -1;
            // The nearest peak of each fragment, and its rank.
            var nearest = new int[masses.Length];
            for (int i = 0; i < masses.Length; i++)
            {
                nearest[i] = -1;
                int best = -1;
                for (int j = 0; j < specMasses.Length; j++)
                {
                    if (!Within(specMasses[j], masses[i], tolerance)) continue;
                    if (best < 0 || specTopx[j] < specTopx[best]) best = j;
                }
                nearest[i] = best;
            }
            for (int q = 1; q <= Math.Max(1, topx); q++)
            {
                var hit = new int[masses.Length];
                int k = 0;
                for (int i = 0; i < masses.Length; i++)
                {
                    hit[i] = nearest[i] >= 0 && specTopx[nearest[i]] < q ? nearest[i] : -1;
                }
                for (int i = 0; i < masses.Length; i++)
                {
                    if (hit[i] >= 0 && dependence != null && i < dependence.Length && dependence[i] >= 0 && hit[dependence[i]] < 0)
                    {
                        hit[i] = -1;
                    }
                    if (hit[i] >= 0) k++;
                }
                double s = BinomialScore(masses.Length, k, Math.Min(0.99, q / window));
                if (s > bestScore)
                {
                    bestScore = s;
                    peakOf = hit;
                }
            }
            return bestScore;
        }

        /// <summary>
        /// Every placement of the variable modifications, counts[i] of mods[i] each, on residues they
        /// may sit on (or on the terminus for a terminal one), at most maxCombinations of them; warn
        /// is set where there were more.
        /// </summary>
        public static List<PeptideModificationState> ApplyVariableModificationsFixedNumbers(string sequence, IList<Modification> mods,
            IList<int> counts, out bool warn, int maxCombinations)
        {
            var result = new List<PeptideModificationState> {new PeptideModificationState(sequence.Length)};
            warn = false;
            for (int m = 0; m < mods.Count; m++)
            {
                Modification mod = mods[m];
                var sites = new List<int>();
                if (mod.AaCount == 0)
                {
                    sites.Add(mod.IsCterminal ? sequence.Length : -1);
                }
                for (int i = 0; i < sequence.Length; i++)
                {
                    if (mod.SiteLetters.IndexOf(sequence[i]) >= 0) sites.Add(i);
                }
                var next = new List<PeptideModificationState>();
                foreach (PeptideModificationState state in result)
                {
                    Place(state, mod.Index, sites, 0, counts[m], next, maxCombinations, ref warn);
                }
                result = next;
            }
            return result;
        }

        private static void Place(PeptideModificationState state, ushort mod, List<int> sites, int from, int left,
            List<PeptideModificationState> result, int max, ref bool warn)
        {
            if (result.Count >= max)
            {
                warn = true;
                return;
            }
            if (left == 0)
            {
                result.Add(state);
                return;
            }
            for (int s = from; s < sites.Count; s++)
            {
                int pos = sites[s];
                if (Get(state, pos) != ushort.MaxValue) continue;
                var copy = new PeptideModificationState(state.Length)
                {
                    Modifications = (ushort[]) state.Modifications.Clone(), NTermModification = state.NTermModification,
                    CTermModification = state.CTermModification
                };
                Set(copy, pos, mod);
                Place(copy, mod, sites, s + 1, left - 1, result, max, ref warn);
            }
        }

        private static ushort Get(PeptideModificationState s, int pos)
        {
            return pos < 0 ? s.NTermModification : pos >= s.Length ? s.CTermModification : s.Modifications[pos];
        }

        private static void Set(PeptideModificationState s, int pos, ushort mod)
        {
            if (pos < 0) s.NTermModification = mod;
            else if (pos >= s.Length) s.CTermModification = mod;
            else s.Modifications[pos] = mod;
        }

        /// <summary>
        /// Residue masses that hold beyond the modifications: for the residues of aas the masses of
        /// aaMasses, and for the residues of each label state's table its shift (the first state).
        /// </summary>
        private static void ExtraMasses(Dictionary<char, double>[] labelShifts, double[] aaMasses, char[] aas,
            out double[] masses, out char[] letters)
        {
            var m = new List<double>(aaMasses ?? new double[0]);
            var l = new List<char>(aas ?? new char[0]);
            if (labelShifts != null && labelShifts.Length > 0 && labelShifts[0] != null)
            {
                foreach (KeyValuePair<char, double> p in labelShifts[0])
                {
                    l.Add(p.Key);
                    m.Add(p.Value);
                }
            }
            masses = m.ToArray();
            letters = l.ToArray();
        }

        /// <summary>
        /// Scores the peptide, with its fixed modifications and counts[i] of each variable one, against
        /// the spectrum at the best placement of the variable ones. The per-peak weights, label
        /// states, amino acid counts and correlations of all-ion spectra are not used.
        /// </summary>
        public static double CalcAndromedaScore(double ms2Tol, string ms2TolUnit, int topx, double topxWindow, string sequence,
            Modification[] fixedMods, Modification[] varMods, int[] varModCounts, double[] specMasses, float[] specIntensities,
            int[] specWeights, int[] specLabelStates, string[] specAaCounts, int[] specCharges, float[] specCorrelations, int charge,
            out bool scoreFinished, out PeptideModificationState state, out int matchCount, out float maxIntensityFraction,
            out PeakAnnotation[] annotations, out float[] intensities, out float[] massDiffs, out double[] masses,
            out float[] correlations, out Dictionary<ushort, float[]> modProbabilities, out Dictionary<ushort, float[]> modScoreDiffs,
            FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses,
            Dictionary<char, double>[] labelShifts, bool allIonFragmentation, double mass, int ncleave, bool consecutiveCleave,
            out int nloss, bool useCache, Cache<MassListKey, MassListValue> massListCache, out float secondScore,
            out float combinations, double[] aaMasses, char[] aas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            var tolerance = new Tolerance(ms2Tol, ms2TolUnit == "ppm" ? MsLib.Enums.Unit.Ppm : MsLib.Enums.Unit.Da);
            int[] specTopx = CalcSpecTopx(specMasses, specIntensities, topxWindow);
            PeptideModificationState fixedState = PeptideModificationState.FillFixedModifications(sequence, Modification.ToDictionary(fixedMods ?? new Modification[0]));
            double[] extraMasses;
            char[] extraAas;
            ExtraMasses(labelShifts, aaMasses, aas, out extraMasses, out extraAas);
            bool warn;
            List<PeptideModificationState> placements = ApplyVariableModificationsFixedNumbers(sequence, varMods ?? new Modification[0],
                varModCounts ?? new int[0], out warn, 1000);
            int nmods = 0;
            foreach (int c in varModCounts ?? new int[0]) nmods += c;
            double best = double.NegativeInfinity, second = double.NegativeInfinity;
            var scores = new double[placements.Count];
            state = placements.Count > 0 ? placements[0] : new PeptideModificationState(sequence.Length);
            PeakAnnotation[] bestAnnots = new PeakAnnotation[0];
            double[] bestMasses = new double[0];
            int[] bestPeaks = new int[0];
            for (int i = 0; i < placements.Count; i++)
            {
                var key = new MassListKey(sequence, fixedState + "/" + placements[i], charge, fragType.Name);
                MassListValue list;
                if (massListCache == null || !massListCache.TryGetValue(key, out list))
                {
                    PeakAnnotation[] a;
                    int[] d;
                    double[] q = fragType.GetQueryMasses(sequence, fixedState, placements[i], charge, out a, out d, true, true,
                        higherCharges, includeWater, includeAmmonia, dependentLosses, extraMasses, extraAas, fixedNtermMod, fixedCtermMod);
                    list = new MassListValue(q, a, d);
                    if (useCache && massListCache != null) massListCache.Add(key, list);
                }
                PeakAnnotation[] annots = list.Annotations;
                double[] query = list.Masses;
                int[] peaks;
                double s = BestScore(query, dependentLosses ? list.Dependence : null, specMasses, specTopx, tolerance, topx, out peaks);
                scores[i] = s;
                if (s > best)
                {
                    second = best;
                    best = s;
                    state = placements[i];
                    bestAnnots = annots;
                    bestMasses = query;
                    bestPeaks = peaks;
                }
                else if (s > second)
                {
                    second = s;
                }
            }
            var annotList = new List<PeakAnnotation>();
            var intensityList = new List<float>();
            var diffList = new List<float>();
            var massList = new List<double>();
            var corrList = new List<float>();
            nloss = 0;
            double total = 0, explained = 0;
            foreach (float f in specIntensities) total += f;
            var used = new HashSet<int>();
            for (int i = 0; i < bestPeaks.Length; i++)
            {
                int p = bestPeaks[i];
                if (p < 0) continue;
                annotList.Add(bestAnnots[i]);
                intensityList.Add(specIntensities[p]);
                diffList.Add((float) (specMasses[p] - bestMasses[i]));
                massList.Add(specMasses[p]);
                corrList.Add(specCorrelations != null && p < specCorrelations.Length ? specCorrelations[p] : float.NaN);
                if (bestAnnots[i] is LossPeakAnnotation) nloss++;
                if (used.Add(p)) explained += specIntensities[p];
            }
            annotations = annotList.ToArray();
            intensities = intensityList.ToArray();
            massDiffs = diffList.ToArray();
            masses = massList.ToArray();
            correlations = corrList.ToArray();
            matchCount = annotations.Length;
            maxIntensityFraction = total > 0 ? (float) (explained / total) : 0;
            LocalizationProbabilities(placements, scores, sequence.Length, out modProbabilities, out modScoreDiffs);
            scoreFinished = !warn;
            secondScore = double.IsNegativeInfinity(second) ? 0 : (float) second;
            combinations = placements.Count;
            if (double.IsNegativeInfinity(best)) return 0;
            return best <= 0 ? best : Correction(best, nmods, ncleave, consecutiveCleave);
        }

        /// <summary>
        /// For each variable modification, the probability of each position (from the scores of the
        /// placements, each weighing 10^(score / 10)) and the best score with the modification at the
        /// position minus the best without it.
        /// </summary>
        private static void LocalizationProbabilities(List<PeptideModificationState> placements, double[] scores, int length,
            out Dictionary<ushort, float[]> probabilities, out Dictionary<ushort, float[]> scoreDiffs)
        {
            probabilities = new Dictionary<ushort, float[]>();
            scoreDiffs = new Dictionary<ushort, float[]>();
            double max = double.NegativeInfinity;
            foreach (double s in scores) max = Math.Max(max, s);
            double sum = 0;
            var weights = new double[scores.Length];
            for (int i = 0; i < scores.Length; i++)
            {
                weights[i] = Math.Pow(10, (scores[i] - max) / 10);
                sum += weights[i];
            }
            var with = new Dictionary<ushort, double[]>();
            for (int i = 0; i < placements.Count; i++)
            {
                for (int pos = 0; pos < length; pos++)
                {
                    ushort m = placements[i].Modifications[pos];
                    if (m == ushort.MaxValue) continue;
                    if (!probabilities.ContainsKey(m))
                    {
                        probabilities.Add(m, new float[length]);
                        with.Add(m, new double[length]);
                        for (int j = 0; j < length; j++) with[m][j] = double.NegativeInfinity;
                    }
                    probabilities[m][pos] += (float) (weights[i] / sum);
                    with[m][pos] = Math.Max(with[m][pos], scores[i]);
                }
            }
            foreach (ushort m in with.Keys)
            {
                var diffs = new float[length];
                for (int pos = 0; pos < length; pos++)
                {
                    double without = double.NegativeInfinity;
                    for (int i = 0; i < placements.Count; i++)
                    {
                        if (placements[i].Modifications[pos] != m) without = Math.Max(without, scores[i]);
                    }
                    diffs[pos] = double.IsNegativeInfinity(with[m][pos]) ? float.NaN : (float) (with[m][pos] - (double.IsNegativeInfinity(without) ? 0 : without));
                }
                scoreDiffs.Add(m, diffs);
            }
        }

        /// <summary>
        /// The peptide of the modified database peptide, cached by its index, with the variable
        /// modifications it counts put on the first residues (or terminus) they may sit on; sequence
        /// is its sequence. Where the peptide occurs in proteins, the result's peptideIndex is its
        /// index in the peptide set. Label and dependent modifications are not put on here: labels
        /// are scored through their mass shifts.
        /// </summary>
        public static ModifiedPeptide GetModPep(PeptideSet peptideSet, DatabaseModifiedPeptide dmp, Modification[] vmods, Modification[][] lMods,
            bool hasDependentMods, Modification[][][] dependentMods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod,
            Cache<long, Peptide> peptideCache, out string sequence, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods,
            Modification[][][] allDependentMods, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            Peptide peptide;
            if (peptideCache == null || !peptideCache.TryGetValue(dmp.PeptideIndex, out peptide))
            {
                peptide = peptideSet.GetPeptide(dmp.PeptideIndex);
                if (peptideCache != null) peptideCache.Add(dmp.PeptideIndex, peptide);
            }
            sequence = peptide.Sequence;
            var state = new PeptideModificationState(sequence.Length);
            for (int k = 0; k < dmp.ModificationTypes.Length; k++)
            {
                Modification mod = Tables.ModificationList[dmp.ModificationTypes[k]];
                int left = dmp.ModificationCounts[k];
                if (mod.AaCount == 0)
                {
                    if (mod.IsNterminal) state.NTermModification = mod.Index;
                    else state.CTermModification = mod.Index;
                    continue;
                }
                for (int i = 0; i < sequence.Length && left > 0; i++)
                {
                    if (state.Modifications[i] != ushort.MaxValue || mod.SiteLetters.IndexOf(sequence[i]) < 0) continue;
                    state.Modifications[i] = mod.Index;
                    left--;
                }
            }
            return new ModifiedPeptide(dmp.Mass, dmp.PeptideIndex, sequence.Length) {modifications = state};
        }

        /// <summary>
        /// Whether the sequence holds aac[i] of each amino acid aa[i]; a negative count is not checked,
        /// and without counts every sequence is valid.
        /// </summary>
        public static bool IsValid(string sequence, char[] aa, int[] aac)
        {
            if (sequence == null) return false;
            if (aa == null || aac == null) return true;
            for (int i = 0; i < aa.Length && i < aac.Length; i++)
            {
                if (aac[i] < 0) continue;
                int n = 0;
                foreach (char c in sequence) if (c == aa[i]) n++;
                if (n != aac[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// The proteins the peptide of the peptide set occurs in.
        /// </summary>
        public static int[] GetProteinIndices(long peptideIndex, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod,
            PeptideSet peptideSet, Cache<long, Peptide> peptideCache)
        {
            Peptide peptide;
            if (peptideCache != null && peptideCache.TryGetValue(peptideIndex, out peptide)) return peptide.ProteinIndices;
            return peptideSet.GetProteinIndices(peptideIndex);
        }

        /// <summary>
        /// Whether every protein is a decoy.
        /// </summary>
        public static bool IsReverse(int[] proteins, ProteinSet proteinSet)
        {
            foreach (int p in proteins)
            {
                if (!proteinSet.Get(p).Decoy) return false;
            }
            return proteins.Length > 0;
        }

        /// <summary>
        /// Whether one of the modifications that occur loses a neutral molecule on fragmentation:
        /// phosphorylation (H3PO4) or methionine oxidation (CH4SO).
        /// </summary>
        public static bool HasNeutralLosses(IList<Modification> mods, IList<int> counts)
        {
            for (int i = 0; i < mods.Count; i++)
            {
                if (counts[i] > 0 && (mods[i].Name.StartsWith("Phospho") || mods[i].Name == "Oxidation (M)")) return true;
            }
            return false;
        }

        /// <summary>
        /// Scores one placement of the modifications (modState on top of fixedModState) against the
        /// spectrum; matches gets the m/z of the matched peaks, annotations their fragments, and
        /// peptideLength the sequence's length. The other outputs and the all-ion data are not used.
        /// </summary>
        public static double ScoreMain(double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specLabelStates,
            string[] specAaCounts, bool[] specIsSinglyCharged, float[] specCorrelations, string sequence, PeptideModificationState fixedModState,
            double tolerance, bool isPpm, int charge, int topx, PeptideModificationState modState, FragmentationType fragType, bool higherCharges,
            bool allIonFragmentation, Dictionary<char, double>[] labelShifts, bool includeWater, bool includeAmmonia, bool dependentLosses,
            ref PeakAnnotation[] annotations, ref float[] deltaScores, ref float[] deltaScoresRank2, ref double[] matches, ref float[] hyperScores,
            bool hasNeutralLosses, Cache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave,
            ref int peptideLength, bool useCorrection, Func<double, int, int, bool, double> correction, ref float refScore1, ref float refScore2,
            double[] aaMasses, char[] aas, Modification fixedNtermMod, Modification fixedCtermMod, double medianDaDiff)
        {
            var tol = new Tolerance(tolerance, isPpm ? MsLib.Enums.Unit.Ppm : MsLib.Enums.Unit.Da);
            double[] extraMasses;
            char[] extraAas;
            ExtraMasses(labelShifts, aaMasses, aas, out extraMasses, out extraAas);
            PeakAnnotation[] annots;
            int[] dep;
            double[] query = fragType.GetQueryMasses(sequence, fixedModState, modState, charge, out annots, out dep, true, true, higherCharges,
                includeWater, includeAmmonia, dependentLosses, extraMasses, extraAas, fixedNtermMod, fixedCtermMod);
            int[] peaks;
            double score = BestScore(query, dependentLosses ? dep : null, specMasses, specTopx, tol, topx, out peaks);
            var matched = new List<double>();
            var matchedAnnots = new List<PeakAnnotation>();
            for (int i = 0; i < peaks.Length; i++)
            {
                if (peaks[i] < 0) continue;
                matched.Add(specMasses[peaks[i]]);
                matchedAnnots.Add(annots[i]);
            }
            matches = matched.ToArray();
            annotations = matchedAnnots.ToArray();
            peptideLength = sequence.Length;
            return useCorrection && correction != null && score > 0 ? correction(score, nmods, ncleave, consecutiveCleave) : score;
        }

        /// <summary>
        /// Scores the peptide against a spectrum whose window ranks (specTopx) are known already. Peaks
        /// that match at the best placement are marked in ionMatches; the other ion arrays are not
        /// used. The peak bins and median distance of CalcBins only speed up the matching and do not
        /// change the score; with empiricalCorrection the correction is applied to the score.
        /// </summary>
        public static double CalcAndromedaScore(double tolerance, bool isPpm, int topx, double topxWindow, string sequence,
            Modification[] fixedMods, Modification[] varMods, int[] varModCounts, double[] specMasses, int[] specTopx,
            int[] ionCounterI, int[] ionCounterJ, string[] ionCounterName, bool[] ionMatches, float[] ionIntensities, int charge,
            out PeptideModificationState state, FragmentationType fragType, bool higherCharges, bool allIonFragmentation,
            Dictionary<char, double>[] labelShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, int maxCombinations,
            Cache<MassListKey, MassListValue> massListCache, double mass, int ncleave, bool consecutiveCleave, bool empiricalCorrection,
            Func<double, int, int, bool, double> correction, double[] aaMasses, char[] aas, Modification fixedNtermMod,
            Modification fixedCtermMod, bool[] bins, double medianDaDiff)
        {
            var tol = new Tolerance(tolerance, isPpm ? MsLib.Enums.Unit.Ppm : MsLib.Enums.Unit.Da);
            PeptideModificationState fixedState = PeptideModificationState.FillFixedModifications(sequence, Modification.ToDictionary(fixedMods ?? new Modification[0]));
            double[] extraMasses;
            char[] extraAas;
            ExtraMasses(labelShifts, aaMasses, aas, out extraMasses, out extraAas);
            bool warn;
            List<PeptideModificationState> placements = ApplyVariableModificationsFixedNumbers(sequence, varMods ?? new Modification[0],
                varModCounts ?? new int[0], out warn, Math.Max(1, maxCombinations));
            int nmods = 0;
            foreach (int c in varModCounts ?? new int[0]) nmods += c;
            double best = double.NegativeInfinity;
            int[] bestPeaks = new int[0];
            state = placements.Count > 0 ? placements[0] : new PeptideModificationState(sequence.Length);
            foreach (PeptideModificationState placement in placements)
            {
                PeakAnnotation[] annots;
                int[] dep;
                double[] query = fragType.GetQueryMasses(sequence, fixedState, placement, charge, out annots, out dep, true, true,
                    higherCharges, includeWater, includeAmmonia, dependentLosses, extraMasses, extraAas, fixedNtermMod, fixedCtermMod);
                int[] peaks;
                double s = BestScore(query, dependentLosses ? dep : null, specMasses, specTopx, tol, topx, out peaks);
                if (s > best)
                {
                    best = s;
                    state = placement;
                    bestPeaks = peaks;
                }
            }
            foreach (int p in bestPeaks)
            {
                if (p >= 0 && ionMatches != null && p < ionMatches.Length) ionMatches[p] = true;
            }
            if (double.IsNegativeInfinity(best)) return 0;
            return empiricalCorrection && correction != null && best > 0 ? correction(best, nmods, ncleave, consecutiveCleave) : best;
        }
    }
}
