/*
 * Resolves MS/MS scans in which several precursors were fragmented together. It gathers each
 * precursor's search candidates and tries combinations of one candidate per precursor. For each
 * combination, it rescores every precursor's candidates against the shared spectrum after removing
 * peaks explained by the other precursors' chosen peptides. Combinations are "|"-joined candidate
 * indices, explored breadth-first from all zeros, and the one with the highest intensity-weighted
 * score sum wins. For the winner, each precursor's adjusted spectrum is flushed to a binary file,
 * its (scan, precursor) pair is recorded and a tab-separated line goes to Writer. Callers set
 * Scannumber, Identifications, BinaryFile and optionally Writer before Assemble, which overwrites
 * Score and Modifications on the candidate objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BasicLib.Data;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Forms.Ms2;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Fragment;
using MsLib.Mol;
using MsLib.Search;
using Utils;
using Logger = BasicLib.Util.Logger;

namespace MaxQuant2.Search
{
    public class MultiplexWorker
    {
        /// <summary>
        /// Creates the provider type registered under "regular" on first use and keeps it for later
        /// calls. Throws if no such type is registered.
        /// </summary>
        private AnnotationProvider RegularAnnotationProvider
        {
            get
            {
                if (regularProvider == null && providerTypes.ContainsKey("regular"))
                {
                    regularProvider = (AnnotationProvider)Activator.CreateInstance(providerTypes["regular"]);
                }
                if (regularProvider == null)
                {
                    throw new Exception("Could not find AnnotationProvider");
                }
                return regularProvider;
            }
        }

        /// <summary>
        /// Same lazy creation as the regular provider, but from the "expert" entry.
        /// GetAnnotationMasses uses it only when its expert flag is set.
        /// </summary>
        private AnnotationProvider ExpertAnnotationProvider
        {
            get
            {
                if (expertProvider == null && providerTypes.ContainsKey("expert"))
                {
                    expertProvider = (AnnotationProvider)Activator.CreateInstance(providerTypes["expert"]);
                }
                if (expertProvider == null)
                {
                    throw new Exception("Could not find AnnotationProvider");
                }
                return expertProvider;
            }
        }

        /// <summary>
        /// The getter is private, so the scan can only be set from outside. It must be set before
        /// Assemble.
        /// </summary>
        public int Scannumber
        {
            private get { return tv; }
            set { tv = value; }
        }

        /// <summary>
        /// Optional log sink. When it is null, Log writes nothing.
        /// </summary>
        public StreamWriter Writer
        {
            private get { return tw; }
            set { tw = value; }
        }

        /// <summary>
        /// Every source in this list is queried for each precursor by GetIdentifications, so it
        /// must be set before Assemble.
        /// </summary>
        internal IList<Identifications> Identifications
        {
            private get { return ty; }
            set { ty = value; }
        }

        /// <summary>
        /// Created on first use and reused. Assemble clears it before each precursor, so it holds
        /// at most one precursor's spectrum at a time.
        /// </summary>
        private SpecBuffer SpecBuffer
        {
            get { return specbuffer ?? (specbuffer = new SpecBuffer()); }
        }

        /// <summary>
        /// Opened from BinaryFile on first access, so BinaryFile must be set before the first
        /// flush. Changing BinaryFile afterwards has no effect.
        /// </summary>
        public BinaryWriter BinaryWriter
        {
            get { return writer ?? (writer = FileUtils.GetBinaryWriter(BinaryFile)); }
        }

        /// <summary>
        /// Fetched once per worker. Used to find the MS1 scan whose analyzer and calibration decide
        /// recalibration.
        /// </summary>
        private int[] Ms2IndToMs1Ind
        {
            get { return ms2IndToMs1Ind ?? (ms2IndToMs1Ind = run.RawFileLayer.GetMs2IndToMs1Ind(0)); }
        }

        public void Assemble()
        {
            int ms2Index = run.RawFileLayer.GetMs2IndexFromScanNumber(Scannumber);
            // A count below 2 also covers zero precursors; precursor 0 is still queried in that
            // case.
            int count = run.RawFileLayer.GetPrecursorCount(ms2Index);
            //If there is only one precursor, we don't need to do anything
            if (count < 2)
            {
                // With one precursor, the first merged candidate is logged as both the original
                // and the resolved hit. The fragment share is NaN, the combination count is 0 and
                // no spectrum is written.
                var singlePrecursorPeptides = GetIdentifications(Scannumber, 0);
                Log(0, count, GetPrecursorIntensity(ms2Index, 0, run), float.NaN,
                    (singlePrecursorPeptides != null && singlePrecursorPeptides.Count > 0) ? singlePrecursorPeptides[0] : null,
                    (singlePrecursorPeptides != null && singlePrecursorPeptides.Count > 0) ? singlePrecursorPeptides[0].Score : float.NaN,
                    (singlePrecursorPeptides != null && singlePrecursorPeptides.Count > 0) ? singlePrecursorPeptides[0] : null,
                    (singlePrecursorPeptides != null && singlePrecursorPeptides.Count > 0) ? singlePrecursorPeptides[0].Score : float.NaN,
                    (singlePrecursorPeptides != null && singlePrecursorPeptides.Count > 1) ? singlePrecursorPeptides[0].Score - singlePrecursorPeptides[1].Score : float.NaN, 0);
                return;
            }

            //Get Identification
            List<SearchEnginePeptide>[] peptides = new List<SearchEnginePeptide>[count];
            float[] intensities = new float[count];
            for (byte i = 0; i < count; i++)
            {
                intensities[i] = GetPrecursorIntensity(ms2Index, i, run);
                peptides[i] = GetIdentifications(Scannumber, i);
                if (peptides[i] != null)
                {
                    // After sorting, index 0 of each list is the starting choice for the search
                    // and the source of the reference score in scores.
                    peptides[i].Sort();
                }
            }

            //Normalize intensities
            float[] normIntensities = new float[count];
            // Each value is the precursor's share of total intensity; for example, 300 and 100
            // give 0.75 and 0.25. One NaN intensity makes the sum NaN, so every share becomes NaN,
            // and the scoring loop then adds scores unweighted.
            for (int i = 0; i < intensities.Count(); i++)
            {
                normIntensities[i] = intensities[i] / intensities.Sum();
            }

            // Centroids are read from the file only in that centroid mode. Otherwise the signal
            // type read below drives peak processing in Rescore.
            Spectrum baseSpectrum = run.RawFileLayer.GetMs2Spectrum(ms2Index, mqpar.msmsCentroidMode == MsmsCentroidMode.ReadFromFile);
            MassAnalyzerEnum massAnalyzer = run.RawFileLayer.GetMs2MassAnalyzer(ms2Index);
            IEnumerable<FragmentationType> fragmentationTypes = run.RawFileLayer.GetMs2FragmentationType(ms2Index).Select(delegate(FragmentationTypeEnum x) 
                { return FragmentationType.FromEnum(x); });
            // Only the first reported fragmentation type is used for annotation and scoring.
            FragmentationType fragmentationType = fragmentationTypes.First();
            // Stays 0 when centroids are read from the file.
            SignalType signalType = 0;
            if (!(mqpar.msmsCentroidMode == MsmsCentroidMode.ReadFromFile))
            {
                signalType = run.RawFileLayer.GetMs2SignalType(ms2Index);
            }

            FragmentSpectrumSettings settings = mqpar.GetFragmentSpectrumSettings(massAnalyzer);
            if (!topxByAnalyzer.TryGetValue(massAnalyzer, out topx))
            {
                topx = settings.Topx;
                topxByAnalyzer[massAnalyzer] = topx;
            }
            // Topx is scaled by the precursor count because the shared spectrum has to hold peaks
            // for all co-fragmented peptides; topx keeps the per-precursor value from the first
            // call for each mass analyzer so repeated calls do not keep multiplying it.
            settings.Topx = count * topx;

            //Do wee have to recalibrate?
            double[] parentMz = run.RawFileLayer.GetMs2ParentMz(ms2Index);
            // Recalibrates only when the MS1 scan mapped to this MS2 scan used the same analyzer
            // type, and then applies that MS1 scan's scan-dependent calibration.
            if (mqpar.msmsRecalibration && run.RawFileLayer.GetMs1MassAnalyzer(Ms2IndToMs1Ind[ms2Index]) == massAnalyzer)
            {
                baseSpectrum = MsmsPreparationUtil.Recalibrate(baseSpectrum, run.RawFileLayer, run.PeakListLayer,
                    Ms2IndToMs1Ind[ms2Index],
                    run.PeakListLayer.ScanDependentCalibration[Ms2IndToMs1Ind[ms2Index]]);
            }
            // Peaks are reordered by mass so that later nearest-peak lookups and binning work on a
            // mass-sorted array.
            int[] order = baseSpectrum.masses.Order();
            baseSpectrum = new Spectrum(baseSpectrum.masses.SubArray(order), baseSpectrum.intensities.SubArray(order));

            //Identify a minimal set of spectra
            IList<string> combinations = new List<string>();
            // combinations and combinationScore are parallel lists: entry k holds an evaluated
            // combination string and its weighted score.
            IList<double> combinationScore = new List<double>();
            // Records each precursor's first candidate score before any rescoring, for the log.
            // NaN marks an unidentified precursor.
            double[] scores = new double[count];
            for (int j = 0; j < scores.Length; j++)
            {
                if (peptides[j] != null)
                {
                    scores[j] = peptides[j].First().Score;
                }
                else
                {
                    scores[j] = double.NaN;
                }
            }
            int index = 0;
            Spectrum temp1 = null;
            int topcharge = 0;
            Queue<string> queue = new Queue<string>();
            // The search starts from all-zero indices, e.g. "0|0|0" for three precursors, meaning
            // the first candidate of each.
            queue.Enqueue(StringUtils.Concat("|", new int[count]));
            string first = null;
            // Breadth-first search: each evaluated combination can enqueue up to count new ones.
            // The loop ends once the queue holds nothing more, and the number of index
            // combinations is finite.
            while (queue.Count > 0)
            {
                first = queue.Dequeue();
                // Already-evaluated combinations are skipped. A new one is added at the end of the
                // body, so the body runs once per new combination.
                while (!combinations.Contains(first))
                {
                    double score = 0;
                    
                    //Rescore
                    for (byte j = 0; j < count; j++)
                    {
                        // Every precursor is rescored under the same combination. The returned
                        // string is that combination with only precursor j's index replaced by its
                        // best rescored candidate.
                        string verifyNext = Rescore(j, first, count, peptides, parentMz, baseSpectrum, ref temp1,
                            ref topcharge, massAnalyzer, fragmentationType, signalType, settings, null, out var topscore);

                        if (!queue.Contains(verifyNext))
                        {
                            queue.Enqueue(verifyNext);
                        }

                        // An unidentified precursor adds nothing to the combination's score.
                        if (topscore == null)
                        {
                            continue;
                        }

                        // Weighting by intensity share lets abundant precursors dominate. For
                        // example, rescored 80 and 40 with shares 0.75 and 0.25 sum to 70.
                        if (float.IsNaN(normIntensities[j]))
                        {
                            score += topscore.Score;
                        }
                        else
                        {
                            score += (topscore.Score * normIntensities[j]);
                        }
                    }
                    if (!combinations.Contains(first))
                    {
                        combinations.Add(first);
                        combinationScore.Add(score);
                    }
                    else
                    {
                        index = combinations.IndexOf(first);
                        if (combinationScore[index] < score)
                        {
                            combinationScore[index] = score;
                        }
                    }
                }
            }
            // With only one evaluated combination, first already holds it as the last dequeued
            // string.
            if (combinations.Count > 1)
            {
                int maxInd = ArrayUtils.MaxInd(combinationScore);
                first = combinations[maxInd];
            }
            //Precursors that are not identified
            for (byte j = 0; j < count; j++)
            {
                //Empty the buffer
                SpecBuffer.Clear();

                SearchEnginePeptide topscore;
                // When a buffer is passed, Rescore only stores the adjusted spectrum of the chosen
                // candidate and skips rescoring.
                Rescore(j, first, count, peptides, parentMz, baseSpectrum, ref temp1,
                    ref topcharge, massAnalyzer, fragmentationType, signalType, settings, SpecBuffer, out topscore);

                double second = double.NaN;
                if (peptides[j] != null)
                {
                    // The gap between the two best scores of this precursor's candidates, using
                    // scores as they stand after rescoring. It stays NaN with fewer than two
                    // candidates.
                    IList<float> scores2 = peptides[j].Select(x => x.Score).ToArray();
                    if (scores2.Count > 1)
                    {
                        order = scores2.Order();
                        SearchEnginePeptide[] pep = peptides[j].SubArray(order);
                        pep.Revert();
                        second = pep[0].Score - pep[1].Score;
                    }
                }
                // The log pairs the first candidate's pre-rescoring score with the chosen
                // candidate's current score.
                Log(j, count, intensities[j], normIntensities[j], peptides[j]?.First(), scores[j], topscore,
                    topscore?.Score ?? double.NaN, second, combinationScore.Count);
                if (peptides[j] != null)
                {
                    // Rescored values can reorder the list on sorting. Resetting precursor j's
                    // entry in first to the chosen object's new position keeps the combination
                    // pointing at the right peptides for the precursors handled next.
                    peptides[j].Sort();
                    string[] parts = first.Split('|');
                    parts[j] = peptides[j].FindIndex(x => ReferenceEquals(x, topscore)).ToString();
                    first = string.Join("|", parts);
                }

                //Write to disk
                if (this.SpecBuffer.Count > 0)
                {
                    // A (scan, precursor) pair is recorded only when a spectrum is about to be
                    // flushed, one pair per flush.
                    this.MsxPairs.Add(new PairC<int, byte>(Scannumber, j));
                    this.SpecBuffer.Flush(this.BinaryWriter, FilePointer);
                }
            }
        }

        /// <summary>
        /// Merges candidates for one scan and precursor from every identification source and drops
        /// scores of 0 or below. Returns null rather than an empty list, because callers treat null
        /// as unidentified.
        /// </summary>
        private List<SearchEnginePeptide> GetIdentifications(int scannumber, byte precursor)
        {
            var peps = new List<SearchEnginePeptide>();
            foreach (Identifications ident in this.Identifications)
            {
                var tmppep = ident.GetPeptidesByScanNumber(scannumber, precursor);
                if (tmppep != null)
                {
                    tmppep = tmppep.Where(x => x.Score > 0f).ToArray();
                    if (tmppep.Count() == 0)
                    {
                        continue;
                    }
                    peps.AddRange(tmppep);
                }
            }
            if (peps.Count == 0)
            {
                peps = null;
            }
            return peps;
        }

        //Rescore
        private string Rescore(byte precursor, string combination, int num, List<SearchEnginePeptide>[] peptides, double[] precursorMz, Spectrum spectrum, ref Spectrum temp, ref int maxcharge, MassAnalyzerEnum massAnalyzer, FragmentationType fragmentationType, SignalType signalType, FragmentSpectrumSettings settings, SpecBuffer buffer, out SearchEnginePeptide topscore)
        {
            // Parses the combination into one candidate index per precursor; for example, "2|0"
            // picks candidate 2 for precursor 0 and candidate 0 for precursor 1.
            int[] precursors = new int[num];
            string[] split = combination.Split(new []{"|"}, StringSplitOptions.None);
            for (int j = 0; j < split.Length; j++)
            {
                precursors[j] = int.Parse(split[j]);
            }
            // The candidate currently chosen for this precursor, or null if it is unidentified.
            topscore = peptides[precursor]?[precursors[precursor]] ?? null;
            // The spectrum is processed for the highest charge among all chosen candidates, so
            // deisotoping covers every co-fragmented peptide.
            int charge = 0;
            for (int j = 0; j < precursors.Length; j++)
            {
                if (peptides[j] != null)
                {
                    charge = Math.Max(charge, peptides[j][precursors[j]].Charge);
                }
            }
            if (temp == null || charge != maxcharge)
            {
                maxcharge = charge;
                // The processed spectrum is cached through the ref arguments and rebuilt only when
                // that maximum charge changes, since the raw spectrum is fixed within one Assemble
                // call. Half the fragment tolerance is used for processing.
                temp = MsmsPreparationUtil.ProcessMsmsSpectrum(gp.msInstrument, new Spectrum(spectrum.masses, spectrum.intensities), signalType, 0, settings.Deisotope, settings.Tolerance.Value / 2, settings.InPpm, maxcharge, 3);
            }
            //If this is the top peptide and the peptide was not identified
            if (peptides[precursor] == null)
            {
                // For an unidentified precursor nothing is subtracted. The buffered spectrum is
                // the processed one cut to top-X, and the combination comes back unchanged.
                if(buffer != null)
                {
                    var temp2 = temp.TopX(settings.Topx, sp.TopxWindow);
                    buffer.Add(temp2, massAnalyzer.ToString(), fragmentationType.Name);
                }
                return StringUtils.Concat("|", precursors);
            }
            else
            {
                //Adjust intensities
                var spectra = AdjustIntensities(precursor, precursors, peptides, temp, settings, massAnalyzer, fragmentationType);

                // In the final pass the chosen candidate's own adjusted spectrum is buffered.
                // charge2 holds the candidate index, not a charge.
                if (buffer != null)
                {
                    int charge2 = precursors[precursor];
                    buffer.Add(spectra[charge2], massAnalyzer.ToString(), fragmentationType.Name);
                    return StringUtils.Concat("|", precursors);
                }
                //Rescore
                for (int j = 0; j < peptides[precursor].Count; j++)
                {
                    // Each candidate is scored against the spectrum adjusted for it, which
                    // overwrites its Score and Modifications.
                    SearchEnginePeptide pepx = peptides[precursor][j];
                    //Rescore
                    ReScore(pepx, fragmentationType, settings, precursorMz[precursor], spectra[j]);
                }
                //Checking
                IList<float> tmpscores = peptides[precursor].Select(x => x.Score).ToArray();
                // The best rescored candidate becomes this precursor's index in the returned
                // combination. The other precursors keep their indices.
                precursors[precursor] = ArrayUtils.MaxInd(tmpscores);
                return StringUtils.Concat("|", precursors);
            }
        }

        /// <summary>
        /// Rebuilds the Andromeda score inputs from the peptide's sequence, charge and modification
        /// counts, scores it against the given spectrum, and writes back the modification state and
        /// score.
        /// </summary>
        private void ReScore(SearchEnginePeptide peptide, FragmentationType fragType, FragmentSpectrumSettings settings, double mass, Spectrum spectrum)
        {
            string peptideSequence = peptide.Sequence;
            int precursorCharge = peptide.Charge;
            PeptideModificationCounts pepModCount = peptide.Modifications.ProjectToCounts();
            ushort[] modTypes = pepModCount.ModificationTypes;
            Modification[] mods = new Modification[modTypes.Length];
            int[] mods2 = new int[modTypes.Length];
            // Fills parallel arrays: each modification type and how often it occurs in the
            // peptide.
            for (int i = 0; i < modTypes.Length; i++)
            {
                mods[i] = MsLib.Mol.Tables.ModificationList[modTypes[i]];
                mods2[i] = pepModCount.GetModificationCount(modTypes[i]);
            }
            int[] ionCounterI = new int[0];
            int[] ionCounterJ = new int[0];
            string[] ionCounterName = new string[0];
            bool[] ionMatches = new bool[spectrum.Count];
            float[] ionIntensities = new float[0];
            bool digestionFocus = false;
            // The cleavage count is computed only when enzymes are configured; otherwise it is 0.
            int minEnzInt = enzymes == null ? 0 : DigestionUtil.GetNcleave(enzymes, peptideSequence, ref digestionFocus);
            // Per-peak top-X ranks and mass bins are precomputed from the spectrum for the score
            // call.
            int[] topxs = AndromedaScore.CalcSpecTopx(spectrum.masses, spectrum.intensities, sp.TopxWindow);
            Cache<MassListKey, MassListValue> localMassListCache = null;
            double medianDaDiff;
            bool[] ions = AndromedaScore.CalcBins(out medianDaDiff, spectrum.masses, settings.Tolerance.Value,
                settings.Tolerance.Unit == Unit.Ppm);

            try
            {
                PeptideModificationState modState;
                float andromedaPm = (float)AndromedaScore.CalcAndromedaScore(settings.Tolerance.Value, settings.Tolerance.Unit == Unit.Ppm, settings.Topx, this.sp.TopxWindow, peptideSequence,
                    fixedModifications, mods, mods2, spectrum.masses, topxs, ionCounterI, ionCounterJ, ionCounterName, ionMatches, ionIntensities, precursorCharge,
                    out modState, fragType, settings.HigherCharges, this.sp.AllIonFragmentation, lmodShifts, settings.IncludeWater, settings.IncludeAmmonia, settings.DependentLosses,
                    this.sp.MaxCombinations, localMassListCache, mass, minEnzInt, digestionFocus, this.sp.EmpiricalCorrection, (double d, int a1, int b, bool b3) =>
                        AndromedaScore.Correction(d, a1, b, b3), new double[0], new char[0], null, null, ions, medianDaDiff);

                peptide.Modifications = modState;
                peptide.Score = andromedaPm;
            }
            catch (Exception e)
            {
                // If scoring throws, the peptide keeps its previous score and modifications and
                // only a warning is logged.
                Logger.Warn(classname, "Rerun Score because of " + e.Message);
            }
        }
        
        /// <summary>
        /// Returns one spectrum per candidate of this precursor. Each is stripped of peaks matching
        /// fragments of the other precursors' chosen peptides, unless the candidate explains those
        /// peaks too, and is then cut to top-X.
        /// </summary>
        private Spectrum[] AdjustIntensities(byte precursor, int[] precursors, List<SearchEnginePeptide>[] peptides, Spectrum temp,
            FragmentSpectrumSettings settings, MassAnalyzerEnum massAnalyzer, FragmentationType fragmentationType)
        {
            //Remove all matching peaks of other precursors
            IList<double> matchingmasses = new List<double>();
            IList<int> matchingIndices = new List<int>();
            // The chosen candidate's sequence, compared against the other precursors' choices.
            string peptide = peptides[precursor][precursors[precursor]].Sequence;
            for (int i = 0; i < precursors.Length; i++)
            {
                if (precursor == i)
                {
                    continue;
                }
                if (peptides[i] == null)
                {
                    continue;
                }
                //if the peptide is the same, don't do anything
                if (peptides[i][precursors[i]].Sequence.Equals(peptide))
                {
                    // A precursor whose chosen peptide has the same sequence is skipped, so its
                    // fragments do not erase this precursor's own evidence.
                    continue;
                }
                var ions = GetAnnotationMasses(peptides[i][precursors[i]], temp, massAnalyzer.ToString(), fragmentationType, settings, false);
                foreach (double ion in ions)
                {
                    //Find best matches in the other peptide spectrum
                    double mz2 = (double)ion;
                    // Each predicted ion claims at most one peak, the nearest one, and only if it
                    // lies within fragment tolerance. Two ions can claim the same peak index.
                    int closestIndex = ArrayUtils.ClosestIndex(temp.masses, mz2);
                    if (settings.Tolerance.Matches(temp.masses[closestIndex], mz2))
                    {
                        matchingmasses.Add(temp.masses[closestIndex]);
                        matchingIndices.Add(closestIndex);
                    }
                }
            }
            // Sorting by peak index keeps masses and indices paired and puts removal positions in
            // ascending order.
            int[] order = matchingIndices.Order();
            matchingmasses = matchingmasses.SubArray(order);
            matchingIndices = matchingIndices.SubArray(order);

            //Remove all the other masses
            Spectrum[] returnSpecs = new Spectrum[peptides[precursor].Count];
            for (int index2 = 0; index2 < peptides[precursor].Count; index2++)
            {
                returnSpecs[index2] = new Spectrum(temp.masses, temp.intensities);
                // When no peak is claimed by other precursors, each candidate gets the processed
                // spectrum with only the top-X cut applied.
                if (matchingmasses.Count > 0)
                {
                    var mz = GetAnnotationMasses(peptides[precursor][index2], temp, massAnalyzer.ToString(), fragmentationType, settings, false);
                    double[] massesOfPeptide = mz.ToArray();
                    IList<int> indicesToRemove = new List<int>();
                    for (int i2 = 0; i2 < matchingmasses.Count; i2++)
                    {
                        var matching = matchingmasses[i2];
                        // A claimed peak is kept if this candidate predicts a fragment within
                        // tolerance of it, since the peak may be shared. Otherwise it is removed;
                        // for example, a peak matched by another peptide with no fragment of this
                        // candidate nearby is dropped.
                        int closestIndex = ArrayUtils.ClosestIndex(massesOfPeptide, matching);
                        //Check
                        if (!settings.Tolerance.Matches(massesOfPeptide[closestIndex], matching))
                        {
                            indicesToRemove.Add(matchingIndices[i2]);
                        }
                    }
                    if (indicesToRemove.Count > 0)
                    {
                        returnSpecs[index2] = new Spectrum(returnSpecs[index2].masses.Remove(indicesToRemove), returnSpecs[index2].intensities.Remove(indicesToRemove));
                    }
                }
                // Top-X uses the Topx value scaled by precursor count in Assemble.
                returnSpecs[index2] = returnSpecs[index2].TopX(settings.Topx, this.sp.TopxWindow);
            }
            return returnSpecs;
        }

        /// <summary>
        /// Appends one tab-separated line with these fields: scan, precursor position and count,
        /// raw intensity and its share, charge and modification count, both modified sequences with
        /// their scores, the score gap, a decoy flag from the resolved peptide's first protein, and
        /// the number of evaluated combinations.
        /// </summary>
        private void Log(int precursor, int count, float precursorIntensity, float precursorIntensityFrag,
            SearchEnginePeptide peptide1, double score1, SearchEnginePeptide peptide2, double score2, double delta, int combinations)
        {
            if (Writer == null)
            {
                return;
            }
            IList<object> line = new List<object>
            {
                Scannumber,
                precursor,
                count,
                precursorIntensity,
                precursorIntensityFrag,
                peptide1 == null ? 0 : peptide1.Charge,
                peptide1 == null ? 0 : peptide2.Modifications.Count,
                peptide1 == null ? "" : MsUtil.GetModifiedSequence(peptide1.Sequence, peptide1.Modifications),
                score1,
                peptide2 == null ? "" : MsUtil.GetModifiedSequence(peptide2.Sequence, peptide2.Modifications),
                score2,
                delta,
                peptide2 != null && set.Get(peptide2.ProteinIndex.First()).Decoy,
                combinations
            };
            // Locking on the writer field serializes lines from workers that share one writer.
            // Flushing after each line keeps the file current.
            lock (tw)
            {
                Writer.WriteLine(StringUtils.Concat("\t", line));
                Writer.Flush();
            }
        }

        /// <summary>
        /// The outer map is shared by all instances and locked while looking up or adding an inner
        /// map. Each inner map is locked separately for reads and writes.
        /// </summary>
        private readonly static Dictionary<string, Dictionary<PeptideHit, List<double>>> typedCaches = new Dictionary<string, Dictionary<PeptideHit, List<double>>>();
        /// <summary>
        /// Fragment masses depend on peptide, charge, modifications, mass analyzer and fragmentation
        /// type, so they are cached statically per analyzer and fragmentation type across workers;
        /// the spectrum and settings of later calls do not change a cached entry.
        /// </summary>
        private List<double> GetAnnotationMasses(SearchEnginePeptide top, Spectrum spectrum, string massAnalyzer, FragmentationType fragmentation, FragmentSpectrumSettings settings, bool expert)
        {
            // The cache key carries the variable modifications and the fixed modifications filled
            // in for this sequence.
            PeptideHit pepIden = new PeptideHit(top.Sequence, top.Charge)
            {
                VarMods = top.Modifications.GetTrueModifications(),
                FixMods = PeptideModificationState.FillFixedModifications(top.Sequence, fmods)
            };
            // Builds a key such as "regular|" followed by the analyzer name, "|" and the
            // fragmentation name.
            string cacheKey = (expert ? "expert|" : "regular|") + massAnalyzer + "|" + fragmentation.Name;
            Dictionary<PeptideHit, List<double>> cache;
            lock (typedCaches)
            {
                if (!typedCaches.TryGetValue(cacheKey, out cache))
                {
                    cache = new Dictionary<PeptideHit, List<double>>();
                    typedCaches.Add(cacheKey, cache);
                }
            }
            lock (cache)
            {
                if (cache.ContainsKey(pepIden))
                {
                    return cache[pepIden];
                }
            }

            // The provider runs outside the lock, so two threads may compute the same entry. The
            // recheck before adding keeps the first one stored.
            var provider = expert ? ExpertAnnotationProvider : RegularAnnotationProvider;
            PeakAnnotation[] annotations = provider.ProvideAnnotation(pepIden, spectrum.masses, massAnalyzer, fragmentation, settings);
            var masses = annotations.Select(x => x.Mz).ToList();
            // Masses are sorted because AdjustIntensities searches this list with ClosestIndex.
            masses.Sort();

            lock (cache)
            {
                // Beyond 100000 entries the whole inner cache is dropped at once, which bounds its
                // memory.
                if (cache.Count > 100000)
                {
                    cache.Clear();
                }
                if (!cache.ContainsKey(pepIden))
                {
                    cache.Add(pepIden, masses);
                }
            }
            return masses;
        }

        /// <summary>
        /// Reads the intensity of precursor p at this MS2 index. Any exception is logged and yields
        /// NaN, which in turn makes all intensity shares NaN in Assemble.
        /// </summary>
        private static float GetPrecursorIntensity(int index, byte p, RunLayer run)
        {
            try
            {
                run.PeakListLayer.GetMs2PrecursorData(index, p, out _, out var intens, out _, out _, out _);
                return intens;
            }
            catch (Exception e)
            {
                Logger.Warn(classname, e.Message);
            }
            return float.NaN;
        }

        private const string classname = "MultiplexWorker";
        /// <summary>
        /// Maps provider keys such as "regular" and "expert" to types that are instantiated on
        /// demand.
        /// </summary>
        private readonly Dictionary<string, Type> providerTypes = AnnotationProvider.GetProviderTypes();
        private AnnotationProvider regularProvider;
        private AnnotationProvider expertProvider;
        private int topx;
        private readonly Dictionary<MassAnalyzerEnum, int> topxByAnalyzer = new Dictionary<MassAnalyzerEnum, int>();
        private SpecBuffer specbuffer;
        private int tv;
        private StreamWriter tw;
        public string BinaryFile;
        private BinaryWriter writer;
        private IList<Identifications> ty;
        private readonly MaxQuantParams mqpar;
        private readonly RunLayer run;
        public readonly IList<PairC<int, byte>> MsxPairs = new List<PairC<int, byte>>();
        /// <summary>
        /// Passed to every flush of the spectrum buffer.
        /// </summary>
        public readonly IList<long> FilePointer = new List<long>();
        private int[] ms2IndToMs1Ind;
        private readonly Dictionary<char, ushort> fmods;
        private readonly MsLib.Mol.Enzyme[] enzymes;
        private readonly Modification[] fixedModifications;
        private readonly Dictionary<char, double>[] lmodShifts;
        private readonly GroupParams gp;
        private readonly SearchEngineParams sp;
        private readonly ProteinSet set;

        /// <summary>
        /// Derives the modification, enzyme and protein settings for one raw file from the
        /// parameter set; the file index selects the parameter group.
        /// </summary>
        public MultiplexWorker(MaxQuantParams mqpar, int fileindex, RunLayer run)
        {
            this.run = run;
            this.mqpar = mqpar;
            fmods = Modification.ToDictionary(Modification.FromStrings(mqpar.fixedModifications));
            set = mqpar.GetProteinSet();

            gp = mqpar.GetGroupParamsForFile(fileindex);
            sp = gp.GetSearchEngineParams(false, mqpar);
            enzymes = sp.Enzymes.Select(Tables.ToEnzyme).ToArray();
            fixedModifications = Tables.ToModifications(sp.FixedModifications);
            // Label modification names for each label state, resolved into Modification objects
            // below.
            string[][] var = sp.LabelModifications;
            var mods = var == null ? new Modification[0][] : new Modification[var.Length][];
            int i;
            for (i = 0; i < mods.Length; i++)
            {
                mods[i] = new Modification[var[i].Length];
                for (int j = 0; j < mods[i].Length; j++)
                    mods[i][j] = Tables.Modifications[var[i][j]];
            }
            
            lmodShifts = null;
            // Per-label amino-acid mass shifts are built only for all-ion fragmentation with more
            // than one label state; otherwise null is passed to scoring. Add throws if one label
            // state lists the same amino acid twice.
            if (sp.AllIonFragmentation && mods.Length > 1)
            {
                lmodShifts = new Dictionary<char, double>[mods.Length];
                for (i = 0; i < lmodShifts.Length; i++)
                {
                    lmodShifts[i] = new Dictionary<char, double>();
                    foreach (Modification mod in mods[i])
                    {
                        for (int j = 0; j < mod.AaCount; j++)
                            lmodShifts[i].Add(mod.GetAaAt(j), mod.DeltaMass);
                    }
                }
            }
        }
    }
}
