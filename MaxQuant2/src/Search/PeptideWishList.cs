/*
 * Gathers the distinct parameter combinations that describe protein, peptide and modified-peptide
 * list files, then builds those files or reports their paths through PeptideListController. Each
 * combination is stored as a key object in one of three hash sets. Keys compare all their fields,
 * and their hash is taken from the controller's descriptive string. AddPeptideFilesFirstSearch and
 * AddPeptideFilesMainSearch fill the sets from MaxQuantParams and drop repeated combinations.
 * CreateFiles and GetPaths only read the sets, so the sets must be filled first;
 * CreateProteinFilesImpl fills a fresh list of its own and builds its share of the protein files.
 */
using System;
using System.Collections.Generic;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Worker;
using MsLib.Data;
using MsLib.Decoy;
using MsLib.Enums;
using MsLib.Mol;
using Utils;

namespace MaxQuant2.Search {
    public class PeptideWishList {
        /// <summary>
        /// There is one set per kind of list file; together they hold every combination requested
        /// so far, and the builders and GetPaths enumerate them.
        /// </summary>
        private readonly HashSet<WishListProtein> proteins = new HashSet<WishListProtein>();
        private readonly HashSet<WishListPeptide> peptides = new HashSet<WishListPeptide>();
        private readonly HashSet<WishListModPeptide> modPeptides = new HashSet<WishListModPeptide>();

        /// <summary>
        /// Key for a protein list made of the FASTA files, the decoy strategy and the two flags.
        /// Its Equals and GetHashCode let the set hold one key per combination, and CreateFile and
        /// GetPath forward the same four values to the controller.
        /// </summary>
        private class WishListProtein {
            private readonly string[] fastaFiles;
            private readonly DecoyStrategy decoyStrategy;
            private readonly bool includeContamiants;
            private readonly bool equalIl;

            internal WishListProtein(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContamiants, bool equalIl) {
                this.fastaFiles = fastaFiles;
                this.decoyStrategy = decoyStrategy;
                this.includeContamiants = includeContamiants;
                this.equalIl = equalIl;
            }

            #region Equals and GetHashCode

            /// <summary>
            /// Requires the exact runtime type, so null and objects of any other type, derived
            /// types included, never compare equal.
            /// </summary>
            public override bool Equals(object obj) {
                if (ReferenceEquals(null, obj))
                    return false;
                if (ReferenceEquals(this, obj))
                    return true;
                return obj.GetType() == typeof (WishListProtein) && Equals((WishListProtein) obj);
            }

            public bool Equals(WishListProtein other) {
                if (ReferenceEquals(null, other))
                    return false;
                if (ReferenceEquals(this, other))
                    return true;
                // decoyStrategy is compared through the static object.Equals, so two null
                // strategies count as equal; the array fields go through ArrayUtils.EqualArrays.
                return ArrayUtils.EqualArrays(other.fastaFiles, fastaFiles) && Equals(other.decoyStrategy, decoyStrategy)
                    && other.includeContamiants == includeContamiants && other.equalIl == equalIl;
            }

            public override int GetHashCode() {
                // Equal keys must give equal hash codes for the set to merge them; this hash comes
                // from the controller's protein string for the same four values.
                return PeptideListController.GetProteinString(fastaFiles, decoyStrategy, includeContamiants, equalIl).GetHashCode();
            }

            #endregion

            public void CreateFile(PeptideListController plc, BasicParams mqpar) {
                // Requests a new temp folder from mqpar on every call and ignores the value that
                // GetProteinSet returns.
                plc.GetProteinSet(fastaFiles, decoyStrategy, includeContamiants, equalIl, mqpar.GetNextTempFolder(), false);
            }

            public string GetPath(PeptideListController plc) {
                return plc.GetProteinPath(fastaFiles, decoyStrategy, includeContamiants, equalIl);
            }
        }

        /// <summary>
        /// Key for an unmodified peptide list made of the protein-level values plus enzymes, enzyme
        /// mode, missed cleavages, fixed modifications and the two length bounds. Label
        /// modifications reach this key only when the Add methods fold them into
        /// fixedModifications.
        /// </summary>
        private class WishListPeptide {
            private readonly string[] fastaFiles;
            private readonly DecoyStrategy decoyStrategy;
            private readonly bool includeContamiants;
            private readonly bool equalIl;
            private readonly string[] enzymes;
            private readonly EnzymeMode enzymeMode;
            private readonly int maxMissedCleavages;
            private readonly string[] fixedModifications;
            private readonly int minPepLenNoEnzyme;
            private readonly int maxPepLenNoEnzyme;

            internal WishListPeptide(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContamiants, bool equalIl, string[] enzymes, EnzymeMode enzymeMode,
                int maxMissedCleavages, string[] fixedModifications, int minPepLenNoEnzyme, int maxPepLenNoEnzyme) {
                this.fastaFiles = fastaFiles;
                this.decoyStrategy = decoyStrategy;
                this.includeContamiants = includeContamiants;
                this.equalIl = equalIl;
                this.enzymes = enzymes;
                this.enzymeMode = enzymeMode;
                this.maxMissedCleavages = maxMissedCleavages;
                this.fixedModifications = fixedModifications;
                this.minPepLenNoEnzyme = minPepLenNoEnzyme;
                this.maxPepLenNoEnzyme = maxPepLenNoEnzyme;
            }

            #region Equals and GetHashCode

            /// <summary>
            /// Uses the same exact-type rule as the protein key.
            /// </summary>
            public override bool Equals(object obj) {
                if (ReferenceEquals(null, obj))
                    return false;
                if (ReferenceEquals(this, obj))
                    return true;
                return obj.GetType() == typeof (WishListPeptide) && Equals((WishListPeptide) obj);
            }

            public bool Equals(WishListPeptide other) {
                if (ReferenceEquals(null, other))
                    return false;
                if (ReferenceEquals(this, other))
                    return true;
                // Every field takes part in the comparison, so changing any parameter, for example
                // maxMissedCleavages from 2 to 3, gives a separate key and a separate peptide
                // file.
                return ArrayUtils.EqualArrays(other.fastaFiles, fastaFiles) && Equals(other.decoyStrategy, decoyStrategy)
                    && other.includeContamiants == includeContamiants && other.equalIl == equalIl
                    && ArrayUtils.EqualArrays(other.enzymes, enzymes) && other.enzymeMode == enzymeMode
                    && other.maxMissedCleavages == maxMissedCleavages && ArrayUtils.EqualArrays(other.fixedModifications, fixedModifications)
                    && other.minPepLenNoEnzyme == minPepLenNoEnzyme && other.maxPepLenNoEnzyme == maxPepLenNoEnzyme;
            }

            public override int GetHashCode() {
                // The hash comes from the controller's peptide string; because the set still
                // checks Equals, two keys that share a hash stay distinct unless their fields
                // match.
                return PeptideListController.GetPeptideString(fastaFiles, decoyStrategy, includeContamiants, equalIl, enzymes, enzymeMode, maxMissedCleavages, fixedModifications, maxPepLenNoEnzyme, maxPepLenNoEnzyme).GetHashCode();
            }

            #endregion

            public void CreateFile(PeptideListController plc, BasicParams mqpar, int nCores, string searchFolder, string infoFolder, bool runOnCluster) {
                // Builds the peptide set in searchFolder with a new temp folder, passes nCores,
                // infoFolder and runOnCluster through, and requests
                // BuildType.externalCalculations.
                plc.GetPeptideSet(searchFolder, fastaFiles, decoyStrategy, includeContamiants, equalIl, enzymes, enzymeMode, maxMissedCleavages, fixedModifications,
                    minPepLenNoEnzyme, maxPepLenNoEnzyme, mqpar.GetNextTempFolder(), nCores, infoFolder, runOnCluster, BuildType.externalCalculations);
            }

            public string GetPath(PeptideListController plc) {
                return plc.GetPeptidePath(fastaFiles, decoyStrategy, includeContamiants, equalIl, enzymes, enzymeMode, maxMissedCleavages, fixedModifications, minPepLenNoEnzyme, maxPepLenNoEnzyme);
            }
        }

        /// <summary>
        /// Key for a modified-peptide list made of the peptide-level values plus variable
        /// modifications, labelModifications, the additional variable modification flag and arrays,
        /// additionalVariableModificationProteins, maxPeptideMass and maxNmods.
        /// </summary>
        private class WishListModPeptide {
            private readonly string[] fastaFiles;
            private readonly DecoyStrategy decoyStrategy;
            private readonly bool includeContaminants;
            private readonly bool equalIl;
            private readonly string[] enzymes;
            private readonly EnzymeMode enzymeMode;
            private readonly int maxMissedCleavages;
            private readonly string[] fixedModifications;
            private readonly string[] variableModifications;
            private readonly string[][] labelModifications;
            private readonly bool hasAdditionalVariableModifications;
            private readonly string[][] additionalVariableModifications;
            private readonly string[][] additionalVariableModificationProteins;
            private readonly double maxPeptideMass;
            private readonly int maxNmods;
            private readonly int minPepLenNoEnzyme;
            private readonly int maxPepLenNoEnzyme;

            internal WishListModPeptide(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl, string[] enzymes, EnzymeMode enzymeMode,
                int maxMissedCleavages, string[] fixedModifications, string[] variableModifications, string[][] labelModifications, bool hasAdditionalVariableModifications,
                string[][] additionalVariableModifications, string[][] additionalVariableModificationProteins, double maxPeptideMass, int maxNmods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme) {
                this.fastaFiles = fastaFiles;
                this.decoyStrategy = decoyStrategy;
                this.includeContaminants = includeContaminants;
                this.equalIl = equalIl;
                this.enzymes = enzymes;
                this.enzymeMode = enzymeMode;
                this.maxMissedCleavages = maxMissedCleavages;
                this.fixedModifications = fixedModifications;
                this.variableModifications = variableModifications;
                this.labelModifications = labelModifications;
                this.hasAdditionalVariableModifications = hasAdditionalVariableModifications;
                this.additionalVariableModifications = additionalVariableModifications;
                this.additionalVariableModificationProteins = additionalVariableModificationProteins;
                this.maxPeptideMass = maxPeptideMass;
                this.maxNmods = maxNmods;
                this.minPepLenNoEnzyme = minPepLenNoEnzyme;
                this.maxPepLenNoEnzyme = maxPepLenNoEnzyme;
            }

            #region Equals and GetHashCode

            /// <summary>
            /// Uses the same exact-type rule as the other keys.
            /// </summary>
            public override bool Equals(object obj) {
                if (ReferenceEquals(null, obj))
                    return false;
                if (ReferenceEquals(this, obj))
                    return true;
                return obj.GetType() == typeof (WishListModPeptide) && Equals((WishListModPeptide) obj);
            }

            public bool Equals(WishListModPeptide other) {
                if (ReferenceEquals(null, other))
                    return false;
                if (ReferenceEquals(this, other))
                    return true;
                // Nested arrays are compared with EqualArraysOfArrays. maxPeptideMass uses exact
                // double equality, so 4000 and 4000.0001 give two keys.
                return ArrayUtils.EqualArrays(other.fastaFiles, fastaFiles) && Equals(other.decoyStrategy, decoyStrategy)
                    && other.includeContaminants == includeContaminants && other.equalIl == equalIl && ArrayUtils.EqualArrays(other.enzymes, enzymes)
                    && other.enzymeMode == enzymeMode && other.maxMissedCleavages == maxMissedCleavages
                    && ArrayUtils.EqualArrays(other.fixedModifications, fixedModifications) && ArrayUtils.EqualArrays(other.variableModifications, variableModifications)
                    && ArrayUtils.EqualArraysOfArrays(other.labelModifications, labelModifications) && other.hasAdditionalVariableModifications == hasAdditionalVariableModifications
                    && ArrayUtils.EqualArraysOfArrays(other.additionalVariableModifications, additionalVariableModifications) && ArrayUtils.EqualArraysOfArrays(other.additionalVariableModificationProteins, additionalVariableModificationProteins)
                    && other.maxPeptideMass == maxPeptideMass && other.maxNmods == maxNmods && other.minPepLenNoEnzyme == minPepLenNoEnzyme
                    && other.maxPepLenNoEnzyme == maxPepLenNoEnzyme;
            }

            public override int GetHashCode() {
                // The hash is taken from the controller's mod-peptide string built from this key's
                // fields.
                return PeptideListController.GetModPeptideString(fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages, fixedModifications, variableModifications, labelModifications, hasAdditionalVariableModifications, additionalVariableModifications, additionalVariableModificationProteins, maxPeptideMass, minPepLenNoEnzyme, maxPepLenNoEnzyme).GetHashCode();
            }

            #endregion

            public string GetPath(PeptideListController plc) {
                return plc.GetModPeptidePath(fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages, fixedModifications, variableModifications, labelModifications, hasAdditionalVariableModifications, additionalVariableModifications, additionalVariableModificationProteins, maxPeptideMass, minPepLenNoEnzyme, maxPepLenNoEnzyme);
            }

            public void CreateFile(PeptideListController plc, BasicParams mqpar, int nCores, string searchFolder, string infoFolder, bool runOnCluster) {
                // Like the peptide key, this builds through the controller in searchFolder with a
                // new temp folder and BuildType.externalCalculations.
                plc.GetModPeptideSet(searchFolder, fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages, fixedModifications, variableModifications, labelModifications, hasAdditionalVariableModifications, additionalVariableModifications, additionalVariableModificationProteins, maxPeptideMass, maxNmods, minPepLenNoEnzyme, maxPepLenNoEnzyme, mqpar.GetNextTempFolder(), nCores, infoFolder, runOnCluster, BuildType.externalCalculations);
            }
        }

        /// <summary>
        /// Wraps the values in a key and stores it unless an equal key is already present. The
        /// constructor keeps the arrays by reference, so changing them after the call also changes
        /// the stored key.
        /// </summary>
        internal void AddProteinSet(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContamiants, bool equalIl) {
            var wlp = new WishListProtein(fastaFiles, decoyStrategy, includeContamiants, equalIl);
            if (IsNewProtein(wlp))
                proteins.Add(wlp);
        }

        /// <summary>
        /// The callers in this class fold a label's modifications into fixedMods before calling, so
        /// each label becomes its own key.
        /// </summary>
        internal void AddPeptideSet(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContamiants, bool equalIl, string[] enzymes, EnzymeMode enzymeMode,
            int maxMissedCleavages, string[] fixedMods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme) {
            var wlp = new WishListPeptide(fastaFiles, decoyStrategy, includeContamiants, equalIl,
                enzymes, enzymeMode, maxMissedCleavages, fixedMods, minPepLenNoEnzyme, maxPepLenNoEnzyme);
            if (IsNewPeptide(wlp))
                peptides.Add(wlp);
        }

        /// <summary>
        /// hasAddtlVarMods, addtlVarMods and addtlVarModProteins are stored unchanged; the
        /// first-search callers pass false and empty arrays.
        /// </summary>
        internal void AddModPeptideSet(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContamiants,
            bool equalIl, string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, string[] fixedMods,
            string[] variableMods, string[][] labelMods, bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins, double maxPeptideMass,
            int maxNmods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme) {
            var wlp = new WishListModPeptide(fastaFiles, decoyStrategy, includeContamiants, equalIl, enzymes, enzymeMode, maxMissedCleavages,
                fixedMods, variableMods, labelMods, hasAddtlVarMods, addtlVarMods, addtlVarModProteins, maxPeptideMass, maxNmods, minPepLenNoEnzyme, maxPepLenNoEnzyme);
            if (IsNewModPeptide(wlp))
                modPeptides.Add(wlp);
        }

        /// <summary>
        /// Scans every stored key with Equals and returns false at the first match, so the result
        /// is true only when none matches.
        /// </summary>
        private bool IsNewProtein(WishListProtein wlp) {
            foreach (var existing in proteins)
                if (existing.Equals(wlp))
                    return false;
            return true;
        }

        /// <summary>
        /// Does the same scan as IsNewProtein, over the peptide keys.
        /// </summary>
        private bool IsNewPeptide(WishListPeptide wlp) {
            foreach (var existing in peptides)
                if (existing.Equals(wlp))
                    return false;
            return true;
        }

        /// <summary>
        /// Does the same scan as IsNewProtein, over the modified-peptide keys.
        /// </summary>
        private bool IsNewModPeptide(WishListModPeptide wlp) {
            foreach (var existing in modPeptides)
                if (existing.Equals(wlp))
                    return false;
            return true;
        }

        /// <summary>
        /// Starts a ProteinFileCreator configured with the info folder, core count, cluster flag,
        /// search folder and parameter file path.
        /// </summary>
        public void CreateProteinFiles(string searchFolder, string mqparFile, int nCores, string infoFolder, bool runOnCluster) {
            var work = new ProteinFileCreator(infoFolder, nCores, runOnCluster, searchFolder, mqparFile);
            work.Start();
        }

        /// <summary>
        /// Entry point for each worker: it rereads the parameter file, rebuilds the whole list,
        /// then builds only the protein keys at positions index, index + nCores and so on. With
        /// five keys, nCores 2 and index 1, it builds keys 1 and 3. Each worker rebuilds the set on
        /// its own, so the split covers every key exactly once only if all workers enumerate the
        /// set in the same order.
        /// </summary>
        public static void CreateProteinFilesImpl(string searchFolder, string mqparFile, int nCores, int index) {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var set = new PeptideWishList();
            set.AddPeptideFilesFirstSearch(mqpar);
            set.AddPeptideFilesMainSearch(mqpar);
            var pslc = new PeptideListController(searchFolder);

            var plis = ArrayUtils.ToArray(set.proteins);
            for (var i = index; i < plis.Length; i += nCores)
                plis[i].CreateFile(pslc, mqpar);
        }

        /// <summary>
        /// Builds peptide files before modified-peptide files, one key at a time, each with the
        /// full nCores; protein keys are not built here.
        /// </summary>
        public void CreateFiles(string searchFolder, MaxQuantParams mqpar, int nCores, string infoFolder, bool runOnCluster) {
            var plc = new PeptideListController(searchFolder);
            foreach (var plp in peptides)
                plp.CreateFile(plc, mqpar, nCores, searchFolder, infoFolder, runOnCluster);

            foreach (var plp in modPeptides)
                plp.CreateFile(plc, mqpar, nCores, searchFolder, infoFolder, runOnCluster);
        }

        /// <summary>
        /// Collecting into a string set means keys that map to the same path, even across the three
        /// kinds, appear once. The order of the returned array follows the set's enumeration.
        /// </summary>
        public string[] GetPaths(string searchFolder, MaxQuantParams mqpar) {
            var plc = new PeptideListController(searchFolder);
            var paths = new HashSet<string>();
            foreach (var wp in proteins)
                paths.Add(wp.GetPath(plc));

            foreach (var wp in peptides)
                paths.Add(wp.GetPath(plc));

            foreach (var wp in modPeptides)
                paths.Add(wp.GetPath(plc));
            return ArrayUtils.ToArray(paths);
        }

        /// <summary>
        /// Adds the main-search keys: one protein key for the configured FASTA files and decoy
        /// mode, then, for each parameter group, peptide and modified-peptide keys chosen by the
        /// group's run type and labels.
        /// </summary>
        public void AddPeptideFilesMainSearch(MaxQuantParams mqpar) {
            AddProteinSet(mqpar.fastaFiles, ProteinSet.GetDecoyStrategy(mqpar.DecoyMode, mqpar.specialAas),
                mqpar.includeContamiants, mqpar.equalIl);

            for (var i = 0; i < mqpar.groups.Length; i++) {
                var gparams = mqpar.groups[i];
                {
                    // All-ion-fragmentation groups get one peptide key with only the fixed
                    // modifications. Other groups get one key per entry in labels, each with that
                    // label's modifications appended to the fixed ones, and no key at all when
                    // labels is empty.
                    if (gparams.lcmsRunType == Data.LcmsRunType.AllIonFragmentation) {
                        AddPeptideSet(mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants,
                            mqpar.equalIl, gparams.enzymes, gparams.enzymeMode,
                            gparams.maxMissedCleavages, mqpar.fixedModifications,
                            mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                    } else {
                        var labelMods = gparams.labels;
                        foreach (var labelMod in labelMods)
                            AddPeptideSet(mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants,
                                mqpar.equalIl, gparams.enzymes, gparams.enzymeMode,
                                gparams.maxMissedCleavages,
                                ArrayUtils.Concat(mqpar.fixedModifications, labelMod),
                                mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                    }
                    // All-ion-fragmentation groups keep the whole labels array as
                    // labelModifications in a single modified-peptide key.
                    if (gparams.lcmsRunType == Data.LcmsRunType.AllIonFragmentation) {
                        AddModPeptideSet(mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants,
                            mqpar.equalIl, gparams.enzymes, gparams.enzymeMode,
                            gparams.maxMissedCleavages, mqpar.fixedModifications,
                            gparams.variableModifications, gparams.labels, gparams.hasAdditionalVariableModifications, gparams.additionalVariableModifications, gparams.additionalVariableModificationProteins,
                            mqpar.maxPeptideMass, gparams.maxNmods, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                    } else {
                        // With multiplicity above 1, there is one key that carries all labels plus
                        // one key per label folded into the fixed modifications with an empty
                        // label array; two labels give three keys. Otherwise a single key with no
                        // label modifications is added.
                        if (gparams.multiplicity > 1) {
                            AddModPeptideSet(mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants,
                                mqpar.equalIl, gparams.enzymes, gparams.enzymeMode,
                                gparams.maxMissedCleavages, mqpar.fixedModifications,
                                gparams.variableModifications, gparams.labels, gparams.hasAdditionalVariableModifications, gparams.additionalVariableModifications, gparams.additionalVariableModificationProteins,
                                mqpar.maxPeptideMass, gparams.maxNmods, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                            var labelMods = gparams.labels;
                            foreach (var labelMod in labelMods)
                                AddModPeptideSet(mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants,
                                    mqpar.equalIl, gparams.enzymes, gparams.enzymeMode,
                                    gparams.maxMissedCleavages,
                                    ArrayUtils.Concat(mqpar.fixedModifications, labelMod),
                                    gparams.variableModifications, new string[0][], gparams.hasAdditionalVariableModifications, gparams.additionalVariableModifications, gparams.additionalVariableModificationProteins,
                                    mqpar.maxPeptideMass, gparams.maxNmods, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                        } else {
                            AddModPeptideSet(mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants,
                                mqpar.equalIl, gparams.enzymes, gparams.enzymeMode,
                                gparams.maxMissedCleavages, mqpar.fixedModifications,
                                gparams.variableModifications, new string[0][], gparams.hasAdditionalVariableModifications, gparams.additionalVariableModifications, gparams.additionalVariableModificationProteins,
                                mqpar.maxPeptideMass, gparams.maxNmods, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the first-search keys, which use FastaFilesFirstSearch and DecoyMode.None
        /// throughout. The loop runs per raw file rather than per group, so files that share a
        /// group produce equal keys, which the Add methods drop.
        /// </summary>
        public void AddPeptideFilesFirstSearch(MaxQuantParams mqpar) {
            AddProteinSet(mqpar.FastaFilesFirstSearch, ProteinSet.GetDecoyStrategy(DecoyMode.None, mqpar.specialAas),
                mqpar.includeContamiants, mqpar.equalIl);

            for (var f = 0; f < mqpar.FilePaths.Length; f++) {
                var gparams = mqpar.GetGroupParamsForFile(f);
                var varMods = gparams.variableModifications;
                // The first-search variable modifications, and separately the first-search enzymes
                // and enzyme mode, replace the group's values only when the matching use flag is
                // set.
                if (gparams.useVariableModificationsFirstSearch)
                    varMods = gparams.variableModificationsFirstSearch;
                var enzymes = gparams.enzymes;
                var enzymeMode = gparams.enzymeMode;
                if (gparams.useEnzymeFirstSearch) {
                    enzymes = gparams.enzymesFirstSearch;
                    enzymeMode = gparams.enzymeModeFirstSearch;
                }
                // Peptide keys follow the same label rule as the main search: one key without
                // labels for all-ion fragmentation, otherwise one key per label.
                if (gparams.lcmsRunType == Data.LcmsRunType.AllIonFragmentation) {
                    AddPeptideSet(mqpar.FastaFilesFirstSearch, ProteinSet.GetDecoyStrategy(DecoyMode.None, mqpar.specialAas),
                        mqpar.includeContamiants, mqpar.equalIl, enzymes, enzymeMode,
                        gparams.maxMissedCleavages, mqpar.fixedModifications,
                        mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                } else {
                    var labelMods = gparams.labels;
                    foreach (var labelMod in labelMods)
                        AddPeptideSet(mqpar.FastaFilesFirstSearch, ProteinSet.GetDecoyStrategy(DecoyMode.None, mqpar.specialAas),
                            mqpar.includeContamiants, mqpar.equalIl, enzymes, enzymeMode,
                            gparams.maxMissedCleavages, ArrayUtils.Concat(mqpar.fixedModifications, labelMod),
                            mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                }
                // Modified-peptide keys here drop the additional variable modifications and cap
                // maxPeptideMass at 4000 and maxNmods at 2. Mass 6000 with 5 mods becomes 4000
                // with 2; mass 3000 with 1 mod stays as it is. Groups that are not all-ion
                // fragmentation get one key per label, folded into the fixed modifications, and
                // never a combined key, whatever the multiplicity.
                if (gparams.lcmsRunType == Data.LcmsRunType.AllIonFragmentation) {
                    AddModPeptideSet(mqpar.FastaFilesFirstSearch, ProteinSet.GetDecoyStrategy(DecoyMode.None, mqpar.specialAas),
                        mqpar.includeContamiants, mqpar.equalIl, enzymes, enzymeMode,
                        gparams.maxMissedCleavages, mqpar.fixedModifications,
                        varMods, gparams.labels, false, new string[0][], new string[0][], Math.Min(4000,
                        mqpar.maxPeptideMass), Math.Min(gparams.maxNmods, 2),
                        mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                } else {
                    var labelMods = gparams.labels;
                    foreach (var labelMod in labelMods)
                        AddModPeptideSet(mqpar.FastaFilesFirstSearch, ProteinSet.GetDecoyStrategy(DecoyMode.None, mqpar.specialAas),
                            mqpar.includeContamiants, mqpar.equalIl, enzymes, enzymeMode,
                            gparams.maxMissedCleavages, ArrayUtils.Concat(mqpar.fixedModifications, labelMod),
                            varMods, new string[0][], false, new string[0][],
                            new string[0][], Math.Min(4000, mqpar.maxPeptideMass), Math.Min(gparams.maxNmods, 2), mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                }
            }
        }
    }
}
