using System;
using System.IO;
using System.Collections.Generic;
using BasicLib.Data;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Search;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Fragment;
using Rawfiles;
using MsLib.Mol;
using MsLib.Search;
using Utils;
using System.Linq;

namespace MaxQuant2.Aif
{
    /// <summary>
    /// Class encapsulating the full AIF analyis in the MaxQuant calculation pipeline.
    /// </summary>
    public static class TwoStepAif
    {
        /// <summary>
        /// Main entry point for AIF analysis.
        /// </summary>
        /// <param name="rawFile">The raw file being processed.</param>
        /// <param name="run">The MaxQuant run.</param>
        /// <param name="scanOffset">MS/MS scan offset</param>
        /// <param name="singlet">Whether we have light-only samples in the experiment.</param>
        /// <param name="useDeltaScore">Whether to use the final search engine score or the delta score.</param>
        /// <param name="pl">Peaklist container for the run.</param>
        /// <param name="param">MaxQuant group parameters.</param>
        /// <param name="mqpar">MaxQuant parameters.</param>
        public static void TwoStep(RawFileLayer rawFile, RunLayer run, int scanOffset, bool singlet, bool useDeltaScore, 
            PeakListLayer pl, GroupParams param, MaxQuantParams mqpar)
        {
            // The same FDR drives both the learned score thresholds and, via CalculateThresholds,
            // the final acceptance; it is read once so both passes agree.
            double thresholdFdrAif = mqpar.aifThresholdFdr;

            // Read search parameters.
            SearchEngineParams sp = param.GetAifSearchEngineParams(false, mqpar);
            // Fragment tolerance here is in ppm, matching the Unit.Ppm tolerance built from the
            // same aifMsmsTol in GetMatches.
            sp.SetForAllIonFragmentation(mqpar.aifMsmsTol, "ppm", mqpar.aifTopx);

            // Peptide and protein sets.
            string searchFolder = mqpar.GetSearchFolder();
            PeptideListController vm = new PeptideListController(searchFolder);
            ProteinSet proteinSet;
            PeptideSet peptideSet;
            ModifiedPeptideSet modifiedPeptideSet;
            vm.GetData(out proteinSet, out peptideSet, out modifiedPeptideSet, sp, 1, searchFolder, BuildType.externalCalculations);

            Modification[][] lMods = sp.GetLabelModifications2();
            bool hasLmod = false;
            Modification[][][] lModsDependent = null;
            bool hasLmodDependent = false;
            Modification[][][] lModsDependent2 = null;

            // Fixed and variable modifications.
            Dictionary<char, double>[] lmodShifts = sp.GetLmodShifts(lMods);
            Modification[] vmods = Modification.FromStrings(sp.VariableModifications);
            bool hasAddVmods = sp.HasAdditionalVariableModifications;
            Modification[] allVmods = null;
            if (hasAddVmods) allVmods = ArrayUtils.Concat(vmods, Modification.FromStrings(sp.AdditionalVariableModifications));

            Modification[] fixedModsA = Modification.FromStrings(sp.FixedModifications);
            var fmods = Modification.ToDictionary(fixedModsA); // Fixed modifications dictionary.
            // ushort.MaxValue marks "no terminal fixed modification"; it stays so unless a
            // non-internal fixed modification sets it.
            UInt16 ntermMod = ushort.MaxValue;
            UInt16 ctermMod = ushort.MaxValue;
            // Every non-internal fixed modification that is not N-terminal is taken as C-terminal;
            // with several of one kind, the last one wins.
            foreach (var fx in fixedModsA.Where(fx => !fx.IsInternal))
                if (fx.IsNterminal) ntermMod = fx.Index;
                else ctermMod = fx.Index;

            // Caches
            char[] aa = AminoAcid.GetSingleLetters(param.GetAllAas());
            // Both caches are shared by all three passes, so entries filled in the first pass are
            // reused later; sizes are capped below to bound memory.
            Cache<long, Peptide> peptideCache = new Cache<long, Peptide>();
            Cache<MassListKey, MassListValue> massListCache = new Cache<MassListKey, MassListValue>();
            // Cache sizes for AIF.
            peptideCache.MaxEntries = SearchEngineAnalysis.peptideCacheSize;
            massListCache.MaxEntries = SearchEngineAnalysis.massListCacheSize;

            // Peaklist intensity and other data.
            float[] ms1Rts = run.Ms1Rt;
            int[] ms2IndToMs1Ind = rawFile.GetMs2IndToMs1Ind(scanOffset);
            IPeakListLayer peakList = new PeakListFullScan(pl, rawFile);
            IPeakListLayer peakListFrag = new PeakListAif(pl, rawFile);
            // The parent lookups use the same 0.55 value and centroid ppm tolerance, so multiplet,
            // isotope cluster and peak indices stay consistent per AIF spectrum.
            int[] parentMultiplets = pl.GetParentMultiplets(peakList, peakListFrag, ms2IndToMs1Ind, 0.55, param.msInstrument.CentroidMatchPpm);
            int[] parentIsotopeClusters = pl.GetParentIsotopeClusters(peakList, peakListFrag, ms2IndToMs1Ind, 0.55, param.msInstrument.CentroidMatchPpm);
            int[] parentPeaks = pl.GetParentPeaks(ms2IndToMs1Ind, 0.55, param.msInstrument.CentroidMatchPpm);
            // Arrays are indexed by AIF isotope cluster and filled once here, then read by every
            // pass.
            float[] isoAifRtMin1 = new float[pl.IsotopeClusterCountAif];
            float[] isoAifRtMax1 = new float[pl.IsotopeClusterCountAif];
            for (int i = 0; i < pl.IsotopeClusterCountAif; i++)
                pl.CalcIsoFullRtMinMax(i, out isoAifRtMin1[i], out isoAifRtMax1[i]);

            // Parameters for search with up-to-date score. 
            Enzyme[] enzymes = Tables.ToEnzymes(sp.Enzymes);
            EnzymeMode enzymeMode = sp.EnzymeModeEnum;

            // Fixed modifications not in lower-case alphabet.
            var fixedMasses1 = Modification.GetConflictingModMasses(sp.FixedModifications);
            var fixedMassesAas1 = fixedMasses1.Keys.ToArray();
            Array.Sort(fixedMassesAas1);
            double[] fixedMasses = new double[fixedMassesAas1.Length];
            for (int i = 0; i < fixedMasses.Length; i++)
                fixedMasses[i] = fixedMasses1[fixedMassesAas1[i]];
            Modification fixedNtermMod = null, fixedCtermMod = null;
            Modification.GetTerminalModifications(sp.FixedModifications, ref fixedNtermMod, ref fixedCtermMod);

            // First AIF loop to get score thresholds.
            AifSequenceInfo seqinfo = CollectIdentifications(
                aa, sp, proteinSet, peptideSet, modifiedPeptideSet, mqpar.aifCorrelationFirstPass, mqpar.aifMinMass,
                singlet, useDeltaScore, pl, mqpar,
                lMods, hasLmod, lModsDependent, vmods, fmods, sp, ntermMod, ctermMod, lmodShifts,
                peakList, peakListFrag, parentMultiplets, parentIsotopeClusters, parentPeaks,
                ms2IndToMs1Ind, isoAifRtMin1, isoAifRtMax1, ms1Rts, peptideCache, massListCache,
                enzymes, enzymeMode, hasAddVmods, allVmods, hasLmodDependent, lModsDependent2, fixedMasses, fixedMassesAas1, fixedNtermMod, fixedCtermMod);

            // Second AIF loop to calibrate retention time and to calculate the thresholds.
            AifInfo info = CalcInfo(seqinfo, singlet, pl, peakList, peakListFrag, parentMultiplets, parentIsotopeClusters, parentPeaks, ms2IndToMs1Ind, mqpar.aifCorrelation,
                isoAifRtMin1, isoAifRtMax1, mqpar.aifMinMass, ms1Rts, aa, mqpar, fmods, sp,
                fixedMasses, fixedMassesAas1, fixedNtermMod, fixedCtermMod);
            // Thresholds are learned only from first-pass identifications, so Process must run
            // after this line.
            AifThresholds thres = info.CalculateThresholds(thresholdFdrAif);

            // Actual ID of AIF spectra.
            Process(aa, sp, proteinSet, peptideSet, modifiedPeptideSet, mqpar.aifCorrelation, run, mqpar.aifMinMass, 
                singlet, useDeltaScore, pl, mqpar, thres, lMods, hasLmod, lModsDependent, vmods, (IDictionary<char, UInt16>)fmods, sp, ntermMod, ctermMod, lmodShifts,
                peakList, peakListFrag, parentMultiplets, parentIsotopeClusters, parentPeaks,
                ms2IndToMs1Ind, isoAifRtMin1, isoAifRtMax1, ms1Rts, peptideCache, massListCache, 
                enzymes, enzymeMode, hasAddVmods, allVmods, hasLmodDependent, lModsDependent2, fixedMasses, fixedMassesAas1, fixedNtermMod, fixedCtermMod);
        }

        /// <summary>
        /// Collect data to be able to perform calibration of the retention time, and also calculate the spectral match thresholds.
        /// </summary>
        /// <param name="seqinfo">IDs of all AIF spectra.</param>
        /// <param name="singlet">Whether there are light-only samples in the experiment.</param>
        /// <param name="pl">Peaklist container for the run.</param>
        /// <param name="peakList">Full-scan peaklist.</param>
        /// <param name="peakListFrag">AIF spectrum peaklist.</param>
        /// <param name="parentMultiplets">Parent multiplet indices of all AIF spectra found in the MS1 peaklist.</param>
        /// <param name="parentIsotopeClusters">Parent isotope cluster indices, also used for missed monoisotopic peaks.</param>
        /// <param name="parentPeaks">Parent peak indices, used for charge assignment.</param>
        /// <param name="ms2IndToMs1Ind">Offset translation between MS/MS scans and MS scans.</param>
        /// <param name="corrThresh">For a match, correlation between MS1 profile and predicted MS/MS</param>
        /// <param name="isoAifRtMin">Minimal retention times of the AIF isotope patterns.</param>
        /// <param name="isoAifRtMax">Maximal retention times of the AIF isotope patterns.</param>
        /// <param name="minMz">Minimum m/z for the MS/MS spectrum to cover.</param>
        /// <param name="ms1Rts">MS1 retention times.</param>
        /// <param name="aa">Amino acid letters.</param>
        /// <param name="ap">MaxQuantParams instance.</param>
        /// <param name="fmods">Fixed modifications.</param>
        /// <param name="sp">Search engine parameters.</param>
        /// <param name="fixedMasses"></param>
        /// <param name="fixedMassesAas"></param>
        /// <param name="fixedNtermMod"></param>
        /// <param name="fixedCtermMod"></param>
        static AifInfo CalcInfo(AifSequenceInfo seqinfo, bool singlet, 
            PeakListLayer pl, IPeakListLayer peakList, IPeakListLayer peakListFrag, int[] parentMultiplets, int[] parentIsotopeClusters, int[] parentPeaks, int[] ms2IndToMs1Ind, double corrThresh, 
            float[] isoAifRtMin, float[] isoAifRtMax, double minMz, float[] ms1Rts, char[] aa, MaxQuantParams ap, IDictionary<char, UInt16> fmods, SearchEngineParams sp,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // Containers for the MS2 data of the AIF spectra.
            Dictionary<int, AifMs2Multi> ms2Sils = new Dictionary<int, AifMs2Multi>();
            Dictionary<int, AifMs2IsoPeak> ms2Isos = new Dictionary<int, AifMs2IsoPeak>();
            Dictionary<int, AifMs2IsoPeak> ms2Peaks = new Dictionary<int, AifMs2IsoPeak>();
            AifInfo info = new AifInfo();
            var rtinfo = new RtPredictDataCollector(sp.VariableModifications);
            // seqinfo has one slot per multiplet; unaccepted slots hold a null sequence and are
            // skipped.
            for (int i = 0; i < seqinfo.Count; i++)
            {
                string seq = seqinfo.Sequences[i];
                if (seq == null) continue;
                PeptideModificationState varMods = seqinfo.Mods[i];
                AifMs1Multi ms1Sil = IterativeAif.GetMs1Sil(i, singlet, pl, peakList, peakListFrag, parentMultiplets, parentIsotopeClusters, parentPeaks, ms2IndToMs1Ind, corrThresh,
                    isoAifRtMin, isoAifRtMax, ms2Sils, ms2Isos, ms2Peaks, minMz, null, ms1Rts);

                // Retention times of confident IDs feed the retention-time prediction used in the
                // final pass.
                rtinfo.Add(seq, varMods, ms1Sil.RetentionTime);

                AifSpectrum sil = ms1Sil.GetSpectrum(aa, ap, singlet);
                // Restrict the spectrum to the peaks selected by the theoretical fragment comparison.
                int[] matches = GetMatches(fmods, seq, sp, varMods, ms1Sil.Charge, ap, sil.Masses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                sil = sil.Extract(matches);
                info.Add(sil.Intensities, sil.Corrs, sil.FragmentLengths, ms1Sil.Intensity);
            }
            info.AddRtPrediction(rtinfo);
            return info;
        }

        /// <summary>
        /// Return the indices of spectrum masses that do not match a theoretical fragment mass within the tolerance.
        /// </summary>
        /// <param name="fmods">Fixed modifications dictionary.</param>
        /// <param name="sequence"></param>
        /// <param name="sp"></param>
        /// <param name="varMods"></param>
        /// <param name="charge"></param>
        /// <param name="ap"></param>
        /// <param name="specMasses"></param>
        /// <param name="fixedMasses"></param>
        /// <param name="fixedMassesAas"></param>
        /// <param name="fixedNtermMod"></param>
        /// <param name="fixedCtermMod"></param>
        private static int[] GetMatches(IDictionary<char, ushort> fmods, string sequence, SearchEngineParams sp, PeptideModificationState varMods,
            int charge, MaxQuantParams ap, IList<double> specMasses,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            FragmentationType frag = FragmentationType.FromName(sp.FragType);
            Tolerance tol = new Tolerance(ap.aifMsmsTol, Unit.Ppm);
            PeakAnnotation[] annotations;
            int[] mods;
            PeptideModificationState mods1 = PeptideModificationState.FillFixedModifications(sequence, fmods);
            double[] masses = frag.GetQueryMasses(sequence, mods1, varMods, charge, out annotations, out mods,
                        true, true, true, true, true, true,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            // ClosestIndex needs ascending masses, so the sort must stay before the loop.
            Array.Sort(masses);
            List<int> res = new List<int>();
            for (int i = 0; i < specMasses.Count; i++)
            {
                // An empty theoretical list would make masses[ind] fail; the sequence is assumed
                // to yield at least one fragment.
                int ind = ArrayUtils.ClosestIndex(masses, specMasses[i]);
                // A peak is kept when even its nearest theoretical mass is outside the ppm
                // tolerance, e.g. at 10 ppm a 500.000 peak against 500.006 (12 ppm) is kept.
                if (!tol.Matches(specMasses[i], masses[ind])) res.Add(i);
            }
            return res.ToArray();
        }

        /// <summary>
        /// First AIF loop for ID of spectra.
        /// </summary>
        private static AifSequenceInfo CollectIdentifications(
            char[] aa, SearchEngineParams sp, ProteinSet proteinSet, PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet, double corrThresh, double minMz, 
            bool singlet, bool useDeltaScore, PeakListLayer pl, MaxQuantParams ap,
            Modification[][] lMods, bool hasDependentMods, Modification[][][] dependentMods, Modification[] vmods, IDictionary<char, UInt16> fmods, SearchEngineParams sp2, ushort ntermMod, ushort ctermMod,
            Dictionary<char, double>[] lmodShifts,
            IPeakListLayer peakList, IPeakListLayer peakListFrag, int[] parentMultiplets, int[] parentIsotopeClusters, int[] parentPeaks,
            int[] ms2IndToMs1Ind, float[] isoAifRtMin, float[] isoAifRtMax, float[] ms1Rts, Cache<long, Peptide> peptideCache, Cache<MassListKey, MassListValue> massListCache,
            Enzyme[] enzymes, EnzymeMode enzymeMode, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // Minimal amount of data needed matching the AIF parent peptide and for score calculation.
            Dictionary<int, AifMs1Multi> ms1Sils = new Dictionary<int, AifMs1Multi>();
            Dictionary<int, AifMs2Multi> ms2Sils = new Dictionary<int, AifMs2Multi>();
            Dictionary<int, AifMs2IsoPeak> ms2Isos = new Dictionary<int, AifMs2IsoPeak>();
            Dictionary<int, AifMs2IsoPeak> ms2Peaks = new Dictionary<int, AifMs2IsoPeak>();

            // Get all AIF spectra.
            for (int i = 0; i < pl.MultipletCount; i++)
            {
                // Passing null thresholds scores every spectrum without the learned cutoffs, since
                // those do not exist yet.
                AifMs1Multi ms1Sil = IterativeAif.GetMs1Sil(i, singlet, pl, peakList, peakListFrag, parentMultiplets, parentIsotopeClusters, parentPeaks, ms2IndToMs1Ind, corrThresh,
                    isoAifRtMin, isoAifRtMax, ms2Sils, ms2Isos, ms2Peaks, minMz, null, ms1Rts);
                ms1Sil.CalcScore(proteinSet, peptideSet, modifiedPeptideSet, aa, ap, singlet, sp2, lMods, hasDependentMods, dependentMods,
                    vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache, enzymes, enzymeMode, true, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, null,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                // Keys are multiplet indices, later used as ms1Sil.Index when removing entries.
                ms1Sils.Add(i, ms1Sil);
            }

            return CollectInfo(proteinSet, peptideSet, modifiedPeptideSet, singlet, aa, ap, sp, sp2, lMods, hasDependentMods, dependentMods, vmods, fmods, 
                ntermMod, ctermMod, lmodShifts,
                peptideCache, massListCache, useDeltaScore, ms1Sils, ms2Sils, ms2Isos, ms2Peaks, enzymes, enzymeMode, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods);
        }

        private static AifSequenceInfo CollectInfo(ProteinSet proteinSet, PeptideSet peptideSet, ModifiedPeptideSet modPeptideSet, bool singlet,
            char[] aa, MaxQuantParams ap, SearchEngineParams sp, SearchEngineParams sp2, Modification[][] lMods, bool hasDependentMods, Modification[][][] dependentMods, Modification[] vmods, 
            IDictionary<char, UInt16> fmods, UInt16 ntermMod, UInt16 ctermMod, Dictionary<char, double>[] lmodShifts,
            Cache<long, Peptide> peptideCache, Cache<MassListKey, MassListValue> massListCache, bool useDeltaScore,
            IDictionary<int, AifMs1Multi> ms1Sils, IDictionary<int, AifMs2Multi> ms2Sils, IDictionary<int, AifMs2IsoPeak> ms2Isos, IDictionary<int, AifMs2IsoPeak> ms2Peaks,
            Enzyme[] enzymes, EnzymeMode enzymeMode, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods)
        {
            // Fixed modifications not in lower-case alphabet.
            var fixedMasses1 = Modification.GetConflictingModMasses(sp.FixedModifications);
            var fixedMassesAas1 = fixedMasses1.Keys.ToArray();
            Array.Sort(fixedMassesAas1);
            double[] fixedMasses = new double[fixedMassesAas1.Length];
            for (int i = 0; i < fixedMasses.Length; i++)
                fixedMasses[i] = fixedMasses1[fixedMassesAas1[i]];
            Modification fixedNtermMod = null, fixedCtermMod = null;
            Modification.GetTerminalModifications(sp.FixedModifications, ref fixedNtermMod, ref fixedCtermMod);

            // Collect the accepted AIF spectra.
            var seqinfo = new AifSequenceInfo(ms1Sils.Count);
            // Store which spectra were accepted so far (sorted by score).
            bool[] accepted = new bool[ms1Sils.Count];
            int nnotRev = 0; // Counter for non-reverse matches.
            int nrev = 0; // Counter for reverse matches.
            // Each iteration consumes one spectrum, so the loop runs at most once per starting
            // entry; GetBestInd2 skips those already accepted.
            for (int j = 0; j < accepted.Length; j++)
            {
                // Match one AIF spectrum.
                int ind = IterativeAif.GetBestInd2(ms1Sils, accepted, useDeltaScore);
                accepted[ind] = true;
                AifMs1Multi ms1Sil = ms1Sils[ind];

                // Match the same AIF spectrum with improved scoring; the best remaining spectrum is taken first.
                var found1 = new HashSet<int>();
                if (ms1Sil.Count > 0)
                {
                    // Match the AIF spectrum.
                    ms1Sil.Remove(found1, peptideSet, aa, ap, singlet, sp, lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts,
                        peptideCache, massListCache, enzymes, enzymeMode, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas1,
                        fixedNtermMod, fixedCtermMod);

                    // Check whether the match worked out.
                    if (ms1Sil.Count > 0)
                    {
                        // Reverse hits are counted before the stop test, so the reverse hit that
                        // crosses the limit is itself never added.
                        if (ms1Sil.IsReverse) nrev++; else nnotRev++;

                        // Stop when reverse matches exceed one percent of the non-reverse matches.
                        if (nrev * 100 > nnotRev) break;

                        // The idenfied AIF spectrum is accepted for further processing unless it is a reverse match.
                        if (!ms1Sil.IsReverse) seqinfo.Add(ms1Sil.Index, ms1Sil.Sequence, ms1Sil.Modifications);
                    }
                }

                // Remove the AIF spectrum from the pool of all spectra.
                ms1Sils.Remove(ms1Sil.Index);
                // Fragment entries claimed by this spectrum are dropped from the shared pools so
                // no later spectrum can reuse them.
                foreach (var sil2 in ms1Sil.Ms2Sil.Keys) ms2Sils.Remove(sil2.Index);
                foreach (var sil2 in ms1Sil.Ms2Iso.Keys) ms2Isos.Remove(sil2.Index);
                foreach (var sil2 in ms1Sil.Ms2Peak.Keys) ms2Peaks.Remove(sil2.Index);
                // Unload the AIF spectrum to save memory.
                ms1Sil.Dispose();

                // Update scores of the spectra affected by the match.
                foreach (int k in found1)
                {
                    ms1Sils[k].CalcScore(proteinSet, peptideSet, modPeptideSet, aa, ap, singlet, sp2, lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts,
                        peptideCache, massListCache, enzymes, enzymeMode, true, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, null, fixedMasses, fixedMassesAas1,
                        fixedNtermMod, fixedCtermMod);
                }
            }
            return seqinfo;
        }

        /// <summary>
        /// Second AIF loop for ID of spectra and writing of output files.
        /// </summary>
        private static void Process(char[] aa, SearchEngineParams sp, ProteinSet proteinSet, PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet, 
            double corrThresh, RunLayer run, double minMz, bool singlet, bool useDeltaScore, PeakListLayer pl, MaxQuantParams ap, AifThresholds thres,
            Modification[][] lMods, bool hasDependentMods, Modification[][][] dependentMods, Modification[] vmods, IDictionary<char, UInt16> fmods, SearchEngineParams sp2, ushort ntermMod, ushort ctermMod,
            Dictionary<char, double>[] lmodShifts, IPeakListLayer peakList, IPeakListLayer peakListFrag, int[] parentMultiplets, int[] parentIsotopeClusters, int[] parentPeaks, int[] ms2IndToMs1Ind, float[] isoAifRtMin, float[] isoAifRtMax, 
            float[] ms1Rts, Cache<long, Peptide> peptideCache, Cache<MassListKey, MassListValue> massListCache, Enzyme[] enzymes, EnzymeMode enzymeMode,
                bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods, double[] fixedMasses, char[] fixedMassesAas,
                Modification fixedNtermMod, Modification fixedCtermMod)
        {
            // Names of temporary output files.
            string fileApl = pl.basePath + ".full.apl";
            string filePar = pl.basePath + ".full.apar";
            string fileBin = pl.basePath + ".full.aplbin";
            string fileApi = pl.basePath + ".full.aplind";
            StreamWriter writer = new StreamWriter(fileApl);
            BinaryWriter writerBinary = FileUtils.GetBinaryWriter(fileBin);
            // One file offset per multiplet, handed to MsmsDataAif as the index into the binary
            // peak list.
            long[] filePointers = new long[pl.MultipletCount];

            // Array for parent indices.
            int[] aifParentMultipletInds = new int[pl.PeakCountAif];
            // -1 marks AIF peaks that no accepted multiplet claims.
            for (int i = 0; i < aifParentMultipletInds.Length; i++) aifParentMultipletInds[i] = -1;

            // Get all AIF spectra
            Dictionary<int, AifMs1Multi> ms1Sils = new Dictionary<int, AifMs1Multi>();
            Dictionary<int, AifMs2Multi> ms2Sils = new Dictionary<int, AifMs2Multi>();
            Dictionary<int, AifMs2IsoPeak> ms2Isos = new Dictionary<int, AifMs2IsoPeak>();
            Dictionary<int, AifMs2IsoPeak> ms2Peaks = new Dictionary<int, AifMs2IsoPeak>();
            for (int i = 0; i < pl.MultipletCount; i++)
            {
                AifMs1Multi ms1Sil = IterativeAif.GetMs1Sil(i, singlet, pl, peakList, peakListFrag, parentMultiplets, parentIsotopeClusters, parentPeaks, ms2IndToMs1Ind, corrThresh, 
                    isoAifRtMin, isoAifRtMax, ms2Sils, ms2Isos, ms2Peaks, minMz, thres, ms1Rts);
                ms1Sil.CalcScore(proteinSet, peptideSet, modifiedPeptideSet, aa, ap, singlet, sp2, lMods, hasDependentMods, dependentMods,
                        vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache, enzymes, enzymeMode, false, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, thres.rtPredictData,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                ms1Sils.Add(i, ms1Sil);
            }

            // Write all accepted AIF spectra.
            Process(proteinSet, peptideSet, modifiedPeptideSet, pl, aifParentMultipletInds, singlet, run, writer, writerBinary, filePointers, aa, ap, sp, sp2,
                lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache,
                useDeltaScore, ms1Sils, ms2Sils, ms2Isos, ms2Peaks, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, thres,
                fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
            // Writers must be closed before the file is sorted and moved, or data may still be
            // buffered.
            writerBinary.Close();
            writer.Close();

            // Store the parent peaklist indices of the AIF spectra.
            pl.AifParentMultipletInds = aifParentMultipletInds;
            pl.WriteAifParent();

            run.MsmsDataAif = new MsmsDataAif(fileBin, fileApi, filePointers);

            // Store the revised search engine parameters.
            sp.Write(filePar);

            // Newly processed spectra need to be sorted by their precursor mass.
            AplParser.SortByMass(fileApl, fileApl + "_");
            File.Delete(fileApl);
            File.Move(fileApl + "_", fileApl);
        }

        /// <summary>
        /// Identify the AIF spectra and write the accepted ones to the output files.
        /// </summary>
        private static void Process(ProteinSet proteinSet, PeptideSet peptideSet, ModifiedPeptideSet modPeptideSet, PeakListLayer pl, int[] aifParentMultipletInds, 
            bool singlet, RunLayer run, TextWriter writer, BinaryWriter writerBinary, long[] filePointers, char[] aa,
            MaxQuantParams ap, SearchEngineParams sp, SearchEngineParams sp2, Modification[][] lMods, bool hasDependentMods, Modification[][][] dependentMods, Modification[] vmods, 
            IDictionary<char, UInt16> fmods, UInt16 ntermMod, UInt16 ctermMod, Dictionary<char, double>[] lmodShifts,
            Cache<long, Peptide> peptideCache, Cache<MassListKey, MassListValue> massListCache, bool useDeltaScore,
            IDictionary<int, AifMs1Multi> ms1Sils, IDictionary<int, AifMs2Multi> ms2Sils, 
            IDictionary<int, AifMs2IsoPeak> ms2Isos, IDictionary<int, AifMs2IsoPeak> ms2Peaks, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification[][][] allDependentMods, 
            AifThresholds thres, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod)
        {
            var enzymes = Tables.ToEnzymes(sp.Enzymes);
            EnzymeMode enzymeMode = sp.EnzymeModeEnum;
            bool[] accepted = new bool[ms1Sils.Count];
            // Same greedy best-first order as CollectInfo, but with no reverse-rate stop;
            // acceptance relies on the thresholds instead.
            for (int j = 0; j < accepted.Length; j++)
            {
                int ind = IterativeAif.GetBestInd2(ms1Sils, accepted, useDeltaScore);
                accepted[ind] = true;
                AifMs1Multi ms1Sil = ms1Sils[ind];
                var found1 = new HashSet<int>();
                if (ms1Sil.Count > 0)
                {
                    ms1Sil.Remove(found1, peptideSet, aa, ap, singlet, sp, lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts,
                        peptideCache, massListCache, enzymes, enzymeMode, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas,
                        fixedNtermMod, fixedCtermMod);
                    if (ms1Sil.Count > 0)
                    {
                        // ind is the multiplet index and is recorded as parent of this spectrum's
                        // AIF peaks.
                        ms1Sil.Process(aa, pl, ind, aifParentMultipletInds, singlet, ap, run, writer, writerBinary, filePointers, useDeltaScore);
                    }
                }
                ms1Sils.Remove(ms1Sil.Index);
                foreach (AifMs2Multi sil2 in ms1Sil.Ms2Sil.Keys) ms2Sils.Remove(sil2.Index);
                foreach (AifMs2IsoPeak sil2 in ms1Sil.Ms2Iso.Keys) ms2Isos.Remove(sil2.Index);
                foreach (AifMs2IsoPeak sil2 in ms1Sil.Ms2Peak.Keys) ms2Peaks.Remove(sil2.Index);
                ms1Sil.Dispose();

                // Update scores of the spectra affected by the match.
                foreach (var ind2 in found1)
                {
                    ms1Sils[ind2].CalcScore(proteinSet, peptideSet, modPeptideSet, aa, ap, singlet, sp2, lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts,
                        peptideCache, massListCache, enzymes, enzymeMode, false, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, thres.rtPredictData,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
                }
            }
        }
    }
}
