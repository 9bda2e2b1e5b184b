/*
 * Finds MS/MS spectra that match an identified peptide with an added precursor mass difference,
 * then scores, filters and groups those matches across all raw files. FindDependentPeptides builds
 * one file's library from its own identified forward peptides plus reversed decoys, with fragment
 * masses for each label state. It matches each remaining spectrum against that library by sliding
 * the mass difference over every residue position, and writes multiplet and isotope-cluster
 * results separately. DependentCalculation then runs whole-dataset steps over every file. Each
 * step reopens a run, reads and rewrites its MultiDpi and IsoDpi results, and disposes the layer,
 * so each later step reads what the earlier ones wrote.
 */
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Features;
using MaxQuant2.Search;
using MaxQuant2.Work;
using BasicLib.Num;
using BasicLib.Util;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Fragment;
using MsLib.Mol;
using MsLib.Search;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Utils.Num;
using MsLib.Enums;

namespace MaxQuant2.Dependent {
    public static partial class DependentSearch {
        private const double massMatchTol = 0.0017;

        /// <summary>
        /// Runs the dataset-wide steps that follow the per-file FindDependentPeptides search. The
        /// mass bin and FDR level come from the parameter file.
        /// </summary>
        public static void DependentCalculation(string mqparFile, int nThreads) {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string[] rawFiles = mqpar.FilePaths;
            // The order matters. CalcPep sets the PEPs that CalcAndFilterFdr reads, and
            // ReCalculateClusterProperties comes last so that its cluster statistics only count
            // identifications that survived the FDR filter.
            IncompletePeptides(rawFiles, mqpar.dependentPeptideMassBin, mqpar);
            CalcMassHistogram(rawFiles, mqpar.dependentPeptideMassBin);
            CalcPep(rawFiles, nThreads);
            CalcAndFilterFdr(rawFiles, mqpar.dependentPeptideFdr);
            ReCalculateClusterProperties(rawFiles);
        }

        /// <summary>
        /// Pools the mass differences of every identification in both result sets of all files by
        /// cluster index. It computes a mean and a standard deviation per cluster, then writes
        /// these, a dense cluster rank, the member count and the decoy count back into each
        /// identification.
        /// </summary>
        public static void ReCalculateClusterProperties(IEnumerable<string> rawFiles) {
            Dictionary<int, MassCluster2> clusters = new Dictionary<int, MassCluster2>();
            // First pass over the files only collects data. Nothing is written until the
            // statistics over all files are known.
            foreach (string file in rawFiles) {
                RunLayer rl = new Run(file).GetPosLayer();
                DependentIdentifications dpi = rl.MultiDpi;
                int n = dpi.Count;
                for (int i = 0; i < n; i++) {
                    double dm = dpi.GetMassDifference(i);
                    bool decoy = dpi.GetDecoy(i);
                    int index = dpi.GetClusterIndex(i);
                    // A cluster index seen for the first time gets a new empty accumulator.
                    // Multiplet and isotope identifications with the same index share one cluster.
                    if (!clusters.ContainsKey(index)) clusters.Add(index, new MassCluster2());
                    clusters[index].Add(dm, decoy);
                }
                dpi = rl.IsoDpi;
                n = dpi.Count;
                for (int i = 0; i < n; i++) {
                    double dm = dpi.GetMassDifference(i);
                    bool decoy = dpi.GetDecoy(i);
                    int index = dpi.GetClusterIndex(i);
                    if (!clusters.ContainsKey(index)) clusters.Add(index, new MassCluster2());
                    clusters[index].Add(dm, decoy);
                }
                rl.Dispose();
            }

            // Sorting the keys turns arbitrary cluster indices into ranks 0..K-1. For example,
            // keys {3, 7, 12} give cluster 7 rank 1, and the per-cluster arrays below are indexed
            // by that rank.
            int[] keys = clusters.GetKeys();
            Array.Sort(keys);
            double[] massShifts = new double[keys.Length];
            double[] stdDevs = new double[keys.Length];
            for (int i = 0; i < massShifts.Length; i++) {
                double[] masses = clusters[keys[i]].GetMasses();
                int n = clusters[keys[i]].Count;
                massShifts[i] = masses.Mean();
                // This is the population deviation (divided by n, not n-1). For masses 1.0 and 3.0
                // the mean is 2.0 and the deviation is sqrt((1+1)/2) = 1.0. A single-member
                // cluster has no spread, so it gets NaN rather than 0.
                if (n > 1) {
                    foreach (double d in masses) stdDevs[i] += (d - massShifts[i]) * (d - massShifts[i]);
                    stdDevs[i] /= masses.Length;
                    stdDevs[i] = Math.Sqrt(stdDevs[i]);
                } else {
                    stdDevs[i] = double.NaN;
                }
            }
            // Second pass over the same files. Every cluster index met here was added in the first
            // pass, so the dictionary lookup and the binary search both find it.
            foreach (string file in rawFiles) {
                RunLayer rl = new Run(file).GetPosLayer();
                DependentIdentifications dpi = rl.MultiDpi;
                int n = dpi.Count;
                for (int i = 0; i < n; i++) {
                    int index = dpi.GetClusterIndex(i);
                    MassCluster2 mc = clusters[index];
                    // k is the cluster's rank in the sorted keys. It is passed as the new cluster
                    // number and used to pick the matching shift and deviation.
                    int k = Array.BinarySearch(keys, index);
                    dpi.UpdateClusterInfo(i, k, massShifts[k], stdDevs[k], mc.Count, mc.DecoyCount);
                }
                dpi.Write();
                dpi = rl.IsoDpi;
                n = dpi.Count;
                for (int i = 0; i < n; i++) {
                    int index = dpi.GetClusterIndex(i);
                    MassCluster2 mc = clusters[index];
                    int k = Array.BinarySearch(keys, index);
                    dpi.UpdateClusterInfo(i, k, massShifts[k], stdDevs[k], mc.Count, mc.DecoyCount);
                }
                dpi.Write();
                rl.Dispose();
            }
        }

        /// <summary>
        /// Applies one FDR cut over the PEPs of all identifications in all files, pooling multiplet
        /// and isotope results. The cutoff is the largest PEP among the positions whose running
        /// decoy ratio stays within fdrThreshold.
        /// </summary>
        public static void CalcAndFilterFdr(IEnumerable<string> rawFiles, double fdrThreshold) {
            List<bool> corrects = new List<bool>();
            List<double> peps = new List<double>();
            foreach (string file in rawFiles) {
                RunLayer rl = new Run(file).GetPosLayer();
                DependentIdentifications dpi = rl.MultiDpi;
                int n = dpi.Count;
                for (int i = 0; i < n; i++) {
                    // A non-decoy identification counts as correct. The two lists stay
                    // index-aligned so they can be reordered together.
                    corrects.Add(!dpi.GetDecoy(i));
                    peps.Add(dpi.GetPep(i));
                }
                dpi = rl.IsoDpi;
                n = dpi.Count;
                for (int i = 0; i < n; i++) {
                    corrects.Add(!dpi.GetDecoy(i));
                    peps.Add(dpi.GetPep(i));
                }
                rl.Dispose();
            }
            double[] pepsArr = peps.ToArray();
            // Both arrays are put into the same order given by pepsArr.Order(), so each
            // correctness flag stays paired with its PEP.
            int[] order = pepsArr.Order();
            pepsArr = pepsArr.SubArray(order);
            bool[] correctsArr = corrects.SubArray(order);
            int bad = 0;
            List<double> acceptedPeps = new List<double>();
            for (int i = 0; i < pepsArr.Length; i++) {
                if (!correctsArr[i]) bad++;
                // At position i (0-based), i+1 items have been seen, of which bad are decoys. For
                // example, at i=9 with one decoy, good is 9 and the FDR is 1/9 ≈ 0.111. If the
                // first item is a decoy, good is 0 and the double division gives infinity, so that
                // item is never accepted.
                double good = (1 + i - bad);
                double fdr = bad / good;
                // The rule is checked position by position, so accepted PEPs need not form a
                // contiguous run. The threshold below is their maximum.
                if (fdr <= fdrThreshold) acceptedPeps.Add(pepsArr[i]);
            }
            // The cutoff is the highest accepted PEP. Every identification with a PEP up to this
            // value is then kept by FilterPep in every file.
            double threshold = acceptedPeps.ToArray().Max();
            foreach (string file in rawFiles) {
                RunLayer rl = new Run(file).GetPosLayer();
                DependentIdentifications dpi = rl.MultiDpi;
                // A threshold of 1 or more disables filtering, but the results are still written
                // back.
                if (fdrThreshold < 1) {
                    dpi.FilterPep(threshold);
                }
                dpi.Write();
                dpi = rl.IsoDpi;
                if (fdrThreshold < 1) {
                    dpi.FilterPep(threshold);
                }
                // LimitPep is applied only to the isotope-cluster results, after any filtering.
                dpi.LimitPep();
                dpi.Write();
                rl.Dispose();
            }
        }

        /// <summary>
        /// Runs the length-change check first on the multiplet results and then on the
        /// isotope-cluster results of every file.
        /// </summary>
        public static void IncompletePeptides(string[] rawFiles, double dpiMassBin, MaxQuantParams mqpar) {
            IncompletePeptides(rawFiles, false, dpiMassBin, mqpar);
            IncompletePeptides(rawFiles, true, dpiMassBin, mqpar);
        }

        /// <summary>
        /// For one result set in each file, passes the identifications with large mass differences
        /// to CheckPeptideLengthChange, using the file's group parameters, and saves the result.
        /// </summary>
        private static void IncompletePeptides(IList<string> rawFiles, bool iso, double dpiMassBin, MaxQuantParams mqpar) {
            ProteinSet proteinSet = mqpar.GetProteinSet();
            for (int fileIndex = 0; fileIndex < rawFiles.Count; fileIndex++) {
                string raw = rawFiles[fileIndex];
                RunLayer rl = new Run(raw).GetPosLayer();
                GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
                DependentIdentifications dpi = iso ? rl.IsoDpi : rl.MultiDpi;
                int n = dpi.Count;
                for (int i = 0; i < n; i++) {
                    double dm = dpi.GetMassDifference(i);
                    // Only differences whose magnitude is at least 57 are checked. Smaller shifts
                    // are left unchanged.
                    if (Math.Abs(dm) >= 57) dpi.CheckPeptideLengthChange(i, param, dpiMassBin, proteinSet, mqpar);
                }
                dpi.Write();
                rl.Dispose();
            }
        }

        /// <summary>
        /// Fits and applies PEP models to the multiplet results first and then, independently, to
        /// the isotope-cluster results.
        /// </summary>
        public static void CalcPep(IEnumerable<string> rawFiles, int nthreads) {
            CalcPep(rawFiles, false, nthreads);
            CalcPep(rawFiles, true, nthreads);
        }

        /// <summary>
        /// Collects scores from every file for one result set and fits two separate 2D Bayesian
        /// models. One is for identifications that IsPeptide reports true, with log peptide length
        /// as the second feature. The other is for the rest, with log total cluster size. A second
        /// pass then lets each file compute its PEPs from whichever models exist.
        /// </summary>
        public static void CalcPep(IEnumerable<string> rawFiles, bool iso, int nthreads) {
            List<bool> corrects = new List<bool>();
            List<double> scores = new List<double>();
            List<double> logPepLengths = new List<double>();
            List<bool> scorrects = new List<bool>();
            List<double> sscores = new List<double>();
            List<double> slogClusterSizes = new List<double>();
            foreach (string file in rawFiles) {
                RunLayer rl = new Run(file).GetPosLayer();
                DependentIdentifications dpi = iso ? rl.IsoDpi : rl.MultiDpi;
                int n = dpi.Count;
                for (int i = 0; i < n; i++) {
                    // Identifications are split by IsPeptide because the two groups use different
                    // second features. Each group keeps its own aligned correct, score and feature
                    // lists.
                    if (dpi.IsPeptide(i)) {
                        corrects.Add(!dpi.GetDecoy(i));
                        scores.Add(dpi.GetScore(i));
                        logPepLengths.Add(Math.Log(dpi.GetPeptideLength(i)));
                    } else {
                        scorrects.Add(!dpi.GetDecoy(i));
                        sscores.Add(dpi.GetScore(i));
                        slogClusterSizes.Add(Math.Log(dpi.GetTotalClusterSize(i)));
                    }
                }
                rl.Dispose();
            }
            BayesianInversion2D bayesian = null;
            // A model is built only when its group has entries of both classes. With no decoys or
            // no targets the inversion has nothing to contrast, so the model stays null.
            if (corrects.Count > 0 && !MissingSupport(corrects)) {
                bayesian = new BayesianInversion2D(scores.ToArray(), logPepLengths.ToArray(), corrects.ToArray(), nthreads);
            }
            // A model that reports itself invalid is dropped, so dpi.CalcPep receives null for it.
            if (bayesian != null && !bayesian.IsValid()) {
                bayesian = null;
            }
            BayesianInversion2D sbayesian = null;
            if (scorrects.Count > 0 && !MissingSupport(scorrects)) {
                sbayesian = new BayesianInversion2D(sscores.ToArray(), slogClusterSizes.ToArray(), scorrects.ToArray(), nthreads);
            }
            if (sbayesian != null && !sbayesian.IsValid()) {
                sbayesian = null;
            }
            foreach (string file in rawFiles) {
                RunLayer rl = new Run(file).GetPosLayer();
                DependentIdentifications dpi = iso ? rl.IsoDpi : rl.MultiDpi;
                dpi.CalcPep(bayesian, sbayesian);
                dpi.Write();
                rl.Dispose();
            }
        }

        /// <summary>
        /// Returns false as soon as both true and false values have been seen, and true otherwise.
        /// An empty sequence or a single-class sequence therefore counts as missing support.
        /// </summary>
        private static bool MissingSupport(IEnumerable<bool> correct) {
            bool correct0 = false;
            bool correct1 = false;
            foreach (bool b in correct) {
                if (b) correct1 = true;
                else correct0 = true;
                if (correct0 && correct1) return false;
            }
            return true;
        }

        /// <summary>
        /// Entry point for one job. A random delay seeded by the job index, 0 to 299 ms, staggers
        /// start-up when many jobs launch together. With fewer than two cores the file is processed
        /// inline. Otherwise a DependentPeptide2 worker is started for a block of files.
        /// </summary>
        public static void FindDependentPeptidesMain(int index, string mqparFile, string infoFolder, bool runOnCluster, int ncores, int nfiles) {
            Random rnd = new Random(index);
            Thread.Sleep(rnd.Next(300));
            if (ncores < 2) {
                FindDependentPeptides(index, mqparFile);
            } else {
                int endIndex = nfiles;
                int extraCores = ncores;
                // Clips the block so it does not run past the last file. For example, with 10
                // files, index 8 and 4 cores, extraCores becomes 2.
                if ((index + extraCores) > endIndex) extraCores = endIndex - index;
                DependentPeptide2 jthread = new DependentPeptide2(mqparFile, index, extraCores, infoFolder, runOnCluster);
                jthread.Start();
            }
        }
        /// <summary>
        /// Searches one raw file for dependent peptides. It builds a library from the file's own
        /// identified peptides (forward sequence plus reversed decoy for each), matches spectra
        /// against it, and writes the multiplet matches to ".dep_sil" and the isotope-cluster
        /// matches to ".dep_iso". Both are also stored on the run layer.
        /// </summary>
        public static void FindDependentPeptides(int fileIndex, string mqparFile) {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);

            int[] scanNumbers, charges;
            double[][] massesInMqControl;
            double[] elutionTimes;
            double[][][] massLists;
            PeakAnnotation[][] peakAnnotations;
            string[] sequences;
            RunLayer target = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            ProteinSet proteinSet = mqpar.GetProteinSet();
            // decoy is true, so the library has forward and reversed entries in pairs.
            // GetBestPscore relies on that pairing to tell which kind matched.
            GetIdentifiedPeptideSpectra(mqpar.FilePaths[fileIndex], param, out scanNumbers, out charges, out massesInMqControl, out elutionTimes, out massLists, out peakAnnotations, out sequences, true, proteinSet, mqpar);
            PeakListLayer pl = target.PeakListLayer;
            pl.ReadNormParams();
            MsmsData sd = target.MsmsData;
            Identifications identificationsMulti = target.MultiIdentifications;
            Identifications identificationsIso = target.IsotopeIdentifications;
            List<bool> correctsMulti = new List<bool>();
            List<double> scoresMulti = new List<double>();
            List<double[]> scoreProfilesMulti = new List<double[]>();
            List<int> offsetsMulti = new List<int>();
            List<double> massDifferencesMulti = new List<double>();
            List<double> timePEPsMulti = new List<double>();
            List<SearchEnginePeptide> identifiedPeptidesMulti = new List<SearchEnginePeptide>();
            List<int> scanNumbersMatchedMulti = new List<int>();
            List<int> scanNumbersCarierMulti = new List<int>();
            List<int> indexMulti = new List<int>();
            List<int> clusterSizes = new List<int>();
            int i = 0;
            // First pass, over multiplets. Each MS/MS scan linked to a multiplet is a candidate
            // carrier, and the multiplet's mass is the precursor mass estimate.
            while (i < pl.MultipletCount) {
                int[] iso = pl.GetMsmsIdsForMultiplet(i);
                byte[] precursorIndex = pl.GetMsmsPrecForMultiplet(i);
                if (iso != null && iso.Length > 0) {
                    int charge = pl.GetMultipletCharge(i);
                    Multiplet multiplet = pl.GetMultiplet(i);
                    double massEstimate = multiplet.Mass;
                    for (int j = 0; j < iso.Length; j++) {
                        int carrierIndex = iso[j];
                        int carrierScanNumber = pl.GetScanNumberFromMs2Index(carrierIndex);
                        // The carrier is looked up with its own precursor index. A carrier whose
                        // top identification is a forward peptide is already explained and is
                        // skipped, while unidentified carriers go on to the search.
                        int carrierMultipletIndex = identificationsMulti.GetIndexByScanNumber(carrierScanNumber, precursorIndex[j]);
                        if (carrierMultipletIndex >= 0) {
                            SearchEnginePeptide carrier = identificationsMulti.GetPeptidesAt(carrierMultipletIndex)[0];
                            if (carrier.IsForward(proteinSet)) continue;
                        }
                        // The value read here is passed by reference as the label state to score.
                        // GetBestPscore overwrites it with the state actually used, and that value
                        // is stored as the cluster size.
                        int nIsotopes = pl.GetMultipletInfoForMsmsScanNumber(carrierScanNumber, 0)[1];
                        double[] specMasses;
                        float[] specIntensities;
                        string cut, varMods;
                        sd.GetSpectrumFromScanNumber(carrierScanNumber, out specMasses, out specIntensities, out cut, out varMods);
                        // A scan without spectrum data cannot be scored and is skipped.
                        if (specMasses == null) {
                            continue;
                        }
                        FragmentSpectrumSettings ftd = mqpar.GetFragmentSpectrumSettings(cut);
                        double bestScore;
                        double[] bestProfile;
                        int bestPos;
                        double bestDM;
                        // Returns the library entry with the highest positive score, or -1. It
                        // also yields the best localization profile, position and mass difference.
                        int bestIndex = GetBestPscore(charges, massesInMqControl, massLists, peakAnnotations, sequences, ref nIsotopes, massEstimate, charge, specMasses, specIntensities, out bestScore, out bestProfile, out bestPos, out bestDM, ftd, mqpar.topxWindow);
                        if (bestIndex < 0) continue;
                        // With decoy library building, an odd index is always the reversed copy
                        // added right after its forward entry. This flag records which one
                        // matched.
                        bool resolve2 = bestIndex % 2 == 1;
                        // The matched library scan's identification is looked up among multiplet
                        // results first and then among isotope-cluster results. A match is kept
                        // only if one is found.
                        int rewayIndex = identificationsMulti.GetIndexByScanNumber(scanNumbers[bestIndex], 0);
                        SearchEnginePeptide reway = null;
                        if (rewayIndex >= 0) reway = identificationsMulti.GetPeptidesAt(rewayIndex)[0];
                        else {
                            rewayIndex = identificationsIso.GetIndexByScanNumber(scanNumbers[bestIndex], 0);
                            if (rewayIndex >= 0) reway = identificationsIso.GetPeptidesAt(rewayIndex)[0];
                        }
                        // All eleven lists get exactly one element per accepted match, so they
                        // stay index-aligned for the DependentIdentifications constructor.
                        if (reway != null) {
                            correctsMulti.Add(resolve2);
                            scoresMulti.Add(bestScore);
                            scoreProfilesMulti.Add(bestProfile);
                            offsetsMulti.Add(bestPos);
                            massDifferencesMulti.Add(bestDM);
                            // Stores the retention-time difference between the carrier's multiplet
                            // and the matched library spectrum.
                            timePEPsMulti.Add((multiplet.RetentionTime - elutionTimes[bestIndex]));
                            identifiedPeptidesMulti.Add(reway);
                            scanNumbersMatchedMulti.Add(scanNumbers[bestIndex]);
                            scanNumbersCarierMulti.Add(carrierScanNumber);
                            indexMulti.Add(i);
                            clusterSizes.Add(nIsotopes);
                        }
                    }
                }
                i++;
            }
            DependentIdentifications multiRes = (new DependentIdentifications(target.BasePath + ".dep_sil", correctsMulti.ToArray(), scoresMulti.ToArray(), scoreProfilesMulti.ToArray(), offsetsMulti.ToArray(), massDifferencesMulti.ToArray(), timePEPsMulti.ToArray(), identifiedPeptidesMulti.ToArray(), scanNumbersMatchedMulti.ToArray(), scanNumbersCarierMulti.ToArray(), indexMulti.ToArray(), clusterSizes.ToArray()));
            multiRes.Write();
            target.MultiDpi = multiRes;

            // The lists are replaced rather than cleared, because the multiplet result built above
            // may still refer to the old ones.
            correctsMulti = new List<bool>();
            scoresMulti = new List<double>();
            scoreProfilesMulti = new List<double[]>();
            offsetsMulti = new List<int>();
            massDifferencesMulti = new List<double>();
            timePEPsMulti = new List<double>();
            identifiedPeptidesMulti = new List<SearchEnginePeptide>();
            scanNumbersMatchedMulti = new List<int>();
            scanNumbersCarierMulti = new List<int>();
            indexMulti = new List<int>();
            clusterSizes = new List<int>();
            i = 0;
            // Second pass, over isotope clusters. Clusters that belong to a multiplet were handled
            // in the first pass. Clusters with a polymer index are also skipped.
            while (i < pl.IsotopeClusterCount) {
                IsotopeCluster isotope = pl.GetIsotopeCluster(i);
                if (isotope.MultipletIndex >= 0) {
                    i++;
                    continue;
                }
                if (isotope.PolymerIndex >= 0) {
                    i++;
                    continue;
                }
                IList<int> polymerIds = pl.GetMsmsIdsForIsotopeCluster(i);
                if (polymerIds != null && polymerIds.Count > 0) {
                    int charge = isotope.Charge;
                    // The precursor mass is estimated from this single isotope cluster and its
                    // pattern start.
                    double massEstimate = pl.GetMassEstimate(new int[] { i }, new int[] { isotope.IsotopePatternStart }, new double[1]);
                    foreach (int polymerIndex in polymerIds) {
                        int carrierIndex = polymerIndex;
                        int carrierScanNumber = pl.GetScanNumberFromMs2Index(carrierIndex);
                        // Unlike the multiplet pass, the identification lookup here always uses
                        // precursor index 0.
                        int carrierMultipletIndex = identificationsIso.GetIndexByScanNumber(carrierScanNumber, 0);
                        if (carrierMultipletIndex >= 0) {
                            SearchEnginePeptide carrier = identificationsIso.GetPeptidesAt(carrierMultipletIndex)[0];
                            if (carrier.IsForward(proteinSet)) continue;
                        }
                        double[] specMasses;
                        float[] specIntensities;
                        string cut, varMods;
                        sd.GetSpectrumFromScanNumber(carrierScanNumber, out specMasses, out specIntensities, out cut, out varMods);
                        if (specMasses == null) {
                            continue;
                        }
                        // -1 makes GetBestPscore try every label state of each library entry and
                        // report the best one back.
                        int nIsotopes = -1;
                        FragmentSpectrumSettings ftd = mqpar.GetFragmentSpectrumSettings(cut);
                        double bestScore;
                        double[] bestProfile;
                        int bestPos;
                        double bestDM;
                        int bestIndex = GetBestPscore(charges, massesInMqControl, massLists, peakAnnotations, sequences, ref nIsotopes, massEstimate, charge, specMasses, specIntensities, out bestScore, out bestProfile, out bestPos, out bestDM, ftd, mqpar.topxWindow);
                        if (bestIndex < 0) continue;
                        bool resolve2 = bestIndex % 2 == 1;
                        int rewayIndex = identificationsMulti.GetIndexByScanNumber(scanNumbers[bestIndex], 0);
                        SearchEnginePeptide reway = null;
                        if (rewayIndex >= 0) reway = identificationsMulti.GetPeptidesAt(rewayIndex)[0];
                        else {
                            rewayIndex = identificationsIso.GetIndexByScanNumber(scanNumbers[bestIndex], 0);
                            if (rewayIndex >= 0) reway = identificationsIso.GetPeptidesAt(rewayIndex)[0];
                        }
                        if (reway != null) {
                            correctsMulti.Add(resolve2);
                            scoresMulti.Add(bestScore);
                            scoreProfilesMulti.Add(bestProfile);
                            offsetsMulti.Add(bestPos);
                            massDifferencesMulti.Add(bestDM);
                            timePEPsMulti.Add(isotope.RetentionTime - elutionTimes[bestIndex]);
                            identifiedPeptidesMulti.Add(reway);
                            scanNumbersMatchedMulti.Add(scanNumbers[bestIndex]);
                            scanNumbersCarierMulti.Add(carrierScanNumber);
                            indexMulti.Add(i);
                            clusterSizes.Add(nIsotopes);
                        }
                    }
                }
                i++;
            }
            DependentIdentifications isoRes = (new DependentIdentifications(target.BasePath + ".dep_iso", correctsMulti.ToArray(), scoresMulti.ToArray(), scoreProfilesMulti.ToArray(), offsetsMulti.ToArray(), massDifferencesMulti.ToArray(), timePEPsMulti.ToArray(), identifiedPeptidesMulti.ToArray(), scanNumbersMatchedMulti.ToArray(), scanNumbersCarierMulti.ToArray(), indexMulti.ToArray(), clusterSizes.ToArray()));
            isoRes.Write();
            target.IsoDpi = isoRes;
        }

        /// <summary>
        /// Scores one carrier spectrum against every library entry with the same charge. Each entry
        /// is tried either at the fixed label state given in which, or, when which is negative, at
        /// every state with the best kept. The best entry is the one with the highest score above
        /// zero, and the function returns -1 if none beats 0. The profile of the winner is
        /// converted to normalized weights.
        /// </summary>
        private static int GetBestPscore(IList<int> charges, IList<double[]> masses, IList<double[][]> massLists, IList<PeakAnnotation[]> peakAnnotations, IList<string> sequences, ref int which, double mass, int charge, double[] specMasses, float[] specIntensities, out double bestScore, out double[] bestProfile, out int bestPosition, out double bestDeltaMass, FragmentSpectrumSettings ftd, double topxWindow) {
            bestScore = 0;
            bestProfile = null;
            int bestIndex = -1;
            bestPosition = -1;
            bestDeltaMass = double.NaN;
            Tolerance tolerance = ftd.Tolerance;
            // The incoming value is saved because which is overwritten whenever a better entry is
            // found, while every entry must still be tested at the caller's original state.
            int fixedWhich = which;
            for (int j = 0; j < massLists.Count; j++) {
                if (charges[j] != charge) continue;
                double deltaMass = double.NaN;
                double currentScore = -1;
                double[] profile = null;
                int currentPosition = -1;
                int currentWhich = fixedWhich;
                if (fixedWhich >= 0) {
                    // The mass difference is the carrier's precursor mass minus the library
                    // entry's parent mass for that label state. CalcScore then tries to place this
                    // difference on each residue.
                    deltaMass = mass - masses[j][0];
                    currentScore = CalcScore(massLists[j][fixedWhich], peakAnnotations[j], specMasses, specIntensities, deltaMass, sequences[j].Length, ref tolerance, out profile, out currentPosition, ftd.Topx, topxWindow, mass);
                } else {
                    for (int i = 0; i < massLists[j].Length; i++) {
                        double[] pro;
                        int bestPos;
                        double delta = mass - masses[j][i];
                        double score = CalcScore(massLists[j][i], peakAnnotations[j], specMasses, specIntensities, delta, sequences[j].Length, ref tolerance, out pro, out bestPos, ftd.Topx, topxWindow, mass);
                        if (score > currentScore) {
                            currentScore = score;
                            profile = pro;
                            currentPosition = bestPos;
                            deltaMass = delta;
                            currentWhich = i;
                        }
                    }
                }
                // Strict comparison with a starting best of 0 means that entries scoring 0 or less
                // are never chosen. Ties keep the earlier entry.
                if (currentScore > bestScore) {
                    bestScore = currentScore;
                    bestIndex = j;
                    bestProfile = profile;
                    bestPosition = currentPosition;
                    bestDeltaMass = deltaMass;
                    which = currentWhich;
                }
            }
            if (bestProfile != null) bestProfile = TransformProfile(bestProfile);
            return bestIndex;
        }

        /// <summary>
        /// Turns a per-position score profile into weights that sum to 1 by taking exp(profile ×
        /// NumUtils.log10 / 10) and dividing by the total. The constant 100 cancels in the
        /// normalization and only shifts the exponents, which keeps them smaller. For example,
        /// equal scores at two positions each get 0.5.
        /// </summary>
        private static double[] TransformProfile(double[] profile) {
            double[] toReturn = new double[profile.Length];
            double sum = 0;
            for (int i = 0; i < profile.Length; i++) {
                toReturn[i] = Math.Exp((profile[i] - 100) * NumUtils.log10 / 10);
                sum += toReturn[i];
            }
            for (int i = 0; i < profile.Length; i++) {
                toReturn[i] /= sum;
            }
            return toReturn;
        }

        /// <summary>
        /// Computes the score for every position the mass difference could sit at and returns the
        /// highest score. If no position scores above 0, it returns 0 and bestPos is -1. On ties
        /// the first position wins.
        /// </summary>
        private static double CalcScore(IList<double> massList, IList<PeakAnnotation> annotations, double[] specMasses, float[] specIntensities, double deltaMass, int pepLen, ref Tolerance tolerance, out double[] profile, out int bestPos, int topx, double topxWindow, double mass) {
            profile = CalcScoreProfile(massList, annotations, specMasses, specIntensities, deltaMass, pepLen, ref tolerance, topx, topxWindow, mass);
            bestPos = -1;
            double currentScore = 0;
            for (int i = 0; i < profile.Length; i++) {
                if (profile[i] > currentScore) {
                    currentScore = profile[i];
                    bestPos = i;
                }
            }
            return currentScore;
        }

        /// <summary>
        /// Builds one score per residue position. Position 0 starts with every N-terminal fragment
        /// carrying the mass difference. Each later position is reached by updating the same
        /// shifted array in place, so the positions must be scored in increasing order. The
        /// spectrum's top-x peak ranks are computed once and reused for every position.
        /// </summary>
        private static double[] CalcScoreProfile(IList<double> massList, IList<PeakAnnotation> annotations, double[] specMasses, float[] specIntensities, double deltaMass, int pepLen, ref Tolerance tolerance, int topx, double topxWindow, double mass) {
            int[] specTopx = AndromedaScore.CalcSpecTopx(specMasses, specIntensities, topxWindow);
            double[] toReturn = new double[pepLen];
            // Shift0 returns a copy, so the library's fragment masses are not changed by the
            // in-place shifting below.
            double[] massesShift = Shift0(massList, annotations, deltaMass);
            toReturn[0] = Score(massesShift, null, specMasses, specIntensities, specTopx, tolerance, topx, mass, 0, 0, false);
            for (int i = 1; i < pepLen; i++) {
                Shift(massesShift, annotations, i, pepLen, deltaMass);
                toReturn[i] = Score(massesShift, null, specMasses, specIntensities, specTopx, tolerance, topx, mass, 0, 0, false);
            }
            return toReturn;
        }

        /// <summary>
        /// Scores theoretical fragment masses against a spectrum with AndromedaScore. The peak
        /// annotations it produces are discarded, and no inverse annotation table is passed.
        /// </summary>
        public static double Score(double[] masses, int[] dependent, double[] specMasses, float[] specIntensities, int[] specTopx, Tolerance tolerance, int topx, double mass, int nmods, int ncleave, bool consecutiveCleave) {
            return AndromedaScore.Score(masses, null, dependent, specMasses, specIntensities, specTopx, tolerance, out PeakAnnotation[] _, topx, mass, nmods, ncleave, consecutiveCleave);
        }

        /// <summary>
        /// Copies the fragment masses and adds the mass difference to every N-terminal fragment.
        /// The difference is divided by the annotated fragment charge, so a 2+ fragment moves by
        /// half of it.
        /// </summary>
        private static double[] Shift0(IList<double> massList, IList<PeakAnnotation> annotations, double deltaMass) {
            double[] massesShift = new double[massList.Count];
            for (int i = 0; i < massesShift.Length; i++) {
                massesShift[i] = massList[i];
                if (annotations[i].IsNTerminal) {
                    int charge = annotations[i].Charge;
                    massesShift[i] += deltaMass / charge;
                }
            }
            return massesShift;
        }

        /// <summary>
        /// Moves the mass difference to position index by changing only the fragments whose
        /// annotation Index is at the boundary. N-terminal fragments with Index equal to index lose
        /// it. C-terminal fragments with Index equal to length − index gain it. This is applied
        /// cumulatively, so after step i every N-terminal fragment with Index ≤ i is unshifted, and
        /// every C-terminal fragment with Index ≥ length − i carries the difference.
        /// </summary>
        private static void Shift(IList<double> massList, IList<PeakAnnotation> annotations, int index, int length, double deltaMass) {
            for (int i = 0; i < massList.Count; i++) {
                int cleavageIndex = annotations[i].Index;
                int charge = annotations[i].Charge;
                if (annotations[i].IsNTerminal) {
                    if (cleavageIndex == index) massList[i] -= deltaMass / charge;
                } else {
                    if (cleavageIndex == length - index) massList[i] += deltaMass / charge;
                }
            }
        }

        /// <summary>
        /// Builds the search library for one file. For each multiplet, and then for each isotope
        /// cluster outside a multiplet, Process picks the best-scoring identified MS/MS scan and
        /// appends its fragment data. The seven output arrays are index-aligned, one element per
        /// library entry.
        /// </summary>
        private static void GetIdentifiedPeptideSpectra(string file, GroupParams param, out int[] scanNumbersOut, out int[] chargesOut, out double[][] massesOut, out double[] timesOut, out double[][][] massListsOut, out PeakAnnotation[][] peakAnnotationsOut, out string[] sequencesOut, bool decoy, ProteinSet proteinSet, MaxQuantParams mqpar) {
            RunLayer rl = new Run(file).GetPosLayer();
            PeakListLayer pl = rl.PeakListLayer;
            MsmsData sd = rl.MsmsData;
            List<int> scanNumberList = new List<int>();
            List<int> chargeList = new List<int>();
            List<double[]> massesList = new List<double[]>();
            List<double> timesList = new List<double>();
            List<double[][]> massListsList = new List<double[][]>();
            List<PeakAnnotation[]> peakAnnotationsList = new List<PeakAnnotation[]>();
            List<string> sequencesList = new List<string>();
            int i = 0;
            while (i < pl.MultipletCount) {
                int[] iso = pl.GetMsmsIdsForMultiplet(i);
                if (iso != null && iso.Length > 0) {
                    int charge = pl.GetMultipletCharge(i);
                    Multiplet multiplet = pl.GetMultiplet(i);
                    double retentionTime = multiplet.RetentionTime;
                    // Multiplet groups are resolved against the multiplet identifications. The
                    // isotope-cluster groups below use the isotope identifications.
                    Process(iso, pl, sd, rl.MultiIdentifications, param, charge, retentionTime, scanNumberList, chargeList, massesList, timesList, massListsList, peakAnnotationsList, sequencesList, decoy, proteinSet, mqpar);
                }
                i++;
            }
            i = 0;
            while (i < pl.IsotopeClusterCount) {
                IsotopeCluster isotope = pl.GetIsotopeCluster(i);
                // Isotope clusters that are part of a multiplet are skipped so no group is added
                // twice.
                if (isotope.MultipletIndex >= 0) {
                    i++;
                    continue;
                }
                IList<int> iso = pl.GetMsmsIdsForIsotopeCluster(i);
                if (iso != null && iso.Count > 0) {
                    int charge = isotope.Charge;
                    double retentionTime = isotope.RetentionTime;
                    Process(iso, pl, sd, rl.IsotopeIdentifications, param, charge, retentionTime, scanNumberList, chargeList, massesList, timesList, massListsList, peakAnnotationsList, sequencesList, decoy, proteinSet, mqpar);
                }
                i++;
            }
            scanNumbersOut = scanNumberList.ToArray();
            chargesOut = chargeList.ToArray();
            massesOut = massesList.ToArray();
            timesOut = timesList.ToArray();
            massListsOut = massListsList.ToArray();
            peakAnnotationsOut = peakAnnotationsList.ToArray();
            sequencesOut = sequencesList.ToArray();
            rl.Dispose();
        }

        /// <summary>
        /// Returns the MS/MS id whose scan has the highest identification score, or -1.
        /// Unidentified scans and identifications with an invalid sequence keep a score of 0. If
        /// the maximum is 0 or less, there is no usable id and the result is -1.
        /// </summary>
        private static int GetBestMsmsId(IList<int> msmsIds, PeakListLayer pl, Identifications identifications) {
            if (msmsIds == null || msmsIds.Count == 0) return -1;
            double[] scores = new double[msmsIds.Count];
            string[] cans = new string[msmsIds.Count];
            for (int j = 0; j < scores.Length; j++) {
                cans[j] = "";
                int index = msmsIds[j];
                int scanNumber = pl.GetScanNumberFromMs2Index(index);
                int pepIndex = identifications.GetIndexByScanNumber(scanNumber, 0);
                if (pepIndex >= 0) {
                    SearchEnginePeptide can = identifications.GetPeptidesAt(pepIndex)[0];
                    if (!AminoAcid.ValidSequence(can.Sequence)) continue;
                    cans[j] = can.Sequence;
                    scores[j] = can.Score;
                }
            }
            int bestId = scores.MaxInd();
            if (bestId < 0) return -1;
            if (scores[bestId] <= 0) return -1;
            return msmsIds[bestId];
        }

        /// <summary>
        /// Builds the peptide with its fixed modifications and returns the annotations of the
        /// spectrum peaks that its theoretical fragments match.
        /// </summary>
        private static PeakAnnotation[] GetPeakAnnotations(double[] specMasses, float[] specIntensities, string sequence, PeptideModificationState varMods, double mass, int charge, Modification[] fixedMods, ref Tolerance tolerance, FragmentSpectrumSettings ftd, double topxWindow, FragmentationType fragType, bool higherCharges) {
            Peptide p = new Peptide(sequence);
            p.ApplyFixedModifications(fixedMods);
            ModifiedPeptide mp = new ModifiedPeptide(p.MonoIsotopicMass, 0L, sequence.Length) { modifications = varMods, mass = mass };
            int[] specTopx = AndromedaScore.CalcSpecTopx(specMasses, specIntensities, topxWindow);
            return GetAnnotations(specMasses, specIntensities, specTopx, p, tolerance, charge, ftd.Topx, mp.modifications, fragType, higherCharges, ftd.IncludeWater, ftd.IncludeAmmonia, ftd.DependentLosses, mass);
        }

        /// <summary>
        /// Generates the theoretical fragment masses for the sequence and modifications. It scores
        /// them against the spectrum only to obtain, through the out parameter, the annotations of
        /// the peaks that matched.
        /// </summary>
        private static PeakAnnotation[] GetAnnotations(double[] specMasses, float[] specIntensities, int[] specTopx, Peptide pep, Tolerance tolerance, int charge, int topx, PeptideModificationState modifications, FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double mass) {
            PeakAnnotation[] inverseAnnotationsTable;
            int[] dependenceTable;
            double[] toMatch = fragType.GetQueryMasses(pep.Sequence, pep.FixedModifications, modifications, charge, out inverseAnnotationsTable, out dependenceTable, true, true, higherCharges, includeWater, includeAmmonia, dependentLosses, new double[0], new char[0], null, null);
            PeakAnnotation[] toReturn;
            AndromedaScore.Score(toMatch, inverseAnnotationsTable, dependenceTable, specMasses, specIntensities, specTopx, tolerance, out toReturn, topx, mass, 0, 0, false);
            return toReturn;
        }

        /// <summary>
        /// Adds one identified group to the library. It takes the best-scoring identified scan and
        /// drops it unless its peptide is forward. The matched peaks of that spectrum are
        /// annotated, and the fragment masses for those annotations are built for each label state.
        /// When decoy is true, the same is done for the reversed sequence on the same spectrum,
        /// right after the forward entry, so that each pair shares index parity.
        /// </summary>
        private static void Process(IList<int> msmsIds, PeakListLayer pl, MsmsData msmsData, Identifications identifications, GroupParams param, int charge, double elutionTime, ICollection<int> scanNumbers, ICollection<int> charges, ICollection<double[]> parentMass, ICollection<double> times, ICollection<double[][]> massList, ICollection<PeakAnnotation[]> peakAnnotation, ICollection<string> sequences, bool decoy, ProteinSet proteinSet, MaxQuantParams mqpar) {
            int id = GetBestMsmsId(msmsIds, pl, identifications);
            if (id < 0) return;
            int scanNumber = pl.GetScanNumberFromMs2Index(id);
            int pepIndex = identifications.GetIndexByScanNumber(scanNumber, 0);
            SearchEnginePeptide pep = identifications.GetPeptidesAt(pepIndex)[0];
            if (!pep.IsForward(proteinSet)) return;
            string sequence = pep.Sequence;
            PeptideModificationState varMods = pep.Modifications;
            double mass = pep.Mass;
            Modification[] fixedMods = identifications.GetFixedModifications(pepIndex);
            double[] specMasses;
            float[] specIntensities;
            string cut;
            string varMods2;
            msmsData.GetSpectrumFromScanNumber(scanNumber, out specMasses, out specIntensities, out cut, out varMods2);
            FragmentSpectrumSettings ftd = mqpar.GetFragmentSpectrumSettings(cut);
            // The fragmentation type is taken from the last string returned with the spectrum.
            FragmentationType fragType = FragmentationType.FromName(varMods2);
            PeakAnnotation[] localAnnotations;
            Tolerance tolerance = ftd.Tolerance;
            // Higher fragment charges are considered only when the spectrum settings do not
            // deisotope.
            localAnnotations = GetPeakAnnotations(specMasses, specIntensities, sequence, varMods, mass, charge, fixedMods, ref tolerance, ftd, mqpar.topxWindow, fragType, !ftd.Deisotope);
            List<Modification> varModsInned = new List<Modification>();
            // Only fixed modifications of type Normal are kept here. The label-specific ones are
            // added back per label state in AddPeptide.
            foreach (Modification modification in fixedMods) if (modification.ModificationType == ModificationType.Normal) varModsInned.Add(modification);
            Modification[] varModsInnedArray = varModsInned.ToArray();
            AddPeptide(localAnnotations, sequence, varMods, varModsInnedArray, param, charge, elutionTime, scanNumber, fragType, scanNumbers, charges, parentMass, times, massList, peakAnnotation, sequences, !ftd.Deisotope, ftd.IncludeWater, ftd.IncludeAmmonia, ftd.DependentLosses);
            if (decoy) {
                string reverse = Revert(sequence);
                // The variable modification state is reverted together with the sequence. The
                // decoy is annotated against the same spectrum and mass as the forward peptide.
                PeptideModificationState reverseVarMods = varMods.Revert();
                localAnnotations = GetPeakAnnotations(specMasses, specIntensities, reverse, reverseVarMods, mass, charge, fixedMods, ref tolerance, ftd, mqpar.topxWindow, fragType, !ftd.Deisotope);
                AddPeptide(localAnnotations, reverse, reverseVarMods, varModsInnedArray, param, charge, elutionTime, scanNumber, fragType, scanNumbers, charges, parentMass, times, massList, peakAnnotation, sequences, !ftd.Deisotope, ftd.IncludeWater, ftd.IncludeAmmonia, ftd.DependentLosses);
            }
        }

        /// <summary>
        /// Reverses the interior of the sequence while keeping the first and last residues in
        /// place. For example, "PEPTIDEK" becomes "PEDITPEK". Sequences shorter than two characters
        /// are returned unchanged.
        /// </summary>
        private static string Revert(string sequence) {
            if (sequence.Length < 2) return sequence;
            StringBuilder sb = new StringBuilder();
            sb.Append(sequence[0]);
            for (int i = sequence.Length - 2; i >= 1; i--) sb.Append(sequence[i]);
            sb.Append(sequence[sequence.Length - 1]);
            return sb.ToString();
        }

        /// <summary>
        /// Appends one library entry. It computes fragment masses and a parent mass for label
        /// states 0, 1 and 2, as far as the group's multiplicity allows. It then adds one element
        /// to each of the seven collections so they stay index-aligned.
        /// </summary>
        private static void AddPeptide(PeakAnnotation[] peakAnnotations, string sequence, PeptideModificationState varMods, IList<Modification> fixedMods, GroupParams param, int charge, double time, int scanNumber, FragmentationType fragType, ICollection<int> scanNumbers, ICollection<int> charges, ICollection<double[]> parentMass, ICollection<double> times, ICollection<double[][]> massList, ICollection<PeakAnnotation[]> peakAnnotation, ICollection<string> sequences, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses) {
            double[][] locMassList = new double[(int)param.multiplicity][];
            double[] parentM = new double[(int)param.multiplicity];
            // Label modifications are removed from the variable state, so each label state's
            // masses come only from the fixed modifications concatenated for that label.
            varMods = varMods.RemoveLabelModifications();
            locMassList[0] = ConstructMsmsMasses(sequence, fixedMods.Concat(param.GetModificationsByLabels(0)), varMods, peakAnnotations, out parentM[0], fragType, charge, higherCharges, includeWater, includeAmmonia, dependentLosses);
            if (locMassList.Length > 1) locMassList[1] = ConstructMsmsMasses(sequence, fixedMods.Concat(param.GetModificationsByLabels(1)), varMods, peakAnnotations, out parentM[1], fragType, charge, higherCharges, includeWater, includeAmmonia, dependentLosses);
            if (locMassList.Length > 2) locMassList[2] = ConstructMsmsMasses(sequence, fixedMods.Concat(param.GetModificationsByLabels(2)), varMods, peakAnnotations, out parentM[2], fragType, charge, higherCharges, includeWater, includeAmmonia, dependentLosses);
            scanNumbers.Add(scanNumber);
            charges.Add(charge);
            parentMass.Add(parentM);
            massList.Add(locMassList);
            peakAnnotation.Add(peakAnnotations);
            sequences.Add(sequence);
            times.Add(time);
        }

        /// <summary>
        /// Computes the fragment masses of the peptide under one set of fixed modifications, but
        /// returns only those at the positions of the given annotations. Element i therefore
        /// belongs to annotations[i], which Shift0 and Shift rely on, and the parent mass is the
        /// modified peptide's mass.
        /// </summary>
        private static double[] ConstructMsmsMasses(string sequence, Modification[] fixedMods, PeptideModificationState varMods, IList<PeakAnnotation> annotations, out double parentMass, FragmentationType fragType, int charge, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses) {
            Peptide p = new Peptide(sequence);
            p.ApplyFixedModifications(fixedMods);
            ModifiedPeptide mod = p.SetVariableModifications(varMods, 0);
            parentMass = mod.mass;
            PeakAnnotation[] allTable;
            int[] dependenceTable;
            double[] allMasses = fragType.GetQueryMasses(sequence, p.FixedModifications, varMods, charge, out allTable, out dependenceTable, true, true, higherCharges, includeWater, includeAmmonia, dependentLosses, new double[0], new char[0], null, null);
            double[] toReturn = new double[annotations.Count];
            for (int i = 0; i < annotations.Count; i++) {
                // Each annotation from the observed spectrum is located in this state's full
                // fragment table. This carries the peaks matched for one label state over to the
                // others.
                toReturn[i] = allMasses[allTable.IndexOf(annotations[i])];
            }
            return toReturn;
        }
    }
}
