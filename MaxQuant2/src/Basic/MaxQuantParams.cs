using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;
using MaxQuant2.Data;
using MaxQuant2.Enums;
using MaxQuant2.Lfq;
using MsLib.Fragment;
using MsLib.Enums;
using MsLib.Decoy;
using MsLib.Data;
using BasicLib.Util;

namespace MaxQuant2.Basic
{
    /// <summary>
    /// Class to contain query parameters for MaxQuant analysis.
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true), XmlRoot(ElementName = "MaxQuantParams", IsNullable = false)]
    [DebuggerStepThrough]
    public class MaxQuantParams : BasicParams
    {
        /// <summary>
        /// Setting for msms.
        /// </summary>
        [XmlIgnore] public Dictionary<string, FragmentSpectrumSettings> msmsParams = new Dictionary<string, FragmentSpectrumSettings>();

        /// <summary>
        /// names of fasta files for peptide identification.
        /// </summary>
        [XmlArray("fastaFiles")] public string[] fastaFiles = new string[0];

        /// <summary>
        /// names of fasta files for the first search in two-step search.
        /// </summary>
        [XmlArray("fastaFilesFirstSearch")] public string[] fastaFilesFirstSearch = new string[0];

        /// <summary>
        /// Whether lfq quantitation is computed separately for experimental groups.
        /// </summary>
        [XmlElement("separateLfq")] public bool separateLfq = true;

        /// <summary>
        /// Whether feasible ms/ms is requried for lfq quantitation.
        /// </summary>
        [XmlElement("lfqRequireMsms")] public bool lfqRequireMsms = true;

        /// <summary>
        /// Special amino acids for change.
        /// </summary>
        [XmlElement("specialAas")] public string specialAas = "";

        /// <summary>
        /// Whether contamiant databaser is included.
        /// </summary>
        [XmlElement("includeContamiants")] public bool includeContamiants = true;

        /// <summary>
        /// Whether I and L is equalized in the search.
        /// </summary>
        [XmlElement("equalIl")] public bool equalIl = true;

        /// <summary>
        /// Time window for Top-X peak calculation.
        /// </summary>
        [XmlElement("topxWindow")] public double topxWindow = 100;

        /// <summary>
        /// Maximum peptide mass to be considered.
        /// </summary>
        [XmlElement("maxPeptideMass")] public double maxPeptideMass = 5000;

        /// <summary>
        /// Fraction of peaks passing quality check should be PIF to be considered valid.
        /// </summary>
        [XmlElement("reporterPif")] public double reporterPif = 0.75;

        /// <summary>
        /// Whether allow identification with more than one peptides per spectrum.
        /// </summary>
        [XmlElement("secondPeptide")] public bool secondPeptide = true;

        /// <summary>
        /// Whether ibaq quantitation is in log-fit mode.
        /// </summary>
        [XmlElement("ibaqLogFit")] public bool ibaqLogFit = true;

        /// <summary>
        /// Whether razor proteins are considered within protein FDR.
        /// </summary>
        [XmlElement("razorProteinFdr")] public bool razorProteinFdr = true;

        /// <summary>
        /// Minimum peptide length to be quantified.
        /// </summary>
        [XmlElement("minPepLen")] public int minPepLen = 7;

        [XmlElement("minPeptideLengthForUnspecificSearch")]
        public int minPeptideLengthForUnspecificSearch = 8;

        [XmlElement("maxPeptideLengthForUnspecificSearch")]
        public int maxPeptideLengthForUnspecificSearch = 25;

        /// <summary>
        /// Maximum number of candidate peptides for one spectrum (multiplexed).
        /// </summary>
        [XmlElement("numberOfCandidatesMultiplexedMsms")]
        public int numberOfCandidatesMultiplexedMsms = 25;

        /// <summary>
        /// Maximum number of candidate peptides for one spectrum (non-multiplexed).
        /// </summary>
        [XmlElement("numberOfCandidatesMsms")] public int numberOfCandidatesMsms = 15;

        /// <summary>
        /// Parameters for each experimental group.
        /// </summary>
        [XmlArrayItem("parameterGroup"), XmlArray("parameterGroups")]
        public GroupParams[] groups;

        /// <summary>
        /// Quality threshold of experiments.
        /// </summary>
        [XmlArrayItem("qcSettings")] public ExperimentSetting[] qcSettings;

        /// <summary>
        /// Modifications considered fixed.
        /// </summary>
        [XmlArray("fixedModifications")] public string[] fixedModifications;

        /// <summary>
        /// Whether allow for more than one variable modifications for each peptide.
        /// </summary>
        [XmlElement("multiModificationSearch")] public bool multiModificationSearch;

        /// <summary>
        /// Path for a 'fixed' search folder, which is not recommended to be changed.
        /// </summary>
        [XmlElement("fixedSearchFolder")] public string fixedSearchFolder;

        /// <summary>
        /// Whether advanced ratios are computed.
        /// </summary>
        [XmlElement("advancedRatios")] public bool advancedRatios;

        /// <summary>
        /// Whether retention time alignment is conducted across multiple experiments.
        /// </summary>
        [XmlElement("rtShift")] public bool rtShift;

        [XmlElement("lfqStabilizeLargeRatios")]
        public bool lfqStabilizeLargeRatios;

        /// <summary>
        /// 'revert', 'randomize' or 'reward'.
        /// </summary>
        [XmlElement("decoyMode")] public string decoyMode;

        /// <summary>
        /// Fraction of one base peak in reporter spectra to consider it valid.
        /// </summary>
        [XmlElement("reporterFraction")] public double reporterFraction;

        /// <summary>
        /// Threshold for reporter intensities to consider as valid scan respecitive to the base peak.
        /// </summary>
        [XmlElement("reporterBasePeakRatio")] public double reporterBasePeakRatio;

        /// <summary>
        /// Minimum delta score of the best identified file for unmodified peptides.
        /// </summary>
        [XmlElement("minDeltaScoreUnmodifiedPeptides")] public double minDeltaScoreUnmodifiedPeptides;

        /// <summary>
        /// Minimum delta score of the best identified file for modified peptides.
        /// </summary>
        [XmlElement("minDeltaScoreModifiedPeptides")] public double minDeltaScoreModifiedPeptides;

        /// <summary>
        /// Minimum PSM score.
        /// </summary>
        [XmlElement("minScoreUnmodifiedPeptides")]
        public double minScoreUnmodifiedPeptides = 0;

        [XmlElement("minScoreModifiedPeptides")]
        public double minScoreModifiedPeptides;

        /// <summary>
        /// Whether amino acid composition derived FDR is filtered.
        /// </summary>
        [XmlElement("filterAacounts")] public bool filterAacounts;

        /// <summary>
        /// Whether or not to compare experiments to find new identifications.
        /// </summary>
        [XmlElement("matchBetweenRuns")] public bool matchBetweenRuns;

        /// <summary>
        /// Whether a 'matching false discovery rate?
        /// </summary>
        [XmlElement("matchBetweenRunsFdr")] public bool matchBetweenRunsFdr;

        /// <summary>
        /// Whether MaxLFQ is redone with all predicted features from dependent peptides.
        /// </summary>
        [XmlElement("reQuantify")] public bool reQuantify;

        /// <summary>
        /// Whether analyze dependent peptides.
        /// </summary>
        [XmlElement("dependentPeptides")]
        public bool dependentPeptides;

        /// <summary>
        /// FDR for dependent peptides.
        /// </summary>
        [XmlElement("dependentPeptideFdr")]
        public double dependentPeptideFdr;

        /// <summary>
        /// Mass bin to accept dependent peptides.
        /// </summary>
        [XmlElement("dependentPeptideMassBin")]
        public double dependentPeptideMassBin;

        /// <summary>
        /// Whether or not connect multiple MS/MS events to determine H/L status of a peptide.
        /// </summary>
        [XmlElement("msmsConnection")] public bool msmsConnection;

        [XmlElement("ibaq")] public bool ibaq;

        /// <summary>
        /// have a new peptide to replace a previously identified one if it is a better match between experiments?
        /// </summary>
        [XmlElement("useDeltaScore")] public bool useDeltaScore;

        /// <summary>
        /// use avalon
        /// </summary>
        [XmlElement("avalon")] public bool avalon;

        /// <summary>
        /// Whether an additional search step is conducted with re-calibrated masses (for the same FDR etc.).
        /// </summary>
        [XmlElement("msmsRecalibration")] public bool msmsRecalibration;

        [XmlElement("deNovoSequencing")] public bool deNovoSequencing;

        [XmlElement("deNovoVarMods")] public bool deNovoVarMods;

        /// <summary>
        /// Whether mass differences are considered (useful for SILAC?).
        /// </summary>
        [XmlElement("massDifferenceSearch")] public bool massDifferenceSearch;

        /// <summary>
        /// Peptide Fdr filter threshold
        /// </summary>
        [XmlElement("peptideFdr")] public double peptideFdr;

        /// <summary>
        /// Peptide PEP filter threshold
        /// </summary>
        [XmlElement("peptidePep")] public double peptidePep;

        /// <summary>
        /// Protein Fdr filter threshold
        /// </summary>
        [XmlElement("proteinFdr")] public double proteinFdr;

        /// <summary>
        /// Site Fdr filter threshold
        /// </summary>
        [XmlElement("siteFdr")] public double siteFdr;

        [XmlElement("useNormRatiosForOccupancy")]
        public bool useNormRatiosForOccupancy;

        [XmlElement("minPeptides")] public int minPeptides;

        [XmlElement("minRazorPeptides")] public int minRazorPeptides;

        [XmlElement("minUniquePeptides")] public int minUniquePeptides;

        [XmlElement("useCounterparts")] public bool useCounterparts;

        [XmlElement("minRatioCount")] public int minRatioCount;

        [XmlElement("restrictProteinQuantification")]
        public bool restrictProteinQuantification;

        [XmlArray("restrictMods")] public string[] restrictMods;

        /// <summary>
        /// Time window (minutes) to match features across experimental groups.
        /// </summary>
        [XmlElement("matchingTimeWindow")] public double matchingTimeWindow;

        /// <summary>
        /// Time window (minutes) to find peaks for transfering identifications.
        /// </summary>
        [XmlElement("alignmentTimeWindow")] public double alignmentTimeWindow;

        /// <summary>
        /// Whether/how msms peaks are centroided.
        /// </summary>
        [XmlIgnore] public MsmsCentroidMode msmsCentroidMode;

        /// <summary>
        /// How a LC-MS/MS run is analyzed. Note scanning does not have protein quantification.
        /// </summary>
        [XmlIgnore] public MaxQuant2.Data.QuantMode quantMode;

        /// <summary>
        /// How site quantitation is computed.
        /// </summary>
        [XmlIgnore] public MaxQuant2.Enums.SiteQuantMode siteQuantMode;

        /// <summary>
        /// Whether site Fdr analysis computed separately for each amino acids.
        /// </summary>
        [XmlElement("separateAasForSiteFdr")] public bool separateAasForSiteFdr;

        /// <summary>
        /// Mass differences applied in the search. Note unit in Da.
        /// Prefixed by 'DiffMod' (for Dalton) or 'DiffModLab' (for lablel swap).
        /// </summary>
        [XmlArray("massDifferenceMods", IsNullable = true)] public string[] massDifferenceMods;

        /// <summary>
        /// Whether/how MSMS spectra are centroided.
        /// </summary>
        [XmlElement("msmsCentroidMode")]
        public int MsmsCentroidMode
        {
            // The enum fields are not serialized; these int properties carry them into XML as
            // their numeric values.
            get => (int)msmsCentroidMode;
            set => msmsCentroidMode = (MsmsCentroidMode)value;
        }

        /// <summary>
        /// How a LC-MS/MS run is analyzed. Note scanning does not have protein quantification.
        /// </summary>
        [XmlElement("quantMode")]
        public int QuantMode
        {
            get => (int)quantMode;
            set => quantMode = (MaxQuant2.Data.QuantMode)value;
        }

        /// <summary>
        /// Mode of site quantitation.
        /// </summary>
        [XmlElement("siteQuantMode")]
        public int SiteQuantMode
        {
            get => (int)siteQuantMode;
            set => siteQuantMode = (MaxQuant2.Enums.SiteQuantMode)value;
        }

        /// <summary>
        /// Parameters for msms, ETD or HCD.
        /// </summary>
        [XmlArrayItem("msmsParams"), XmlArray("msmsParamsArray", IsNullable = true)]
        public FragmentSpectrumSettings[] MsmsParamsArray
        {
            // Builds a new array on each get, so changing that array does not change msmsParams.
            get
            {
                var paramsList = new List<FragmentSpectrumSettings>(msmsParams.Values);
                return paramsList.ToArray();
            }
            set
            {
                // Adds to the existing dictionary; a name already present makes Add throw, which
                // includes a name that also appears in the default settings.
                foreach (var p in value)
                {
                    msmsParams.Add(p.Name, p);
                }
            }
        }

        /// <summary>
        /// Both null and empty strings mean no fixed folder is used.
        /// </summary>
        public bool UseFixedSearchFolder => !string.IsNullOrEmpty(fixedSearchFolder);

        /// <summary>
        /// Names of fasta files for search in the first step.
        /// </summary>
        public string[] FastaFilesFirstSearch
        {
            get
            {
                // Falls back to the main fasta files when no first-search list is set or the list
                // is empty.
                if (fastaFilesFirstSearch != null && fastaFilesFirstSearch.Length > 0)
                {
                    return fastaFilesFirstSearch;
                }
                return fastaFiles;
            }
        }

        [XmlAttribute("aifSilWeight")]
        public int aifSilWeight;

        [XmlAttribute("aifIsoWeight")]
        public int aifIsoWeight;

        [XmlAttribute("aifTopx")] public int aifTopx;

        [XmlAttribute("aifCorrelation")]
        public double aifCorrelation;

        [XmlAttribute("aifCorrelationFirstPass")]
        public double aifCorrelationFirstPass;

        [XmlAttribute("aifMinMass")] public double aifMinMass;

        [XmlAttribute("aifMsmsTol")] public double aifMsmsTol;

        [XmlAttribute("aifSecondPass")] public bool aifSecondPass;

        [XmlAttribute("aifIterative")] public bool aifIterative;

        [XmlAttribute("aifThresholdFdr")] public double aifThresholdFdr;

        [XmlIgnore]
        public DecoyMode DecoyMode => StringToDecoyMode(decoyMode);

        private DecoyMode StringToDecoyMode(string dm)
        {
            // Matching ignores case; a null decoyMode throws here, and an unknown name throws
            // below.
            switch (dm.ToLower())
            {
                case "randomize":
                    return DecoyMode.Randomized;
                case "revert":
                    return DecoyMode.Revert;
                case "reward":
                    return DecoyMode.Reward;
            }
            throw new Exception("Never get here.");
        }

        private string DecoyModeToString(DecoyMode dm)
        {
            switch (dm)
            {
                case DecoyMode.Randomized:
                    return "randomize";
                case DecoyMode.Revert:
                    return "revert";
                case DecoyMode.Reward:
                    return "reward";
            }
            throw new Exception("Never get here.");
        }

        [XmlIgnore]
        public bool HasAif
        {
            get
            {
                // Throws if groups is null, which is the case until it is set or deserialized.
                foreach (var group in groups)
                {
                    if (group.lcmsRunType == LcmsRunType.AllIonFragmentation)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        [XmlIgnore]
        public bool HasLfq
        {
            get
            {
                foreach (var group in groups)
                {
                    if (group.lfqMode != LfqMode.None)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        [XmlIgnore]
        public int LfqGroupCount
        {
            get
            {
                // With separateLfq each group that has LFQ counts as its own group; otherwise all
                // LFQ files form a single group.
                if (separateLfq)
                {
                    int c = 0;
                    foreach (var group in groups)
                    {
                        if (group.lfqMode != LfqMode.None)
                        {
                            ++c;
                        }
                    }
                    return c;
                }
                return HasLfq ? 1 : 0;
            }
        }

        [XmlElement("crossLinkerSearch")] public bool crossLinkerSearch;

        [XmlElement("crossLinker")] public string crossLinker;

        [XmlElement("labileCrossLinkerSearch")]
        public bool labileCrossLinkerSearch;

        [XmlElement("labileCrossLinker")] public string labileCrossLinker;

        [XmlElement("RescoreMsx")] public bool rescoreMsx;

        public int[] GetLfqFileInds(int lfqInd)
        {
            if (separateLfq)
            {
                // gi counts only groups that have LFQ, so lfqInd is an index into those groups,
                // matching LfqGroupCount.
                var gi = 0;
                for (var i = 0; i < groups.Length; i++)
                {
                    var group = groups[i];
                    if (group.lfqMode != LfqMode.None)
                    {
                        if (gi == lfqInd)
                        {
                            return GetFileIndsForParamGroup(i);
                        }
                        ++gi;
                    }
                }
                // An lfqInd at or above LfqGroupCount ends up here.
                throw new Exception("Never get here.");
            }
            // Without separateLfq, the one LFQ group covers every file whose parameter group has
            // LFQ, in file order.
            return Enumerable.Range(0, FilePaths.Length).Where(i => GetGroupParamsForFile(i).lfqMode != LfqMode.None).ToArray();
        }

        private int[] GetFileIndsForParamGroup(int groupIndex)
        {
            var inds = new List<int>();
            for (var i = 0; i < FilePaths.Length; i++)
            {
                // Collects the files whose parameter group index equals groupIndex, in file order.
                if (ParamGroupIndices[i] == groupIndex)
                {
                    inds.Add(i);
                }
            }
            return inds.ToArray();
        }

        public static MaxQuantParams Read(string filename)
        {
            return (MaxQuantParams)XmlSerialization.DeserializeObject(filename, typeof(MaxQuantParams));
        }

        /// <summary>
        /// Gets search folder, which contains fasta files and peptide.txt files.
        /// </summary>
        /// <returns></returns>
        public string GetSearchFolder()
        {
            if (UseFixedSearchFolder)
            {
                return fixedSearchFolder;
            }
            if (FilePaths.Length == 0)
            {
                // With no raw files there is no combined folder, so null is returned.
                return null;
            }
            // Uses a Windows-style separator when joining to the combined folder.
            return CombinedFolder + "\\search";
        }

        /// <summary>
        /// Gets decoy search strategy from enum.
        /// </summary>
        /// <returns></returns>
        public DecoyStrategy GetDecoyStrategy()
        {
            return ProteinSet.GetDecoyStrategy(DecoyMode, specialAas);
        }

        /// <summary>
        /// Reads protein data from fasta files and peptide.txt files in the search folder.
        /// </summary>
        /// <returns></returns>
        public ProteinSet GetProteinSet()
        {
            var pc = new PeptideListController(GetSearchFolder());
            return pc.GetProteinSet(fastaFiles, GetDecoyStrategy(), includeContamiants, equalIl);
        }

        /// <summary>
        /// Gets fragment settings from string name.
        /// Could be "ETD", "CID" or "HCD".
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public FragmentSpectrumSettings GetFragmentSpectrumSettings(string name)
        {
            // A name missing from msmsParams throws KeyNotFoundException; only a null name returns
            // null.
            return name == null ? null : msmsParams[name];
        }

        /// <summary>
        /// Gets fragment setting according to mass analyzer used.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public FragmentSpectrumSettings GetFragmentSpectrumSettings(MassAnalyzerEnum e)
        {
            // The enum name is upper-cased so it matches keys such as "CID", "HCD" or "ETD".
            var name = e.ToString().ToUpper();
            return GetFragmentSpectrumSettings(name);
        }

        /// <summary>
        /// Whether modification restricted to LFQ.
        /// </summary>
        /// <param name="mod"></param>
        /// <returns></returns>
        public bool IsLfqOccModification(string mod)
        {
            if (!restrictProteinQuantification)
            {
                return true;
            }
            // When restriction is on, a modification counts for LFQ occupancy only if it is not in
            // restrictMods.
            return ArrayUtils.IndexOf(restrictMods, mod) < 0;
        }

        public string[] GetAllInVivoVarMods()
        {
            var varMods = GetAllVarMods();
            var list = new List<string>();
            foreach (var mod in varMods)
            {
                // restrictMods is used here even when restrictProteinQuantification is off, and a
                // null list throws.
                if (!restrictMods.Contains(mod))
                {
                    list.Add(mod);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Gets all variable modifications.
        /// </summary>
        /// <returns></returns>
        public string[] GetAllVarMods()
        {
            // The set removes modifications repeated across groups; the order of the result is not
            // defined.
            var set = new HashSet<string>();
            foreach (var mod in groups.SelectMany(gp => gp.variableModifications))
            {
                set.Add(mod);
            }
            return set.ToArray();
        }

        public GroupParams GetGroupParamsForFile(int fileIndex)
        {
            return groups[ParamGroupIndices[fileIndex]];
        }
    }
}
