// Stand-in for MsLib.Data.PeptideListController (maker's library, not available): builds the
// protein, peptide and modified peptide sets of a search once and keeps them in its folder, each
// under a name made from the settings it was built with, so later calls read them back.
using System;
using System.Collections.Generic;
using System.IO;
using BasicLib.Util;
using MsLib.Decoy;
using MsLib.Enums;
using MsLib.Mol;
using MsLib.Search;

namespace MsLib.Data
{
    public class PeptideListController
    {
        private readonly string folder;

        public PeptideListController(string folder)
        {
            this.folder = folder;
        }

        private static string Join(IEnumerable<string> x)
        {
            return x == null ? "" : string.Join(";", x);
        }

        private static string Join(IEnumerable<string[]> x)
        {
            var parts = new List<string>();
            if (x != null) foreach (string[] a in x) parts.Add(Join(a));
            return string.Join("|", parts);
        }

        private static string Decoy(DecoyStrategy d)
        {
            return d == null ? "none" : d.Mode + ":" + d.SpecialAas;
        }

        public static string GetProteinString(IList<string> fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl)
        {
            return "proteins:" + Join(fastaFiles) + "/" + Decoy(decoyStrategy) + "/" + includeContaminants + "/" + equalIl;
        }

        public static string GetPeptideString(IList<string> fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl,
            IList<string> enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, IList<string> fixedModifications, int minLen, int maxLen)
        {
            return GetProteinString(fastaFiles, decoyStrategy, includeContaminants, equalIl).Replace("proteins:", "peptides:") + "/" +
                   Join(enzymes) + "/" + enzymeMode + "/" + maxMissedCleavages + "/" + Join(fixedModifications) + "/" + minLen + "/" + maxLen;
        }

        public static string GetModPeptideString(IList<string> fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl,
            IList<string> enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, IList<string> fixedModifications, IList<string> variableModifications,
            string[][] labelModifications, bool hasAdditionalVariableModifications, string[][] additionalVariableModifications,
            string[][] additionalVariableModificationProteins, double maxPeptideMass, int minLen, int maxLen)
        {
            return GetPeptideString(fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages,
                       fixedModifications, minLen, maxLen).Replace("peptides:", "modpeptides:") + "/" + Join(variableModifications) + "/" +
                   Join(labelModifications) + "/" + (hasAdditionalVariableModifications ? Join(additionalVariableModifications) + "/" +
                                                     Join(additionalVariableModificationProteins) : "") + "/" + maxPeptideMass;
        }

        /// <summary>
        /// A file name from the description (a stable hash of it).
        /// </summary>
        private string PathOf(string prefix, string description)
        {
            ulong h = 14695981039346656037;
            foreach (char c in description) h = unchecked((h ^ c) * 1099511628211);
            return Path.Combine(folder ?? "", prefix + h.ToString("x16"));
        }

        public string GetProteinPath(IList<string> fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl)
        {
            return PathOf("proteins_", GetProteinString(fastaFiles, decoyStrategy, includeContaminants, equalIl));
        }

        public string GetPeptidePath(IList<string> fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl,
            IList<string> enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, IList<string> fixedModifications, int minLen, int maxLen)
        {
            return PathOf("peptides_", GetPeptideString(fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode,
                maxMissedCleavages, fixedModifications, minLen, maxLen)) + ".bin";
        }

        public string GetModPeptidePath(IList<string> fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl,
            IList<string> enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, IList<string> fixedModifications, IList<string> variableModifications,
            string[][] labelModifications, bool hasAdditionalVariableModifications, string[][] additionalVariableModifications,
            string[][] additionalVariableModificationProteins, double maxPeptideMass, int minLen, int maxLen)
        {
            return PathOf("modpeptides_", GetModPeptideString(fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode,
                maxMissedCleavages, fixedModifications, variableModifications, labelModifications, hasAdditionalVariableModifications,
                additionalVariableModifications, additionalVariableModificationProteins, maxPeptideMass, minLen, maxLen)) + ".bin";
        }

        public ProteinSet GetProteinSet(IList<string> fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl)
        {
            string path = GetProteinPath(fastaFiles, decoyStrategy, includeContaminants, equalIl);
            if (Directory.Exists(path))
            {
                try
                {
                    return new ProteinSet(path);
                }
                catch (IOException)
                {
                    // an unfinished set is built anew
                }
            }
            return new ProteinSet(path, fastaFiles, null, FileUtils.GetContaminantFilePath(), null, decoyStrategy, includeContaminants, equalIl);
        }

        /// <summary>
        /// The protein set; the temporary folder and the flag are not needed to build it.
        /// </summary>
        public ProteinSet GetProteinSet(IList<string> fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl,
            string tempFolder, bool readOnly)
        {
            return GetProteinSet(fastaFiles, decoyStrategy, includeContaminants, equalIl);
        }

        /// <summary>
        /// The peptides of the digestion, built and saved where not saved yet. Peptides of a specific
        /// digestion are kept from 7 residues on; minLen and maxLen bound the others. The temporary
        /// folder, core count, info folder and cluster flags are not needed to build it.
        /// </summary>
        public PeptideSet GetPeptideSet(string searchFolder, IList<string> fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants,
            bool equalIl, string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, string[] fixedModifications, int minLen, int maxLen,
            string tempFolder, int nCores, string infoFolder, bool runOnCluster, bool externalCalculations)
        {
            string path = GetPeptidePath(fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages,
                fixedModifications, minLen, maxLen);
            if (File.Exists(path)) return new PeptideSet(path);
            ProteinSet proteins = GetProteinSet(fastaFiles, decoyStrategy, includeContaminants, equalIl);
            bool specific = enzymeMode == EnzymeMode.Specific || enzymeMode == EnzymeMode.Full;
            var set = new PeptideSet(proteins, Tables.ToEnzymes(enzymes), enzymeMode, maxMissedCleavages, specific ? 7 : minLen,
                specific ? int.MaxValue : maxLen);
            set.Write(path);
            return set;
        }

        /// <summary>
        /// The modified peptides (variable modifications and the additional ones; labels are fixed per
        /// label state and not put on here), built and saved where not saved yet.
        /// </summary>
        public ModifiedPeptideSet GetModPeptideSet(string searchFolder, IList<string> fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants,
            bool equalIl, string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, string[] fixedModifications, string[] variableModifications,
            string[][] labelModifications, bool hasAdditionalVariableModifications, string[][] additionalVariableModifications,
            string[][] additionalVariableModificationProteins, double maxPeptideMass, int maxNmods, int minLen, int maxLen, string tempFolder,
            int nCores, string infoFolder, bool runOnCluster, bool externalCalculations)
        {
            string path = GetModPeptidePath(fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode, maxMissedCleavages,
                fixedModifications, variableModifications, labelModifications, hasAdditionalVariableModifications, additionalVariableModifications,
                additionalVariableModificationProteins, maxPeptideMass, minLen, maxLen);
            if (File.Exists(path)) return new ModifiedPeptideSet(path);
            PeptideSet peptides = GetPeptideSet(searchFolder, fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode,
                maxMissedCleavages, fixedModifications, minLen, maxLen, tempFolder, nCores, infoFolder, runOnCluster, externalCalculations);
            var variable = new List<string>(variableModifications ?? new string[0]);
            if (hasAdditionalVariableModifications && additionalVariableModifications != null)
            {
                foreach (string[] mods in additionalVariableModifications)
                {
                    foreach (string m in mods) if (!variable.Contains(m)) variable.Add(m);
                }
            }
            var set = new ModifiedPeptideSet(peptides, Modification.FromStrings(fixedModifications ?? new string[0]),
                Modification.FromStrings(variable), maxNmods, maxPeptideMass);
            set.Write(path);
            return set;
        }

        private static readonly object building = new object();

        /// <summary>
        /// The three sets of the search's settings. Searches that run side by side take their turns,
        /// so that a set is built and saved once and read only when whole.
        /// </summary>
        public void GetData(out ProteinSet proteinSet, out PeptideSet peptideSet, out ModifiedPeptideSet modifiedPeptideSet,
            SearchEngineParams sp, int nCores, string searchFolder, bool externalCalculations)
        {
            lock (building)
            {
                GetSets(out proteinSet, out peptideSet, out modifiedPeptideSet, sp, nCores, searchFolder, externalCalculations);
            }
        }

        private void GetSets(out ProteinSet proteinSet, out PeptideSet peptideSet, out ModifiedPeptideSet modifiedPeptideSet,
            SearchEngineParams sp, int nCores, string searchFolder, bool externalCalculations)
        {
            DecoyStrategy decoy = ProteinSet.GetDecoyStrategy(sp.DecoyMode, sp.SpecialAas);
            proteinSet = GetProteinSet(sp.FastaFiles, decoy, sp.IncludeContaminants, sp.EqualIl);
            peptideSet = GetPeptideSet(searchFolder, sp.FastaFiles, decoy, sp.IncludeContaminants, sp.EqualIl, sp.Enzymes, sp.EnzymeModeEnum,
                sp.MaxMissedCleavages, sp.FixedModifications, sp.MinUnspecificLength, sp.MaxUnspecificLength, null, nCores, null, false,
                externalCalculations);
            modifiedPeptideSet = GetModPeptideSet(searchFolder, sp.FastaFiles, decoy, sp.IncludeContaminants, sp.EqualIl, sp.Enzymes,
                sp.EnzymeModeEnum, sp.MaxMissedCleavages, sp.FixedModifications, sp.VariableModifications, sp.LabelModifications,
                sp.HasAdditionalVariableModifications, new[] {sp.AdditionalVariableModifications}, sp.AdditionalVariableModificationProteins,
                sp.MaxPeptideMass, sp.MaxNmods, sp.MinUnspecificLength, sp.MaxUnspecificLength, null, nCores, null, false, externalCalculations);
        }
    }
}
