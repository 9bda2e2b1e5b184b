/*
 * Connects the MaxQuant settings object to the GUI parameter panels, and turns those settings into
 * the ordered list of job stages for a run. One private MaxQuantParams instance, mqpar, holds the
 * shared state. UpdateParameters and GetGroupParams read panel values into settings through Get*
 * helpers, most of which first refresh each value from its control. SetParametersInGui and
 * SetGroupParamsInGui write settings back through Set* helpers and then refresh the controls.
 * GetParameters and GetGroupParameters build the panels, and every getter and setter depends on
 * their parameter names and choice positions. GetAllJobs reads mqpar flags to choose which
 * WorkDispatcher stages join the list, and GetConfigurableToolsMenuItems adds tool windows to a
 * menu according to BuildType.versionType.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BasicLib.Param;
using BasicLib.Util;
using MsLib;
using MsLib.Analyzer;
using MsLib.Enums;
using MsLib.Fragment;
using MsLib.Mol;
using MaxQuant2.Data;
using MaxQuant2.Enums;
using MaxQuant2.Forms.MaxQb;
using MaxQuant2.Instrument;
using MaxQuant2.Matching;
using MaxQuant2.QcModel;
using MaxQuant2.Work;
using MaxQuant2.Worker;
using Utils;
using Utils.SSH;
using Utils.WinCluster;

namespace MaxQuant2.Basic
{
    public class MaxQuantWorkflowModel : IWorkflowModel
    {
        /// <summary>
        /// There is one field per tool-menu entry, and each is passed by ref to CreateFormMenuItem
        /// in GetConfigurableToolsMenuItems. The window that is reused across clicks is held by
        /// that method's click-handler closure, not by these fields.
        /// </summary>
        private Form ms15Form;
        private Form sixFrameTranslationForm;
        private Form aminoAcidsForm;
        private Form compositionForm;
        private Form scanFilterForm;
        private Form uniprotSequenceExtractionForm;
        private Form uniprotAnnotationForm;
        private Form aminoAcidMassesForm;
        private Form elementsForm;
        private Form databaseUploadForm;
        private Form rawFileTestForm;
        private Form rawFileConversionForm;
        private Form changeFilePropertyForm;

        /// <summary>
        /// GetAllJobs copies this into ExecutionParams on every call, so a change takes effect the
        /// next time the job list is built.
        /// </summary>
        public bool RunOnCluster { get; set; }
        /// <summary>
        /// The constructor sets this to 1. Like RunOnCluster, it reaches the stages only through
        /// the ExecutionParams that GetAllJobs builds.
        /// </summary>
        public int Ncores { get; set; }

        /// <summary>
        /// This is the single settings object that every method here shares. UpdateParameters and
        /// SetGroupParams write to it, the two SetXxxInGui methods read from it, GetAllJobs derives
        /// the job list from it, and ReadParameterFile replaces it as a whole. BasicParams hands
        /// out this same instance, so changes made through that property land here.
        /// </summary>
        private MaxQuantParams mqpar = new MaxQuantParams();

        /// <summary>
        /// Only the core count needs a value here, because the field initializer has already
        /// created mqpar.
        /// </summary>
        public MaxQuantWorkflowModel()
        {
            Ncores = 1;
        }

        /// <summary>
        /// Builds the ordered job list for one run from the current parameters. Optional stages are
        /// included only when their flags are set in mqpar.
        /// </summary>
        public List<WorkDispatcher> GetAllJobs(int nThreads, string mqparFile)
        {
            // The folders are read from mqpar once per call. searchFolder is passed on its own to
            // each searcher stage, while the combined and process folders travel inside the shared
            // ExecutionParams.
            string searchFolder = mqpar.GetSearchFolder();
            string combinedFolder = mqpar.CombinedFolder;
            string infoFolder = mqpar.ProcessFolder;
            // Almost every stage receives this one ExecutionParams object, so they all share the
            // same folders, file list, parameter file path and core, thread and cluster settings.
            // PrepareQc and FinishQc are the exceptions: they get selected values passed
            // individually.
            var para = new ExecutionParams
            {
                Ncores = Ncores,
                Nthreads = nThreads,
                RunOnCluster = RunOnCluster,
                InfoFolder = infoFolder,
                CombinedFolder = combinedFolder,
                ParameterFile = mqparFile,
                Filenames = mqpar.FilePaths
            };
            // The stages are appended in the order they take in the run. When every condition
            // tested below is false, the list holds 31 fixed stages, from InitializeWorkflow
            // through FinishQc.
            var dispatchers = new List<WorkDispatcher>();
            // Initialization comes first, and the raw-file test with its finishing stage follows
            // before feature detection.
            dispatchers.Add(new InitializeWorkflow(para));
            dispatchers.Add(new RawFileTester(para));
            dispatchers.Add(new FinishRawFileTester(para));
            // Feature detection is placed ahead of both CombineFiles instances and ahead of every
            // search stage.
            dispatchers.Add(new FeatureDetection(para));
            // CombineFiles runs twice. The instance with true comes before the first search, and
            // the one with false comes before the main search.
            dispatchers.Add(new CombineFiles(para, true));
            // SearchPreparation sits between the first CombineFiles and the first search.
            dispatchers.Add(new SearchPreparation(para));
            // The first search is placed before MassRecalibration, and the main search comes after
            // it.
            dispatchers.Add(new CombinedSearcher(para, searchFolder, SearchType.FirstSearch));
            dispatchers.Add(new DistributedResultReader(para));
            // MassRecalibration follows the DistributedResultReader of the first search and
            // precedes the main search. This position is what makes the first search the
            // recalibration pass.
            dispatchers.Add(new MassRecalibration(para));
            // This stage is added only when some file group is marked quantification only.
            if (MaxQuantTasks.CheckHasQuantificationOnlyFiles(mqpar))
            {
                // CheckHasQuantificationOnlyFiles inspects mqpar at the moment the list is built.
                // A group whose type changes afterwards only affects the next call to GetAllJobs.
                dispatchers.Add(new QuantOnlyRecalibration(para));
            }
            // MsmsPreparation is always added. MsmsConnector directly follows it only when
            // "Connect MS/MS" was ticked, which UpdateParameters stores in msmsConnection.
            dispatchers.Add(new MsmsPreparation(para));
            if (mqpar.msmsConnection)
            {
                dispatchers.Add(new MsmsConnector(para));
            }
            // The second CombineFiles instance, created with false, directly precedes the main
            // search.
            dispatchers.Add(new CombineFiles(para, false));
            dispatchers.Add(new CombinedSearcher(para, searchFolder, SearchType.MainSearch));
            // The stages from ConfigureCombinedFolder through ResultsReaderFinish are added
            // unconditionally and in this fixed order after the main search.
            dispatchers.Add(new ConfigureCombinedFolder(para));
            dispatchers.Add(new MassCalculator(para));
            dispatchers.Add(new ErrorCorrection(para));
            dispatchers.Add(new ResultsReader(para));
            dispatchers.Add(new ResultsReaderFinish(para));
            // All-ion-fragmentation readers run right after the standard result readers and before
            // identification filtering.
            if (mqpar.HasAif)
            {
                dispatchers.Add(new ResultsReaderAif(para));
                dispatchers.Add(new ResultsReaderAifFinish(para));
            }
            if (mqpar.rescoreMsx)
            {
                // MultiplexAssembly is added when "Rescore MSX" is ticked. Besides para it also
                // receives mqpar itself, and it sits between the result readers and
                // IdentificationFilter.
                dispatchers.Add(new MultiplexAssembly(para, mqpar));
            }
            // IdentificationFilter is always added. Its AIF counterpart follows directly when
            // HasAif is true, and both come before FdrThresholder.
            dispatchers.Add(new IdentificationFilter(para));
            if (mqpar.HasAif)
            {
                dispatchers.Add(new IdentificationFilterAif(para));
            }
            // FdrThresholder is the last stage of the standard identification chain. Everything
            // conditional on second peptides, requantification and matching is placed after it.
            dispatchers.Add(new FdrThresholder(para));
            // The second-peptide stages come after the FDR threshold and form a complete pass of
            // their own, from generation through their own FDR threshold.
            if (mqpar.secondPeptide)
            {
                dispatchers.Add(new SecPepMsmsGenerator(para));
                dispatchers.Add(new SecpepCombineFiles(para));
                dispatchers.Add(new SecpepSearcher(para, searchFolder));
                dispatchers.Add(new ResultsReaderSp(para));
                dispatchers.Add(new ResultsReaderSpFinish(para));
                dispatchers.Add(new IdentificationFilterSp(para));
                dispatchers.Add(new FdrThresholderSp(para));
            }
            if (mqpar.reQuantify)
            {
                // ReQuantifier is placed after the second-peptide pass, when that pass exists, and
                // before ReporterIon.
                dispatchers.Add(new ReQuantifier(para));
            }
            // ReporterIon is added unconditionally, whatever run types the groups use.
            dispatchers.Add(new ReporterIon(para));
            if (mqpar.deNovoSequencing)
            {
                dispatchers.Add(new DenovoSequencer(para));
            }
            if (mqpar.matchBetweenRuns)
            {
                // Retention-time alignment is always added before matching. When the FDR option is
                // on, the matching worker sits between the FDR preparation and the collection
                // steps.
                dispatchers.Add(new RtAlign(para));
                if (mqpar.matchBetweenRunsFdr)
                {
                    dispatchers.Add(new MatchBetweenRunsFdr(para));
                    dispatchers.Add(new MatchBetweenRunsFdrFinish(para));
                }
                dispatchers.Add(new MatchBetweenRunsWorker(para));
                if (mqpar.matchBetweenRunsFdr)
                {
                    dispatchers.Add(new MatchBetweenRunsFdrCollect(para));
                    dispatchers.Add(new MatchBetweenRunsFdrFinalize(para));
                }
            }
            // The three protein-assembly stages and UpdateIdentifications are added
            // unconditionally, after any match-between-runs stages.
            dispatchers.Add(new PrepareProteinAssembly(para));
            dispatchers.Add(new ProteinAssembler(para));
            dispatchers.Add(new FinishProteinAssembly(para));
            dispatchers.Add(new UpdateIdentifications(para));
            if (mqpar.multiModificationSearch)
            {
                dispatchers.Add(new PrepareMultiModificationSearch(para));
                // The third CombinedSearcher, using SearchType.MultiModificationSearch, comes
                // after protein assembly, whereas the first and main searches come before it.
                dispatchers.Add(new CombinedSearcher(para, searchFolder, SearchType.MultiModificationSearch));
            }
            if (mqpar.dependentPeptides)
            {
                dispatchers.Add(new DependentPeptide(para));
                // DependentCalculator follows DependentPeptide directly. The optional
                // requantification stage comes last in this block.
                dispatchers.Add(new DependentCalculator(para));
                // Dependent-peptide requantification is added only when both dependent peptides
                // and re-quantify are on.
                if (mqpar.reQuantify)
                {
                    dispatchers.Add(new DependentRequantification(para));
                }
            }
            if (mqpar.massDifferenceSearch)
            {
                // MassDifferenceFinder is placed after the dependent-peptide stages and before the
                // LFQ jobs.
                dispatchers.Add(new MassDifferenceFinder(para));
            }
            if (mqpar.HasLfq)
            {
                // Three jobs are added per LFQ group, in norm, quant, collect order, so N groups
                // give 3 * N jobs.
                for (int i = 0; i < mqpar.LfqGroupCount; i++)
                {
                    // Each LFQ job receives the group index i, so all three jobs for group 0 are
                    // listed before any job for group 1.
                    dispatchers.Add(new LfqNorm(para, i));
                    dispatchers.Add(new LfqQuant(para, i));
                    dispatchers.Add(new LfqCollect(para, i));
                }
            }
            if (mqpar.ibaq)
            {
                // IbaqWorker follows all LFQ jobs, and AvalonWorker, when enabled, comes after it.
                dispatchers.Add(new IbaqWorker(para));
            }
            if (mqpar.avalon)
            {
                dispatchers.Add(new AvalonWorker(para));
            }
            // The closing chain from ComplexityCalculator through FinishQc is added
            // unconditionally, in this order.
            dispatchers.Add(new ComplexityCalculator(para));
            dispatchers.Add(new PrepareTable(para));
            // The count passed to WriteTable grows with the number of raw files: 18 plus 4 per
            // file, so 10 files give 18 + 40 = 58.
            dispatchers.Add(new WriteTable(para, 18 + 4 * mqpar.FilePaths.Length));
            dispatchers.Add(new FinishTable(para));
            // PrepareQc receives the combined folder, the process folder and the cluster flag as
            // separate values rather than the ExecutionParams object.
            dispatchers.Add(new PrepareQc(para.CombinedFolder, infoFolder, para.RunOnCluster));
            dispatchers.Add(new QcThread(para, mqpar));
            // FinishQc takes the parameter file path, mqpar itself and mqpar.ProcessFolder, which
            // is the same folder stored above as InfoFolder.
            dispatchers.Add(new FinishQc(mqparFile, mqpar, mqpar.ProcessFolder, para.RunOnCluster));
            // Worked count: with every tested condition false the list has 31 entries. Turning on
            // only matchBetweenRuns and matchBetweenRunsFdr adds six, giving 37. Adding two LFQ
            // groups on top adds 3 * 2 = 6 more, giving 43.
            return dispatchers;
        }


        /// <summary>
        /// Builds the global settings panel. The parameter names given here are the keys later used
        /// by UpdateParameters, SetParametersInGui and the helpers, so renaming one breaks those
        /// lookups.
        /// </summary>
        public Parameters GetParameters()
        {
            // This array of modifications without labels is the Values list for the fixed,
            // quantification-restriction and mass-difference selectors, so their indices all refer
            // to it.
            string[] nonlabelMods = Tables.GetNonlabelModifications();
            // Selects by default the entries that contain both "Carbamidomethyl" and "C".
            int[] fixedSel = GetSelectIndices(nonlabelMods, new[] { "Carbamidomethyl", "C" });
            // These are the default picks for "Modifications used in protein quantification",
            // found by the substring rules in GetSelectedIndices.
            int[] sel = GetSelectedIndices(nonlabelMods);
            // Each AddParameterGroup call adds a titled group to this one object. The getters and
            // setters find top-level entries by name on it. They reach entries nested in
            // BoolWithSubParams or SingleChoiceWithSubParams only through the parent's
            // GetSubParameters.
            Parameters parameters = new Parameters();
            // The "Match between runs" sub-panel holds the two time windows and the FDR tick.
            // GetMatchingTimeWindow, GetAlignmentTimeWindow and GetMatchBetweenRunsFdr read them
            // only while the parent is ticked and otherwise return 0 or false.
            Parameters fastaParams = parameters.AddParameterGroup(new Parameter[]
            {
                new MultiFileParam("Fasta files") { Filter = FileUtils.fastaFilter },
                new MultiChoiceParam("Fixed modifications", fixedSel) { Values = nonlabelMods, Help = "Specify here the fixed modifications. They will always be attached to any occurence of the respective amino acid." },
                new BoolParam("Re-quantify") { Help = "Tick the 'Re-quantify' box if a ratio should be calculated for those isotopic patterns which were not assembled into labeling pairs or triplets. The peak shapes of the identified isotope pattern will be translated to the location in the m/z retention time plane, where its missing partner(s) are expected and intensities will be integrated over these regions. This is particularly helpful for quantifying proteins with very high ratios." },
                new BoolWithSubParams("Match between runs") { Help = "Identifications are transfered to non-sequenced or non-identified MS features in other LC-MS runs.", ParamNameWidth = 136 , TotalWidth = 731, SubParamsTrue = new Parameters(new Parameter[] { 
                    new DoubleParam("Match time window [min]", 0.5) { Help = "The time window that is used in 'Match between runs' for the transfer of identifications." },
                    new DoubleParam("Alignment time window [min]", 20) { Help = "The time window that is used in retention time alignment to search for the best alignment function." },
                    new BoolParam("Match between runs FDR") { Visible =BuildType.versionType!= VersionType.Valvabex}
                }) }
            }, "General", false);

            // UpdateParameters turns the "Decoy mode" choice into a stored lowercase name by
            // position, and SetRandomize maps it back. These three entries must therefore keep
            // their order.
            Parameters databaseParams = parameters.AddParameterGroup(new Parameter[]
            {
                new SingleChoiceParam("Decoy mode", 0) { Values = new[] { "Revert", "Randomize", "Reward" }, Help="The decoy sequences can be generated either by reversing or randomizing the original protein sequences. Reversing is recommended." },
                new StringParam("Special AAs", "KR") { Help="Amino acid that have a special role when generating the decoy protein sequences. These usually correspond to the amino acids at which the enzyme(s) cleave." },
                new BoolParam("Include contaminants", true) { Help="When checked protein sequences from a contaminant list are automatically added to the list of proteins for the in-silico digestion. The sequences of contaminant proteins can be found in the file conf/contaminants.fasta in the folder containing the MaxQuant executables." },
                new BoolParam("I = L") { Help="In case this box is checked all leucines (L) and isoleucines (I) will be treated as indistinguishable. In fact, all Ls will be replaced  by Is upon upload in every protein sequence."},
                new MultiFileParam("Separate fasta file for first search") { Filter=FileUtils.fastaFilter },
                new FolderParam("Fixed folder"),
            }, "Sequences", true);

            // The 0.01 defaults correspond to 1% FDR. "Dependent peptides" nests its own FDR and
            // mass bin, and GetDpiFdr and GetDpiMassBin store 0 for both whenever the parent is
            // unticked.
            Parameters identificationParams = parameters.AddParameterGroup(new Parameter[]
            {
                new DoubleParam("PSM FDR", 0.01) { Help="Specify here the desired false discovery rate at the peptide level. It is determined by the target-decoy approach. A value of 0.01 stands for 1% FDR." },
                new DoubleParam("Protein FDR", 0.01) { Help="Specify here the desired false discovery rate at the protein level. It is determined by the target-decoy approach. A value of 0.01 stands for 1% FDR." },
                new DoubleParam("Site FDR", 0.01) { Help="A false discovery rate can also be applied on the level of modification sites."},
                new BoolParam("Apply site FDR separately", true) { Help="In case a particular modification can occur on several amino acid types the false discovery rate will be applied separately to each amino acid type if this box is checked. For instance in the case of STY phosphorylation the FDR would be applied separately to S, T, and Y sites. This avoids an overestimation of rare sites (Y sites in this case)."},
                new DoubleParam("Max. peptide PEP", 1) { Help="Select here the desired maximum posterior error probability which is the probability of a false hit given the Andromeda score and length of a peptide. The recommended value is 1, corresponding to no additional filtering." },
                new IntParam("Min. peptide length", 7) { Help="Set here the minimal peptide length. Peptides shorter than this value will not be reported nor be considered during protein identification and quantification. Short peptides are usually not unique in the protein database and therefore not statistically informative."},
                new IntParam("Min. peptides", 1) { Help="The minimum number of total peptides a protein group should have to be considered as identified and reported in the final table."},
                new IntParam("Min. razor + unique peptides", 1) { Help="The minimum number of razor + unique peptides a protein group should have to be considered as identified and reported in the final table."},
                new IntParam("Min. unique peptides", 0) { Help="The minimum number of unique peptides a protein group should have to be considered as identified and reported in the final table."},
                new DoubleParam("Min. score for unmodified peptides", 0) { Help="Minimum Andromeda score for accepting an MS/MS identification for ummodified peptides. The recommended value is 0, corresponding to no additional filtering in addition to imposing the desired FDR."},
                new DoubleParam("Min. score for modified peptides", 40) { Help="Minimum Andromeda score for accepting an MS/MS identification for modified peptides. The default value is 40, roughly corresponding to a Mascot score of 13. This filtering is in addition to imposing the desired FDR on PSMs."},
                new DoubleParam("Min. delta score for unmodified peptides", 0) { Help="Minimum Andromeda delta score for accepting an MS/MS identification for unmodified peptides. The recommended value is 0, corresponding to no additional filtering in addition to imposing the desired FDR."},
                new DoubleParam("Min. delta score for modified peptides", 17) { Help="Minimum Andromeda delta score for accepting an MS/MS identification for modified peptides. The recommended value is 17, roughly corresponding to a Mascot delta score of 6. This filtering is in addition to imposing the desired FDR on PSMs."},
                new BoolParam("Filter labeled amino acids", true) { Help="MS/MS identifications of labeling pairs/triplets will be according to the number of labeled amino acids. This number can be obtained from the mass difference within a label pair. If this box is checked all candidate peptides having an inconsistent number of labeled amino acids will be discarded."},
                new BoolParam("Second peptides", true) { Help="If checked MaxQuant will try to identify co-fragmented peptides in all MS/MS spectra as described in the Andromeda paper."},
                new BoolWithSubParams("Dependent peptides") { ParamNameWidth=100, TotalWidth=731, Visible=BuildType.versionType!=VersionType.Valvabex, SubParamsTrue=new Parameters(new Parameter[]{
                    new DoubleParam("FDR", 0.01) { Visible=BuildType.versionType!=VersionType.Valvabex},
                    new DoubleParam("Mass bin size [Da]", 0.0055) { Visible=BuildType.versionType!=VersionType.Valvabex}
                }) },
                new BoolParam("Use delta score", false)
            }, "Identification", true);

            // "Peptides for quantification" defaults to index 1, "Razor". GetQuantMode and
            // SetQuantMode map positions 0 to 2 to QuantMode.All, Razor and Unique, so the Values
            // order is part of that mapping.
            Parameters quantParams = parameters.AddParameterGroup(new Parameter[]
            {
                new IntParam("Min. ratio count", 2) { Help="Select here the minimum ratio count for protein quantification. For a protein with a lower number of quantified labeled peptide pairs/triplets no ratio will be reported. In case an experimental design is used this criterion is applied to each experiment separately."},
                new SingleChoiceParam("Peptides for quantification", 1) { Values = new[] {"All", "Razor", "Unique"}, Help="Specify how the protein ratios will be calculated. When 'Use all peptides' is selected, the quantification is done on all peptides. With 'Use unique peptides', only the peptides unique for that specific protein group are used for quantification. The 'use unique and razor peptides' mode calculates protein ratios from unique and razor peptides. Razor peptides are non-unique peptides assigned to the protein group with the most other peptides (Occam's razor principle)." },
                new BoolWithSubParams("Use only unmodified peptides and...", true) { Help="Indicate here which kind of peptides should be used for protein quantification. If unchecked, all peptides are used irrespective of their modification state, If checked, all unmodified peptides are used plus those peptides that have only the modifications specified in the field below.", ParamNameWidth=210, TotalWidth=731, SubParamsTrue=new Parameters(new Parameter[]{
                    new MultiChoiceParam("Modifications used in protein quantification") { Value=sel, Values=nonlabelMods },
                    new BoolParam("Discard unmodified counterpart peptides") { Value=true, Help="If selected, also unmodified peptides will be discarded for which a modified counterpart has been identified with a modification that is not specified in the field above."}
                }) }
            }, "Protein quantification", true);

            // Neither choice gets an explicit default here. GetSiteQuantMode reads positions 0 and
            // 1, and UpdateParameters treats index 0 of "Use for occupancies" as normalized
            // ratios.
            Parameters siteQuantParams = parameters.AddParameterGroup(new Parameter[]
            {
                new SingleChoiceParam("Mode") { Values=new []{ "Use least modified peptide", "Use highest change" }, Help="For the quantification of modification sites often several peptide ratios exist. Here one can specify if the priority should be given to the least (preferably singly) modified peptides or to the peptides showing the largest changes." },
                new SingleChoiceParam("Use for occupancies") { Values=new[] { "Normalized ratios", "Non-normalized ratios" }, Help="Specify here whether the normalized or the unnormalized ratios should be used for the calculation of site occupancies." }
            }, "Site quantification", true);

            // Only iBAQ has a sub-panel, which holds "Log fit". GetIbaqLogFit decides from whether
            // that entry can be found, without testing whether iBAQ is ticked.
            Parameters labelFreeParams = parameters.AddParameterGroup(new Parameter[]
            {
                new BoolParam("Separate LFQ in parameter groups") { },
                new BoolParam("Stabilize large LFQ ratios", true) { },
                new BoolParam("Require MS/MS for LFQ comparisons", true) { Help="If selected it is required for each pair-wise peptide intensity compa" },
                new BoolWithSubParams("iBAQ", true) { ParamNameWidth=100, TotalWidth=731, SubParamsTrue=new Parameters(new Parameter[]{
                    new BoolParam("Log fit", true)
                }) },
                new BoolParam("AVALON"){ Visible=BuildType.versionType!=VersionType.Valvabex }
            }, "Label free quantification", true);

            // The reporter thresholds are plain top-level doubles. UpdateParameters copies them
            // whatever the groups' run types are.
            Parameters reporterIonParams = parameters.AddParameterGroup(new Parameter[]
            {
                new DoubleParam("Min. reporter PIF", 0.75) { Help="MS/MS spectra with a lower value for the PIF (precursor intensity fraction) will be discarded for isobaric label quantification." },
                new DoubleParam("Min. base peak ratio", 0) { Help="If the precursor intensity divided by the base peak intensity in the same MS spectrum is lower than the specified value, the MS/MS spectrum will be discarded."},
                new DoubleParam("Min. reporter fraction", 0) { Help="If the intensity contribution of the reporter ions to the whole spectrum is less than this value the MS/MS spectrum is discarded for quantification."}
            }, "Isobaric label quantification", true);

            // The AIF entries are read and written by their bare names, so "MS/MS tolerance [ppm]"
            // and "Threshold FDR" must stay distinct from the prefixed per-analyzer names added
            // below.
            Parameters aifParams = parameters.AddParameterGroup(new Parameter[]
            {
                new DoubleParam("Time correlation", 0.47),
                new IntParam("Peaks per 100 Da", 20),
                new IntParam("SIL weight", 4),
                new IntParam("ISO weight", 2),
                new DoubleParam("MS/MS tolerance [ppm]", 10.0),
                new DoubleParam("Low mass cutoff", 0.0),
                new BoolParam("Iterative", true),
                new BoolParam("Second pass", true),
                new DoubleParam("Threshold FDR", 0.01),
                new DoubleParam("First pass time correlation", 0.8),
            }, "AIF", true);

            // "Min. time" and "Max. time" default to double.NaN. UpdateParameters stores whatever
            // these hold, NaN included, and SetParametersInGui writes it back the same way.
            Parameters advancedParams = parameters.AddParameterGroup(new Parameter[]
            {
                new BoolParam("Calculate peak properties") { Help="If checked several quantities characterizing peaks and isotope patterns are calculated. This may lead to a substantial increase in computation time."},
                new BoolParam("Rescore MSX") { Help="If multiple precursor are scanned in one tandem mass spectra, rescoring is necessary"},
                new FolderParam("Temporary folder") { Help="The purpose of the 'temporary folder' option is to speed up parts of the computational workflow that are limited by the read and write speed. Specify here a place on a fast disk where temporary files should be stored by MaxQuant as they are needed for the calculations and automatically deleted again. This should ideally be either on some fast RAID or on an SSD." },
                new BoolParam("Advanced ratio estimation"){ Visible=BuildType.versionType!=VersionType.Valvabex },
                new BoolWithSubParams("De-novo sequencing"){ Visible=BuildType.versionType!=VersionType.Valvabex, SubParamsTrue=new Parameters(new Parameter[] {
                    new BoolParam("Include variable modifications", true){ Visible=BuildType.versionType!=VersionType.Valvabex }
                }) },
                new BoolParam("RT shift"){ Visible=BuildType.versionType!=VersionType.Valvabex },
                new BoolWithSubParams("Mass difference search"){ Visible=BuildType.versionType!=VersionType.Valvabex, ParamNameWidth=100, TotalWidth=731, SubParamsTrue=new Parameters(new Parameter[]{
                    new MultiChoiceParam("Modifications") { Values=nonlabelMods, Visible=BuildType.versionType!=VersionType.Valvabex }
                }) },
                new DoubleParam("Top x mass window [Da]", 100),
                new DoubleParam("Max. peptide mass [Da]", 4600),
                new DoubleParam("Min. time", double.NaN),
                new DoubleParam("Max. time", double.NaN),
                new IntParam("Min. peptide length for unspecific search", 8),
                new IntParam("Max. peptide length for unspecific search", 25),
                new SingleChoiceParam("MS/MS centroiding mode", 1) { Values=new[] {"Read from raw file", "Gaussian", "Infer from data" } },
                new BoolParam("Cut peaks", true),
                new BoolParam("Use original precursor m/z"),
                new BoolParam("Razor protein FDR", true),
                new BoolParam("Connect MS/MS"),
                new BoolParam("Mass recalibration of MS/MS spectra"),
                new BoolParam("Verbose table column headers"),
                new BoolParam("Multi modification search"),
                new BoolParam("Cross linker search"),
                new SingleChoiceParam("Cross linker") { Visible=BuildType.versionType!=VersionType.Valvabex },
                new BoolParam("Labile cross linker search"),
                new SingleChoiceParam("Labile cross linker") { Values=Tables.LabileCrossLinkers.Keys.ToArray(), Visible=BuildType.versionType!=VersionType.Valvabex }
            }, "Advanced", true);

            // One group is created per mass analyzer. Parameter names carry the analyzer name as a
            // prefix, and GetMsmsParams and SetMsmsParams look them up by that same prefix.
            foreach (var analyzer in MassAnalyzer.AllMassAnalyzers)
            {
                // Example: an analyzer named X gets "X MS/MS tolerance", "X unit" and so on, in a
                // group titled "MS/MS - X". GetMsmsParams treats unit index 1 as ppm.
                parameters.AddParameterGroup(new Parameter[] {
                    new DoubleParam(analyzer.Name + " MS/MS tolerance", analyzer.ToleranceDefault),
                    new SingleChoiceParam(analyzer.Name + " unit", analyzer.InPpmDefault ? 1 : 0) { Values=new[] { "Da", "ppm" } },
                    new IntParam(analyzer.Name + " top peaks per 100 Da", analyzer.TopxDefault),
                    new BoolParam(analyzer.Name + " de-isotoping", analyzer.DeisotopeDefault),
                    new BoolParam(analyzer.Name + " higher charges", analyzer.HigherChargesDefault),
                    new BoolParam(analyzer.Name + " water loss", analyzer.WaterDefault),
                    new BoolParam(analyzer.Name + " ammonia loss", analyzer.AmmoniaDefault),
                    new BoolParam(analyzer.Name + " dependent losses", analyzer.DependentLossesDefault)
                }, "MS/MS - " + analyzer.Name, true);
            }
            // The returned panels hold only defaults. SetParametersInGui copies the values from
            // mqpar into them.
            return parameters;
        }

        /// <summary>
        /// Builds the per-group panel. Choice lists and their sub-panels are matched by position,
        /// and the index-based getters and setters below depend on that order.
        /// </summary>
        public Parameters GetGroupParameters()
        {
            // The variable, first-search, additional and mass-difference modification selectors
            // all list these names. Their SelectedValues are therefore entries of this array.
            string[] nonlabelMods = Tables.GetNonlabelModifications();
            // The default "Variable modifications" and the default first-search list share these
            // indices, so both start with the same picks.
            int[] varMods = GetSelectedIndices(nonlabelMods);
            // The choices here and the lfqParams sub-panels must have equal counts: three in most
            // builds, two when BuildType.versionType is Valvabex.
            string[] lfqOptions;
            if (BuildType.versionType != VersionType.Valvabex)
            {
                lfqOptions = new[] { "None", "LFQ", "Hybrid" };
            }
            else
            {
                lfqOptions = new[] { "None", "LFQ" };
            }

            // Sub-panels are matched to lfqOptions by position. Index 0 ("None") gets an empty
            // panel, index 1 ("LFQ") the basic panel, and index 2 ("Hybrid") adds "Use normalized
            // ratios".
            var lfqParams = new List<Parameters> { new Parameters() };

            // The LFQ defaults (2, true, 3, 6) are the same numbers that GetLfqMinRatioCount,
            // GetFastLfq, GetLfqMinNumberOfRatios and GetLfqAverageNumberOfRatios return when the
            // mode is "None".
            lfqParams.Add(new Parameters(new Parameter[]
            {
                new IntParam("LFQ min. ratio count", 2),
                new BoolParam("Fast LFQ", true),
                new IntParam("LFQ min. number of neighbors", 3),
                new IntParam("LFQ average number of neighbors", 6)
            }));
            // The Hybrid panel is added only when lfqOptions also lists "Hybrid", which keeps the
            // two lists the same length.
            if (BuildType.versionType != VersionType.Valvabex)
            {
                lfqParams.Add(new Parameters(new Parameter[]
                {
                    new IntParam("LFQ min. ratio count", 2),
                    new BoolParam("Fast LFQ", true),
                    new IntParam("LFQ min. number of neighbors", 3),
                    new IntParam("LFQ average number of neighbors", 6),
                    new BoolParam("Use normalized ratios") { Value=true }
                }));
            }

            // The key "trypsin/p" is lowercase because GetSelectedEnzyme lowercases each enzyme
            // name before comparing.
            var enzymes = Tables.GetEnzymes();
            // When no enzyme matches, index 0 becomes the default for every enzyme panel built
            // below.
            var enzymeSelect = GetSelectedEnzyme(enzymes, "trypsin/p");

            // lcmsTypes and lcmsParams are parallel lists, so a position in both is the choice
            // index that GetLcmsRunType and SetLcmsRunType translate.
            var lcmsTypes = new List<string>();
            var lcmsParams = new List<Parameters>();
            lcmsTypes.AddRange(new[] { "Standard", "All ion fragmentation", "Reporter ion" });
            // The keys of the isobaric label table become the selector's values. Their position
            // after sorting is the index stored in a selection.
            var labelOptions = Tables.IsobaricLabelModifications.Keys.ToArray();
            // The labels are sorted so that selection indices refer to a stable alphabetical
            // order.
            Array.Sort(labelOptions);
            // The selector starts with no label chosen. SetGroupParamsInGui fills it only when a
            // stored group actually has isobaric labels.
            var labelSelect = new MultiChoiceParam("Isobaric labels")
            {
                Value = new int[0],
                Values = labelOptions
            };
            // Each AddDefaultSelector call registers a named preset with the label names it
            // covers. Here the preset "4plex iTRAQ" covers the N-terminal and lysine variants of
            // the four channels.
            labelSelect
                .AddDefaultSelector("4plex iTRAQ", "iTRAQ4plex-Nter114", "iTRAQ4plex-Nter115", "iTRAQ4plex-Nter116", "iTRAQ4plex-Nter117", "iTRAQ4plex-Lys114", "iTRAQ4plex-Lys115", "iTRAQ4plex-Lys116", "iTRAQ4plex-Lys117");
            labelSelect
                .AddDefaultSelector("8plex iTRAQ", "iTRAQ8plex-Nter113", "iTRAQ8plex-Nter114", "iTRAQ8plex-Nter115", "iTRAQ8plex-Nter116", "iTRAQ8plex-Nter117", "iTRAQ8plex-Nter118", "iTRAQ8plex-Nter119", "iTRAQ8plex-Nter121", "iTRAQ8plex-Lys113", "iTRAQ8plex-Lys114", "iTRAQ8plex-Lys115", "iTRAQ8plex-Lys116", "iTRAQ8plex-Lys117", "iTRAQ8plex-Lys118", "iTRAQ8plex-Lys119", "iTRAQ8plex-Lys121");
            labelSelect
                .AddDefaultSelector("2plex TMT", "TMT2plex-Nter126", "TMT2plex-Nter127", "TMT2plex-Lys126", "TMT2plex-Lys127");
            labelSelect
                .AddDefaultSelector("6plex TMT", "TMT6plex-Nter126", "TMT6plex-Nter127", "TMT6plex-Nter128", "TMT6plex-Nter129", "TMT6plex-Nter130", "TMT6plex-Nter131", "TMT6plex-Lys126", "TMT6plex-Lys127", "TMT6plex-Lys128", "TMT6plex-Lys129", "TMT6plex-Lys130", "TMT6plex-Lys131");
            // Each multiplicity panel is built by a separate call, so the run types share no
            // parameter objects and their selections stay independent.
            var par1 = new Parameters(new Parameter[] { CreateMultiplicityParam() });
            var par2 = new Parameters(new Parameter[] { CreateMultiplicityParam() });
            // Only this panel holds the "Isobaric labels" selector. GetIsobaricLabelModifications
            // and SetIsobaricLabelModifications reach it through the "Type" sub-panel.
            var par3 = new Parameters(new Parameter[] { labelSelect });
            var par4 = new Parameters(new Parameter[] { CreateMultiplicityParam() });
            // Positions must line up with lcmsTypes. Standard, all-ion fragmentation and the
            // fourth entry get a multiplicity panel, and reporter ion (index 2) gets the isobaric
            // label selector.
            lcmsParams.AddRange(new[] { par1, par2, par3, par4 });
            // "Quantification only" and its empty panel are added together so lcmsTypes and
            // lcmsParams keep equal lengths.
            if (BuildType.versionType != VersionType.Valvabex)
            {
                // The new entry is a fifth type name, but lcmsParams already holds four panels, so
                // this type is paired with the fifth panel added on the next line.
                lcmsTypes.Add("Quantification only");
                lcmsParams.Add(new Parameters(new Parameter[0]));
            }
            // This "General" group holds the top-level "Type" and "Digestion mode" choices. Many
            // index-based getters and setters start their sub-panel lookups from these two.
            var lcmsTypeDigestionParameters = new Parameters(new Parameter[] 
            {
                new SingleChoiceWithSubParams("Type") { Values = lcmsTypes, SubParams = lcmsParams, Help="The type of LC-MS run. Here you could specify if the respective runs are acquired in all ion fragmentation mode.", ParamNameWidth=80, TotalWidth=731 },
                new MultiChoiceParam("Variable modifications", varMods) { Values=nonlabelMods, Help="Specify here only truly variable modifications. Do not specify label modifications here, neither ms1 level labels, like SILAC, nor isobaric labels." },
                new SingleChoiceWithSubParams("Digestion mode") { Values = new[] { "Specific", "Semispecific free N-terminus", "Semispecific free C-terminus", "Semispecific", "Unspecific" }, SubParams=new[] { CreateEnzymeParam(enzymes, enzymeSelect), CreateEnzymeParam(enzymes, enzymeSelect), CreateEnzymeParam(enzymes, enzymeSelect), CreateEnzymeParam(enzymes, enzymeSelect), new Parameters() }, Help="'Unspecific' means that no cleavage rule is applied but instead all peptides to a maximal lengths are considered.", ParamNameWidth=80, TotalWidth=731 },
                new IntParam("Max. missed cleavages", 2) { Help="The number of missed cleavages that are maximally tolerated in the in-silico digestion of the protein sequences." }
            }, "General");

            // "Label-free quantification" pairs lfqOptions with lfqParams by position, as set up
            // above. GetLfqMode reads indices 0 to 2 from it.
            lcmsTypeDigestionParameters.AddParameterGroup(new Parameter[] {
                new SingleChoiceWithSubParams("Label-free quantification") { Values=lfqOptions, SubParams=lfqParams, Help="Apply the algorithm for label free protein quantification. The use of an experimental design so specify which LC-MS runs or groups of LC-MS runs correspond to the different samples is obligatory here. The output of the label free algorithm can be found in the proteinGroups table in the columns starting with 'LFQ Intensity'.", ParamNameWidth=173, TotalWidth=726 }
            }, "Label-free quantification", false);

            // These are the first-search overrides. When their boxes are unticked,
            // GetFirstSearchVariableModifications, GetEnzymesFirstSearch and
            // GetEnzymeModeFirstSearch return an empty list or Full instead of reading the nested
            // panels.
            lcmsTypeDigestionParameters.AddParameterGroup(new Parameter[] {
                new BoolWithSubParams("Separate variable modifications for first search") { Help="In case that many variable modifications are selected for the main search which may slow it down, one can specify here if the first search should be done only with a subset of modifications.", ParamNameWidth=192, TotalWidth=731, SubParamsTrue=new Parameters(new Parameter[]{
                    new MultiChoiceParam("Variable modifications for first search", varMods) { Values=nonlabelMods, Help="Specify here only truly variable modifications to be used in the first search. Do not specify label modifications here, neither ms1 level labels, like SILAC, nor isobaric labels." }
                }) },
                new BoolWithSubParams("Separate enzyme for first search") { Help="Check in case a different enzyme definition should be used during the first search which is only used for mass recalibration. It is recommended to use this option in case you are searching with unspecific cleavage rule. In that case it is usually good enough to do the first search with an appropriate protease, e.g. trypsin.", ParamNameWidth=100, TotalWidth=731, SubParamsTrue=new Parameters(new Parameter[] {
                    new SingleChoiceWithSubParams("Digestion mode") { Values = new[] { "Specific", "Semispecific free N-terminus", "Semispecific free C-terminus", "Semispecific", "Unspecific" }, SubParams=new[] { CreateEnzymeParam(enzymes, enzymeSelect), CreateEnzymeParam(enzymes, enzymeSelect), CreateEnzymeParam(enzymes, enzymeSelect), CreateEnzymeParam(enzymes, enzymeSelect), new Parameters() }, Help="'Unspecific' means that no cleavage rule is applied but instead all peptides to a maximal lengths are considered.", ParamNameWidth=75, TotalWidth=615 }
                }) },
                new DoubleParam("First search ppm", 20) { Help="This is the mass tolerance in ppm that is applied to the peptide masses during the first round Andromeda search which is used for the mass and time dependent recalibration of the peptide masses. For 'normal' orbitrap or velos data without any severe calibration problems 20 ppm are sufficient. In case of larger mass errors this value should be increased appropriately."}
            }, "First search", true);

            // "Max. charge" comes from GetMaxChargeParam, which defaults to 7. The "Instrument
            // type" entry here is visible in every build, unlike the one GetInstrumentTypeParam
            // creates.
            lcmsTypeDigestionParameters.AddParameterGroup(new Parameter[] {
                new DoubleParam("Main search ppm", 4.5) { Help="The peptide mass tolerance in ppm used during the main search. This refers to mass devialtions after the time and mass dependent peptide mass calibration has been performed. 6 ppm are usually sufficient." },
                new IntParam("Max. number of modifications per peptide", 5) { Help="The maximal number of variable modifications that are offered to each peptide during the Andromeda search." },
                GetMaxChargeParam(),
                new BoolParam("Individual peptide mass tolerances", true) { Help="If checked peptides will be filtered according to individual peptide mass tolerances. These individual tolerances are calculated as described in the MaxQuant paper Nat Biotechnol. 2008,26:1367-72." },
                new BoolWithSubParams("Additional var mods for special proteins") { ParamNameWidth=165, TotalWidth=731, Visible=BuildType.versionType!=VersionType.Valvabex, SubParamsTrue=new Parameters(new Parameter[]{
                    new MultiChoiceParam("Additional variable modifications") { Value=new int[0], Values=nonlabelMods, Visible=BuildType.versionType!=VersionType.Valvabex},
                    new MultiStringParam("Special proteins") { Visible=BuildType.versionType!=VersionType.Valvabex}
                }) },
                new SingleChoiceParam("Instrument type") { Visible=true , Values=MsInstrument.AllInstrumentsString }
            }, "Advanced", true);

            // The panel holds defaults only. SetGroupParamsInGui fills in a stored group
            // afterwards.
            return lcmsTypeDigestionParameters;
        }

        /// <summary>
        /// Each call returns a new enzyme panel, so every digestion mode keeps its own selection.
        /// The default is the single index given.
        /// </summary>
        private static Parameters CreateEnzymeParam(IList<string> enzymes, int enzymeSelect)
        {
            // Example: with enzymeSelect 5, the list starts with only index 5 selected. SetEnzymes
            // clears it before applying the stored names, and SetEnzymesFirstSearch adds to it.
            return new Parameters(new Parameter[]
            {
                new MultiChoiceParam("Enzyme", new[]{enzymeSelect}){
                    Values=enzymes,
                    Help="The enzymes used for generating the in silico peptides for the Andromeda search. If you want to define your own cleavage rules you can do that with the program AndromedaConfig.exe.",
                }
            });
        }

        /// <summary>
        /// One sub-panel per multiplicity from 1 to 5. Each label parameter holds as many empty
        /// label lists as its multiplicity, and every sub-panel after the first also has "Max.
        /// labeled AAs".
        /// </summary>
        private static SingleChoiceWithSubParams CreateMultiplicityParam()
        {
            var multiplicityOptions = new[] { "1", "2", "3", "4", "5" };
            // Label modification names from Tables serve as the choice values of every
            // Ms1LabelParam built below.
            var lfqOptions = Tables.GetLabelModifications();

            // Value = 1 preselects index 1, which means multiplicity 2. Index 0 is the only
            // sub-panel without "Max. labeled AAs", which is why SetMaxLabeledAas and
            // GetMaxLabeledAas return early there.
            var multiplicity = new SingleChoiceWithSubParams("Multiplicity")
            {
                Help = "Specify here the number of MS1 labels that are quantified against each other. If no labeling is used set this value to 1. As an example, for the case of SILAC labeling with lys0/arg0 as light and lys8/arg10 as heavy proteins you have to select the value 2 here. Please specify in the boxes below the actual labeling that has been used.",
                ParamNameWidth = 90,
                TotalWidth = 635,
                Value = 1,
                Values = multiplicityOptions,
                SubParams = new[]
                {
                    new Parameters(new Parameter[]
                    {
                        new Ms1LabelParam("Labels", new int[][]{new int[0]})
                        {
                            // The multiplicity equals the number of empty label lists passed in,
                            // here one.
                            Multiplicity=1,
                            Values=lfqOptions
                        }
                    }),
                    new Parameters(new Parameter[]
                    {
                        CreateMaxLabeledAasParam(),
                        new Ms1LabelParam("Labels", new int[][]{new int[0], new int[0]})
                        {
                            // Two empty lists hold two label slots. GetLabels reads slot 0 or 1
                            // from this panel when multiplicity 2 is chosen.
                            Multiplicity=2,
                            Values=lfqOptions
                        }
                    }),
                    new Parameters(new Parameter[]
                    {
                        CreateMaxLabeledAasParam(),
                        new Ms1LabelParam("Labels", new int[][]{new int[0], new int[0], new int[0]})
                        {
                            Multiplicity=3,
                            Values=lfqOptions
                        }
                    }),
                    new Parameters(new Parameter[]
                    {
                        CreateMaxLabeledAasParam(),
                        new Ms1LabelParam("Labels", new int[][]{new int[0], new int[0], new int[0], new int[0]})
                        {
                            Multiplicity=4,
                            Values=lfqOptions
                        }
                    }),
                    new Parameters(new Parameter[]
                    {
                        CreateMaxLabeledAasParam(),
                        new Ms1LabelParam("Labels", new int[][]{new int[0], new int[0], new int[0], new int[0], new int[0]})
                        {
                            // The largest panel has five slots, matching the last multiplicity
                            // option "5".
                            Multiplicity=5,
                            Values=lfqOptions
                        }
                    })
                }
            };
            return multiplicity;
        }

        private static IntParam CreateMaxLabeledAasParam()
        {
            // Every call returns a new IntParam defaulting to 3, so the four multiplicity
            // sub-panels that use it keep separate values.
            var param = new IntParam("Max. labeled AAs", 3)
            {
                Help="The maximal number of labeled amino acids that a peptide can have. If the peptide has more labeled amino acids, it will not be recognized as a pair or triplet."
            };
            return param;
        }

        public static SingleChoiceParam GetInstrumentTypeParam()
        {
            // This is visible only in Valvabex builds, the reverse of the Visible flags elsewhere
            // that hide options there. The group panel builds its own "Instrument type" entry
            // instead of calling this.
            return new SingleChoiceParam("Instrument type")
            {
                Values = MsInstrument.AllInstrumentsString,
                Visible = BuildType.versionType == VersionType.Valvabex
            };
        }

        public static IntParam GetMaxChargeParam()
        {
            // GetGroupParams reads this back by the name "Max. charge", so renaming it here breaks
            // that lookup.
            return new IntParam("Max. charge", 7)
            {
                Help = "The maximum peptide charge of MS features. The deisotoping algorithm will try to detect MS feature isotope patterns up to this charge value. the minimal charge of MS features is 1."
            };
        }
        


        public BasicParams BasicParams
        {
            get
            {
                // Returns the live mqpar reference. Callers that change it change the state
                // GetAllJobs and WriteParameterFile later use, and a later ReadParameterFile
                // leaves them holding the replaced object.
                return mqpar;
            }
        }

        /// <summary>
        /// Recreates the parameter object only when it is null. Existing values are kept.
        /// </summary>
        public void InitParameters()
        {
            // The field initializer already creates mqpar, so this replaces it only if something
            // has set it to null since.
            if (mqpar == null)
            {
                mqpar = new MaxQuantParams();
            }
        }

        /// <summary>
        /// Each element is cast to GroupParams, so any other BasicGroupParams subtype throws
        /// InvalidCastException.
        /// </summary>
        public void SetGroupParams(BasicGroupParams[] groupParams)
        {
            // A new array is built, so the caller's array is not stored, but the GroupParams
            // objects inside are the same references the caller holds.
            var a = new GroupParams[groupParams.Length];
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = (GroupParams)groupParams[i];
            }
            // Replaces every existing group. SetGroupParamsInGui later indexes into this array by
            // group number.
            mqpar.groups = a;
        }

        public BasicGroupParams GetGroupParams(Parameters parameters)
        {
            // The initializer runs top to bottom, so GetLfqMode refreshes the LFQ choice from its
            // control before GetUseNormalizedRatios, which does no refresh of its own, reads it.
            // The result is not stored in mqpar; the caller does that, for example through
            // SetGroupParams.
            var val = new GroupParams
            {
                multiplicity = GetMultiplicity(parameters),
                lcmsRunType = GetLcmsRunType(parameters),
                maxLabeledAa = GetMaxLabeledAas(parameters),
                maxNmods = parameters.GetIntParam("Max. number of modifications per peptide").Value2,
                maxCharge = parameters.GetIntParam("Max. charge").Value2,
                enzymeMode = GetEnzymeMode(parameters),
                enzymes = GetEnzymes(parameters),
                msInstrument = GetInstrumentType(parameters),
                useEnzymeFirstSearch = parameters.GetBoolWithSubParams("Separate enzyme for first search").Value2,
                enzymeModeFirstSearch = GetEnzymeModeFirstSearch(parameters),
                enzymesFirstSearch = GetEnzymesFirstSearch(parameters),
                maxMissedCleavages = parameters.GetIntParam("Max. missed cleavages").Value2,
                variableModifications = GetVariableModifications(parameters),
                lfqMode = GetLfqMode(parameters),
                useNormRatiosForHybridLfq = GetUseNormalizedRatios(parameters),
                isobaricLabels = GetIsobaricLabelModifications(parameters),
                variableModificationsFirstSearch = GetFirstSearchVariableModifications(parameters),
                useVariableModificationsFirstSearch = parameters.GetBoolWithSubParams("Separate variable modifications for first search").Value2,
                hasAdditionalVariableModifications = parameters.GetBoolWithSubParams("Additional var mods for special proteins").Value2,
                additionalVariableModifications = GetAdditionalVariableModifications(parameters),
                additionalVariableModificationProteins = GetAdditionalModificationsProteinList(parameters),
                doMassFiltering = parameters.GetBoolParam("Individual peptide mass tolerances").Value2,
                firstSearchTol = parameters.GetDoubleParam("First search ppm").Value2,
                mainSearchTol = parameters.GetDoubleParam("Main search ppm").Value2,
                lfqMinEdgesPerNode = GetLfqMinNumberOfRatios(parameters),
                lfqAvEdgesPerNode = GetLfqAverageNumberOfRatios(parameters),
                fastLfq = GetFastLfq(parameters),
                lfqMinRatioCount = GetLfqMinRatioCount(parameters)
            };
            // One label list is made per multiplicity slot, so the jagged array length always
            // equals multiplicity. Reporter-ion groups get one empty entry.
            val.labels = new string[val.multiplicity][];
            // Example: multiplicity 3 gives labels[0], labels[1] and labels[2], each filled by
            // GetLabels with that slot's names. A reporter-ion group has multiplicity 1 and gets
            // one empty entry.
            for (int i = 0; i < val.labels.Length; i++)
            {
                val.labels[i] = GetLabels(i, parameters);
            }
            return val;
        }

        public void UpdateParameters(Parameters parameters)
        {
            // The global panel is copied into mqpar field by field. Helper getters return fixed
            // fallbacks such as 0, an empty array or true for options whose parent checkbox is
            // off.
            mqpar.fixedSearchFolder = parameters.GetFolderParam("Fixed folder").Value2;
            mqpar.fastaFiles = GetFastaFiles(parameters);
            // The file list is stored as read and sorted further down, together with fastaFiles.
            mqpar.fastaFilesFirstSearch = parameters.GetMultiFileParam("Separate fasta file for first search").Value2;
            // This array must list the modes in the same order as the "Decoy mode" Values.
            // SetRandomize maps the stored lowercase names back to the same indices.
            mqpar.decoyMode = new[] { "revert", "randomize", "reward" }[parameters.GetSingleChoiceParam("Decoy mode").Value2];
            mqpar.specialAas = parameters.GetStringParam("Special AAs").Value2;
            mqpar.includeContamiants = parameters.GetBoolParam("Include contaminants").Value2;
            mqpar.equalIl = parameters.GetBoolParam("I = L").Value2;
            mqpar.tempFolder = parameters.GetFolderParam("Temporary folder").Value2;
            mqpar.fixedModifications = GetFixedModifications(parameters);
            mqpar.msmsParams = GetMsmsParams(parameters);
            mqpar.filterAacounts = parameters.GetBoolParam("Filter labeled amino acids").Value2;
            mqpar.minScoreUnmodifiedPeptides = parameters.GetDoubleParam("Min. score for unmodified peptides").Value2;
            mqpar.minDeltaScoreUnmodifiedPeptides = parameters.GetDoubleParam("Min. delta score for unmodified peptides").Value2;
            mqpar.minScoreModifiedPeptides = parameters.GetDoubleParam("Min. score for modified peptides").Value2;
            mqpar.minDeltaScoreModifiedPeptides = parameters.GetDoubleParam("Min. delta score for modified peptides").Value2;
            mqpar.secondPeptide = parameters.GetBoolParam("Second peptides").Value2;
            // Only the parent flag is stored here. The two windows and the FDR tick are read
            // separately further down, by helpers that check this same checkbox.
            mqpar.matchBetweenRuns = parameters.GetBoolWithSubParams("Match between runs").Value2;
            mqpar.reQuantify = parameters.GetBoolParam("Re-quantify").Value2;
            mqpar.useDeltaScore = parameters.GetBoolParam("Use delta score").Value2;
            mqpar.dependentPeptides = parameters.GetBoolWithSubParams("Dependent peptides").Value2;
            mqpar.separateLfq = parameters.GetBoolParam("Separate LFQ in parameter groups").Value2;
            mqpar.lfqStabilizeLargeRatios = parameters.GetBoolParam("Stabilize large LFQ ratios").Value2;
            mqpar.lfqRequireMsms = parameters.GetBoolParam("Require MS/MS for LFQ comparisons").Value2;
            mqpar.ibaq = parameters.GetBoolWithSubParams("iBAQ").Value2;
            mqpar.avalon = parameters.GetBoolParam("AVALON").Value2;
            // GetIbaqLogFit does not depend on iBAQ having been read above. It consults the
            // sub-panel directly.
            mqpar.ibaqLogFit = GetIbaqLogFit(parameters);
            // Both dependent-peptide numbers become 0 when the option is unticked, so a written
            // file keeps no sub-values for it.
            mqpar.dependentPeptideFdr = GetDpiFdr(parameters);
            mqpar.dependentPeptideMassBin = GetDpiMassBin(parameters);
            mqpar.deNovoSequencing = parameters.GetBoolWithSubParams("De-novo sequencing").Value2;
            // With de novo off this stores true, the panel default, rather than the state of the
            // hidden checkbox.
            mqpar.deNovoVarMods = GetDeNovoVarMods(parameters);
            mqpar.massDifferenceSearch = parameters.GetBoolWithSubParams("Mass difference search").Value2;
            mqpar.minPepLen = parameters.GetIntParam("Min. peptide length").Value2;
            mqpar.peptideFdr = parameters.GetDoubleParam("PSM FDR").Value2;
            mqpar.proteinFdr = parameters.GetDoubleParam("Protein FDR").Value2;
            mqpar.siteFdr = parameters.GetDoubleParam("Site FDR").Value2;
            mqpar.reporterPif = parameters.GetDoubleParam("Min. reporter PIF").Value2;
            mqpar.reporterFraction = parameters.GetDoubleParam("Min. reporter fraction").Value2;
            mqpar.reporterBasePeakRatio = parameters.GetDoubleParam("Min. base peak ratio").Value2;
            mqpar.peptidePep = parameters.GetDoubleParam("Max. peptide PEP").Value2;
            // Index 0 of "Use for occupancies" is "Normalized ratios", so only that choice yields
            // true. SetUseNormRatiosForOccupancy applies the inverse mapping.
            mqpar.useNormRatiosForOccupancy = parameters.GetSingleChoiceParam("Use for occupancies").Value2 == 0;
            mqpar.minPeptides = parameters.GetIntParam("Min. peptides").Value2;
            mqpar.minUniquePeptides = parameters.GetIntParam("Min. unique peptides").Value2;
            mqpar.minRazorPeptides = parameters.GetIntParam("Min. razor + unique peptides").Value2;
            // This is false whenever the restriction is unticked. Otherwise it is the inverse of
            // "Discard unmodified counterpart peptides".
            mqpar.useCounterparts = GetUseCounterparts(parameters);
            mqpar.minRatioCount = parameters.GetIntParam("Min. ratio count").Value2;
            mqpar.restrictProteinQuantification = parameters.GetBoolWithSubParams("Use only unmodified peptides and...").Value2;
            // This is empty when "Use only unmodified peptides and..." is unticked, so
            // restrictMods agrees with restrictProteinQuantification stored on the previous line.
            mqpar.restrictMods = GetRestrictMods(parameters);
            // Both windows are 0 when match between runs is off. SetParametersInGui then leaves
            // the panel defaults in place, because its setters skip writing while the parent is
            // unticked.
            mqpar.matchingTimeWindow = GetMatchingTimeWindow(parameters);
            mqpar.alignmentTimeWindow = GetAlignmentTimeWindow(parameters);
            mqpar.quantMode = GetQuantMode(parameters);
            mqpar.siteQuantMode = GetSiteQuantMode(parameters);
            mqpar.separateAasForSiteFdr = parameters.GetBoolParam("Apply site FDR separately").Value2;
            mqpar.massDifferenceMods = GetMassDifferenceMods(parameters);
            mqpar.calcPeakProperties = parameters.GetBoolParam("Calculate peak properties").Value2;
            mqpar.advancedRatios = parameters.GetBoolParam("Advanced ratio estimation").Value2;
            mqpar.rtShift = parameters.GetBoolParam("RT shift").Value2;
            // This is true only when both the parent and the FDR sub-option are ticked. GetAllJobs
            // tests the same pair before adding the FDR stages.
            mqpar.matchBetweenRunsFdr = GetMatchBetweenRunsFdr(parameters);
            mqpar.aifCorrelation = parameters.GetDoubleParam("Time correlation").Value2;
            mqpar.aifMsmsTol = parameters.GetDoubleParam("MS/MS tolerance [ppm]").Value2;
            mqpar.aifMinMass = parameters.GetDoubleParam("Low mass cutoff").Value2;
            mqpar.aifThresholdFdr = parameters.GetDoubleParam("Threshold FDR").Value2;
            mqpar.aifCorrelationFirstPass = parameters.GetDoubleParam("First pass time correlation").Value2;
            // "Peaks per 100 Da" is the AIF top-x setting. It is separate from the per-analyzer
            // "top peaks per 100 Da" entries, which GetMsmsParams reads.
            mqpar.aifTopx = parameters.GetIntParam("Peaks per 100 Da").Value2;
            mqpar.aifSilWeight = parameters.GetIntParam("SIL weight").Value2;
            mqpar.aifIsoWeight = parameters.GetIntParam("ISO weight").Value2;
            mqpar.aifIterative = parameters.GetBoolParam("Iterative").Value2;
            mqpar.aifSecondPass = parameters.GetBoolParam("Second pass").Value2;
            // The file lists are sorted so the stored order does not depend on the order in which
            // files were picked.
            Array.Sort(mqpar.fastaFiles);
            Array.Sort(mqpar.fastaFilesFirstSearch);
            mqpar.topxWindow = parameters.GetDoubleParam("Top x mass window [Da]").Value2;
            mqpar.maxPeptideMass = parameters.GetDoubleParam("Max. peptide mass [Da]").Value2;
            mqpar.minTime = parameters.GetDoubleParam("Min. time").Value2;
            mqpar.maxTime = parameters.GetDoubleParam("Max. time").Value2;
            mqpar.minPeptideLengthForUnspecificSearch = parameters.GetIntParam("Min. peptide length for unspecific search").Value2;
            mqpar.maxPeptideLengthForUnspecificSearch = parameters.GetIntParam("Max. peptide length for unspecific search").Value2;
            mqpar.slicePeaks = parameters.GetBoolParam("Cut peaks").Value2;
            mqpar.useOriginalPrecursorMz = parameters.GetBoolParam("Use original precursor m/z").Value2;
            mqpar.razorProteinFdr = parameters.GetBoolParam("Razor protein FDR").Value2;
            mqpar.msmsConnection = parameters.GetBoolParam("Connect MS/MS").Value2;
            mqpar.msmsRecalibration = parameters.GetBoolParam("Mass recalibration of MS/MS spectra").Value2;
            mqpar.verboseColumnHeaders = parameters.GetBoolParam("Verbose table column headers").Value2;
            mqpar.multiModificationSearch = parameters.GetBoolParam("Multi modification search").Value2;
            // GetMsmsCentroidMode throws on any index outside 0 to 2.
            mqpar.msmsCentroidMode = GetMsmsCentroidMode(parameters);
            mqpar.crossLinkerSearch = parameters.GetBoolParam("Cross linker search").Value2;
            mqpar.crossLinker = GetCrossLinker(parameters);
            mqpar.rescoreMsx = parameters.GetBoolParam("Rescore MSX").Value2;
            mqpar.labileCrossLinkerSearch = parameters.GetBoolParam("Labile cross linker search").Value2;
            // The labile cross-linker name is one of the Tables.LabileCrossLinkers keys listed in
            // GetParameters, read through SelectedValue.
            mqpar.labileCrossLinker = GetLabileCrossLinker(parameters);
        }

        public void WriteParameterFile(string mqparFile)
        {
            // Writes only what mqpar holds now. Panel edits are included only if UpdateParameters
            // and SetGroupParams ran first.
            mqpar.Write(mqparFile);
        }

        public void ReadParameterFile(string mqparFile)
        {
            // This replaces the whole parameter object, groups included, with the contents of the
            // file.
            mqpar = MaxQuantParams.Read(mqparFile);
        }

        public void SetParametersInGui(Parameters parameters)
        {
            // Parent checkboxes are set before the Set* helpers run because those helpers write
            // sub-parameters only when the parent value is already true. Reordering would drop the
            // saved sub-values.
            parameters.GetBoolWithSubParams("Match between runs").Value = mqpar.matchBetweenRuns;
            // The plain checkboxes below have no sub-panels, so their position within this method
            // does not affect what is written.
            parameters.GetBoolParam("Re-quantify").Value = mqpar.reQuantify;
            parameters.GetBoolParam("Use delta score").Value = mqpar.useDeltaScore;
            parameters.GetBoolWithSubParams("Dependent peptides").Value = mqpar.dependentPeptides;
            parameters.GetBoolParam("Separate LFQ in parameter groups").Value = mqpar.separateLfq;
            parameters.GetBoolParam("Stabilize large LFQ ratios").Value = mqpar.lfqStabilizeLargeRatios;
            parameters.GetBoolParam("Require MS/MS for LFQ comparisons").Value = mqpar.lfqRequireMsms;
            parameters.GetBoolWithSubParams("iBAQ").Value = mqpar.ibaq;
            parameters.GetBoolParam("AVALON").Value = mqpar.avalon;
            // SetIbaqLogFit writes only while iBAQ is ticked, so it must follow the line that sets
            // iBAQ.
            SetIbaqLogFit(mqpar.ibaqLogFit, parameters);
            // Both dependent-peptide setters rely on the "Dependent peptides" value assigned
            // above.
            SetDpiFdr(mqpar.dependentPeptideFdr, parameters);
            SetDpiMassBin(mqpar.dependentPeptideMassBin, parameters);
            parameters.GetBoolWithSubParams("De-novo sequencing").Value = mqpar.deNovoSequencing;
            // This depends on "De-novo sequencing" being assigned on the previous line.
            SetDeNovoVarMods(mqpar.deNovoVarMods, parameters);
            parameters.GetBoolWithSubParams("Mass difference search").Value = mqpar.massDifferenceSearch;
            // This relies on "Match between runs" having been set above. When it is off, the saved
            // window is not written.
            SetMatchingTimeWindow(mqpar.matchingTimeWindow, parameters);
            SetAlignmentTimeWindow(mqpar.alignmentTimeWindow, parameters);
            // This relies on the "Mass difference search" value set a few lines above. It writes
            // nothing while that option is off.
            SetMassDifferenceMods(mqpar.massDifferenceMods, parameters);
            // This depends on "Match between runs" being set at the top of this method.
            SetMatchBetweenRunsFdr(mqpar.matchBetweenRunsFdr, parameters);
            parameters.GetFolderParam("Fixed folder").Value = mqpar.fixedSearchFolder;
            // The fasta arrays are written as stored, which UpdateParameters sorted when it last
            // read them.
            parameters.GetMultiFileParam("Fasta files").Value = mqpar.fastaFiles;
            parameters.GetMultiFileParam("Separate fasta file for first search").Value = mqpar.fastaFilesFirstSearch;
            // Throws for a decoy mode name other than the three known ones. The exception stops
            // this method, so the settings after this line are not written.
            SetRandomize(mqpar.decoyMode, parameters);
            parameters.GetStringParam("Special AAs").Value = mqpar.specialAas;
            parameters.GetBoolParam("Include contaminants").Value = mqpar.includeContamiants;
            parameters.GetBoolParam("I = L").Value = mqpar.equalIl;
            parameters.GetFolderParam("Temporary folder").Value = mqpar.tempFolder;
            // Clears the default fixed selection before applying the stored names.
            SetFixedModifications(mqpar.fixedModifications, parameters);
            parameters.GetBoolParam("Calculate peak properties").Value = mqpar.calcPeakProperties;
            parameters.GetBoolParam("Advanced ratio estimation").Value = mqpar.advancedRatios;
            parameters.GetBoolParam("RT shift").Value = mqpar.rtShift;
            parameters.GetDoubleParam("PSM FDR").Value = mqpar.peptideFdr;
            parameters.GetDoubleParam("Protein FDR").Value = mqpar.proteinFdr;
            parameters.GetDoubleParam("Site FDR").Value = mqpar.siteFdr;
            parameters.GetDoubleParam("Min. reporter PIF").Value = mqpar.reporterPif;
            parameters.GetDoubleParam("Min. reporter fraction").Value = mqpar.reporterFraction;
            parameters.GetDoubleParam("Min. base peak ratio").Value = mqpar.reporterBasePeakRatio;
            parameters.GetBoolParam("Filter labeled amino acids").Value = mqpar.filterAacounts;
            parameters.GetDoubleParam("Min. score for unmodified peptides").Value = mqpar.minScoreUnmodifiedPeptides;
            parameters.GetDoubleParam("Min. delta score for unmodified peptides").Value = mqpar.minDeltaScoreUnmodifiedPeptides;
            parameters.GetDoubleParam("Min. delta score for modified peptides").Value = mqpar.minDeltaScoreModifiedPeptides;
            parameters.GetDoubleParam("Min. score for modified peptides").Value = mqpar.minScoreModifiedPeptides;
            parameters.GetBoolParam("Second peptides").Value = mqpar.secondPeptide;
            parameters.GetIntParam("Min. peptide length").Value = mqpar.minPepLen;
            parameters.GetDoubleParam("Max. peptide PEP").Value = mqpar.peptidePep;
            parameters.GetIntParam("Min. peptides").Value = mqpar.minPeptides;
            parameters.GetIntParam("Min. unique peptides").Value = mqpar.minUniquePeptides;
            parameters.GetIntParam("Min. razor + unique peptides").Value = mqpar.minRazorPeptides;
            parameters.GetBoolParam("Apply site FDR separately").Value = mqpar.separateAasForSiteFdr;
            parameters.GetIntParam("Min. ratio count").Value = mqpar.minRatioCount;
            SetQuantMode(mqpar.quantMode, parameters);
            SetSiteQuantMode(mqpar.siteQuantMode, parameters);
            // This is the inverse of the mapping in UpdateParameters: true selects index 0 and
            // false selects index 1.
            SetUseNormRatiosForOccupancy(mqpar.useNormRatiosForOccupancy, parameters);
            SetUseCounterparts(mqpar.useCounterparts, parameters);
            parameters.GetBoolWithSubParams("Use only unmodified peptides and...").Value = mqpar.restrictProteinQuantification;
            // SetRestrictMods runs after the restriction checkbox is assigned above, so it adds
            // the stored modifications only when the stored flag is true.
            SetRestrictMods(mqpar.restrictMods, parameters);
            // Fills every per-analyzer group built in GetParameters from the dictionary keyed by
            // analyzer name.
            SetMsmsParams(mqpar.msmsParams, parameters);
            parameters.GetDoubleParam("Time correlation").Value = mqpar.aifCorrelation;
            parameters.GetDoubleParam("MS/MS tolerance [ppm]").Value = mqpar.aifMsmsTol;
            parameters.GetDoubleParam("Low mass cutoff").Value = mqpar.aifMinMass;
            parameters.GetDoubleParam("Threshold FDR").Value = mqpar.aifThresholdFdr;
            parameters.GetDoubleParam("First pass time correlation").Value = mqpar.aifCorrelationFirstPass;
            parameters.GetIntParam("Peaks per 100 Da").Value = mqpar.aifTopx;
            parameters.GetIntParam("SIL weight").Value = mqpar.aifSilWeight;
            parameters.GetIntParam("ISO weight").Value = mqpar.aifIsoWeight;
            parameters.GetBoolParam("Iterative").Value = mqpar.aifIterative;
            parameters.GetBoolParam("Second pass").Value = mqpar.aifSecondPass;
            parameters.GetDoubleParam("Top x mass window [Da]").Value = mqpar.topxWindow;
            parameters.GetDoubleParam("Max. peptide mass [Da]").Value = mqpar.maxPeptideMass;
            parameters.GetDoubleParam("Min. time").Value = mqpar.minTime;
            parameters.GetDoubleParam("Max. time").Value = mqpar.maxTime;
            parameters.GetIntParam("Min. peptide length for unspecific search").Value = mqpar.minPeptideLengthForUnspecificSearch;
            parameters.GetIntParam("Max. peptide length for unspecific search").Value = mqpar.maxPeptideLengthForUnspecificSearch;
            parameters.GetBoolParam("Cut peaks").Value = mqpar.slicePeaks;
            parameters.GetBoolParam("Use original precursor m/z").Value = mqpar.useOriginalPrecursorMz;
            parameters.GetBoolParam("Razor protein FDR").Value = mqpar.razorProteinFdr;
            parameters.GetBoolParam("Connect MS/MS").Value = mqpar.msmsConnection;
            parameters.GetBoolParam("Mass recalibration of MS/MS spectra").Value = mqpar.msmsRecalibration;
            parameters.GetBoolParam("Verbose table column headers").Value = mqpar.verboseColumnHeaders;
            parameters.GetBoolParam("Multi modification search").Value = mqpar.multiModificationSearch;
            parameters.GetBoolParam("Cross linker search").Value = mqpar.crossLinkerSearch;
            // The stored cross-linker is applied by name through SelectedValue rather than by
            // index.
            SetCrossLinkers(mqpar.crossLinker, parameters);
            parameters.GetBoolParam("Labile cross linker search").Value = mqpar.labileCrossLinkerSearch;
            parameters.GetSingleChoiceParam("Labile cross linker").SelectedValue = mqpar.labileCrossLinker;
            // Throws for any centroid mode other than the three it maps.
            SetMsmsCentroidingMode(mqpar.msmsCentroidMode, parameters);
            parameters.GetBoolParam("Rescore MSX").Value = mqpar.rescoreMsx;
            // The values are assigned to parameter objects first and pushed to the controls in one
            // step at the end.
            parameters.UpdateControlsFromValue();
        }

        public void GetConfigurableToolsMenuItems(ToolStripMenuItem menu, Form mainForm, ClusterParams clusterParams)
        {
            // The entries are appended in the order of these blocks, so that order is the menu
            // order.
            if (BuildType.versionType != VersionType.Valvabex)
            {
                // The remaining tool entries are added only for certain version types. The "Amino
                // acids" entry is always added.
                menu.DropDownItems.Add(CreateFormMenuItem(ref this.databaseUploadForm, "Database upload", new CreateForm(() =>
                    {
                        // The login dialog is modal over mainForm. Its Ok, Url, Username and
                        // Password are read only after it closes.
                        var loginForm = new MaxQbLoginForm("http://database.example/db");
                        loginForm.ShowDialog(mainForm);
                        // Cancelling or failing the login returns null, so no upload form is
                        // shown.
                        if (loginForm.Ok)
                        {
                            // The upload form gets the login URL with "/services/experiment"
                            // appended, the entered user name and password, and the base folder
                            // read at creation time.
                            return new MaxQbUploadForm(loginForm.Url + "/services/experiment", loginForm.Username, loginForm.Password, BasicParams.BaseFolder);
                        }
                        return null;
                    }), null));
            }
            if (BuildType.versionType != VersionType.Valvabex)
            {
                menu.DropDownItems.Add(CreateFormMenuItem(ref this.sixFrameTranslationForm, "Six-frame translation", new CreateForm(() =>
                    {
                        return new Forms.SixFrameTranslationForm();
                    }), null));
            }
            if (BuildType.versionType != VersionType.Valvabex)
            {
                menu.DropDownItems.Add(CreateFormMenuItem(ref this.uniprotSequenceExtractionForm, "Uniprot sequence extractor", new CreateForm(() =>
                {
                    return new Forms.UniprotSequenceExtractionForm();
                }), null));
            }
            if (BuildType.versionType != VersionType.Valvabex)
            {
                menu.DropDownItems.Add(CreateFormMenuItem(ref this.uniprotAnnotationForm, "Uniprot info extractor", new CreateForm(() =>
                {
                    return new Forms.UniprotMaxQuantAnnotationForm();
                }), null));
            }
            // This entry is added in every build, unlike all the other entries here.
            menu.DropDownItems.Add(CreateFormMenuItem(ref this.aminoAcidsForm, "Amino acids", new CreateForm(() =>
            {
                return new Forms.AminoAcidsForm();
            }), null));
            // The next five entries appear only when BuildType.versionType is exactly MaxQuant, a
            // narrower test than the != Valvabex blocks.
            if (BuildType.versionType == VersionType.MaxQuant)
            {
                menu.DropDownItems.Add(CreateFormMenuItem(ref this.aminoAcidMassesForm, "Molecule masses", new CreateForm(() =>
                {
                    return new Forms.MoleculeMassesForm();
                }), null));
            }
            if (BuildType.versionType == VersionType.MaxQuant)
            {
                menu.DropDownItems.Add(CreateFormMenuItem(ref this.elementsForm, "Elements", new CreateForm(() =>
                {
                    return new Forms.ElementsForm();
                }), null));
            }
            if (BuildType.versionType == VersionType.MaxQuant)
            {
                menu.DropDownItems.Add(CreateFormMenuItem(ref this.compositionForm, "Elemental composition", new CreateForm(() =>
                {
                    return new Forms.ElementalCompositionForm();
                }), null));
            }
            if (BuildType.versionType == VersionType.MaxQuant)
            {
                menu.DropDownItems.Add(CreateFormMenuItem(ref this.ms15Form, "MS1.5", new CreateForm(() =>
                {
                    return new Forms.Ms15Form();
                }), null));
            }
            if (BuildType.versionType == VersionType.MaxQuant)
            {
                menu.DropDownItems.Add(CreateFormMenuItem(ref this.scanFilterForm, "Scan filter", new CreateForm(() =>
                {
                    return new Forms.ScanFilterForm();
                }), null));
            }
            if (BuildType.versionType != VersionType.Valvabex)
            {
                // The forms run on the cluster where they get cluster settings: where a head node is set.
                ClusterParams Cluster() => string.IsNullOrEmpty(clusterParams?.Cluster) ? null : clusterParams;
                // Cluster() is called inside each factory lambda, so it runs when the window is
                // first created, not when the menu is built.
                menu.DropDownItems.Add(CreateFormMenuItem(ref this.rawFileConversionForm, "Convert raw files", new CreateForm(() =>
                {
                    // BasicParams is read when the window is created. A later ReadParameterFile
                    // replaces mqpar, but an already open form keeps the earlier object.
                    return new Forms.TransformRawFilesForm(true) { MaxQuantParams = BasicParams, ClusterParams = Cluster() };
                }), null));
                menu.DropDownItems.Add(CreateFormMenuItem(ref this.rawFileTestForm, "Test raw files", new CreateForm(() =>
                {
                    return new Forms.TransformRawFilesForm(false) { MaxQuantParams = BasicParams, ClusterParams = Cluster() };
                }), null));
            }
            // The base folder is read once while the menu is built. If reading it throws, the form
            // gets an empty folder.
            if (BuildType.versionType != VersionType.Valvabex && BuildType.clusterVersion)
            {
                // The lambda below captures folder, so the form receives the value read here
                // rather than one read at click time.
                var folder = "";
                try
                {
                    folder = BasicParams.BaseFolder;
                }
                catch (Exception)
                {
                }
                menu.DropDownItems.Add(CreateFormMenuItem(ref this.changeFilePropertyForm, "Change file property", new CreateForm(() =>
                {
                    // When clusterParams is null, the password is the empty string.
                    return new ChmodForm
                    {
                        TopMost = true,
                        Visible = true,
                        Password = clusterParams != null ? clusterParams.Password : "",
                        Folder = folder
                    };
                }), null));
            }
        }

        public string GettingStartedFile()
        {
            // The path is joined with a backslash, so it is in Windows form.
            return FileUtils.GetConfigPath() + "\\Getting started.pdf";
        }

        public void SetGroupParamsInGui(int groupIndex, Parameters parameters)
        {
            // A group index beyond the loaded groups leaves the panel untouched rather than
            // throwing.
            if (groupIndex >= mqpar.groups.Length)
            {
                return;
            }

            // p refers to an element of mqpar.groups. This method only reads it.
            var p = mqpar.groups[groupIndex];

            // The run type is set first because the multiplicity, label and isobaric setters find
            // their controls inside the sub-panel of the chosen run type.
            SetLcmsRunType(p.lcmsRunType, parameters);
            // Reporter-ion groups have no multiplicity panel, so the multiplicity, label limit and
            // labels are skipped.
            if (p.lcmsRunType != LcmsRunType.ReporterIon)
            {
                // SetMultiplicity runs before SetMaxLabeledAas and SetLabels because both read the
                // Multiplicity choice to pick their sub-panel. SetMaxLabeledAas skips multiplicity
                // 1.
                SetMultiplicity(p.multiplicity, parameters);
                SetMaxLabeledAas(p.maxLabeledAa, parameters);
                SetLabels(p.labels, parameters);
            }
            SetVariableModifications(p.variableModifications, parameters);
            // The LFQ mode must be set before the LFQ number setters, which fetch their fields
            // from the sub-panel of the chosen mode.
            SetLfqMode(p.lfqMode, parameters);
            // The normalized-ratio option exists only in the Hybrid sub-panel.
            if (p.lfqMode == MaxQuant2.Lfq.LfqMode.Hybrid)
            {
                SetUseNormalizedRatios(p.useNormRatiosForHybridLfq, parameters);
            }
            // With LFQ "None" the sub-panel is empty, so the LFQ numbers are not written.
            if (p.lfqMode != MaxQuant2.Lfq.LfqMode.None)
            {
                SetLfqAverageNumberOfNeighbors(p.lfqAvEdgesPerNode, parameters);
                SetLfqMinNumberOfNeighbors(p.lfqMinEdgesPerNode, parameters);
                SetFastLfq(p.fastLfq, parameters);
                SetLfqMinRatioCount(p.lfqMinRatioCount, parameters);
            }
            // An empty label list leaves the selector as built, with no selection.
            if (p.isobaricLabels.Any())
            {
                SetIsobaricLabelModifications(p.isobaricLabels, parameters);
            }
            parameters.GetBoolParam("Individual peptide mass tolerances").Value = p.doMassFiltering;
            // The checkbox is set before SetFirstSearchVariableModifications, which writes only
            // while it is on.
            parameters.GetBoolWithSubParams("Separate variable modifications for first search").Value = p.useVariableModificationsFirstSearch;
            SetFirstSearchVariableModifications(p.variableModificationsFirstSearch, parameters);
            parameters.GetDoubleParam("First search ppm").Value = p.firstSearchTol;
            parameters.GetDoubleParam("Main search ppm").Value = p.mainSearchTol;
            // The same ordering applies here: both additional-modification setters check this
            // checkbox before writing.
            parameters.GetBoolWithSubParams("Additional var mods for special proteins").Value = p.hasAdditionalVariableModifications;
            SetAdditionalVariableModifications(p.additionalVariableModifications, parameters);
            SetAdditionalModificationsProteinList(p.additionalVariableModificationProteins, parameters);
            parameters.GetIntParam("Max. number of modifications per peptide").Value = p.maxNmods;
            parameters.GetIntParam("Max. charge").Value = p.maxCharge;
            // The digestion mode is set before SetEnzymes, so the enzyme list is taken from the
            // chosen mode's sub-panel.
            SetEnzymeMode(p.enzymeMode, parameters);
            // NoCleavage corresponds to "Unspecific", whose sub-panel has no "Enzyme" list to
            // fill.
            if (p.enzymeMode != EnzymeMode.NoCleavage)
            {
                SetEnzymes(p.enzymes, parameters);
            }
            parameters.GetBoolWithSubParams("Separate enzyme for first search").Value = p.useEnzymeFirstSearch;
            // The first-search digestion settings live under the checkbox and are written only
            // when it is on.
            if (p.useEnzymeFirstSearch)
            {
                SetEnzymeModeFirstSearch(p.enzymeModeFirstSearch, parameters);
                // Unspecific digestion has no enzyme list in its sub-panel.
                if (p.enzymeModeFirstSearch != EnzymeMode.NoCleavage)
                {
                    SetEnzymesFirstSearch(p.enzymesFirstSearch, parameters);
                }
            }
            // Only two indices are written here: 0 for thermoOrbi and 1 for every other
            // instrument. GetInstrumentType reads the instrument back from
            // MsInstrument.AllInstruments at the chosen index.
            parameters.GetSingleChoiceParam("Instrument type").Value = p.msInstrument == MsInstrument.thermoOrbi ? 0 : 1;
            parameters.GetIntParam("Max. missed cleavages").Value = p.maxMissedCleavages;
            // The values are pushed to the controls once, after all assignments are made.
            parameters.UpdateControlsFromValue();
        }

        public bool ValidateParams()
        {
            // Accepts every parameter state without checking anything.
            return true;
        }

        public bool HasLibraryBrowser
        {
            get
            {
                // The library browser is offered only in the MaxQuant build type.
                return BuildType.versionType == VersionType.MaxQuant;
            }
        }

        public Control GetLibraryBrowser()
        {
            // Each call creates a new control.
            return new LibraryBrowser();
        }

        private static MsmsCentroidMode GetMsmsCentroidMode(Parameters parameters)
        {
            SingleChoiceParam msmsCentroidMode = parameters.GetSingleChoiceParam("MS/MS centroiding mode");
            msmsCentroidMode.SetValueFromControl();
            // Value is refreshed from the control just before it is read.
            switch (msmsCentroidMode.Value)
            {
                case 0:
                    return MsmsCentroidMode.ReadFromFile;
                case 1:
                    return MsmsCentroidMode.Gaussian;
                case 2:
                    return MsmsCentroidMode.Advanced;
                default:
                    // Only indices 0 to 2 exist in the "MS/MS centroiding mode" choice.
                    throw new Exception("Never get here.");
            }
        }

        private static string[] GetFixedModifications(Parameters parameters)
        {
            MultiChoiceParam fixedMods = parameters.GetMultiChoiceParam("Fixed modifications");
            // SelectedValues2 is read without calling SetValueFromControl first, unlike most
            // getters here.
            return fixedMods.SelectedValues2;
        }

        private static bool GetMatchBetweenRunsFdr(Parameters parameters)
        {
            var mbr = parameters.GetBoolWithSubParams("Match between runs");
            // The parent is refreshed from its control before its value decides which branch runs.
            mbr.SetValueFromControl();
            // The FDR flag counts only when the parent option is on, so a stale tick under an
            // unticked parent reads as false.
            if (mbr.Value)
            {
                BoolParam mbrFdr = mbr.GetSubParameters().GetBoolParam("Match between runs FDR");
                mbrFdr.SetValueFromControl();
                return mbrFdr.Value;
            }
            return false;
        }

        private static string[] GetFastaFiles(Parameters parameters)
        {
            return parameters.GetMultiFileParam("Fasta files").Value2;
        }



        /// <summary>
        /// Builds a menu item that shows a tool window. The window created on the first click is
        /// kept in the closure variable form1, so later clicks of the same item show it again. When
        /// createForm returns null, nothing is shown and the next click tries again.
        /// </summary>
        private static ToolStripMenuItem CreateFormMenuItem(ref Form form, string text, CreateForm createForm, Action prepare)
        {
            // Name is the plain text, and the displayed Text adds "..." after it.
            ToolStripMenuItem itemToolStripMenuItem = new ToolStripMenuItem()
            {
                Name = text,
                Size = new Size(225, 22),
                Text = text + "...",
            };
            // The click handler works on this local copy.
            Form form1 = form;
            itemToolStripMenuItem.Click += (sender, e) =>
            {
                if (prepare != null)
                {
                    // The optional prepare step runs on every click, before any window is created
                    // or shown.
                    prepare();
                }
                // A window that disposed itself on closing is created anew.
                if (form1 == null || form1.IsDisposed)
                {
                    // createForm may return null, as the database-upload factory does when the
                    // login is not confirmed.
                    form1 = createForm();
                    if (form1 != null)
                    {
                        // Each newly created window is set TopMost before it is shown.
                        form1.TopMost = true;
                    }
                }
                if (form1 != null)
                {
                    form1.Visible = true;
                }
            };
            // This runs when the item is built, before any click, so the value written back to the
            // ref field is the one it already held.
            form = form1;
            return itemToolStripMenuItem;
        }

        private static void SetMaxLabeledAas(int value, Parameters parameters)
        {
            // The Multiplicity choice exists only inside the current run type's sub-panel, so the
            // run type must already be set.
            SingleChoiceWithSubParams type = parameters.GetSingleChoiceWithSubParams("Type");
            var multiplicity = type.GetSubParameters().GetSingleChoiceWithSubParams("Multiplicity");
            // Index 0 means a single label. That sub-panel has no "Max. labeled AAs" entry, so
            // nothing is set.
            if (multiplicity.Value == 0)
            {
                return;
            }
            var maxLabeledAas = multiplicity.GetSubParameters().GetIntParam("Max. labeled AAs");
            // Example: multiplicity index 2, meaning three labels, writes the value into that
            // sub-panel's own "Max. labeled AAs" and leaves the other panels untouched.
            maxLabeledAas.Value = value;
        }

        private static void SetMultiplicity(byte value, Parameters parameters)
        {
            SingleChoiceWithSubParams type = parameters.GetSingleChoiceWithSubParams("Type");
            var multiplicity = type.GetSubParameters().GetSingleChoiceWithSubParams("Multiplicity");
            // The file stores multiplicity as a label count starting at 1, while the choice index
            // starts at 0, so multiplicity 3 selects index 2. GetMultiplicity adds the 1 back.
            multiplicity.Value = value - 1;
            // The control is refreshed right away, unlike in SetMaxLabeledAas, which leaves that
            // to the final UpdateControlsFromValue.
            multiplicity.UpdateControlFromValue();
        }

        private static void SetLabels(string[][] labels, Parameters parameters)
        {
            SingleChoiceWithSubParams type = parameters.GetSingleChoiceWithSubParams("Type");
            var multiplicity = type.GetSubParameters().GetSingleChoiceWithSubParams("Multiplicity");
            // The cast expects the Ms1LabelParam that CreateMultiplicityParam builds. Any other
            // type under "Labels" throws InvalidCastException.
            var labelParam = (Ms1LabelParam)multiplicity.GetSubParameters().GetParam("Labels");
            // labels comes from a GroupParams whose array length GetGroupParams set to the
            // multiplicity.
            labelParam.SetLabels(labels);
        }

        private static void SetLcmsRunType(LcmsRunType value, Parameters parameters)
        {
            SingleChoiceWithSubParams type = parameters.GetSingleChoiceWithSubParams("Type");
            // A run type that is not listed leaves the choice unchanged, because there is no
            // default branch.
            switch (value)
            {
                case LcmsRunType.Standard:
                    type.Value = 0;
                    break;
                case LcmsRunType.AllIonFragmentation:
                    type.Value = 1;
                    break;
                case LcmsRunType.ReporterIon:
                    type.Value = 2;
                    break;
                case LcmsRunType.QuantificationOnly:
                    // Index 3 is used for QuantificationOnly, while GetLcmsRunType also maps index
                    // 3 back to QuantificationOnly.
                    type.Value = 3;
                    break;
            }
            type.UpdateControlFromValue();
        }


        private static void SetCrossLinkers(string value, Parameters parameters)
        {
            var xlinks = parameters.GetSingleChoiceParam("Cross linker");
            xlinks.SelectedValue = value;
        }

        private static void SetAdditionalVariableModifications(IList<string[]> value, Parameters parameters)
        {
            var proteinList = parameters.GetBoolWithSubParams("Additional var mods for special proteins");
            // Writes nothing unless this checkbox was set first, as SetGroupParamsInGui does.
            if (proteinList.Value)
            {
                MultiChoiceParam varmods = proteinList.GetSubParameters().GetMultiChoiceParam("Additional variable modifications");
                // Only the first list of the jagged array is used, matching the single list
                // GetAdditionalVariableModifications returns.
                if (value.Count > 0)
                {
                    foreach (string mod in value[0])
                    {
                        // Each name is selected separately, and names with no match are skipped.
                        // Because TrySelect adds without clearing, the selections accumulate.
                        TrySelect(varmods, new[] { mod });
                    }
                }
            }
        }

        private static void SetEnzymeModeFirstSearch(EnzymeMode value, Parameters parameters)
        {
            BoolWithSubParams useFirstSearchEnzyme = parameters.GetBoolWithSubParams("Separate enzyme for first search");
            // This finds the nested "Digestion mode" under the first-search checkbox, not the
            // top-level one with the same name.
            var type = useFirstSearchEnzyme.GetSubParameters().GetSingleChoiceWithSubParams("Digestion mode");
            // Unlike SetEnzymeMode, there is no UpdateControlFromValue here. The final
            // UpdateControlsFromValue in SetGroupParamsInGui refreshes the controls.
            switch (value)
            {
                case EnzymeMode.Full:
                    type.Value = 0;
                    break;
                case EnzymeMode.SemiN:
                    type.Value = 1;
                    break;
                case EnzymeMode.SemiC:
                    type.Value = 2;
                    break;
                case EnzymeMode.Semi:
                    type.Value = 3;
                    break;
                case EnzymeMode.NoCleavage:
                    type.Value = 4;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        private static void SetEnzymesFirstSearch(IEnumerable<string> value, Parameters parameters)
        {
            BoolWithSubParams useFirstSearchEnzyme = parameters.GetBoolWithSubParams("Separate enzyme for first search");
            SingleChoiceWithSubParams type = useFirstSearchEnzyme.GetSubParameters().GetSingleChoiceWithSubParams("Digestion mode");
            MultiChoiceParam enzymes = type.GetSubParameters().GetMultiChoiceParam("Enzyme");
            // A null list leaves the enzyme selection as built.
            if (value != null)
            {
                foreach (string enzyme in value)
                {
                    TrySelect(enzymes, new[] { enzyme });
                }
            }
        }

        private static void SetAdditionalModificationsProteinList(IList<string[]> value, Parameters parameters)
        {
            var proteinList = parameters.GetBoolWithSubParams("Additional var mods for special proteins");
            if (proteinList.Value)
            {
                MultiStringParam proteins = proteinList.GetSubParameters().GetMultiStringParam("Special proteins");
                if (value.Count > 0)
                {
                    // Only the first list is used, matching the single list
                    // GetAdditionalModificationsProteinList returns.
                    proteins.Value = value[0];
                }
            }
        }

        private static void SetUseNormalizedRatios(bool value, Parameters parameters)
        {
            SingleChoiceWithSubParams useLfq = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            // This entry exists only in the Hybrid sub-panel, so SetGroupParamsInGui calls this
            // only for LfqMode.Hybrid.
            var useNormalizedRatios = useLfq.GetSubParameters().GetBoolParam("Use normalized ratios");
            useNormalizedRatios.Value = value;
        }

        private static void SetLfqMinRatioCount(int value, Parameters parameters)
        {
            SingleChoiceWithSubParams useLfq = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            // The field exists in both the LFQ and Hybrid sub-panels. The one inside the chosen
            // mode is written.
            var lfqMinRatioCount = useLfq.GetSubParameters().GetIntParam("LFQ min. ratio count");
            lfqMinRatioCount.Value = value;
        }

        private static void SetFastLfq(bool value, Parameters parameters)
        {
            SingleChoiceWithSubParams useLfq = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            var fastLfq = useLfq.GetSubParameters().GetBoolParam("Fast LFQ");
            fastLfq.Value = value;
        }

        private static void SetLfqMinNumberOfNeighbors(int value, Parameters parameters)
        {
            SingleChoiceWithSubParams useLfq = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            var lfqMinEdgesPerNode = useLfq.GetSubParameters().GetIntParam("LFQ min. number of neighbors");
            lfqMinEdgesPerNode.Value = value;
        }

        private static void SetLfqAverageNumberOfNeighbors(int value, Parameters parameters)
        {
            SingleChoiceWithSubParams useLfq = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            var lfqAvEdgesPerNode = useLfq.GetSubParameters().GetIntParam("LFQ average number of neighbors");
            lfqAvEdgesPerNode.Value = value;
        }

        private static void SetLfqMode(Lfq.LfqMode value, Parameters parameters)
        {
            SingleChoiceWithSubParams useLfq = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            // The positions match lfqOptions. Index 2, Hybrid, exists only when that list has
            // three entries.
            switch (value)
            {
                case MaxQuant2.Lfq.LfqMode.None:
                    useLfq.Value = 0;
                    break;
                case MaxQuant2.Lfq.LfqMode.Lfq:
                    useLfq.Value = 1;
                    break;
                case MaxQuant2.Lfq.LfqMode.Hybrid:
                    useLfq.Value = 2;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
            useLfq.UpdateControlFromValue();
        }

        private static void SetEnzymeMode(EnzymeMode value, Parameters parameters)
        {
            // This is the top-level "Digestion mode", the one used by the main search.
            SingleChoiceWithSubParams type = parameters.GetSingleChoiceWithSubParams("Digestion mode");
            switch (value)
            {
                case EnzymeMode.Full:
                    type.Value = 0;
                    break;
                case EnzymeMode.SemiN:
                    type.Value = 1;
                    break;
                case EnzymeMode.SemiC:
                    type.Value = 2;
                    break;
                case EnzymeMode.Semi:
                    type.Value = 3;
                    break;
                case EnzymeMode.NoCleavage:
                    type.Value = 4;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
            type.UpdateControlFromValue();
        }

        private static void SetEnzymes(IEnumerable<string> value, Parameters parameters)
        {
            SingleChoiceWithSubParams type = parameters.GetSingleChoiceWithSubParams("Digestion mode");
            MultiChoiceParam enzymes = type.GetSubParameters().GetMultiChoiceParam("Enzyme");
            // Clearing first makes the saved list replace the default selection instead of adding
            // to it.
            enzymes.Clear();
            if (value != null)
            {
                foreach (string enzyme in value)
                {
                    TrySelect(enzymes, new[] { enzyme });
                }
            }
        }

        private static void SetVariableModifications(IEnumerable<string> value, Parameters parameters)
        {
            MultiChoiceParam varMods = parameters.GetMultiChoiceParam("Variable modifications");
            // Clears the defaults so that only the saved modifications remain selected.
            varMods.Clear();
            if (value != null)
            {
                foreach (string mod in value)
                {
                    TrySelect(varMods, new[] { mod });
                }
            }
        }

        private static void SetIsobaricLabelModifications(IEnumerable<string> value, Parameters parameters)
        {
            SingleChoiceWithSubParams type = parameters.GetSingleChoiceWithSubParams("Type");
            MultiChoiceParam isobaricLabels = type.GetSubParameters().GetMultiChoiceParam("Isobaric labels");
            // Clearing first lets the stored labels replace any preset or earlier pick.
            isobaricLabels.Clear();
            if (value != null)
            {
                foreach (string label in value)
                {
                    TrySelect(isobaricLabels, new[] { label });
                }
            }
        }

        private static void SetFirstSearchVariableModifications(IEnumerable<string> value, Parameters parameters)
        {
            var variableModificationsFirstSearch = parameters.GetBoolWithSubParams("Separate variable modifications for first search");
            if (variableModificationsFirstSearch.Value)
            {
                MultiChoiceParam firstSearchModifications = variableModificationsFirstSearch.GetSubParameters().GetMultiChoiceParam("Variable modifications for first search");
                // Clearing removes the default picks copied from varMods, so only the stored
                // first-search modifications remain.
                firstSearchModifications.Clear();
                // This is reached only when the checkbox is on. A null list then throws, because
                // there is no null check.
                foreach (string mod in value)
                {
                    TrySelect(firstSearchModifications, new[] { mod });
                }
            }
        }

        private static void SetMsmsCentroidingMode(MsmsCentroidMode msmsCentroidMode, Parameters parameters)
        {
            SingleChoiceParam msmsCentroidSetting = parameters.GetSingleChoiceParam("MS/MS centroiding mode");
            switch (msmsCentroidMode)
            {
                case MsmsCentroidMode.ReadFromFile:
                    msmsCentroidSetting.Value = 0;
                    break;
                case MsmsCentroidMode.Gaussian:
                    msmsCentroidSetting.Value = 1;
                    break;
                case MsmsCentroidMode.Advanced:
                    msmsCentroidSetting.Value = 2;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        private static void SetMatchBetweenRunsFdr(bool value, Parameters parameters)
        {
            var mbr = parameters.GetBoolWithSubParams("Match between runs");
            // The FDR sub-value is written only when the parent is on, so the parent must be set
            // first.
            if (mbr.Value)
            {
                BoolParam mbrFdr = mbr.GetSubParameters().GetBoolParam("Match between runs FDR");
                mbrFdr.Value = value;
            }
        }

        private static string[] GetRestrictMods(Parameters parameters)
        {
            var restrictProtein = parameters.GetBoolWithSubParams("Use only unmodified peptides and...");
            restrictProtein.SetValueFromControl();
            if (restrictProtein.Value)
            {
                MultiChoiceParam varmods = restrictProtein.GetSubParameters().GetMultiChoiceParam("Modifications used in protein quantification");
                varmods.SetValueFromControl();
                // The names are returned, not indices, so SetRestrictMods can reselect them by
                // text even if the modification table order changes.
                return varmods.SelectedValues;
            }
            // When the restriction is off, an empty list is stored, whatever is selected in the
            // hidden panel.
            return new string[0];
        }

        private static void SetRestrictMods(IEnumerable<string> value, Parameters parameters)
        {
            var restrictProtein = parameters.GetBoolWithSubParams("Use only unmodified peptides and...");
            // Selections are only added here, not cleared first, so indices already selected by
            // default stay selected.
            if (restrictProtein.Value)
            {
                MultiChoiceParam varmods = restrictProtein.GetSubParameters().GetMultiChoiceParam("Modifications used in protein quantification");
                if (value != null)
                {
                    foreach (string mod in value)
                    {
                        TrySelect(varmods, new[] { mod });
                    }
                }
            }
        }

        private static void SetUseNormRatiosForOccupancy(bool value, Parameters parameters)
        {
            SingleChoiceParam occupancyMode = parameters.GetSingleChoiceParam("Use for occupancies");
            // true maps to index 0, "Normalized ratios".
            occupancyMode.Value = value ? 0 : 1;
        }

        private static void SetSiteQuantMode(SiteQuantMode value, Parameters parameters)
        {
            SingleChoiceParam occupancyMode = parameters.GetSingleChoiceParam("Mode");
            switch (value)
            {
                case SiteQuantMode.LeastMods:
                    occupancyMode.Value = 0;
                    break;
                case SiteQuantMode.BiggestChange:
                    occupancyMode.Value = 1;
                    break;
                default:
                    // Example: SiteQuantMode.BiggestChange selects index 1, "Use highest change".
                    throw new Exception("No way.");
            }
        }

        private static void SetQuantMode(QuantMode value, Parameters parameters)
        {
            SingleChoiceParam modeParam = parameters.GetSingleChoiceParam("Peptides for quantification");
            switch (value)
            {
                case QuantMode.All:
                    modeParam.Value = 0;
                    break;
                case QuantMode.Razor:
                    modeParam.Value = 1;
                    break;
                case QuantMode.Unique:
                    modeParam.Value = 2;
                    break;
                default:
                    throw new Exception("Impossible.");
            }
        }

        private static void SetMsmsParams(IDictionary<string, FragmentSpectrumSettings> msmsParams, Parameters parameters)
        {
            foreach (var analyzer in MassAnalyzer.AllMassAnalyzers)
            {
                // This indexer throws when the saved file lacks settings for any analyzer in
                // MassAnalyzer.AllMassAnalyzers.
                FragmentSpectrumSettings setting = msmsParams[analyzer.Name];
                // The tolerance is stored as an object whose Value holds the number. The unit
                // choice is 1 for ppm and 0 for Da.
                parameters.GetDoubleParam(analyzer.Name + " MS/MS tolerance").Value = setting.Tolerance.Value;
                parameters.GetSingleChoiceParam(analyzer.Name + " unit").Value = setting.InPpm ? 1 : 0;
                parameters.GetIntParam(analyzer.Name + " top peaks per 100 Da").Value = setting.Topx;
                parameters.GetBoolParam(analyzer.Name + " de-isotoping").Value = setting.Deisotope;
                parameters.GetBoolParam(analyzer.Name + " higher charges").Value = setting.HigherCharges;
                parameters.GetBoolParam(analyzer.Name + " water loss").Value = setting.IncludeWater;
                parameters.GetBoolParam(analyzer.Name + " ammonia loss").Value = setting.IncludeAmmonia;
                parameters.GetBoolParam(analyzer.Name + " dependent losses").Value = setting.DependentLosses;
            }
        }

        private static void SetRandomize(string value, Parameters parameters)
        {
            SingleChoiceParam decoyMode = parameters.GetSingleChoiceParam("Decoy mode");
            // The match ignores case because the stored name is lowercased first. Any name other
            // than the three known modes throws.
            switch (value.ToLower())
            {
                case "revert":
                    decoyMode.Value = 0;
                    break;
                case "randomize":
                    decoyMode.Value = 1;
                    break;
                case "reward":
                    decoyMode.Value = 2;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        private static void SetFixedModifications(IEnumerable<string> value, Parameters parameters)
        {
            MultiChoiceParam fixedMods = parameters.GetMultiChoiceParam("Fixed modifications");
            // Clears the default Carbamidomethyl selection so that only saved fixed modifications
            // remain.
            fixedMods.Clear();
            if (value != null)
            {
                foreach (string mod in value)
                {
                    TrySelect(fixedMods, new[] { mod });
                }
            }
        }

        private static void SetMassDifferenceMods(IEnumerable<string> value, Parameters parameters)
        {
            var massDiff = parameters.GetBoolWithSubParams("Mass difference search");
            if (massDiff.Value)
            {
                MultiChoiceParam massDiffMods = massDiff.GetSubParameters().GetMultiChoiceParam("Modifications");
                // No null check and no Clear here, so a null list throws, and defaults stay
                // selected alongside the saved mods.
                foreach (string mod in value)
                {
                    TrySelect(massDiffMods, new[] { mod });
                }
            }
        }

        private static void SetDeNovoVarMods(bool value, Parameters parameters)
        {
            var deNovo = parameters.GetBoolWithSubParams("De-novo sequencing");
            if (deNovo.Value)
            {
                BoolParam deNovoVarMods = deNovo.GetSubParameters().GetBoolParam("Include variable modifications");
                // The parent must be ticked before this runs, or the stored flag is not written.
                deNovoVarMods.Value = value;
            }
        }

        private static void SetDpiFdr(double value, Parameters parameters)
        {
            var dpi = parameters.GetBoolWithSubParams("Dependent peptides");
            if (dpi.Value)
            {
                DoubleParam dpiFdr = dpi.GetSubParameters().GetDoubleParam("FDR");
                dpiFdr.Value = value;
            }
        }

        private static void SetDpiMassBin(double value, Parameters parameters)
        {
            var dpi = parameters.GetBoolWithSubParams("Dependent peptides");
            if (dpi.Value)
            {
                DoubleParam dpiMassBin = dpi.GetSubParameters().GetDoubleParam("Mass bin size [Da]");
                dpiMassBin.Value = value;
            }
        }

        private static void SetIbaqLogFit(bool value, Parameters parameters)
        {
            var ibaq = parameters.GetBoolWithSubParams("iBAQ");
            if (ibaq.Value)
            {
                BoolParam ibaqLogFit = ibaq.GetSubParameters().GetBoolParam("Log fit");
                ibaqLogFit.Value = value;
            }
        }

        private static void SetMatchingTimeWindow(double value, Parameters parameters)
        {
            var mbr = parameters.GetBoolWithSubParams("Match between runs");
            if (mbr.Value)
            {
                DoubleParam mbrWindow = mbr.GetSubParameters().GetDoubleParam("Match time window [min]");
                mbrWindow.Value = value;
            }
        }

        private static void SetAlignmentTimeWindow(double value, Parameters parameters)
        {
            var mbr = parameters.GetBoolWithSubParams("Match between runs");
            if (mbr.Value)
            {
                DoubleParam alignWindow = mbr.GetSubParameters().GetDoubleParam("Alignment time window [min]");
                alignWindow.Value = value;
            }
        }

        /// <summary>
        /// The enzyme names are lowercased before comparing, so the search key must itself be
        /// lowercase. If no name matches, the first enzyme (index 0) is the default.
        /// </summary>
        internal static int GetSelectedEnzyme(IList<string> enzymes, string trypsinP)
        {
            // Example: for names ["LysC", "Trypsin/P"] and the key "trypsin/p", index 1 is
            // returned.
            for (int i = 0; i < enzymes.Count; i++)
            {
                if (enzymes[i].ToLower().Equals(trypsinP))
                {
                    return i;
                }
            }
            // An empty list also falls through to 0, so callers always get an index back.
            return 0;
        }

        public static int[] GetSelectedIndices(string[] mods)
        {
            // Default variable-modification picks: entries mentioning both "Oxidation" and "M",
            // and entries mentioning "N", "Acetyl" and "Protein".
            var oxMetInds = GetSelectIndices(mods, new[] { "Oxidation", "M" });
            var protNindices = GetSelectIndices(mods, new[] { "N", "Acetyl", "Protein" });

            // An entry matched by both patterns would appear twice, so duplicates are removed.
            return ArrayUtils.UniqueValues(ArrayUtils.Concat(oxMetInds, protNindices));
        }

        /// <summary>
        /// Returns the indices of every entry that contains all the given substrings, in list
        /// order. Empty input gives an empty array, not every index.
        /// </summary>
        public static int[] GetSelectIndices(string[] list, IEnumerable<string> strings)
        {
            if (!strings.Any())
            {
                return new int[0];
            }
            var result = new List<int>();
            for (int i = 0; i < list.Length; i++)
            {
                string s = list[i];
                // Example: with the strings {"Oxidation", "M"}, an entry "Oxidation (M)" matches,
                // while one lacking an uppercase M does not.
                if (s.ContainsAll(strings))
                {
                    result.Add(i);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Selects the first entry whose text contains every given substring and adds it to the
        /// selection without clearing it. If nothing matches, or the input is empty, the selector
        /// is unchanged.
        /// </summary>
        public static void TrySelect(MultiChoiceParam selector, IEnumerable<string> strings)
        {
            if (!strings.Any())
            {
                return;
            }
            int select = -1;
            // Values are scanned in order and the scan stops at the first hit, so each call adds
            // at most one index.
            for (int index = 0; index < selector.Values.Count; index++)
            {
                string value = selector.Values[index];
                // Matching is by substring, so a short name can also match a longer entry that
                // appears earlier in Values.
                if (value.ContainsAll(strings))
                {
                    select = index;
                    break;
                }
            }
            if (select != -1)
            {
                selector.AddSelectedIndex(select);
            }
        }

        private static void SetUseCounterparts(bool value, Parameters parameters)
        {
            var restrictProtein = parameters.GetBoolWithSubParams("Use only unmodified peptides and...");
            if (restrictProtein.Value)
            {
                BoolParam discard = restrictProtein.GetSubParameters().GetBoolParam("Discard unmodified counterpart peptides");
                // The checkbox asks whether to discard counterparts, while the stored flag says
                // whether to use them, so the value is inverted in both directions.
                discard.Value = !value;
            }
        }

        private static bool GetUseCounterparts(Parameters parameters)
        {
            var restrictProtein = parameters.GetBoolWithSubParams("Use only unmodified peptides and...");
            // The parent is refreshed before its value chooses between reading the sub-checkbox
            // and returning false.
            restrictProtein.SetValueFromControl();
            if (restrictProtein.Value)
            {
                BoolParam discard = restrictProtein.GetSubParameters().GetBoolParam("Discard unmodified counterpart peptides");
                discard.SetValueFromControl();
                // Inverts the "Discard" checkbox into the "use counterparts" flag. When the
                // restriction is off, false is returned whatever the hidden checkbox holds.
                return !discard.Value;
            }
            return false;
        }

        internal static byte GetMultiplicity(Parameters parameters)
        {
            // The reporter-ion run type has no "Multiplicity" sub-parameter, so it always counts
            // as one label.
            if (GetLcmsRunType(parameters) == LcmsRunType.ReporterIon)
            {
                return 1;
            }
            SingleChoiceWithSubParams type = parameters.GetSingleChoiceWithSubParams("Type");
            // The run type is refreshed from its control before the Multiplicity sub-panel is
            // looked up.
            type.SetValueFromControl();
            var multiplicity = type.GetSubParameters().GetSingleChoiceWithSubParams("Multiplicity");
            multiplicity.SetValueFromControl();
            // Converts the 0-based choice index back to a label count, so index 0 gives 1 and
            // index 4 gives 5.
            return (byte)(multiplicity.Value + 1);
        }

        internal static string[] GetLabels(int ind, Parameters parameters)
        {
            // Reporter-ion runs have no MS1 label panel, so each label slot is empty.
            if (GetLcmsRunType(parameters) == LcmsRunType.ReporterIon)
            {
                return new string[0];
            }
            SingleChoiceWithSubParams type = parameters.GetSingleChoiceWithSubParams("Type");
            type.SetValueFromControl();
            var multiplicity = type.GetSubParameters().GetSingleChoiceWithSubParams("Multiplicity");
            multiplicity.SetValueFromControl();
            // Example: ind 1 with multiplicity 2 returns the label names chosen for the second
            // slot.
            var label = (Ms1LabelParam)multiplicity.GetSubParameters().GetParam("Labels");
            label.SetValueFromControl();
            return label.GetLabels(ind);
        }

        internal static LcmsRunType GetLcmsRunType(Parameters parameters)
        {
            SingleChoiceWithSubParams type = parameters.GetSingleChoiceWithSubParams("Type");
            type.SetValueFromControl();
            switch (type.Value)
            {
                // Indices follow the order of lcmsTypes in GetGroupParameters. An index outside 0
                // to 3 throws.
                case 0:
                    return LcmsRunType.Standard;
                case 1:
                    return LcmsRunType.AllIonFragmentation;
                case 2:
                    return LcmsRunType.ReporterIon;
                case 3:
                    return LcmsRunType.QuantificationOnly;
                default:
                    throw new Exception("Never get here.");
            }
        }

        private static int GetMaxLabeledAas(Parameters parameters)
        {
            if (GetLcmsRunType(parameters) == LcmsRunType.ReporterIon)
            {
                // Reporter-ion runs have no MS1 label panel, so no labeled amino-acid limit
                // applies.
                return 0;
            }
            SingleChoiceWithSubParams type = parameters.GetSingleChoiceWithSubParams("Type");
            type.SetValueFromControl();
            var multiplicity = type.GetSubParameters().GetSingleChoiceWithSubParams("Multiplicity");
            multiplicity.SetValueFromControl();
            // With a single label (index 0) the sub-panel has no "Max. labeled AAs" entry, so 0 is
            // returned.
            if (multiplicity.Value == 0)
            {
                return 0;
            }
            var maxLabeledAas = multiplicity.GetSubParameters().GetIntParam("Max. labeled AAs");
            // This is reached only for multiplicities 2 to 5, each of whose sub-panels carries its
            // own "Max. labeled AAs".
            return maxLabeledAas.Value2;
        }

        public static MsInstrument GetInstrumentType(Parameters parameters)
        {
            // The choice index is used directly as a position in MsInstrument.AllInstruments, so
            // that array and AllInstrumentsString must list instruments in the same order.
            return MsInstrument.AllInstruments[parameters.GetSingleChoiceParam("Instrument type").Value2];
        }

        private static string GetCrossLinker(Parameters parameters)
        {
            var xlinks = parameters.GetSingleChoiceParam("Cross linker");
            xlinks.SetValueFromControl();
            // Returns the chosen entry's text, which SetCrossLinkers assigns back through
            // SelectedValue.
            return xlinks.SelectedValue;
        }

        private static string GetLabileCrossLinker(Parameters parameters)
        {
            var xlinks = parameters.GetSingleChoiceParam("Labile cross linker");
            xlinks.SetValueFromControl();
            return xlinks.SelectedValue;
        }

        private static string[][] GetAdditionalVariableModifications(Parameters parameters)
        {
            var proteinList = parameters.GetBoolWithSubParams("Additional var mods for special proteins");
            proteinList.SetValueFromControl();
            if (proteinList.Value)
            {
                MultiChoiceParam varmods = proteinList.GetSubParameters().GetMultiChoiceParam("Additional variable modifications");
                varmods.SetValueFromControl();
                // The selection is wrapped as a one-element jagged array, and
                // SetAdditionalVariableModifications unwraps it by reading element 0.
                return new[] { varmods.SelectedValues };
            }
            // Returns an empty outer array when the option is off, and exactly one list when it is
            // on.
            return new string[0][];
        }

        private static string[] GetFirstSearchVariableModifications(Parameters parameters)
        {
            var variableModificationsFirstSearch = parameters.GetBoolWithSubParams("Separate variable modifications for first search");
            variableModificationsFirstSearch.SetValueFromControl();
            if (variableModificationsFirstSearch.Value)
            {
                MultiChoiceParam firstSearchModifications = variableModificationsFirstSearch.GetSubParameters().GetMultiChoiceParam("Variable modifications for first search");
                firstSearchModifications.SetValueFromControl();
                // The selected names are returned. SetFirstSearchVariableModifications reselects
                // them with TrySelect.
                return firstSearchModifications.SelectedValues;
            }
            return new string[0];
        }

        private static string[] GetIsobaricLabelModifications(Parameters parameters)
        {
            // Only the reporter-ion run type carries the "Isobaric labels" selector. All other
            // types yield an empty list.
            if (GetLcmsRunType(parameters) != LcmsRunType.ReporterIon)
            {
                return new string[0];
            }
            SingleChoiceWithSubParams type = parameters.GetSingleChoiceWithSubParams("Type");
            type.SetValueFromControl();
            MultiChoiceParam isobaricLabels = type.GetSubParameters().GetMultiChoiceParam("Isobaric labels");
            isobaricLabels.SetValueFromControl();
            // The run type was refreshed above, so the selector is read from the reporter-ion
            // sub-panel.
            return isobaricLabels.SelectedValues;
        }

        private static string[] GetVariableModifications(Parameters parameters)
        {
            MultiChoiceParam varMods = parameters.GetMultiChoiceParam("Variable modifications");
            varMods.SetValueFromControl();
            // Names are returned, not indices, so SetVariableModifications can reselect them by
            // text with TrySelect.
            return varMods.SelectedValues;
        }

        private static Lfq.LfqMode GetLfqMode(Parameters parameters)
        {
            SingleChoiceWithSubParams useLfq = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            useLfq.SetValueFromControl();
            // Index 2 can only occur when lfqOptions includes "Hybrid". Any index outside 0 to 2
            // throws.
            switch (useLfq.Value)
            {
                case 0:
                    return MaxQuant2.Lfq.LfqMode.None;
                case 1:
                    return MaxQuant2.Lfq.LfqMode.Lfq;
                case 2:
                    return MaxQuant2.Lfq.LfqMode.Hybrid;
                default:
                    throw new Exception("Never get here.");
            }
        }

        private static bool GetUseNormalizedRatios(Parameters parameters)
        {
            SingleChoiceWithSubParams useLfq = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            // Only Hybrid (index 2) has the "Use normalized ratios" sub-parameter. Every other LFQ
            // mode reports true here. Value2 is read without first refreshing from the control.
            if (useLfq.Value2 != 2)
            {
                return true;
            }
            // This is reached only with Hybrid chosen, whose sub-panel is the only one holding
            // this entry.
            var useNormalizedRatios = useLfq.GetSubParameters().GetBoolParam("Use normalized ratios");
            return useNormalizedRatios.Value2;
        }

        private static int GetLfqMinNumberOfRatios(Parameters parameters)
        {
            SingleChoiceWithSubParams useLfq = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            useLfq.SetValueFromControl();
            if (useLfq.Value == 0)
            {
                // With LFQ "None" the sub-parameter panel is empty, so a fixed 3 is returned. It
                // equals the panel default built in GetGroupParameters.
                return 3;
            }
            var lfqMinEdgesPerNode = useLfq.GetSubParameters().GetIntParam("LFQ min. number of neighbors");
            // Reached for modes 1 and 2, whose sub-panels both contain this entry.
            return lfqMinEdgesPerNode.Value2;
        }

        private static int GetLfqAverageNumberOfRatios(Parameters parameters)
        {
            SingleChoiceWithSubParams useLfq = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            useLfq.SetValueFromControl();
            if (useLfq.Value == 0)
            {
                // With LFQ "None" the fallback is 6, matching the "LFQ average number of
                // neighbors" default.
                return 6;
            }
            var lfqAvEdgesPerNode = useLfq.GetSubParameters().GetIntParam("LFQ average number of neighbors");
            return lfqAvEdgesPerNode.Value2;
        }

        private static bool GetFastLfq(Parameters parameters)
        {
            SingleChoiceWithSubParams useLfq = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            useLfq.SetValueFromControl();
            if (useLfq.Value == 0)
            {
                // With LFQ "None" the fallback is true, matching the "Fast LFQ" default.
                return true;
            }
            var fastLfq = useLfq.GetSubParameters().GetBoolParam("Fast LFQ");
            return fastLfq.Value2;
        }

        private static int GetLfqMinRatioCount(Parameters parameters)
        {
            SingleChoiceWithSubParams useLfq = parameters.GetSingleChoiceWithSubParams("Label-free quantification");
            useLfq.SetValueFromControl();
            if (useLfq.Value == 0)
            {
                // With LFQ "None" the fallback is 2, matching the "LFQ min. ratio count" default.
                return 2;
            }
            var lfqMinRatioCount = useLfq.GetSubParameters().GetIntParam("LFQ min. ratio count");
            return lfqMinRatioCount.Value2;
        }

        private static EnzymeMode GetEnzymeModeFirstSearch(Parameters parameters)
        {
            BoolWithSubParams useFirstSearchEnzyme = parameters.GetBoolWithSubParams("Separate enzyme for first search");
            useFirstSearchEnzyme.SetValueFromControl();
            if (!useFirstSearchEnzyme.Value)
            {
                // When no separate first-search enzyme is used, the mode reported is Full.
                return EnzymeMode.Full;
            }
            SingleChoiceWithSubParams type = useFirstSearchEnzyme.GetSubParameters().GetSingleChoiceWithSubParams("Digestion mode");
            type.SetValueFromControl();
            // The positions follow the Values of the nested "Digestion mode": Specific,
            // Semispecific free N-terminus, Semispecific free C-terminus, Semispecific and
            // Unspecific.
            switch (type.Value)
            {
                case 0:
                    return EnzymeMode.Full;
                case 1:
                    return EnzymeMode.SemiN;
                case 2:
                    return EnzymeMode.SemiC;
                case 3:
                    return EnzymeMode.Semi;
                case 4:
                    return EnzymeMode.NoCleavage;
                default:
                    throw new Exception("Never get here");
            }
        }

        private static string[] GetEnzymesFirstSearch(Parameters parameters)
        {
            BoolWithSubParams useFirstSearchEnzyme = parameters.GetBoolWithSubParams("Separate enzyme for first search");
            useFirstSearchEnzyme.SetValueFromControl();
            if (!useFirstSearchEnzyme.Value)
            {
                return new string[0];
            }
            SingleChoiceWithSubParams type = useFirstSearchEnzyme.GetSubParameters().GetSingleChoiceWithSubParams("Digestion mode");
            type.SetValueFromControl();
            // Index 4 is "Unspecific", whose sub-parameters are empty and hold no "Enzyme" entry,
            // so no enzymes are read.
            if (type.Value >= 4)
            {
                return new string[0];
            }
            MultiChoiceParam enzymes = type.GetSubParameters().GetMultiChoiceParam("Enzyme");
            enzymes.SetValueFromControl();
            // This returns enzyme names from the sub-panel of the chosen mode, for modes 0 to 3.
            return enzymes.SelectedValues;
        }

        private static string[] GetEnzymes(Parameters parameters)
        {
            SingleChoiceWithSubParams type = parameters.GetSingleChoiceWithSubParams("Digestion mode");
            type.SetValueFromControl();
            // Index 4 is "Unspecific", whose sub-parameters hold no "Enzyme" entry, so an empty
            // list is returned.
            if (type.Value >= 4)
            {
                return new string[0];
            }
            MultiChoiceParam enzymes = type.GetSubParameters().GetMultiChoiceParam("Enzyme");
            enzymes.SetValueFromControl();
            return enzymes.SelectedValues;
        }

        private static EnzymeMode GetEnzymeMode(Parameters parameters)
        {
            SingleChoiceWithSubParams type = parameters.GetSingleChoiceWithSubParams("Digestion mode");
            type.SetValueFromControl();
            // This uses the same index-to-mode mapping as GetEnzymeModeFirstSearch and is the
            // inverse of SetEnzymeMode.
            switch (type.Value)
            {
                case 0:
                    return EnzymeMode.Full;
                case 1:
                    return EnzymeMode.SemiN;
                case 2:
                    return EnzymeMode.SemiC;
                case 3:
                    return EnzymeMode.Semi;
                case 4:
                    return EnzymeMode.NoCleavage;
                default:
                    throw new Exception("Never get here");
            }
        }

        private static string[][] GetAdditionalModificationsProteinList(Parameters parameters)
        {
            var proteinList = parameters.GetBoolWithSubParams("Additional var mods for special proteins");
            proteinList.SetValueFromControl();
            if (proteinList.Value)
            {
                MultiStringParam proteins = proteinList.GetSubParameters().GetMultiStringParam("Special proteins");
                proteins.SetValueFromControl();
                // The protein list is wrapped in a one-element jagged array, and
                // SetAdditionalModificationsProteinList reads element 0.
                return new string[][] { proteins.Value };
            }
            // Returns an empty outer array when the option is off, and exactly one protein list
            // when it is on.
            return new string[0][];
        }

        private static Dictionary<string, FragmentSpectrumSettings> GetMsmsParams(Parameters parameters)
        {
            // The keys are analyzer names, the same keys that SetMsmsParams indexes by.
            var result = new Dictionary<string, FragmentSpectrumSettings>();
            foreach (var analyzer in MassAnalyzer.AllMassAnalyzers)
            {
                // InPpm is true exactly when the unit choice is index 1, "ppm". The other
                // arguments come straight from the prefixed entries built in GetParameters.
                var setting = new FragmentSpectrumSettings(analyzer.Name,
                    parameters.GetIntParam(analyzer.Name + " top peaks per 100 Da").Value2,
                    parameters.GetDoubleParam(analyzer.Name + " MS/MS tolerance").Value2,
                    parameters.GetSingleChoiceParam(analyzer.Name + " unit").Value2 == 1,
                    parameters.GetBoolParam(analyzer.Name + " de-isotoping").Value2,
                    parameters.GetBoolParam(analyzer.Name + " higher charges").Value2,
                    parameters.GetBoolParam(analyzer.Name + " water loss").Value2,
                    parameters.GetBoolParam(analyzer.Name + " ammonia loss").Value2,
                    parameters.GetBoolParam(analyzer.Name + " dependent losses").Value2);
                // The dictionary keys are the analyzer names. Two analyzers sharing a name would
                // make Add throw.
                result.Add(analyzer.Name, setting);
            }
            return result;
        }

        private static bool GetDeNovoVarMods(Parameters parameters)
        {
            var deNovo = parameters.GetBoolWithSubParams("De-novo sequencing");
            deNovo.SetValueFromControl();
            if (deNovo.Value)
            {
                BoolParam deNovoVarMods = deNovo.GetSubParameters().GetBoolParam("Include variable modifications");
                deNovoVarMods.SetValueFromControl();
                return deNovoVarMods.Value;
            }
            // With de novo off, "include variable modifications" is stored as true, which is the
            // panel default.
            return true;
        }

        private static double GetDpiFdr(Parameters parameters)
        {
            var dpi = parameters.GetBoolWithSubParams("Dependent peptides");
            dpi.SetValueFromControl();
            if (dpi.Value)
            {
                DoubleParam dpiFdr = dpi.GetSubParameters().GetDoubleParam("FDR");
                dpiFdr.SetValueFromControl();
                // Returns the sub-panel value only while the parent is ticked.
                return dpiFdr.Value;
            }
            // With dependent peptides off, 0 is stored for the FDR rather than the panel default.
            return 0;
        }

        private static double GetDpiMassBin(Parameters parameters)
        {
            var dpi = parameters.GetBoolWithSubParams("Dependent peptides");
            dpi.SetValueFromControl();
            if (dpi.Value)
            {
                DoubleParam dpiMassBin = dpi.GetSubParameters().GetDoubleParam("Mass bin size [Da]");
                dpiMassBin.SetValueFromControl();
                return dpiMassBin.Value;
            }
            // With dependent peptides off, 0 is stored for the mass bin.
            return 0;
        }

        private static string[] GetMassDifferenceMods(Parameters parameters)
        {
            var massDiff = parameters.GetBoolWithSubParams("Mass difference search");
            // Value2 is read here without refreshing from the control, unlike most getters in this
            // class.
            if (massDiff.Value2)
            {
                MultiChoiceParam massDiffMods = massDiff.GetSubParameters().GetMultiChoiceParam("Modifications");
                // Returns the names selected in the "Modifications" sub-panel, and
                // SetMassDifferenceMods reselects them by text.
                return massDiffMods.SelectedValues2;
            }
            return new string[0];
        }

        private static double GetMatchingTimeWindow(Parameters parameters)
        {
            var mbr = parameters.GetBoolWithSubParams("Match between runs");
            // When matching between runs is off, 0 is stored for the window.
            if (mbr.Value2)
            {
                DoubleParam mbrWindow = mbr.GetSubParameters().GetDoubleParam("Match time window [min]");
                // Value2 is read without a control refresh, unlike GetMatchBetweenRunsFdr, which
                // reads the same parent.
                return mbrWindow.Value2;
            }
            return 0;
        }

        private static double GetAlignmentTimeWindow(Parameters parameters)
        {
            var mbr = parameters.GetBoolWithSubParams("Match between runs");
            // When matching between runs is off, 0 is stored for the alignment window.
            if (mbr.Value2)
            {
                DoubleParam alignWindow = mbr.GetSubParameters().GetDoubleParam("Alignment time window [min]");
                return alignWindow.Value2;
            }
            return 0;
        }

        private static SiteQuantMode GetSiteQuantMode(Parameters parameters)
        {
            SingleChoiceParam occupancyMode = parameters.GetSingleChoiceParam("Mode");
            // Value2 is read without a control refresh. An index other than 0 or 1 throws.
            switch (occupancyMode.Value2)
            {
                case 0:
                    return SiteQuantMode.LeastMods;
                case 1:
                    return SiteQuantMode.BiggestChange;
                default:
                    throw new Exception("Never get here.");
            }
        }

        private static QuantMode GetQuantMode(Parameters parameters)
        {
            SingleChoiceParam modeParam = parameters.GetSingleChoiceParam("Peptides for quantification");
            // Example: index 1, the default "Razor", returns QuantMode.Razor.
            switch (modeParam.Value2)
            {
                case 0:
                    return QuantMode.All;
                case 1:
                    return QuantMode.Razor;
                case 2:
                    return QuantMode.Unique;
                default:
                    throw new Exception("Impossible.");
            }
        }

        private static bool GetIbaqLogFit(Parameters parameters)
        {
            var ibaq = parameters.GetBoolWithSubParams("iBAQ");
            // The refreshed parent value is not used below. Only whether "Log fit" can be found
            // decides the result.
            ibaq.SetValueFromControl();
            // The sub-parameter is looked up first, and false is returned when it is not found.
            if (ibaq.GetSubParameters().FindParameter("Log fit") != null)
            {
                BoolParam ibaqLogFit = ibaq.GetSubParameters().GetBoolParam("Log fit");
                return ibaqLogFit.Value2;
            }
            // False is the fallback when the sub-panel holds no "Log fit" entry.
            return false;
        }
    }
}
