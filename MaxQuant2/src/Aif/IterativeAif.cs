/*
 * Links all-ion-fragmentation (AIF) fragment features to MS1 precursor multiplets by
 * elution-profile correlation and writes the linked groups to .full.apl text and .full.aplbin
 * binary files. For each precursor, GetMs1Sil gathers three kinds of candidates: fragment
 * multiplets, isotope clusters outside any multiplet, and peaks outside any isotope cluster. These
 * go into dictionaries shared across precursors, so one fragment object can be linked to many
 * precursors. All precursors are scored first. Process then repeatedly takes the best-scoring one,
 * calls Remove on it, writes it if anything is left, drops its fragments from the shared pools and
 * rescores the precursors Remove reported. Finally the text file is re-sorted by mass, and the
 * binary path, index path and search parameters are attached to the run.
 */
using BasicLib.Data;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Features;
using MaxQuant2.Search;
using MsLib.Data;
using MsLib.Mol;
using MsLib.Search;
using Rawfiles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utils;

namespace MaxQuant2.Aif
{
    public static class IterativeAif
    {
        #region Main method
        /// <summary>
        /// Entry point. With aifSecondPass set, all work goes to TwoStepAif.TwoStep and the
        /// iterative path is skipped. Otherwise the single-pass greedy assignment runs with a scan
        /// offset of 0. In both paths a multiplicity of 1 is passed on as the singlets flag.
        /// </summary>
        public static void ProcessAifMsmsIterative(RunLayer run, bool useDeltaScore, GroupParams param, MaxQuantParams mqpar)
        {
            if (mqpar.aifSecondPass)
            {
                TwoStepAif.TwoStep(run.RawFileLayer, run, 0, param.multiplicity == 1, useDeltaScore, run.PeakListLayer, param, mqpar);
                return;
            }
            ProcessAifMsmsIterativeImpl(run.RawFileLayer, mqpar.aifCorrelation, mqpar.aifTopx, run, 0, mqpar.aifMinMass, mqpar.aifMsmsTol, param.multiplicity, useDeltaScore, run.PeakListLayer, param, mqpar);
        }
        #endregion

        #region Helpers
        private static void ProcessAifMsmsIterativeImpl(RawFileLayer rawFile, double corrThresh, int topx, RunLayer run, int scanOffset, double minMz, double msmsTol, byte multiplicity, bool useDeltaScore, PeakListLayer pl, GroupParams param, MaxQuantParams mqpar)
        {
            // sp and sp2 are built the same way but kept as separate instances. sp is passed to
            // Remove and written to the .full.apar file, while sp2 is the instance every CalcScore
            // call receives.
            SearchEngineParams sp = param.GetAifSearchEngineParams(false, mqpar);
            sp.SetForAllIonFragmentation(msmsTol, "ppm", topx);
            SearchEngineParams sp2 = param.GetAifSearchEngineParams(false, mqpar);
            sp2.SetForAllIonFragmentation(msmsTol, "ppm", topx);
            string searchFolder = mqpar.GetSearchFolder();
            var pep = new PeptideListController(searchFolder);
            ProteinSet proteinSet;
            PeptideSet peptideSet;
            ModifiedPeptideSet modPeptideSet;
            pep.GetData(out proteinSet, out peptideSet, out modPeptideSet, sp, 1, searchFolder, Utils.BuildType.externalCalculations);
            Modification[][] lMods = sp.GetLabelModifications2();
            // addLmods, hasDependentMods and both dependent-modification arrays are fixed to false
            // or null here and passed through unchanged to scoring and removal.
            bool addLmods = false;
            Modification[][][] dependentMods = null;
            bool hasDependentMods = false;
            Modification[][][] dependentModsOut = null;
            Dictionary<char, double>[] lmodShifts = sp.GetLmodShifts(lMods);
            Modification[] vmods = Modification.FromStrings(sp.VariableModifications);
            bool hasAdditionalVariableModifications = sp.HasAdditionalVariableModifications;
            Modification[] nonConfVmods = null;
            // Additional variable modifications are appended to the standard ones only when the
            // parameters report some; otherwise nonConfVmods stays null.
            if (hasAdditionalVariableModifications)
            {
                nonConfVmods = ArrayUtils.Concat(vmods, Modification.FromStrings(sp.AdditionalVariableModifications));
            }
            Modification[] fmods = Modification.FromStrings(sp.FixedModifications);
            Dictionary<char, ushort> fModsDict = Modification.ToDictionary(fmods);
            // ushort.MaxValue is the starting value of both terminal slots. Each non-internal
            // fixed modification overwrites the N- or C-terminal slot, so with two on the same
            // side the last one listed wins.
            ushort ntermMod = ushort.MaxValue, ctermMod = ushort.MaxValue;
            foreach (Modification fx in fmods.Where(fx => !fx.IsInternal))
            {
                if (fx.IsNterminal)
                {
                    ntermMod = fx.Index;
                }
                else
                {
                    ctermMod = fx.Index;
                }
            }
            char[] aa = AminoAcid.GetSingleLetters(param.GetAllAas());
            // Both caches are bounded by the SearchEngineAnalysis sizes and are shared by every
            // CalcScore and Remove call of this run.
            var peptideCache = new Cache<long, Peptide>() { MaxEntries = SearchEngineAnalysis.peptideCacheSize };
            var massListCache = new Cache<MassListKey, MassListValue>() { MaxEntries = SearchEngineAnalysis.massListCacheSize };
            float[] ms1Rts = run.Ms1Rt;
            // Maps each MS2 scan index to an MS1 scan index. Fragment profile start indices are
            // converted with it so they lie on the same scan axis as the precursor profile before
            // correlation.
            int[] ms2IndToMs1Ind = rawFile.GetMs2IndToMs1Ind(scanOffset);
            IPeakListLayer peakList = new PeakListFullScan(pl, rawFile);
            // Two views of the same peak list: full-scan data for precursors and AIF data for
            // fragments.
            IPeakListLayer peakListFrag = new PeakListAif(pl, rawFile);
            // indices
            int[] parentMultiplets = pl.GetParentMultiplets(peakList, peakListFrag, ms2IndToMs1Ind, 0.55, param.msInstrument.CentroidMatchPpm);
            // Parent indices for multiplets, isotope clusters and peaks all use the same 0.55 and
            // centroid-ppm settings. The candidate searches skip these indices with
            // Array.BinarySearch, which needs each array sorted ascending.
            int[] parentIsotopeClusters = pl.GetParentIsotopeClusters(peakList, peakListFrag, ms2IndToMs1Ind, 0.55, param.msInstrument.CentroidMatchPpm);
            int[] parentPeaks = pl.GetParentPeaks(ms2IndToMs1Ind, 0.55, param.msInstrument.CentroidMatchPpm);
            // isotope cluster rt
            float[] isoAifRtMin = new float[pl.IsotopeClusterCountAif], isoAifRtMax = new float[pl.IsotopeClusterCountAif];
            // GetIsoInds uses these per-cluster ranges for its retention-time overlap test instead
            // of the cluster's own RetentionTimeMin/Max.
            for (int i = 0; i < pl.IsotopeClusterCountAif; i++)
            {
                pl.CalcIsoFullRtMinMax(i, out isoAifRtMin[i], out isoAifRtMax[i]);
            }
            Enzyme[] enzymes = Tables.ToEnzymes(sp.Enzymes);
            var enzymeMode = sp.EnzymeModeEnum;
            Dictionary<char, double> fixedConfMasses = Modification.GetConflictingModMasses(sp.FixedModifications);
            char[] fixedConfMassesAas = fixedConfMasses.Keys.ToArray();
            // Sorting the keys makes fixedConfMassesAas and fixedConfMassesVals parallel arrays
            // ordered by residue letter. For example, keys {'M','C'} become ['C','M'], with the
            // matching masses at positions 0 and 1.
            Array.Sort(fixedConfMassesAas);
            double[] fixedConfMassesVals = new double[fixedConfMassesAas.Length];
            for (int i = 0; i < fixedConfMassesVals.Length; i++)
            {
                fixedConfMassesVals[i] = fixedConfMasses[fixedConfMassesAas[i]];
            }
            Modification nonAaFmodN = null, nonAaFmodC = null;
            Modification.GetTerminalModifications(sp.FixedModifications, ref nonAaFmodN, ref nonAaFmodC);
            // Four output paths: .full.apl text, .full.apar parameters, .full.aplbin binary, and
            // .full.aplind, which is only handed to MsmsDataAif.
            string path = pl.basePath + ".full.apl";
            string path2 = pl.basePath + ".full.apar";
            string path3 = pl.basePath + ".full.aplbin";
            string path4 = pl.basePath + ".full.aplind";
            StreamWriter writer = new StreamWriter(path);
            BinaryWriter writerBinary = FileUtils.GetBinaryWriter(path3);
            // filePointers holds one slot per MS1 multiplet. parentMultipletInds holds one slot
            // per AIF peak, starts at -1 and is handed to every ms1Sil.Process call; -1 remains
            // for any peak no such call sets.
            long[] filePointers = new long[pl.MultipletCount];
            int[] parentMultipletInds = new int[pl.PeakCountAif];
            for (int i = 0; i < parentMultipletInds.Length; i++)
            {
                parentMultipletInds[i] = -1;
            }
            // Shared pools keyed by AIF feature index. GetMs1Sil creates each fragment object once
            // and links that same object to every precursor that selects it.
            Dictionary<int, AifMs1Multi> ms1Sils = new Dictionary<int, AifMs1Multi>();
            Dictionary<int, AifMs2Multi> ms2Sils = new Dictionary<int, AifMs2Multi>();
            Dictionary<int, AifMs2IsoPeak> ms2Isos = new Dictionary<int, AifMs2IsoPeak>();
            Dictionary<int, AifMs2IsoPeak> ms2Peaks = new Dictionary<int, AifMs2IsoPeak>();
            // The ms1Sils keys are the multiplet indices 0 to MultipletCount-1, which GetBestInd2
            // relies on when it reads ms1Sils[i] for each untaken i. thres is null here, so
            // candidates are filtered by corrThresh alone.
            for (int i = 0; i < pl.MultipletCount; i++)
            {
                var ms1 = GetMs1Sil(i, param.multiplicity == 1,
                    pl, peakList, peakListFrag, parentMultiplets, parentIsotopeClusters, parentPeaks, ms2IndToMs1Ind,
                    corrThresh, isoAifRtMin, isoAifRtMax, ms2Sils, ms2Isos, ms2Peaks, minMz, null, ms1Rts);
                ms1.CalcScore(proteinSet, peptideSet, modPeptideSet, aa, mqpar, multiplicity == 1, sp2, lMods, addLmods, dependentMods,
                    vmods, fModsDict, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache,
                    enzymes, enzymeMode, false, hasAdditionalVariableModifications, nonConfVmods, hasDependentMods, dependentModsOut, null,
                    fixedConfMassesVals, fixedConfMassesAas, nonAaFmodN, nonAaFmodC);
                ms1Sils.Add(i, ms1);
            }
            Process(proteinSet, peptideSet, modPeptideSet,
                pl, parentMultipletInds,
                multiplicity, run, writer, writerBinary, filePointers, aa, param, sp, sp2, lMods, addLmods, dependentMods,
                vmods, fModsDict, ntermMod, ctermMod, lmodShifts,
                peptideCache, massListCache,
                useDeltaScore, ms1Sils, ms2Sils, ms2Isos, ms2Peaks, hasAdditionalVariableModifications, nonConfVmods, hasDependentMods, dependentModsOut, mqpar,
                fixedConfMassesVals, fixedConfMassesAas, nonAaFmodN, nonAaFmodC
                );
            // Both writers are closed before the .full.apl file is sorted below, so the sort sees
            // the complete file.
            writerBinary.Close();
            writer.Close();
            pl.AifParentMultipletInds = parentMultipletInds;
            pl.WriteAifParent();
            run.MsmsDataAif = new MsmsDataAif(path3, path4, filePointers);
            sp.Write(path2);
            // Note: sorting peptides by mass is necessary to be able to use binary search within AIF feature search
            AplParser.SortByMass(path, path + "_");
            // The sorted output goes to a temporary file with a trailing underscore, which then
            // replaces the original through a delete and a move.
            File.Delete(path);
            File.Move(path + "_", path);
        }

        /// <summary>
        /// Greedy assignment loop. taken has one slot per precursor and the loop runs that many
        /// times, so each precursor is picked exactly once, highest current score first. The
        /// dictionary shrinks as precursors are handled, but taken keeps its initial length.
        /// </summary>
        private static void Process(ProteinSet proteinSet, PeptideSet peptideSet, ModifiedPeptideSet modPeptideSet, PeakListLayer pl, int[] aifParentMultipletInds,
            byte multiplicity, RunLayer run, TextWriter writer, BinaryWriter writerBinary, long[] filePointers, char[] aa,
            GroupParams param, SearchEngineParams sp, SearchEngineParams sp2,
            Modification[][] lMods, bool hasDependentMods, Modification[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts,
            Cache<long, Peptide> peptideCache, Cache<MassListKey, MassListValue> massListCache,
            bool useDeltaScore, IDictionary<int, AifMs1Multi> ms1Sils, IDictionary<int, AifMs2Multi> ms2Sils, IDictionary<int, AifMs2IsoPeak> ms2Isos, IDictionary<int, AifMs2IsoPeak> ms2Peaks,
            bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods, MaxQuantParams ap,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            var enzymes = Tables.ToEnzymes(sp.Enzymes);
            var enzymeMode = sp.EnzymeModeEnum;
            bool[] taken = new bool[ms1Sils.Count];
            for (int z = 0; z < taken.Length; z++)
            {
                // Scores change as fragments leave the pools and precursors are rescored, so the
                // best index is searched again on every iteration rather than sorting once.
                int bestInd = GetBestInd2(ms1Sils, taken, useDeltaScore);
                taken[bestInd] = true;
                var ms1Sil = ms1Sils[bestInd];
                HashSet<int> indices = new HashSet<int>();
                // Remove receives the empty indices set and may fill it with other precursor
                // indices. The precursor is written through Process only if its Count is still
                // above zero after Remove.
                if (ms1Sil.Count > 0)
                {
                    ms1Sil.Remove(indices, peptideSet, aa, ap, param.multiplicity == 1, sp, lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache,
                        enzymes, enzymeMode, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                    if (ms1Sil.Count > 0)
                    {
                        ms1Sil.Process(aa, pl, bestInd, aifParentMultipletInds, multiplicity == 1, ap, run, writer, writerBinary, filePointers, useDeltaScore);
                    }
                }
                // The chosen precursor and all its linked MS2 multiplets, isotope clusters and
                // peaks leave the shared pools before any affected precursor is rescored.
                ms1Sils.Remove(ms1Sil.Index);
                foreach (AifMs2Multi ms2 in ms1Sil.Ms2Sil.Keys)
                {
                    ms2Sils.Remove(ms2.Index);
                }
                foreach (AifMs2IsoPeak isop in ms1Sil.Ms2Iso.Keys)
                {
                    ms2Isos.Remove(isop.Index);
                }
                foreach (AifMs2IsoPeak peak in ms1Sil.Ms2Peak.Keys)
                {
                    ms2Peaks.Remove(peak.Index);
                }
                // Disposed only after its fragment links have been read for the removals above.
                ms1Sil.Dispose();
                // Only the precursors listed in indices are rescored, again with sp2. Each listed
                // index must still be a key of ms1Sils, or the dictionary indexer throws.
                foreach (int index in indices)
                {
                    ms1Sils[index].CalcScore(proteinSet, peptideSet, modPeptideSet, aa, ap, multiplicity == 1, sp2, lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache,
                        enzymes, enzymeMode, false, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, null,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                }
            }
        }
        #endregion

        #region Internals
        /// <summary>
        /// Linear scan of untaken precursors for the highest GetScore. The strict comparison sends
        /// ties to the lowest index, and a score of float.MinValue or NaN is never chosen. If
        /// nothing qualifies, -1 is returned. Example: scores [3, 7, 7] with index 0 taken return
        /// 1.
        /// </summary>
        internal static int GetBestInd2(IDictionary<int, AifMs1Multi> ms1Sils, bool[] taken, bool useDeltaScore)
        {
            int maxInd = -1;
            float maxVal = Single.MinValue;
            for (int i = 0; i < taken.Length; i++)
            {
                if (taken[i])
                {
                    continue;
                }
                float val = ms1Sils[i].GetScore(useDeltaScore);
                if (val > maxVal)
                {
                    maxVal = val;
                    maxInd = i;
                }
            }
            return maxInd;
        }
        #endregion

        #region Creation of IDs (AifMs1Multi, AifMs2Multi, AifMs2IsoPeak)
        /// <summary>
        /// Builds one precursor object and links it two ways to correlated candidates. The fragment
        /// records the precursor, and the precursor records the fragment with its correlation. A
        /// fragment object is created only if its index is not yet in the shared dictionary;
        /// otherwise the existing one is reused.
        /// </summary>
        internal static AifMs1Multi GetMs1Sil(int ms1SilInd, bool singlets,
            PeakListLayer pl, IPeakListLayer peakList, IPeakListLayer peakListFrag, int[] parentMultiplets, int[] parentIsotopeClusters, int[] parentPeaks, int[] ms2IndToMs1Ind,
            double corrThresh, float[] isoAifRtMin, float[] isoAifRtMax, IDictionary<int, AifMs2Multi> ms2Sil, IDictionary<int, AifMs2IsoPeak> ms2Iso, IDictionary<int, AifMs2IsoPeak> ms2Peak,
            double minMz, AifThresholds thres, float[] ms1Rts)
        {
            double ms1SilM = pl.GetCalibratedMultipletMass(ms1SilInd);
            double tolerance = Double.MaxValue;
            // Tolerance is matchPpm parts per million of the precursor mass. A 2000 Da multiplet
            // gets 0.002 × matchPpm Da. The Math.Min against Double.MaxValue leaves that value
            // unchanged.
            tolerance = Math.Min(tolerance, MaxQuantConstants.matchPpm * (0.000001 * ms1SilM));
            int ms1SilCharge = pl.GetMultipletCharge(ms1SilInd);
            Multiplet ms1Sil = pl.GetMultiplet(ms1SilInd);
            int[] ms1SilAaCounts = ms1Sil.AaCounts;
            float ms1Intensity = (float)ArrayUtils.Sum(ms1Sil.Intensities);
            AifMs1Multi mult = new AifMs1Multi(ms1SilM, ms1SilInd, ms1Intensity, tolerance, ms1SilCharge, ms1SilAaCounts, ms1Sil.RetentionTime);
            int ms1Profind;
            // The precursor elution profile and its start scan index; every candidate is
            // correlated against this pair.
            float[] ms1Prof = ChargePairDetection.CalcMultipletProfile(ms1Sil, out ms1Profind, pl.IsotopeClusters, peakList, pl.Intensities);
            int[][] ms2SilAaCounts;
            float[] ms2SilCorrs;
            int[] ms2SilInds = GetSilInds(peakListFrag, parentMultiplets, ms1SilCharge, ms1Sil, ms1SilAaCounts, ms1SilM, peakListFrag, ms2IndToMs1Ind, ms1Prof, ms1Profind, corrThresh, out ms2SilAaCounts, out ms2SilCorrs, minMz, thres, ms1Intensity, ms1Rts, true);
            for (int i = 0; i < ms2SilInds.Length; i++)
            {
                int ms2SilInd = ms2SilInds[i];
                if (!ms2Sil.ContainsKey(ms2SilInd))
                {
                    Multiplet ms2Sil2 = pl.GetMultipletAif(ms2SilInd);
                    // One proton is added to the calibrated fragment mass. In singlet mode that
                    // single mass is kept. Otherwise each MassDiffs entry is added to it, so 800.0
                    // with diffs [0, 8.0] gives [800.0, 808.0].
                    double ms2SilMass = pl.GetCalibratedMultipletMassAif(ms2SilInd) + MolUtil.MassProton;
                    float[] ms2Intensities = ms2Sil2.Intensities;
                    int ms2nscans = GetNscans(ms2Sil2.RetentionTimeMin, ms2Sil2.RetentionTimeMax, ms1Rts);
                    if (singlets)
                    {
                        double[] masses = new double[] { ms2SilMass };
                        ms2Sil.Add(ms2SilInd, new AifMs2Multi(masses, ms2Intensities, ms2SilInd, ms2SilAaCounts[i], ms2nscans));
                    }
                    else
                    {
                        var massDiffs = ms2Sil2.MassDiffs;
                        double[] masses = new double[massDiffs.Length];
                        for (int j = 0; j < massDiffs.Length; j++)
                        {
                            masses[j] = ms2SilMass + massDiffs[j];
                        }
                        ms2Sil.Add(ms2SilInd, new AifMs2Multi(masses, ms2Intensities, ms2SilInd, ms2SilAaCounts[i], ms2nscans));
                    }
                }
                // ms2SilCorrs[i] and ms2SilAaCounts[i] are parallel to ms2SilInds, so entry i
                // describes the same candidate.
                ms2Sil[ms2SilInd].Add(mult);
                mult.Add(ms2Sil[ms2SilInd], ms2SilCorrs[i]);
            }
            float[] ms2IsoCorrs;
            int[] ms2IsoInds = GetIsoInds(peakListFrag, parentIsotopeClusters, ms1SilCharge, ms1Sil, ms1SilM, peakListFrag, ms2IndToMs1Ind, ms1Prof, ms1Profind, corrThresh, isoAifRtMin, isoAifRtMax, out ms2IsoCorrs, minMz, thres, ms1Intensity, ms1Rts, true);
            for (int i = 0; i < ms2IsoInds.Length; i++)
            {
                int ms2IsoInd = ms2IsoInds[i];
                if (!ms2Iso.ContainsKey(ms2IsoInd))
                {
                    IsotopeCluster iso = pl.GetIsotopeClusterAif(ms2IsoInd);
                    int ms2nscans = GetNscans(iso.RetentionTimeMin, iso.RetentionTimeMax, ms1Rts);
                    // Isotope cluster mass is the AIF mass estimate plus one proton.
                    double ms2IsoMass = pl.GetMassEstimateAif(ms2IsoInd) + MolUtil.MassProton;
                    ms2Iso.Add(ms2IsoInd, new AifMs2IsoPeak(ms2IsoMass, iso.Intensity, ms2IsoInd, ms2nscans));
                }
                ms2Iso[ms2IsoInd].Add(mult);
                mult.AddIso(ms2Iso[ms2IsoInd], ms2IsoCorrs[i]);
            }
            float[] ms2PeakCorrs;
            int[] ms2PeakInds = GetPeakInds(peakListFrag, parentPeaks, ms1Sil, ms1SilM, ms2IndToMs1Ind, ms1Prof, ms1Profind, corrThresh, out ms2PeakCorrs, minMz, thres, ms1Intensity, ms1Rts, true);
            for (int i = 0; i < ms2PeakInds.Length; i++)
            {
                int ms2PeakInd = ms2PeakInds[i];
                if (!ms2Peak.ContainsKey(ms2PeakInd))
                {
                    int charge;
                    // Unclustered peaks use the m/z from GetMzAif as their mass, with no proton
                    // added; the charge output is not used.
                    double ms2PeakMass = pl.GetMzAif(ms2PeakInd, out charge);
                    float intensity = pl.IntensitiesAif[ms2PeakInd];
                    int ms2nscans = GetNscans(pl.MinTimesAif[ms2PeakInd], pl.MaxTimesAif[ms2PeakInd], ms1Rts);
                    ms2Peak.Add(ms2PeakInd, new AifMs2IsoPeak(ms2PeakMass, intensity, ms2PeakInd, ms2nscans));
                }
                ms2Peak[ms2PeakInd].Add(mult);
                mult.AddPeak(ms2Peak[ms2PeakInd], ms2PeakCorrs[i]);
            }
            return mult;
        }
        #endregion

        #region Correlation filtering
        /// <summary>
        /// Scans every fragment multiplet and keeps those compatible with precursor si. Filters, in
        /// order: parent index (when avoidParents), charge above c, no retention-time overlap, any
        /// amino-acid count above the precursor's, mass not below m, and m/z below minMz. Survivors
        /// are correlated with the precursor profile and kept by thresholds or corrThresh. The
        /// returned index, correlation and count arrays are parallel and ascending by index.
        /// </summary>
        public static int[] GetSilInds(IPeakListLayer pl, int[] parentMultiplets, int c, Multiplet si, int[] aacountsi, double m, IPeakListLayer peakListFrag, int[] ms2IndToMs1Ind, float[] pi, int mini, double corrThresh,
            out int[][] aacountsOut, out float[] corrsOut, double minMz, AifThresholds thres, float intensMs1, float[] ms1Rts, bool avoidParents)
        {
            List<int> silInds = new List<int>();
            List<float> corrs = new List<float>();
            List<int[]> aaCountsList = new List<int[]>();
            for (int j = 0; j < pl.Multiplets.Length; j++)
            {
                if (avoidParents)
                {
                    if (Array.BinarySearch(parentMultiplets, j) >= 0)
                    {
                        continue;
                    }
                }
                int j2 = pl.GetMultipletCharge(j);
                if (j2 > c)
                {
                    continue;
                }
                Multiplet sj = pl.GetMultiplet(j);
                if (sj.RetentionTimeMin > si.RetentionTimeMax || si.RetentionTimeMin > sj.RetentionTimeMax)
                {
                    continue;
                }
                int[] aacountsj = sj.AaCounts;
                bool smaller = false;
                // smaller becomes true when any residue count exceeds the precursor's. Indexing
                // runs over aacountsj.Length, so aacountsi must be at least that long.
                for (int k = 0; k < aacountsj.Length; k++)
                {
                    if (aacountsj[k] > aacountsi[k])
                    {
                        smaller = true;
                    }
                }
                if (smaller)
                {
                    continue;
                }
                double mj = pl.GetCalibratedMultipletMass(j);
                if (mj >= m)
                {
                    continue;
                }
                // Converts neutral mass to m/z at the fragment charge. For example, mj 1000 at
                // charge 2 gives 500 plus one proton, about 501.007.
                double mj2 = mj / j2 + MolUtil.MassProton;
                if (mj2 < minMz)
                {
                    continue;
                }
                int profj;
                float[] pj = ChargePairDetection.CalcMultipletProfile(sj, out profj, pl.IsotopeClusters, peakListFrag, pl.Intensities);
                // The fragment profile start index is moved from the MS2 to the MS1 scan axis
                // before correlating with pi starting at mini.
                profj = PeakListLayer.Convert(ms2IndToMs1Ind, profj);
                float corrboth = (float)LabelAssembly.Correlate(pi, mini, pj, profj);
                // With thresholds, thres.IsValid decides from four values: IntensityScore of
                // precursor and fragment, log2 of the scan count, the correlation, and log2 of
                // fragment over precursor intensity. A fragment half as intense as its precursor
                // has intensRatio -1. Without thresholds, the correlation must be strictly above
                // corrThresh.
                if (thres != null)
                {
                    float intensity = (float)ArrayUtils.Sum(sj.Intensities);
                    float score = IntensityScore(intensMs1, intensity);
                    int nscans = GetNscans(sj.RetentionTimeMin, sj.RetentionTimeMax, ms1Rts);
                    float score2 = (float)Math.Log(nscans, 2);
                    float intensRatio = (float)Math.Log(intensity / intensMs1, 2);
                    if (thres.IsValid(score, score2, corrboth, intensRatio))
                    {
                        silInds.Add(j);
                        corrs.Add(corrboth);
                        aaCountsList.Add(aacountsj);
                    }
                }
                else
                {
                    if (corrboth > corrThresh)
                    {
                        silInds.Add(j);
                        corrs.Add(corrboth);
                        aaCountsList.Add(aacountsj);
                    }
                }
            }
            aacountsOut = aaCountsList.ToArray();
            corrsOut = corrs.ToArray();
            return silInds.ToArray();
        }

        /// <summary>
        /// Same scheme for isotope clusters. Clusters belonging to a multiplet (MultipletIndex 0 or
        /// more) are skipped, and there is no amino-acid count check.
        /// </summary>
        public static int[] GetIsoInds(IPeakListLayer pl, int[] parentIsotopeClusters, int c, Multiplet si, double m, IPeakListLayer peakListFrag, int[] ms2IndToMs1Ind, float[] pi, int mini, double corrThresh,
            float[] isoFullRtMin, float[] isoFullRtMax,
            out float[] corrsOut, double minMz, AifThresholds thres, float intensMs1, float[] ms1Rts, bool avoidParents)
        {
            List<int> silInds = new List<int>();
            List<float> corrs = new List<float>();
            for (int j = 0; j < pl.IsotopeClusters.Length; j++)
            {
                if (avoidParents)
                {
                    if (Array.BinarySearch(parentIsotopeClusters, j) >= 0)
                    {
                        continue;
                    }
                }
                IsotopeCluster isoj = pl.GetIsotopeCluster(j);
                if (isoj.MultipletIndex >= 0)
                {
                    continue;
                }
                int j2 = isoj.Charge;
                if (j2 > c)
                {
                    continue;
                }

                // The overlap test uses the precomputed isoFullRtMin/Max for cluster j. The scan
                // count in the threshold branch uses the cluster's own RetentionTimeMin/Max.
                if (isoFullRtMin[j] > si.RetentionTimeMax || si.RetentionTimeMin > isoFullRtMax[j])
                {
                    continue;
                }
                double mj = pl.GetMassEstimate(j);
                if (mj >= m)
                {
                    continue;
                }
                double mj2 = mj / j2 + MolUtil.MassProton;
                if (mj2 < minMz)
                {
                    continue;
                }
                int profj;
                float[] pj = LabelAssembly.CalcIsotopeClusterProfile(isoj, out profj, peakListFrag, true);
                profj = PeakListLayer.Convert(ms2IndToMs1Ind, profj);
                float corrboth = (float)LabelAssembly.Correlate(pi, mini, pj, profj);
                if (thres != null)
                {
                    float intensity = isoj.Intensity;
                    float score = IntensityScore(intensMs1, intensity);
                    int nscans = GetNscans(isoj.RetentionTimeMin, isoj.RetentionTimeMax, ms1Rts);
                    float score2 = (float)Math.Log(nscans, 2);
                    float intensRatio = (float)Math.Log(intensity / intensMs1, 2);
                    if (thres.IsValid(score, score2, corrboth, intensRatio))
                    {
                        silInds.Add(j);
                        corrs.Add(corrboth);
                    }
                }
                else
                {
                    if (corrboth > corrThresh)
                    {
                        silInds.Add(j);
                        corrs.Add(corrboth);
                    }
                }
            }
            corrsOut = corrs.ToArray();
            return silInds.ToArray();
        }

        /// <summary>
        /// Same scheme for single peaks that belong to no isotope cluster. Cluster membership is
        /// read on first use if not loaded. There is no charge filter, and CenterMz is compared
        /// directly with both m and minMz.
        /// </summary>
        public static int[] GetPeakInds(IPeakListLayer pl, int[] parentPeaks, Multiplet si, double m, int[] ms2IndToMs1Ind, float[] pi, int mini, double corrThresh, out float[] corrsOut,
            double minMz, AifThresholds thres, float intensMs1, float[] ms1Rts, bool avoidParents)
        {
            if (pl.IsotopeClusterIndices == null)
            {
                pl.ReadIsotopeClusterIndices();
            }
            List<int> silInds = new List<int>();
            List<float> corrs = new List<float>();
            for (int j = 0; j < pl.Count; j++)
            {
                if (avoidParents)
                {
                    if (Array.BinarySearch(parentPeaks, j) >= 0)
                    {
                        continue;
                    }
                }
                if (pl.IsotopeClusterIndices[j] >= 0)
                {
                    continue;
                }
                if (pl.CenterMz[j] >= m)
                {
                    continue;
                }
                if (pl.MinTimes[j] > si.RetentionTimeMax || si.RetentionTimeMin > pl.MaxTimes[j])
                {
                    continue;
                }
                if (pl.CenterMz[j] < minMz)
                {
                    continue;
                }
                int profj;
                Peak pj = pl.GetPeak(j);
                float[] pjf = LabelAssembly.CalcPeakProfile(pj, out profj, true);
                profj = PeakListLayer.Convert(ms2IndToMs1Ind, profj);
                float corrboth = (float)LabelAssembly.Correlate(pi, mini, pjf, profj);
                if (thres != null)
                {
                    float intensity = pl.Intensities[j];
                    float score = IntensityScore(intensMs1, intensity);
                    int nscans = GetNscans(pl.MinTimes[j], pl.MaxTimes[j], ms1Rts);
                    float score2 = (float)Math.Log(nscans, 2);
                    float intensRatio = (float)Math.Log(intensity / intensMs1, 2);
                    if (thres.IsValid(score, score2, corrboth, intensRatio))
                    {
                        silInds.Add(j);
                        corrs.Add(corrboth);
                    }
                }
                else
                {
                    if (corrboth > corrThresh)
                    {
                        silInds.Add(j);
                        corrs.Add(corrboth);
                    }
                }
            }
            corrsOut = corrs.ToArray();
            return silInds.ToArray();
        }

        /// <summary>
        /// Counts MS1 scans spanned by closest-index lookup, inclusive. With rts [10, 10.5, 11,
        /// 11.5], a range of 10.4 to 11.4 maps to indices 1 and 3, giving 3. Equal ends give 1,
        /// whose log2 is 0.
        /// </summary>
        private static int GetNscans(float rtMin, float rtMax, float[] rts)
        {
            int ind1 = ArrayUtils.ClosestIndex(rts, rtMin);
            int ind2 = ArrayUtils.ClosestIndex(rts, rtMax);
            return ind2 - ind1 + 1;
        }

        /// <summary>
        /// log2 of a·b/(a+b), which is dominated by the smaller intensity. 3000 and 1500 give
        /// log2(1000), about 9.97; equal values of 1024 give 9. A zero intensity makes the inner
        /// reciprocal infinite, so the result is negative infinity.
        /// </summary>
        public static float IntensityScore(float int1, float int2)
        {
            double val1 = Math.Log(1 / (1.0 / int1 + 1.0 / int2), 2);
            return (float)val1;
        }
        #endregion
    }
}
