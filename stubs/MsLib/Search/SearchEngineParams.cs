// Stand-in for MsLib.Search.SearchEngineParams (maker's library, not available): the settings of
// one database search (digestion, modifications, databases, tolerances and fragment matching),
// as handed to the search engine in a parameter file of "name=value" lines.
using System;
using System.Collections.Generic;
using System.IO;
using MsLib.Decoy;
using MsLib.Enums;
using MsLib.Fragment;
using MsLib.Mol;

namespace MsLib.Search
{
    public class SearchEngineParams : ICloneable
    {
        public SearchEngineParams(string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, string[] variableModifications,
            string[] fixedModifications, string[] fastaFiles, DecoyMode decoyMode, bool includeContaminants, bool equalIl,
            string specialAas, double peptideMassTol, int minScore, bool hasAdditionalVariableModifications,
            string[][] additionalVariableModifications, string[][] additionalVariableModificationProteins, double topxWindow,
            double maxPeptideMass, int maxNmods, bool allIonFragmentation, int minUnspecificLength, int maxUnspecificLength)
            : this(enzymes, enzymeMode, maxMissedCleavages, variableModifications, fixedModifications, false, new string[0][],
                fastaFiles, decoyMode, includeContaminants, equalIl, specialAas, peptideMassTol, minScore,
                hasAdditionalVariableModifications, additionalVariableModifications, additionalVariableModificationProteins,
                topxWindow, maxPeptideMass, maxNmods, allIonFragmentation, minUnspecificLength, maxUnspecificLength)
        {
        }

        /// <param name="hasLabels">Whether labels holds the label modifications of each label state.</param>
        public SearchEngineParams(string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, string[] variableModifications,
            string[] fixedModifications, bool hasLabels, string[][] labels, string[] fastaFiles, DecoyMode decoyMode,
            bool includeContaminants, bool equalIl, string specialAas, double peptideMassTol, int minScore,
            bool hasAdditionalVariableModifications, string[][] additionalVariableModifications,
            string[][] additionalVariableModificationProteins, double topxWindow, double maxPeptideMass, int maxNmods,
            bool allIonFragmentation, int minUnspecificLength, int maxUnspecificLength)
        {
            Enzymes = enzymes ?? new string[0];
            EnzymeModeEnum = enzymeMode;
            MaxMissedCleavages = maxMissedCleavages;
            VariableModifications = variableModifications ?? new string[0];
            FixedModifications = fixedModifications ?? new string[0];
            LabelModifications = hasLabels && labels != null ? labels : new string[0][];
            FastaFiles = fastaFiles ?? new string[0];
            DecoyMode = decoyMode;
            IncludeContaminants = includeContaminants;
            EqualIl = equalIl;
            SpecialAas = specialAas;
            PeptideMassTol = peptideMassTol;
            MinScore = minScore;
            HasAdditionalVariableModifications = hasAdditionalVariableModifications;
            additionalVariableModifications1 = additionalVariableModifications ?? new string[0][];
            AdditionalVariableModificationProteins = additionalVariableModificationProteins ?? new string[0][];
            TopxWindow = topxWindow;
            MaxPeptideMass = maxPeptideMass;
            MaxNmods = maxNmods;
            AllIonFragmentation = allIonFragmentation;
            MinUnspecificLength = minUnspecificLength;
            MaxUnspecificLength = maxUnspecificLength;
            MaxCombinations = 200;
            NumberOfCandidates = 15;
            FragType = FragmentationType.unknown.Name;
            FragmentIonTol = 20;
            FragmentIonTolUnit = "ppm";
            Topx = 12;
        }

        private string[][] additionalVariableModifications1;

        public string[] Enzymes { get; set; }
        public EnzymeMode EnzymeModeEnum { get; set; }
        public int MaxMissedCleavages { get; set; }
        public string[] VariableModifications { get; set; }
        public string[] FixedModifications { get; set; }

        /// <summary>
        /// The label modifications of each label state.
        /// </summary>
        public string[][] LabelModifications { get; set; }

        public string[] FastaFiles { get; set; }
        public DecoyMode DecoyMode { get; set; }
        public bool IncludeContaminants { get; set; }
        public bool EqualIl { get; set; }
        public string SpecialAas { get; set; }

        /// <summary>
        /// The precursor mass tolerance in ppm.
        /// </summary>
        public double PeptideMassTol { get; set; }

        /// <summary>
        /// The minimum score handed to the search engine with the settings; the in-process search
        /// (MaxQuant2.Search.SearchEngineAnalysis) reports every candidate with a positive score and
        /// leaves thresholds to the later filtering.
        /// </summary>
        public int MinScore { get; set; }

        public bool HasAdditionalVariableModifications { get; set; }

        /// <summary>
        /// All additional variable modifications, of every protein group.
        /// </summary>
        public string[] AdditionalVariableModifications
        {
            get
            {
                var all = new List<string>();
                foreach (string[] mods in additionalVariableModifications1)
                {
                    foreach (string m in mods) if (!all.Contains(m)) all.Add(m);
                }
                return all.ToArray();
            }
        }

        public string[][] AdditionalVariableModificationProteins { get; set; }
        public double TopxWindow { get; set; }
        public double MaxPeptideMass { get; set; }
        public int MaxNmods { get; set; }
        public bool AllIonFragmentation { get; set; }
        public int MinUnspecificLength { get; set; }
        public int MaxUnspecificLength { get; set; }

        /// <summary>
        /// The most placements of the variable modifications scored per peptide.
        /// </summary>
        public int MaxCombinations { get; set; }

        /// <summary>
        /// How many of the best peptides are reported per spectrum.
        /// </summary>
        public int NumberOfCandidates { get; set; }

        public string FragType { get; set; }
        public double FragmentIonTol { get; set; }
        public string FragmentIonTolUnit { get; set; }
        public int Topx { get; set; }
        public bool HigherCharges { get; set; }
        public bool IncludeWater { get; set; }
        public bool IncludeAmmonia { get; set; }
        public bool DependentLosses { get; set; }

        /// <summary>
        /// Whether the prior correction for modifications and missed cleavages is applied to scores.
        /// </summary>
        public bool EmpiricalCorrection { get; set; } = true;

        public void AddFixedModification(string modification)
        {
            if (Array.IndexOf(FixedModifications, modification) < 0)
            {
                var list = new List<string>(FixedModifications) {modification};
                FixedModifications = list.ToArray();
            }
        }

        /// <summary>
        /// Takes the fragment matching of the mass analyzer's settings for spectra of this type.
        /// </summary>
        public void SetFromFragmentationType(FragmentSpectrumSettings settings, FragmentationType type)
        {
            FragType = type.Name;
            FragmentIonTol = settings.Tolerance.Value;
            FragmentIonTolUnit = settings.Unit;
            Topx = settings.Topx;
            HigherCharges = settings.HigherCharges;
            IncludeWater = settings.IncludeWater;
            IncludeAmmonia = settings.IncludeAmmonia;
            DependentLosses = settings.DependentLosses;
        }

        /// <summary>
        /// All-ion spectra: higher-energy fragments of every precursor at once, without losses.
        /// </summary>
        public void SetForAllIonFragmentation(double tolerance, string unit, int topx)
        {
            AllIonFragmentation = true;
            FragType = FragmentationType.hcd.Name;
            FragmentIonTol = tolerance;
            FragmentIonTolUnit = unit;
            Topx = topx;
            HigherCharges = false;
            IncludeWater = false;
            IncludeAmmonia = false;
            DependentLosses = false;
        }

        /// <summary>
        /// The label modifications of each label state.
        /// </summary>
        public Modification[][] GetLabelModifications2()
        {
            var result = new Modification[LabelModifications.Length][];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = Modification.FromStrings(LabelModifications[i]);
            }
            return result;
        }

        /// <summary>
        /// For each label state, the mass change its labels put on each residue they sit on; null
        /// where there are fewer than two states.
        /// </summary>
        public Dictionary<char, double>[] GetLmodShifts(Modification[][] labelMods)
        {
            if (labelMods.Length < 2) return null;
            var result = new Dictionary<char, double>[labelMods.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = new Dictionary<char, double>();
                foreach (Modification mod in labelMods[i])
                {
                    for (int j = 0; j < mod.AaCount; j++) result[i][mod.GetAaAt(j)] = mod.DeltaMass;
                }
            }
            return result;
        }

        public object Clone()
        {
            var clone = (SearchEngineParams) MemberwiseClone();
            clone.FixedModifications = (string[]) FixedModifications.Clone();
            return clone;
        }

        /// <summary>
        /// Writes the settings as "name=value" lines; lists are separated by ";", label states by "|".
        /// </summary>
        public void Write(string path)
        {
            var lines = new List<string>
            {
                "enzymes=" + string.Join(";", Enzymes), "enzymeMode=" + EnzymeModeEnum, "maxMissedCleavages=" + MaxMissedCleavages,
                "variableModifications=" + string.Join(";", VariableModifications), "fixedModifications=" + string.Join(";", FixedModifications),
                "labelModifications=" + string.Join("|", Array.ConvertAll(LabelModifications, x => string.Join(";", x))),
                "fastaFiles=" + string.Join(";", FastaFiles), "decoyMode=" + DecoyMode, "includeContaminants=" + IncludeContaminants,
                "equalIl=" + EqualIl, "specialAas=" + SpecialAas, "peptideMassTol=" + PeptideMassTol.ToString(System.Globalization.CultureInfo.InvariantCulture), "minScore=" + MinScore,
                "additionalVariableModifications=" + (HasAdditionalVariableModifications ? string.Join(";", AdditionalVariableModifications) : ""),
                "topxWindow=" + TopxWindow.ToString(System.Globalization.CultureInfo.InvariantCulture), "maxPeptideMass=" + MaxPeptideMass.ToString(System.Globalization.CultureInfo.InvariantCulture), "maxNmods=" + MaxNmods,
                "allIonFragmentation=" + AllIonFragmentation, "minUnspecificLength=" + MinUnspecificLength,
                "maxUnspecificLength=" + MaxUnspecificLength, "maxCombinations=" + MaxCombinations,
                "numberOfCandidates=" + NumberOfCandidates, "fragmentationType=" + FragType, "fragmentIonTol=" + FragmentIonTol.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "fragmentIonTolUnit=" + FragmentIonTolUnit, "topx=" + Topx, "higherCharges=" + HigherCharges,
                "includeWater=" + IncludeWater, "includeAmmonia=" + IncludeAmmonia, "dependentLosses=" + DependentLosses
            };
            File.WriteAllLines(path, lines);
        }
    }
}
