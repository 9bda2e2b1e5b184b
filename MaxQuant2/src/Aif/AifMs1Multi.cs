/*
 * Holds one precursor candidate: its mass, charge, intensity and retention time, plus three sets
 * of linked MS2 features (multiplets, isotope clusters and single peaks), each mapped to a
 * correlation value. GetSpectrum merges those features into one mass-sorted AifSpectrum. CalcScore
 * searches database peptides inside the mass window against that spectrum, then keeps the best
 * peptide, its score and the gap to the runner-up. Remove uses the kept peptide, so it must run
 * after CalcScore. It recomputes which fragment m/z values that peptide matches and unlinks every
 * feature that matches none of them. Process records this candidate as the parent of its features'
 * peaks and writes the spectrum as text and binary records.
 */
using BasicLib.Data;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Fragment;
using MsLib.Mol;
using MsLib.Search;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MaxQuant2.Aif
{
    public class AifMs1Multi : IDisposable
    {
        /// <summary>
        /// Best-scoring database peptide from the last CalcScore, taken as peps[bestInd[0]]. It is
        /// null when no candidate survived scoring and retention-time filtering, and GetMatchedMz
        /// then returns an empty array.
        /// </summary>
        private DatabaseModifiedPeptide mpep;
        internal double Mass { get; private set; }
        internal int[] Aacounts { get; private set; }
        internal float Score { get; set; }
        internal bool IsReverse { get; set; }
        internal float DeltaScore { get; set; }
        /// <summary>
        /// Half-width of the precursor search window, in the same units as Mass. For example, Mass
        /// 1000.50 with MassTol 0.01 queries peptides from 1000.49 to 1000.51.
        /// </summary>
        internal double MassTol { get; private set; }
        /// <summary>
        /// Each multiplet maps to a correlation. GetSpectrum copies that value onto every peak the
        /// multiplet contributes, and Process uses the keys to reach isotope clusters and their
        /// member peaks.
        /// </summary>
        internal Dictionary<AifMs2Multi, float> Ms2Sil { get; private set; }
        /// <summary>
        /// In GetSpectrum, these entries get aifIsoWeight and a true isCharge1 flag. Process treats
        /// each key's Index as an isotope-cluster index.
        /// </summary>
        internal Dictionary<AifMs2IsoPeak, float> Ms2Iso { get; private set; }
        /// <summary>
        /// In GetSpectrum, these entries get weight 1 and a false isCharge1 flag. Process treats
        /// each key's Index as a peak index directly.
        /// </summary>
        internal Dictionary<AifMs2IsoPeak, float> Ms2Peak { get; private set; }
        internal int Index { get; private set; }
        internal float Intensity { get; private set; }
        internal float RetentionTime { get; private set; }
        internal string Sequence { get; private set; }
        internal PeptideModificationState Modifications { get; private set; }
        internal int Charge { get; private set; }

        /// <summary>
        /// The dictionaries start empty and are filled through Add, AddIso and AddPeak. The
        /// aacounts array is stored by reference, not copied.
        /// </summary>
        internal AifMs1Multi(double mass, int index, float intensity, double massTol, int charge, int[] aacounts, float retentionTime)
        {
            this.Ms2Sil = new();
            this.Ms2Iso = new();
            this.Ms2Peak = new();
            this.Mass = mass;
            this.Index = index;
            this.Intensity = intensity;
            this.MassTol = massTol;
            this.Charge = charge;
            this.Aacounts = aacounts;
            this.RetentionTime = retentionTime;
        }

        /// <summary>
        /// Lets callers rank candidates either by the raw best score or by its margin over the
        /// second-best peptide.
        /// </summary>
        internal float GetScore(bool useDeltaScore)
        {
            return useDeltaScore ? DeltaScore : Score;
        }

        internal void CalcScore(ProteinSet proteinSet, PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet, char[] aa, MaxQuantParams ap, bool singlet, SearchEngineParams sp,
            MsLib.Mol.Modification[][] lMods, bool hasDependentMods, Modification[][][] dependentMods, MsLib.Mol.Modification[] vmods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts,
            Cache<long, Peptide> peptideCache, Cache<MassListKey, MassListValue> massListCache, Enzyme[] enzymes, EnzymeMode enzymeMode, bool storeSequence, bool hasAddVmods, MsLib.Mol.Modification[] allVmods,
            bool hasAllDependentMods, Modification[][][] allDependentMods, RtPredictData rtPredictData, double[] fixedMasses, char[] fixedMassesAas, MsLib.Mol.Modification fixedNtermMod, MsLib.Mol.Modification fixedCtermMod)
        {
            // Only peptides whose mass lies within Mass ± MassTol are scored. The indices in
            // bestInd refer to positions in this array.
            DatabaseModifiedPeptide[] peps = modifiedPeptideSet.GetPeptidesInRange(Mass - MassTol, Mass + MassTol);
            // The spectrum is rebuilt from the current features, so scores reflect any features
            // that Remove has already dropped.
            AifSpectrum spectrum = GetSpectrum(aa, ap, singlet);
            // n: 2 keeps the top two hits, which is enough for the delta score. maxMods: 2 gives
            // candidates with more than two modifications a score of -1, so they are discarded.
            GetBestN(peps, peptideSet, modifiedPeptideSet, proteinSet, sp, spectrum.Masses, spectrum.Intensities, spectrum.Weights, spectrum.MultipletInds,
                spectrum.Aacounts, spectrum.IsCharge1, spectrum.Corrs, charge: Charge, out float[] scores, out string[] sequences, out PeptideModificationState[] mods, out bool[] isReverse, n: 2,
                lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, aa, Aacounts, peptideCache, massListCache, maxMods: 2, Mass, out int[] bestInd, enzymes, enzymeMode, hasAddVmods, allVmods, hasAllDependentMods,
                allDependentMods, useCorrection: true, correction: AndromedaScore.Correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            // Only the spectrum's arrays are needed for scoring, so it is disposed as soon as
            // GetBestN returns.
            spectrum.Dispose();
            // The filter subsets scores, sequences, mods, isReverse and bestInd together, so index
            // 0 still refers to the same peptide in all of them.
            if (rtPredictData != null)
                FilterRetentionTime(rtPredictData, ref scores, ref sequences, ref mods, ref isReverse, ref bestInd);
            // An empty bestInd, from no candidates, all -1 scores or everything filtered out,
            // leaves mpep null.
            this.mpep = bestInd.Length == 0 ? null : peps[bestInd[0]];
            float score = 0;
            float deltaScore = 0;
            // Reset first so a reverse flag from an earlier call does not survive when this call
            // finds no hit.
            IsReverse = false;
            if (scores.Length > 0)
            {
                score = scores[0];
                // With a single hit the delta score equals the score itself, since there is no
                // runner-up to subtract.
                deltaScore = scores[0];
                IsReverse = isReverse[0];
            }
            // For example, top scores 8 and 5 give DeltaScore 3.
            if (scores.Length > 1)
                deltaScore = scores[0] - scores[1];
            this.Score = score;
            this.DeltaScore = deltaScore;

            // When storeSequence is false, Sequence and Modifications are left untouched and keep
            // any earlier values.
            if (storeSequence)
            {
                string sequence = null;
                PeptideModificationState mods0 = null;
                if (scores.Length > 0)
                {
                    sequence = sequences[0];
                    mods0 = mods[0];
                }
                this.Sequence = sequence;
                this.Modifications = mods0;
            }
        }

        /// <summary>
        /// search top n best peptides. mods is an output variable and it is the best modification state
        /// </summary>
        public static void GetBestN(IList<DatabaseModifiedPeptide> dmps, PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet, ProteinSet proteinSet, SearchEngineParams sp,
            double[] fragMasses, float[] fragIntensities, int[] fragWeights, int[] fragSilInds, string[] fragAacounts, bool[] fragIsSinglyCharged, float[] fragCorrelation, int charge,
            out float[] scores, out string[] sequences, out PeptideModificationState[] mods, out bool[] isReverse, int n, MsLib.Mol.Modification[][] lMods, bool hasDependentMods, Modification[][][] dependentMods, MsLib.Mol.Modification[] vmods,
            IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts, char[] aa, int[] aac, Cache<long, Peptide> peptideCache, Cache<MassListKey, MassListValue> massListCache,
            int maxMods, double mass, out int[] bestInd, Enzyme[] enzymes, EnzymeMode enzymeMode, bool hasAddVmods, MsLib.Mol.Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods, bool useCorrection,
            Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, MsLib.Mol.Modification fixedNtermMod, MsLib.Mol.Modification fixedCtermMod)
        {
            scores = new float[dmps.Count];
            sequences = new string[dmps.Count];
            mods = new PeptideModificationState[dmps.Count];
            // Peptide indices are kept per candidate so protein lookups can run after the arrays
            // are reordered by score.
            long[] peptideIndices = new long[dmps.Count];
            FragmentationType fragType = FragmentationType.FromName(sp.FragType);
            MsLib.Mol.Modification[] fixedMods = Tables.ToModifications(sp.FixedModifications);
            double fragIonTol = sp.FragmentIonTol;
            // The comparison is ordinal and case-sensitive. Any unit string other than exactly
            // "ppm" is treated as a non-ppm tolerance.
            bool fragIonTolUnit = sp.FragmentIonTolUnit.Equals("ppm");
            // The top-x peak indices and the bin cache depend only on the spectrum, so they are
            // computed once and shared by every candidate.
            int[] specTopxInds = AndromedaScore.CalcSpecTopx(fragMasses, fragIntensities, sp.TopxWindow);
            double dalton;
            bool[] binCache = AndromedaScore.CalcBins(out dalton, fragMasses, fragIonTol, fragIonTolUnit);
            for (int i = 0; i < dmps.Count; i++)
            {
                var dmp = dmps[i];
                var ep = AndromedaScore.GetModPep(peptideSet, dmp, vmods, lMods, hasDependentMods, dependentMods, fmods, ntermMod, ctermMod, peptideCache,
                    out sequences[i], hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                peptideIndices[i] = ep.peptideIndex;
                // A score of -1 marks a rejected candidate. The trimming after sorting cuts the
                // result at the first -1 among the kept entries.
                if (!AndromedaScore.IsValid(sequences[i], aa, aac))
                {
                    scores[i] = -1;
                    mods[i] = null;
                    continue;
                }

                bool ctermK = false;
                // Missed cleavages are counted only for specific digestion. Other modes pass 0,
                // and ctermK stays false.
                int ncleave = enzymeMode != EnzymeMode.Specific ? 0 : DigestionUtil.GetNcleave(enzymes, sequences[i], ref ctermK);
                PeptideModificationState modState = ep.modifications;
                var mc = modState.ProjectToCounts();
                ushort[] mts = mc.ModificationTypes;
                MsLib.Mol.Modification[] varMods = new MsLib.Mol.Modification[mts.Length];
                int[] modCounts = new int[mts.Length];
                int totalMods = 0;
                // The modification state is collapsed to counts per modification type. For
                // example, two oxidations and one acetylation give totalMods 3.
                for (int j = 0; j < mts.Length; j++)
                {
                    varMods[j] = Tables.ModificationList[mts[j]];
                    modCounts[j] = mc.GetModificationCount(mts[j]);
                    totalMods += modCounts[j];
                }
                // With the maxMods of 2 that CalcScore passes, the example above with 3
                // modifications is rejected here before any scoring work.
                if (totalMods > maxMods)
                {
                    scores[i] = -1;
                    mods[i] = null;
                    continue;
                }

                scores[i] = (float)AndromedaScore.CalcAndromedaScore(fragIonTol, fragIonTolUnit, sp.Topx, sp.TopxWindow, sequences[i], fixedMods, varMods, modCounts, fragMasses,
                    specTopxInds, fragWeights, fragSilInds, fragAacounts, fragIsSinglyCharged, fragCorrelation, charge, out mods[i], fragType, sp.HigherCharges, true,
                    lmodShifts, sp.IncludeWater, sp.IncludeAmmonia, sp.DependentLosses, sp.MaxCombinations, massListCache, mass, ncleave, ctermK, useCorrection, correction,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, binCache, dalton);
            }
            // Scores are ordered ascending and then reversed to rank best first. bestInd takes
            // this full ranking; the later Resize allocates a new array for inds, so bestInd keeps
            // every index unless the -1 trimming shortens it.
            int[] inds = ArrayUtils.Order(scores);
            ArrayUtils.Revert(inds);
            bestInd = inds;
            if (inds.Length > n) Array.Resize(ref inds, n);
            // For example, scores [-1, 3] with n 2 rank as [1, 0]. The last kept entry is -1, so
            // to becomes 1 and both inds and bestInd become [1].
            if (inds.Length > 0 && scores[inds[inds.Length - 1]] == -1)
            {
                int to = -1;
                for (int i = 0; i < inds.Length; i++) if (scores[inds[i]] == -1) { to = i; break; }
                // The index of the first -1 can be zero, which leaves an empty result in both inds
                // and bestInd, and the caller must then treat the precursor as having no match.
                Array.Resize(ref inds, to);
                // bestInd is cut to the same length so that its leading entries stay aligned with
                // the trimmed scores.
                Array.Resize(ref bestInd, to);
            }
            // SubArray reorders each parallel array into rank order, so scores[0] is the best kept
            // candidate.
            scores = ArrayUtils.SubArray(scores, inds);
            sequences = ArrayUtils.SubArray(sequences, inds);
            mods = ArrayUtils.SubArray(mods, inds);
            peptideIndices = ArrayUtils.SubArray(peptideIndices, inds);
            // Protein lookups run only for the kept top entries, and isReverse comes out aligned
            // with scores.
            int[][] prots = new int[inds.Length][];
            for (int i = 0; i < inds.Length; i++)
                prots[i] = AndromedaScore.GetProteinIndices(peptideIndices[i], fmods, ntermMod, ctermMod, peptideSet, peptideCache);
            isReverse = new bool[prots.Length];
            for (int i = 0; i < isReverse.Length; i++)
                isReverse[i] = AndromedaScore.IsReverse(prots[i], proteinSet);
        }

        /// <summary>
        /// Keeps only hits whose predicted retention time fits this precursor's RetentionTime.
        /// bestInd has at least as many entries as sequences and is in the same rank order, so
        /// taking the same positions keeps it aligned with the other arrays. If nothing passes,
        /// every array becomes empty.
        /// </summary>
        private void FilterRetentionTime(RtPredictData rtPredictData, ref float[] scores, ref string[] sequences, ref PeptideModificationState[] mods, ref bool[] isReverse, ref int[] bestInd)
        {
            List<int> list = new();
            for (int i = 0; i < sequences.Length; i++)
            {
                if (rtPredictData.IsValid(sequences[i], mods[i], this.RetentionTime))
                    list.Add(i);
            }
            int[] inds = list.ToArray();
            scores = ArrayUtils.SubArray(scores, inds);
            sequences = ArrayUtils.SubArray(sequences, inds);
            mods = ArrayUtils.SubArray(mods, inds);
            isReverse = ArrayUtils.SubArray(isReverse, inds);
            bestInd = ArrayUtils.SubArray(bestInd, inds);
        }

        /// <summary>
        /// Rebuilds the spectrum from the current features and returns the fragment m/z values that
        /// the stored best peptide matches, sorted ascending. Remove uses them to decide which
        /// features to keep.
        /// </summary>
        private double[] GetMatchedMz(PeptideSet peptideSet, char[] aa, MaxQuantParams ap, bool singlet, SearchEngineParams sp, MsLib.Mol.Modification[][] lMods,
            bool hasDependentMods, Modification[][][] dependentMods, MsLib.Mol.Modification[] vmods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts,
            Cache<long, Peptide> peptideCache, Cache<MassListKey, MassListValue> massListCache, Enzyme[] enzymes, EnzymeMode enzymeMode, bool hasAddVmods, MsLib.Mol.Modification[] allVmods,
            bool hasAllDependentMods, Modification[][][] allDependentMods, double[] fixedMasses, char[] fixedMassesAas, MsLib.Mol.Modification fixedNtermMod, MsLib.Mol.Modification fixedCtermMod)
        {
            if (mpep == null)
                return new double[0];

            AifSpectrum spectrum = GetSpectrum(aa, ap, singlet);
            double[] muzs = GetMatches(mpep, peptideSet, sp, spectrum.Masses, spectrum.Intensities, spectrum.Weights, spectrum.MultipletInds, spectrum.Aacounts,
                spectrum.IsCharge1, spectrum.Corrs, Charge, lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache,
                massListCache, Mass, enzymes, enzymeMode, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            Array.Sort(muzs);
            return muzs;
        }

        /// <summary>
        /// Reconstructs the modified sequence of one database peptide and collects the spectrum
        /// masses matched by its best-scoring placement of modifications. Modifications are counted
        /// per type here, as in GetBestN, but are converted back to Modification objects through
        /// their titles.
        /// </summary>
        internal static double[] GetMatches(DatabaseModifiedPeptide mp1, PeptideSet peptideSet, SearchEngineParams sp,
            double[] fragMasses, float[] fragIntensities, int[] fragWeights, int[] fragSilInds, string[] fragAacounts, bool[] fragIsSinglyCharged, float[] fragCorr, int charge,
            MsLib.Mol.Modification[][] lMods, bool hasDependentMods, Modification[][][] dependentMods, MsLib.Mol.Modification[] vmods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts, Cache<long, Peptide> peptideCache,
            Cache<MassListKey, MassListValue> massListCache, double mass, Enzyme[] enzymes, EnzymeMode enzymeMode, bool hasAddVmods, MsLib.Mol.Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods,
            double[] fixedMasses, char[] fixedMassesAas, MsLib.Mol.Modification fixedNtermMod, MsLib.Mol.Modification fixedCtermMod)
        {
            FragmentationType fragType = FragmentationType.FromName(sp.FragType);
            MsLib.Mol.Modification[] fixedMods = Tables.ToModifications(sp.FixedModifications);
            Tolerance tolerance = new(sp.FragmentIonTol, sp.FragmentIonTolUnit);
            var ep = AndromedaScore.GetModPep(peptideSet, mp1, vmods, lMods, hasDependentMods, dependentMods, fmods, ntermMod, ctermMod, peptideCache,
                out string sequence, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            bool ctermK = false;
            int ncleave = enzymeMode != EnzymeMode.Specific ? 0 : DigestionUtil.GetNcleave(enzymes, sequence, ref ctermK);
            PeptideModificationState modState = ep.modifications;
            var mc = modState.ProjectToCounts();
            ushort[] mts = mc.ModificationTypes;
            string[] varModSt = new string[mts.Length];
            int[] modCounts = new int[mts.Length];
            for (int j = 0; j < mts.Length; j++)
            {
                varModSt[j] = Tables.ModificationList[mts[j]].Title;
                modCounts[j] = mc.GetModificationCount(mts[j]);
            }
            // The titles gathered above are turned into Modification objects in the same order as
            // modCounts, so each count stays paired with its type.
            var varMods = Tables.ToModifications(varModSt);
            var muzs = CalcMatches(sp, tolerance, sequence, fixedMods, varMods, modCounts, fragMasses, fragIntensities, fragWeights, fragSilInds, fragAacounts, fragIsSinglyCharged, fragCorr, charge,
                fragType, lmodShifts, massListCache, mass, ncleave, ctermK, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            return muzs;
        }

        /// <summary>
        /// Enumerates every placement of the given modification counts on the sequence, scores each
        /// with ScoreMain, and returns the matches array from the highest-scoring placement.
        /// </summary>
        private static double[] CalcMatches(SearchEngineParams sp, Tolerance tolerance, string sequence, MsLib.Mol.Modification[] fixedMods, MsLib.Mol.Modification[] variableMods, int[] modCount,
            double[] specMasses, float[] specIntensities, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, int charge, FragmentationType fragType,
            Dictionary<char, double>[] lmodShifts, Cache<MassListKey, MassListValue> massListCache, double mass, int ncleave, bool consecutiveCleave, double[] fixedMasses, char[] fixedMassesAas,
            MsLib.Mol.Modification fixedNtermMod, MsLib.Mol.Modification fixedCtermMod)
        {
            int[] specTopxInds = AndromedaScore.CalcSpecTopx(specMasses, specIntensities, sp.TopxWindow);
            double dalton;
            bool unitPpm = tolerance.Unit == Unit.Ppm;
            bool[] binCache = AndromedaScore.CalcBins(out dalton, specMasses, tolerance.Value, unitPpm);
            // Fixed modifications are applied once to a separate state that every
            // variable-modification variant reuses.
            PeptideModificationState fixedModState = new(sequence.Length);
            fixedModState.ApplyFixedModifications(fixedMods, sequence, false, false);
            bool warn;
            var hasNl = AndromedaScore.HasNeutralLosses(variableMods, modCount);
            var modPepvars = AndromedaScore.ApplyVariableModificationsFixedNumbers(sequence, variableMods, modCount, out warn, sp.MaxCombinations);
            // Starting at double.MinValue lets the first finite score win. If no variant is
            // produced, muzs stays null.
            var maxSc = double.MinValue;
            double[] muzs = null;
            PeakAnnotation[] annotations = null;
            float[] deltaScore = null;
            float[] deltaScoreRank2 = null;
            double[] matches = null;
            int peptideLength = 0;
            float[] hyperScore = null;
            float refScore1 = 0;
            float refScore2 = 0;
            foreach (var modState in modPepvars)
            {
                var sc = AndromedaScore.ScoreMain(specMasses, specIntensities, specTopxInds, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation,
                    sequence, fixedModState, tolerance.Value, unitPpm, charge, sp.Topx, modState, fragType, sp.HigherCharges, sp.AllIonFragmentation, lmodShifts, sp.IncludeWater,
                    sp.IncludeAmmonia, sp.DependentLosses, ref annotations, ref deltaScore, ref deltaScoreRank2, ref matches, ref hyperScore, hasNl, massListCache,
                    mass, modState.CountNonlabel, ncleave, consecutiveCleave, ref peptideLength, true, AndromedaScore.Correction, ref refScore1, ref refScore2, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, dalton);
                // A strict greater-than means that on equal scores the earliest variant's matches
                // are kept.
                if (sc > maxSc)
                {
                    maxSc = sc;
                    muzs = matches;
                }
            }
            return muzs;
        }

        /// <summary>
        /// Writes i, the caller's index for this precursor, into aifParentmultipletInds for every
        /// peak reached through the linked features. A later call with another index overwrites
        /// shared entries. Then writes the merged spectrum under that index.
        /// </summary>
        internal void Process(char[] aas, PeakListLayer pl, int i, int[] aifParentmultipletInds, bool singlet, MaxQuantParams ap, RunLayer run,
            TextWriter writer, BinaryWriter writerBinary, long[] filePointers, bool useDeltaScore)
        {
            // Multiplets point to isotope clusters, and clusters point to member peak indices, so
            // two hops reach the peaks.
            foreach (int ind in Ms2Sil.Keys.SelectMany(s1 => pl.GetMultipletAif(s1.Index).IsotopeClusterIndices.Select(i1 => new { s1, i1 })).SelectMany(a => pl.GetIsotopeClusterAif(a.i1).Members).Select(p => p))
                aifParentmultipletInds[ind] = i;
            foreach (int ind in Ms2Iso.Keys.SelectMany(i1 => pl.GetIsotopeClusterAif(i1.Index).Members))
                aifParentmultipletInds[ind] = i;
            // Single peaks carry their peak index directly.
            foreach (var o in Ms2Peak.Keys)
                aifParentmultipletInds[o.Index] = i;
            AifSpectrum spectrum = GetSpectrum(aas, ap, singlet);
            Write(aas, run, writer, writerBinary, filePointers, i, spectrum);
        }

        /// <summary>
        /// Writes one text peak-list block and one binary record. filePointers[i] stores where the
        /// binary record starts, so it can be found later by index.
        /// </summary>
        private void Write(IList<char> aas, RunLayer run, TextWriter writer, BinaryWriter writerBinary, IList<long> filePointers, int i, AifSpectrum s)
        {
            string[] aacountss = new string[Aacounts.Length];
            // For example, aas ['K','R'] with Aacounts [2,1] gives "K2;R1". aas needs at least
            // Aacounts.Length entries.
            for (int j = 0; j < aacountss.Length; j++)
                aacountss[j] = aas[j].ToString() + Aacounts[j];
            string aacounts = StringUtils.Concat(";", aacountss);
            // Converts the neutral mass to m/z for the given charge. For example, Mass 2000 at
            // charge 2 gives 1000 plus MolUtil.MassProton.
            double mz = Mass / Charge + MolUtil.MassProton;
            string title = "RawFile: " + run.RawFileName + " Index: " + i + " _multi_";
            WriteBlockAif(writer, mz, Charge, title, s, aacounts, 0);
            filePointers[i] = writerBinary.BaseStream.Position;
            // Each record is the peak count followed by six fields per peak, in this order; a
            // reader must use the same order.
            writerBinary.Write(s.Count);
            for (int j = 0; j < s.Count; j++)
            {
                writerBinary.Write(s.GetMass(j));
                writerBinary.Write(s.GetIntensity(j));
                writerBinary.Write(s.GetMultipletState(j));
                writerBinary.Write(s.GetWeight(j));
                // BinaryWriter.Write(string) throws on null, so peaks without amino-acid counts
                // are written as an empty string.
                writerBinary.Write(s.GetAacounts(j) ?? "");
                writerBinary.Write(s.GetCorrelation(j));
            }
        }

        /// <summary>
        /// Merges all linked features into parallel lists and sorts them by mass. It then drops
        /// redundant peaks within aifMsmsTol and keeps the top peaks per TopX(ap.aifTopx, 100).
        /// </summary>
        internal AifSpectrum GetSpectrum(char[] aas, MaxQuantParams ap, bool singlet)
        {
            List<double> massList = new();
            List<float> intensityList = new();
            List<int> multipletStateList = new();
            List<int> weightList = new();
            List<string> aacountsList = new();
            List<float> correlationList = new();
            List<bool> hasSilList = new();
            List<int> nscansList = new();

            foreach (var ms2Sil in Ms2Sil.Keys)
            {
                // In singlet mode each multiplet adds only its first m/z and intensity, with state
                // -1 and no amino-acid counts.
                if (singlet)
                {
                    massList.Add(ms2Sil.Mz[0]);
                    intensityList.Add(ms2Sil.Intensities[0]);
                    weightList.Add(ap.aifIsoWeight);
                    multipletStateList.Add(-1);
                    aacountsList.Add(null);
                    correlationList.Add(Ms2Sil[ms2Sil]);
                    hasSilList.Add(true);
                    nscansList.Add(ms2Sil.Nscans);
                }
                else
                {
                    // Otherwise every member m/z of the multiplet is added, with its position j as
                    // multiplet state and one shared amino-acid count string such as "K2;R1".
                    int[] aacounts = ms2Sil.AaCounts;
                    double[] mzs = ms2Sil.Mz;
                    float[] intensities = ms2Sil.Intensities;
                    string[] aacountss = new string[aacounts.Length];
                    for (int j = 0; j < aacountss.Length; j++)
                        aacountss[j] = aas[j].ToString() + aacounts[j];
                    string aacountst = StringUtils.Concat(";", aacountss);
                    for (int j = 0; j < mzs.Length; j++)
                    {
                        massList.Add(mzs[j]);
                        intensityList.Add(intensities[j]);
                        weightList.Add(ap.aifSilWeight);
                        multipletStateList.Add(j);
                        aacountsList.Add(aacountst);
                        correlationList.Add(Ms2Sil[ms2Sil]);
                        hasSilList.Add(true);
                        nscansList.Add(ms2Sil.Nscans);
                    }
                }
            }
            foreach (var isoPeak in Ms2Iso.Keys)
            {
                massList.Add(isoPeak.Mz);
                intensityList.Add(isoPeak.Intensity);
                weightList.Add(ap.aifIsoWeight);
                multipletStateList.Add(-1);
                aacountsList.Add(null);
                correlationList.Add(Ms2Iso[isoPeak]);
                hasSilList.Add(true);
                nscansList.Add(isoPeak.Nscans);
            }
            foreach (var isoPeak in Ms2Peak.Keys)
            {
                massList.Add(isoPeak.Mz);
                intensityList.Add(isoPeak.Intensity);
                // Single peaks get a fixed weight of 1, while multiplets and isotope peaks get
                // their configured weights.
                weightList.Add(1);
                multipletStateList.Add(-1);
                aacountsList.Add(null);
                correlationList.Add(Ms2Peak[isoPeak]);
                // This list is passed to the spectrum as isCharge1. It is true for multiplet and
                // isotope entries and false for single peaks.
                hasSilList.Add(false);
                nscansList.Add(isoPeak.Nscans);
            }

            double[] masses = massList.ToArray();
            // One permutation reorders all eight lists, so entry k of every array still describes
            // the same peak after sorting.
            int[] inds = ArrayUtils.Order(masses);
            AifSpectrum spectrum = new AifSpectrum(
                masses: ArrayUtils.SubArray(masses, inds),
                intensities: ArrayUtils.SubArray(intensityList.ToArray(), inds),
                multipletState: ArrayUtils.SubArray(multipletStateList.ToArray(), inds),
                weight: ArrayUtils.SubArray(weightList.ToArray(), inds),
                aacounts: ArrayUtils.SubArray(aacountsList.ToArray(), inds),
                corr: ArrayUtils.SubArray(correlationList.ToArray(), inds),
                isCharge1: ArrayUtils.SubArray(hasSilList.ToArray(), inds),
                fragLengths: ArrayUtils.SubArray(nscansList.ToArray(), inds));
            spectrum.RemoveRedundancies(ap.aifMsmsTol);
            spectrum = spectrum.TopX(ap.aifTopx, 100);
            return spectrum;
        }

        /// <summary>
        /// Total number of linked features of all three kinds. It counts features, not spectrum
        /// peaks; a non-singlet multiplet adds several peaks.
        /// </summary>
        internal int Count => Ms2Sil.Count + Ms2Iso.Count + Ms2Peak.Count;
        /// <summary>
        /// Same conversion as in Write: neutral Mass divided by Charge plus MolUtil.MassProton.
        /// </summary>
        internal double Mz => Mass / Charge + MolUtil.MassProton;

        /// <summary>
        /// Dictionary.Add throws if the same multiplet is added twice.
        /// </summary>
        internal void Add(AifMs2Multi ms2Sil1, float corr) => Ms2Sil.Add(ms2Sil1, corr);

        /// <summary>
        /// Dictionary.Add throws if the same isotope peak is added twice.
        /// </summary>
        internal void AddIso(AifMs2IsoPeak ms2Iso1, float corr) => Ms2Iso.Add(ms2Iso1, corr);

        /// <summary>
        /// Dictionary.Add throws if the same peak is added twice.
        /// </summary>
        internal void AddPeak(AifMs2IsoPeak ms2Peak1, float corr) => Ms2Peak.Add(ms2Peak1, corr);

        /// <summary>
        /// Depends on mpep from CalcScore. In the first phase, every feature whose mass matches
        /// none of the best peptide's fragment m/z values is unlinked on both sides: the feature
        /// drops this precursor, and this precursor drops the feature. In the second phase, each
        /// feature still linked gets Remove1 with the recalc set.
        /// </summary>
        internal void Remove(HashSet<int> recalc, PeptideSet peptideSet, char[] aa, MaxQuantParams ap, bool singlet, SearchEngineParams sp,
            MsLib.Mol.Modification[][] lMods, bool hasDependentMods, Modification[][][] dependentMods, MsLib.Mol.Modification[] vmods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts, Cache<long, Peptide> peptideCache,
            Cache<MassListKey, MassListValue> massListCache, Enzyme[] enzymes, EnzymeMode enzymeMode, bool hasAddVmods, MsLib.Mol.Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods,
            double[] fixedMasses, char[] fixedMassesAas, MsLib.Mol.Modification fixedNtermMod, MsLib.Mol.Modification fixedCtermMod)
        {
            var matchedMz = GetMatchedMz(peptideSet, aa, ap, singlet, sp, lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache,
                enzymes, enzymeMode, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            Tolerance tolerance = new(sp.FragmentIonTol, sp.FragmentIonTolUnit);
            // The unmatched features are collected into an array first, so removing them from the
            // dictionary does not break enumeration.
            foreach (var ms2 in GetUnmatchedSils(matchedMz, tolerance))
            {
                AifMs2Multi previous = ms2;
                previous.Remove2(this);
                Ms2Sil.Remove(previous);
            }
            foreach (var peak in GetUnmatchedIsos(matchedMz, tolerance))
            {
                AifMs2IsoPeak previous = peak;
                previous.Remove2(this);
                Ms2Iso.Remove(previous);
            }
            foreach (var peak in GetUnmatchedPeaks(matchedMz, tolerance))
            {
                AifMs2IsoPeak previous = peak;
                previous.Remove2(this);
                Ms2Peak.Remove(previous);
            }

            // Runs only after all unmatched features are gone, so only the retained ones get
            // Remove1.
            foreach (var ms2 in Ms2Sil.Keys)
            {
                AifMs2Multi previous = ms2;
                previous.Remove1(this, recalc);
            }
            foreach (var peak in Ms2Iso.Keys)
            {
                AifMs2IsoPeak previous = peak;
                previous.Remove1(this, recalc);
            }
            foreach (var peak in Ms2Peak.Keys)
            {
                AifMs2IsoPeak previous = peak;
                previous.Remove1(this, recalc);
            }
        }

        /// <summary>
        /// Returns a materialized array rather than a lazy sequence, because the caller removes
        /// these keys from Ms2Sil while looping over the result.
        /// </summary>
        private IEnumerable<AifMs2Multi> GetUnmatchedSils(double[] matchedMz, Tolerance tolerance)
        {
            List<AifMs2Multi> unmatched = new();
            foreach (var ms2 in Ms2Sil.Keys)
            {
                if (!ms2.MassMatch(matchedMz, tolerance))
                    unmatched.Add(ms2);
            }
            return unmatched.ToArray();
        }

        /// <summary>
        /// Materialized for the same reason, since the caller removes these keys from Ms2Iso.
        /// </summary>
        private IEnumerable<AifMs2IsoPeak> GetUnmatchedIsos(double[] matchedMz, Tolerance tolerance)
        {
            List<AifMs2IsoPeak> unmatched = new();
            foreach (var ms2 in Ms2Iso.Keys)
            {
                if (!ms2.MassMatch(matchedMz, tolerance))
                    unmatched.Add(ms2);
            }
            return unmatched.ToArray();
        }

        /// <summary>
        /// Materialized for the same reason, since the caller removes these keys from Ms2Peak.
        /// </summary>
        private IEnumerable<AifMs2IsoPeak> GetUnmatchedPeaks(double[] matchedMz, Tolerance tolerance)
        {
            List<AifMs2IsoPeak> unmatched = new();
            foreach (var ms2 in Ms2Peak.Keys)
            {
                if (!ms2.MassMatch(matchedMz, tolerance))
                    unmatched.Add(ms2);
            }
            return unmatched.ToArray();
        }

        /// <summary>
        /// Dictionary.Remove returns false for a missing key and does not throw, so an unknown
        /// multiplet is simply ignored.
        /// </summary>
        internal void Remove(AifMs2Multi aifMs2Sil)
        {
            Ms2Sil.Remove(aifMs2Sil);
        }

        /// <summary>
        /// The same object type is used for isotope peaks and single peaks, so both dictionaries
        /// are checked, and the object is removed from each one that holds it.
        /// </summary>
        internal void Remove(AifMs2IsoPeak aifMs2)
        {
            if (Ms2Iso.ContainsKey(aifMs2))
                Ms2Iso.Remove(aifMs2);
            if (Ms2Peak.ContainsKey(aifMs2))
                Ms2Peak.Remove(aifMs2);
        }

        /// <summary>
        /// Disposes every linked feature, then clears the dictionaries and sets them to null. After
        /// this, Count, GetSpectrum and the Add methods fail with a NullReferenceException.
        /// </summary>
        public void Dispose()
        {
            foreach (AifMs2Multi ms2Sil in Ms2Sil.Keys)
                ms2Sil.Dispose();
            foreach (AifMs2IsoPeak ms2Iso in Ms2Iso.Keys)
                ms2Iso.Dispose();
            foreach (AifMs2IsoPeak ms2Peak in Ms2Peak.Keys)
                ms2Peak.Dispose();
            Ms2Sil.Clear();
            Ms2Sil = null;
            Ms2Iso.Clear();
            Ms2Iso = null;
            Ms2Peak.Clear();
            Ms2Peak = null;
        }

        /// <summary>
        /// Writes a text block: a start marker, then mz, charge, aacounts and header lines, then
        /// one tab-separated line per peak, then an end marker and a blank separator line. Peaks
        /// below minMass are skipped; Write passes 0, so only negative masses would be dropped.
        /// </summary>
        public static void WriteBlockAif(TextWriter writer, double mz, int ch, string title, AifSpectrum spectrum, string aacounts, double minMass)
        {
            writer.WriteLine("peaklist start");
            writer.WriteLine("mz=" + mz);
            writer.WriteLine("charge=" + ch);
            writer.WriteLine("aacounts=" + aacounts);
            writer.WriteLine("header=" + title);
            for (int j = 0; j < spectrum.Count; j++)
            {
                double mass = spectrum.GetMass(j);
                // Columns are mass rounded to 8 significant digits, intensity, weight, multiplet
                // state, correlation and amino-acid counts. A null count string concatenates as
                // empty.
                if (mass >= minMass)
                    writer.WriteLine(NumUtils.RoundSignificantDigits(mass, 8) + "\t" + spectrum.GetIntensity(j) + "\t" + spectrum.GetWeight(j) + "\t" + spectrum.GetMultipletState(j) + "\t" + spectrum.GetCorrelation(j) + "\t" + spectrum.GetAacounts(j));
            }
            writer.WriteLine("peaklist end");
            writer.WriteLine();
        }

    }
}
