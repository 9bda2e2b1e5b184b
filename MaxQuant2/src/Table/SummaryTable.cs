/*
 * Builds the per-raw-file summary table of a MaxQuant run. CreateColumns defines the columns, and
 * which ones exist depends on the largest label multiplicity, the highest charge and whether
 * match-between-runs FDR is on. Fill writes one row per file, then one row per experiment, then a
 * Total row. It first opens every run to collect identified peptide sequences, then walks the
 * files again, copying parameters and counts into each row while adding them to running totals,
 * and finally writes the totals with percentages recomputed from the summed counts. Mass
 * deviations come from evidences grouped by file name in GetEvidenceInfo, MBRFDR values are read
 * from a results file in the combined folder, and the SummaryTable instance itself is a virtual
 * table that asks CombinedData for its rows.
 */
using System;
using System.Collections.Generic;
using BasicLib.Forms.Table;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Evidence;
using MaxQuant2.Search;
using Rawfiles;
using Utils.Num;
using BasicLib.Num;

namespace MaxQuant2.Table
{
    /// <summary>
    /// Virtual table view of the summary. Its row count is fixed at construction from
    /// combinedData.GetSummaryTableCount(), and its rows are fetched on demand from combinedData.
    /// The static members work on tables passed in as arguments, not on this instance.
    /// </summary>
    public class SummaryTable : VirtualDataTable
    {
        /// <summary>
        /// Source of both the row count given to the base constructor and every row returned by
        /// GetRowData.
        /// </summary>
        readonly CombinedData combinedData;

        /// <summary>
        /// Passes the name, an empty string and the summary row count to the base table; the count
        /// is read once, here.
        /// </summary>
        public SummaryTable(string name, CombinedData combinedData)
            : base(name, "", combinedData.GetSummaryTableCount())
        {
            this.combinedData = combinedData;
        }

        /// <summary>
        /// Returns whatever CombinedData holds for this row index, with no conversion here; valid
        /// indexes are those GetSummaryTableRow accepts.
        /// </summary>
        public override object[] GetRowData(int row)
        {
            return combinedData.GetSummaryTableRow(row);
        }

        /// <summary>
        /// Adds the summary columns in display order. Fill writes cells by these exact names, under
        /// matching conditions on MaxMultiplicity, TotalMaxCharge and matchBetweenRunsFdr. A
        /// renamed column, or one made conditional, therefore has to be changed in both methods.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData data, MaxQuantParams mqpar)
        {
            // The description says the last row holds totals for each column, which matches Fill
            // adding its Total row after all file and experiment rows.
            table.Description = "The summary file contains summary information for all the raw files "
               + "processed with a single MaxQuant run. "
               + "The summary information consists of some MaxQuant parameters, information of the raw file contents, and statistics on the peak detection. "
               + "Based on this file a quick overview can be gathered on the quality of the data in the raw file.\n\n"
               + "The last row in this file contains the summary information for each column on each of the processed files.";

            table.AddColumn("Raw file", 180, ColumnType.String, "The raw file processed.");
            table.AddColumn("Instrument", 70, ColumnType.String, "Mass spectrometer.");
            table.AddColumn("Tune file", 70, ColumnType.String, "");
            table.AddColumn("Enzyme", 60, ColumnType.String, "The protease used to digest the protein sample.");
            table.AddColumn("Enzyme mode", 60, ColumnType.String, "The protease used to digest the protein sample.");
            table.AddColumn("Enzyme first search", 60, ColumnType.String, new ColumnDescription("The protease used for the first search."));
            table.AddColumn("Enzyme mode first search", 60, ColumnType.String, new ColumnDescription("The protease used for the first search."));
            table.AddColumn("Use enzyme first search", 60, ColumnType.String, new ColumnDescription("Marked with '+' when a different protease setup was used for the first search."));
            table.AddColumn("Variable modifications", 60, ColumnType.String, new ColumnDescription(
                ";", "", "The variable modification(s) used during the identification of peptides."));
            table.AddColumn("Variable modifications first search", 60, ColumnType.String, new ColumnDescription(
                ";", "", "The variable modification(s) used during the first search."));
            table.AddColumn("Use variable modifications first search", 60, ColumnType.String, new ColumnDescription("Marked with '+' when different variable modifications were used for the first search."));
            table.AddColumn("Multiplicity", 60, ColumnType.Int, "The number of labels used.");
            table.AddColumn("Max. missed cleavages", 60, ColumnType.Int, "The maximum allowed number of missed cleavages.");
            // Only labeled data gets this column; Fill writes it for files whose multiplicity is
            // not 1.
            if (data.MaxMultiplicity > 1)
                table.AddColumn("Max. labeled AAs", 60, ColumnType.Int, "The maximum allowed of labeled amino acids in a peptide amino acid sequence.");
            // Adds one label column per label state, named Labels0 up to
            // Labels(MaxMultiplicity-1). For example, MaxMultiplicity 3 gives Labels0, Labels1 and
            // Labels2. A file with fewer labels leaves the higher ones empty in Fill.
            for (int i = 0; i < data.MaxMultiplicity; i++)
            {
                table.AddColumn("Labels" + i, 60, ColumnType.String, new ColumnDescription(null,
                    "The labels used in the labeling experiment. Allowed values for X: 0=light; 1=medium; 2=heavy label partner.",
                    "Allowed values (or combinations thereof): Arg6, Arg10, Lys4, Lys6, Lys8."));
            }
            table.AddColumn("LC-MS run type", 60, ColumnType.String, new ColumnDescription(null, "The type of LC-MS run. Usually it will be 'Standard' which refers to a conventional shotgun proteomics run with data-dependent MS/MS.", "Standard, All ion fragmentation"));
            table.AddColumn("Time-dependent recalibration", 60, ColumnType.Bool, "When marked with '+', time-dependent recalibration was applied to improve the data quality.");
            table.AddColumn("MS", 60, ColumnType.Int, "The number of MS spectra recorded in this raw file.");
            table.AddColumn("MS/MS", 60, ColumnType.Int, "The number of tandem MS spectra recorded in this raw file.");
            table.AddColumn("MS/MS Submitted", 60, ColumnType.Int, "The number of tandem MS spectra submitted for analysis.");
            table.AddColumn("MS/MS Submitted (SIL)", 60, ColumnType.Int, "The number of tandem MS spectra submitted for analysis, where the precursor ion was detected as part of a labeling cluster.");
            table.AddColumn("MS/MS Submitted (ISO)", 60, ColumnType.Int, "The number of tandem MS spectra submitted for analysis, where the precursor ion was detected as an isotopic pattern.");
            table.AddColumn("MS/MS Submitted (PEAK)", 60, ColumnType.Int, "The number of tandem MS spectra submitted for analysis, where the precursor ion was detected as a single peak.");
            table.AddColumn("MS/MS on Polymers", 60, ColumnType.Int, "The number of tandem MS spectra, where the precursor ion was a polymer.");
            table.AddColumn("MS/MS Identified", 60, ColumnType.Int, "The total number of identified tandem MS spectra.");
            table.AddColumn("MS/MS Identified (SIL)", 60, ColumnType.Int, "The total number of identified tandem MS spectra, where the precursor ion was detected as part of a labeling cluster.");
            table.AddColumn("MS/MS Identified (ISO)", 60, ColumnType.Int, "The total number of identified tandem MS spectra, where the precursor ion was detected as an isotopic pattern.");
            table.AddColumn("MS/MS Identified (PEAK)", 60, ColumnType.Int, "The total number of identified tandem MS spectra, where the precursor ion was detected as a single peak.");
            table.AddColumn("MS/MS Identified [%]", 60, ColumnType.Double, "The percentage of identified tandem MS spectra.");
            table.AddColumn("MS/MS Identified (SIL) [%]", 60, ColumnType.Double, "The percentage of identified tandem MS spectra, where the precursor ion was detected as part of a labeling cluster.");
            table.AddColumn("MS/MS Identified (ISO) [%]", 60, ColumnType.Double, "The percentage of identified tandem MS spectra, where the precursor ion was detected as an isotopic pattern.");
            table.AddColumn("MS/MS Identified (PEAK) [%]", 60, ColumnType.Double, "The percentage of identified tandem MS spectra, where the precursor ion was detected as a single peak.");
            table.AddColumn("Peptide Sequences Identified", 60, ColumnType.Int, "The total number of unique peptide amino acid sequences identified from the recorded tandem mass spectra.");
            table.AddColumn("Peaks", 60, ColumnType.Int, "The total number of peaks detected in the full scans.");
            table.AddColumn("Peaks Sequenced", 60, ColumnType.Int, "The total number of peaks sequenced by tandem MS.");
            table.AddColumn("Peaks Sequenced [%]", 60, ColumnType.Double, "The percentage of peaks sequenced by tandem MS.");
            table.AddColumn("Peaks Repeatedly Sequenced", 60, ColumnType.Int, "The total number of peaks repeatedly sequenced (i.e. 1 or more times) by tandem MS.");
            table.AddColumn("Peaks Repeatedly Sequenced [%]", 60, ColumnType.Double, "The percentage of peaks repeatedly sequenced (i.e. 1 or more times) by tandem MS.");
            table.AddColumn("Isotope Patterns", 60, ColumnType.Int, "The total number of detected isotope patterns.");
            table.AddColumn("Isotope Patterns Sequenced", 60, ColumnType.Int, "The total number of isotope patterns sequenced by tandem MS.");
            table.AddColumn("Isotope Patterns Sequenced (z>1)", 60, ColumnType.Int, "The total number of isotope patterns sequenced by tandem MS with a charge state of 2 or more.");
            table.AddColumn("Isotope Patterns Sequenced [%]", 60, ColumnType.Double, "The percentage of isotope patterns sequenced by tandem MS.");
            table.AddColumn("Isotope Patterns Sequenced (z>1) [%]", 60, ColumnType.Double, "The percentage of isotope patterns sequenced by tandem MS with a charge state of 2 or more.");
            table.AddColumn("Isotope Patterns Repeatedly Sequenced", 60, ColumnType.Int, "The total number of isotope patterns repeatedly sequenced (i.e. 1 or more times) by tandem MS.");
            table.AddColumn("Isotope Patterns Repeatedly Sequenced [%]", 60, ColumnType.Double, "The percentage of isotope patterns repeatedly sequenced (i.e. 1 or more times) by tandem MS.");
            // Multiplet columns exist only for multiplicities 2 and 3; any other MaxMultiplicity,
            // including 1, adds none. Both cases add the same column names and differ only in the
            // descriptions (pairs vs triplets), so Fill can write one set of names for either.
            switch (data.MaxMultiplicity)
            {
                case 2:
                    table.AddColumn("Multiplets", 60, ColumnType.Int, "The total number of detected labeling pairs.");
                    // Adds one column per charge from 1 to TotalMaxCharge; with TotalMaxCharge 4
                    // that is Multiplets z=1 to z=4.
                    for (int charge = 1; charge <= data.TotalMaxCharge; charge++)
                        table.AddColumn("Multiplets z=" + charge, 60, ColumnType.Int,
                            "The total number of detected labeling pairs with a charge state of " + charge + ".");
                    table.AddColumn("Multiplets Sequenced", 60, ColumnType.Int, "The total number of labeling pairs sequenced by tandem MS.");
                    table.AddColumn("Multiplets Sequenced [%]", 60, ColumnType.Double, "The percentage of labeling pairs sequenced by tandem MS.");
                    table.AddColumn("Multiplets Repeatedly Sequenced", 60, ColumnType.Int, "The total number of labeling pairs repeatedly sequenced (i.e. 1 or more times) by tandem MS.");
                    table.AddColumn("Multiplets Repeatedly Sequenced [%]", 60, ColumnType.Double, "The percentage of labeling pairs repeatedly sequenced (i.e. 1 or more times) by tandem MS.");
                    table.AddColumn("Multiplets Identified", 60, ColumnType.Int, "The total number of labeling pairs identified.");
                    table.AddColumn("Multiplets Identified [%]", 60, ColumnType.Double, "The percentage of labeling pairs identified.");
                    break;
                case 3:
                    table.AddColumn("Multiplets", 60, ColumnType.Int, "The total number of detected labeling triplets.");
                    for (int charge = 1; charge <= data.TotalMaxCharge; charge++)
                        table.AddColumn("Multiplets z=" + charge, 60, ColumnType.Int,
                            "The total number of detected labeling triplets with a charge state of " + charge + ".");
                    table.AddColumn("Multiplets Sequenced", 60, ColumnType.Int, "The total number of labeling triplets sequenced by tandem MS.");
                    table.AddColumn("Multiplets Sequenced [%]", 60, ColumnType.Double, "The percentage of labeling triplets sequenced by tandem MS.");
                    table.AddColumn("Multiplets Repeatedly Sequenced", 60, ColumnType.Int, "The total number of labeling triplets repeatedly sequenced (i.e. 1 or more times) by tandem MS.");
                    table.AddColumn("Multiplets Repeatedly Sequenced [%]", 60, ColumnType.Double, "The percentage of labeling triplets repeatedly sequenced (i.e. 1 or more times) by tandem MS.");
                    table.AddColumn("Multiplets Identified", 60, ColumnType.Int, "The total number of labeling triplets identified.");
                    table.AddColumn("Multiplets Identified [%]", 60, ColumnType.Double, "The percentage of labeling triplets identified.");
                    break;
            }
            table.AddColumn("Recalibrated", 60, ColumnType.Bool, "When marked with '+', the masses taken from the raw file were recalibrated.");
            table.AddColumn("Av. Absolute Mass Deviation", 60, ColumnType.Double, "The average absolute mass deviation found comparing to the identification mass.");
            table.AddColumn("Mass Standard Deviation", 60, ColumnType.Double, "The standard deviation of the mass deviation found comparing to the identification mass.");
            table.AddColumn("Label free norm param", 60, ColumnType.Double, "The normalization factor used to scale the intensity values in a label-free experiment.");
            // Added under the same flag that makes Fill read the MBRFDR file and fill this column.
            if (mqpar.matchBetweenRunsFdr)
            {
                table.AddColumn("MBRFDR", 60, ColumnType.Double, "False discovery rate for matching between runs.");
            }
        }

        /// <summary>
        /// Writes one row per file in mqpar.FilePaths order, then one per experiment, then Total.
        /// The index i ties together FilePaths, the group parameters, the per-file peptide counts
        /// and the MBRFDR values, so all of them must follow the same file order. Each Run is
        /// disposed before the next one is opened.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData combinedData, MaxQuantParams mqpar, string combinedFolder)
        {
            string[] files = mqpar.FilePaths;
            // Holds per-file mass deviation statistics keyed by raw file name, plus a "total"
            // entry used for the Total row.
            Dictionary<string, EvidenceTableDerivedInfo> derivedInfo = GetEvidenceInfo(mqpar, combinedData);
            double[] mbrfdr = null;
            // The MBRFDR file is read only when the flag is set. Otherwise mbrfdr stays null, and
            // every later use of it sits under the same flag.
            if (mqpar.matchBetweenRunsFdr)
            {
                mbrfdr = ReadMbrfdr(combinedFolder, mqpar.FilePaths.Length);
            }

            // These are running totals for the Total row. Score holds the summed multiplet count,
            // and the Triplets* totals sum the multiplet counters for both multiplicity 2 and 3.
            int Score = 0;
            int MS = 0;
            int MSMS = 0;
            int MSMSIdentified = 0;
            int MSMSIdentifiedSIL = 0;
            int MSMSIdentifiedISO = 0;
            int MSMSIdentifiedPEAK = 0;
            int Peaks = 0;
            int IsotopePatterns = 0;
            // IsotopePatternsCorrected sums each file's count of isotope clusters with charge
            // above one, the denominator of the total (z>1) percentage.
            int IsotopePatternsCorrected = 0;
            int IsotopePatternsSequenced = 0;
            int IsotopePatternsSequencedMulticharge = 0;
            // IsotopePatternsSequencedCorrected sums the repeatedly sequenced isotope patterns,
            // not the sequenced ones.
            int IsotopePatternsSequencedCorrected = 0;
            int TripletsSequenced = 0;
            int TripletsRepeatedlySequenced = 0;
            int TripletsIdentified = 0;
            int MsmsSubmitted = 0;
            int MsmsSubmittedSIL = 0;
            int MsmsSubmittedISO = 0;
            int MsmsSubmittedPEAK = 0;
            int MsmsPoly = 0;
            // Indexed directly by charge, so size TotalMaxCharge+1 leaves room for
            // z=TotalMaxCharge. Slot 0 may be added to but is never read for the Total row.
            int[] MultipletsMulticharge = new int[combinedData.TotalMaxCharge + 1];
        
            // peptidesPerExperiment maps each experiment to its distinct sequence count.
            // peptidesTotalParam holds each file's count by file index, and peptidesOverallParam
            // collects distinct sequences across all files.
            Dictionary<string, int> peptidesPerExperiment = new Dictionary<string, int>();
            HashSet<string> peptidesOverallParam = new HashSet<string>();
            int[] peptidesTotalParam = new int[files.Length];
            // find total number of identified peptides
            for (int i = 0; i < files.Length; i++)
            {
                string file = files[i];
                Run run = new Run(file);
                RunLayer layer = run.GetPosLayer();
                // Sequences come from the positive layer with the second-peptide and AIF options.
                // The experiment pass below makes the same call, so the per-file, per-experiment
                // and total counts count the same kind of identification.
                string[] seqs = layer.GetIdentifiedSequences(mqpar.secondPeptide, mqpar.HasAif);
                peptidesTotalParam[i] = seqs.Length;
                // The set keeps each sequence once. If file A gives {X, Y} and file B gives {Y,
                // Z}, the file rows show 2 and 2 while the Total row shows 3.
                peptidesOverallParam.UnionWith(seqs);
                // Disposed before the next file opens, so only one Run is held at a time.
                run.DeepDispose();
            }
            // The overall count is taken before the set is emptied; the set is not used again.
            int peptidesTotalParamOverall = peptidesOverallParam.Count;
            peptidesOverallParam.Clear();
 
            // For each experiment value, files are matched by index in mqpar.Experiments and their
            // sequences are reopened and unioned. Each file is therefore opened again for every
            // experiment that matches it.
            if (mqpar.HasExperiments)
            {
                string[] experiments = mqpar.AllExperimentValues;
                foreach (string experiment in experiments)
                {
                    HashSet<string> peptidesSetExperiment = new HashSet<string>();
                    for (int i = 0; i < files.Length; i++)
                    {
                        // Matching uses exact string equality against Experiments[i], which is
                        // indexed like FilePaths.
                        if (mqpar.Experiments[i].Equals(experiment))
                        {
                            string file = files[i];
                            Run run = new Run(file);
                            RunLayer layer = run.GetPosLayer();
                            string[] seqs = layer.GetIdentifiedSequences(mqpar.secondPeptide, mqpar.HasAif);
                            peptidesSetExperiment.UnionWith(seqs);
                            run.DeepDispose();
                        }
                    }
                    // Dictionary.Add throws if AllExperimentValues lists the same experiment
                    // twice.
                    peptidesPerExperiment.Add(experiment, peptidesSetExperiment.Count);
                }
            }

            for (int i = 0; i < files.Length; i++)
            {
                string file = files[i];
                Run run = new Run(file);
                RunLayer layer = run.GetPosLayer();
                // Group parameters are looked up by file index and supply every parameter column
                // below.
                GroupParams groupParams = mqpar.GetGroupParamsForFile(i);
                PeakListLayer peaklist = layer.PeakListLayer;
                Rawfiles.RawFile rf = run.RawFile;
                Results res = layer.Results;

                // Cells left unset stay empty. For example, the first-search enzyme cells are
                // blank strings when useEnzymeFirstSearch is false.
                DataRow2 row = table.NewRow();
                row["Raw file"] = layer.RawFileName;
                row["Instrument"] = rf.Instrument;
                row["Tune file"] = rf.TuneMethod;
                row["Multiplicity"] = groupParams.multiplicity;
                row["Enzyme mode"] = groupParams.enzymeMode.ToString();
                row["Enzyme"] = StringUtils.Concat(";", groupParams.enzymes);
                row["Enzyme mode first search"] = groupParams.useEnzymeFirstSearch ? groupParams.enzymeModeFirstSearch.ToString() : "";
                row["Enzyme first search"] = groupParams.useEnzymeFirstSearch ? StringUtils.Concat(";", groupParams.enzymesFirstSearch) : "";
                row["Use enzyme first search"] = groupParams.useEnzymeFirstSearch;
                row["Variable modifications"] = StringUtils.Concat(";", groupParams.variableModifications);
                row["Variable modifications first search"] = StringUtils.Concat(";", groupParams.variableModificationsFirstSearch);
                row["Use variable modifications first search"] = groupParams.useVariableModificationsFirstSearch;
                row["Max. missed cleavages"] = groupParams.maxMissedCleavages;
                // Paired with the column condition MaxMultiplicity > 1 in CreateColumns.
                if (groupParams.multiplicity != 1)
                {
                    row["Max. labeled AAs"] = groupParams.maxLabeledAa;
                }
                // Writes Labels0 up to Labels(multiplicity-1), with each label set joined by ';'.
                // Higher label columns created for a larger MaxMultiplicity stay empty for this
                // file.
                for (int j = 0; j < groupParams.multiplicity; j++)
                {
                    row["Labels" + j] = StringUtils.Concat(";", groupParams.labels[j]);
                }
                row["LC-MS run type"] = LcmsRunTypeToString(groupParams.lcmsRunType);

                // The MS and MS/MS counts are the lengths of the layer's MS1 and MS2 retention
                // time arrays.
                int ms1Count = layer.Ms1Rt.Length;
                MS += ms1Count;
                row["MS"] = ms1Count;

                int ms2Count = layer.Ms2Rt.Length;
                MSMS += ms2Count;
                row["MS/MS"] = ms2Count;

                int msmsSubmittedSIL = res.MsmsMultipletCount;
                int msmsSubmittedISO = res.MsmsIsoCount;
                int msmsSubmittedPEAK = res.MsmsPeakCount;
                // Submitted is the sum of the three precursor kinds; polymer MS/MS are reported on
                // their own and are not part of this sum. For example, SIL 300, ISO 500 and PEAK
                // 200 give 1000 submitted.
                int msmsSubmitted = msmsSubmittedSIL + msmsSubmittedISO + msmsSubmittedPEAK;
                int msmsPoly = res.MsmsPolyCount;
                MsmsSubmittedSIL += msmsSubmittedSIL;
                MsmsSubmittedISO += msmsSubmittedISO;
                MsmsSubmittedPEAK += msmsSubmittedPEAK;
                MsmsSubmitted += msmsSubmitted;
                MsmsPoly += msmsPoly;
                row["MS/MS Submitted"] = msmsSubmitted;
                row["MS/MS Submitted (SIL)"] = msmsSubmittedSIL;
                row["MS/MS Submitted (ISO)"] = msmsSubmittedISO;
                row["MS/MS Submitted (PEAK)"] = msmsSubmittedPEAK;
                row["MS/MS on Polymers"] = msmsPoly;

                // Identified counts come from the layer's three identification collections, one
                // for each of the precursor kinds used in the submitted counts.
                int msmsIdentifiedSIL = layer.MultiIdentifications.Count;
                int msmsIdentifiedISO = layer.IsotopeIdentifications.Count;
                int msmsIdentifiedPEAK = layer.PeakIdentifications.Count;
                int msmsIdentified = msmsIdentifiedSIL + msmsIdentifiedISO + msmsIdentifiedPEAK;
                MSMSIdentified += msmsIdentified;
                MSMSIdentifiedSIL += msmsIdentifiedSIL;
                MSMSIdentifiedISO += msmsIdentifiedISO;
                MSMSIdentifiedPEAK += msmsIdentifiedPEAK;
                row["MS/MS Identified"] = msmsIdentified;
                row["MS/MS Identified (SIL)"] = msmsIdentifiedSIL;
                row["MS/MS Identified (ISO)"] = msmsIdentifiedISO;
                row["MS/MS Identified (PEAK)"] = msmsIdentifiedPEAK;
                // Each percentage divides by its own kind's submitted count: 400 identified of
                // 1000 submitted gives 100.0*400/1000 = 40. The 100.0 makes the division floating
                // point, so a zero submitted count yields NaN (0/0) or infinity rather than an
                // exception.
                row["MS/MS Identified [%]"] = NumUtil.RoundDecimals(100.0 * msmsIdentified / msmsSubmitted, 2);
                row["MS/MS Identified (SIL) [%]"] = NumUtil.RoundDecimals(100.0 * msmsIdentifiedSIL / msmsSubmittedSIL, 2);
                row["MS/MS Identified (ISO) [%]"] = NumUtil.RoundDecimals(100.0 * msmsIdentifiedISO / msmsSubmittedISO, 2);
                row["MS/MS Identified (PEAK) [%]"] = NumUtil.RoundDecimals(100.0 * msmsIdentifiedPEAK / msmsSubmittedPEAK, 2);

                // Taken from the first pass, by file index.
                row["Peptide Sequences Identified"] = peptidesTotalParam[i];

                int peaks = peaklist.PeakCount;
                Peaks += peaks;
                row["Peaks"] = peaks;
                // CountSequencedPeaks returns the sequenced count and passes back the repeatedly
                // sequenced count through its out parameter.
                int peaksSequenced = peaklist.CountSequencedPeaks(out int peaksRepeatedlySequenced);
                row["Peaks Sequenced"] = peaksSequenced;
                // The sequenced percent is relative to all peaks, but the repeatedly sequenced
                // percent is relative to the sequenced peaks. With 1000 peaks, 200 sequenced and
                // 50 repeated, the two values are 20 and 25.
                row["Peaks Sequenced [%]"] = NumUtil.RoundDecimals(100.0 * peaksSequenced / peaks, 2);
                row["Peaks Repeatedly Sequenced"] = peaksRepeatedlySequenced;
                row["Peaks Repeatedly Sequenced [%]"] = NumUtil.RoundDecimals(100.0 * peaksRepeatedlySequenced / peaksSequenced, 2);

                // Clusters with charge above one only feed the (z>1) percentage and its total;
                // they have no count column of their own.
                int isotopes = peaklist.IsotopeClusterCountChargeGreaterOne;
                IsotopePatternsCorrected += isotopes;
                int isotopePatterns = peaklist.IsotopeClusterCount;
                IsotopePatterns += isotopePatterns;
                row["Isotope Patterns"] = isotopePatterns;
                // Returns the sequenced count, with the repeatedly sequenced count and the
                // charge-above-one sequenced count as out values.
                int isotopePatternsSequenced = peaklist.CountSequencedIsos(out int isoPatternsRepeatedlySequenced, out int isotopePatternsSequencedMultiCharge);
                IsotopePatternsSequencedMulticharge += isotopePatternsSequencedMultiCharge;
                IsotopePatternsSequenced += isotopePatternsSequenced;
                IsotopePatternsSequencedCorrected += isoPatternsRepeatedlySequenced;
                row["Isotope Patterns Sequenced"] = isotopePatternsSequenced;
                row["Isotope Patterns Sequenced (z>1)"] = isotopePatternsSequencedMultiCharge;
                row["Isotope Patterns Sequenced [%]"] = NumUtil.RoundDecimals(100.0 * isotopePatternsSequenced / isotopePatterns, 2);
                // The (z>1) percentage divides by the charge-above-one cluster count, not by all
                // isotope patterns.
                row["Isotope Patterns Sequenced (z>1) [%]"] = NumUtil.RoundDecimals(100.0 * isotopePatternsSequencedMultiCharge / isotopes, 2);
                row["Isotope Patterns Repeatedly Sequenced"] = isoPatternsRepeatedlySequenced;
                row["Isotope Patterns Repeatedly Sequenced [%]"] = NumUtil.RoundDecimals(100.0 * isoPatternsRepeatedlySequenced / isotopePatternsSequenced, 2);

                // The run is disposed and reopened, and layer and peaklist are reassigned. The
                // multiplet, recalibration and mass-deviation steps below therefore read from the
                // new Run of the same file.
                run.DeepDispose();
                run = new Run(file);
                layer = run.GetPosLayer();
                peaklist = layer.PeakListLayer;
                // Multiplet identifications are passed to CountSequencedSils so that it can count
                // identified multiplets.
                Identifications ids = layer.MultiIdentifications;

                // "Labeled peaks" section of summary
                switch (groupParams.multiplicity)
                {
                    // Multiplet cells depend on this file's own multiplicity; a file with
                    // multiplicity other than 2 or 3 leaves them empty. Cases 2 and 3 run the same
                    // steps and write the shared column names.
                    case 2:
                        int multiplets = peaklist.MultipletCount;
                        // The array is indexed by charge up to this group's max charge. Its length
                        // must not exceed TotalMaxCharge+1 for the accumulation loop; the row loop
                        // below writes 0 for the charges past its end.
                        int[] multipletsByCharge = peaklist.GetMultipletCountByCharge(groupParams.maxCharge);
                        for (int j = 0; j < multipletsByCharge.Length; j++)
                            MultipletsMulticharge[j] += multipletsByCharge[j];
                        // Returns sequenced multiplets, with repeatedly sequenced and identified
                        // counts as out values. Both of the related percentages below divide by
                        // the sequenced count.
                        int tripletsSequenced = peaklist.CountSequencedSils(ids, out int tripletsRepeatedlySequenced, out int tripletsIdentified);
                        // Score accumulates multiplet counts for the Total row's Multiplets cell.
                        Score += multiplets;
                        TripletsRepeatedlySequenced += tripletsRepeatedlySequenced;
                        TripletsSequenced += tripletsSequenced;
                        TripletsIdentified += tripletsIdentified;
                        row["Multiplets"] = multiplets;
                        // For example, an array of length 4 (charges 0 to 3) with TotalMaxCharge 5
                        // writes 0 for z=4 and z=5.
                        for (int charge = 1; charge <= combinedData.TotalMaxCharge; charge++)
                            row["Multiplets z=" + charge] = charge < multipletsByCharge.Length ? multipletsByCharge[charge] : 0;
                        row["Multiplets Sequenced"] = tripletsSequenced;
                        row["Multiplets Sequenced [%]"] = NumUtil.RoundDecimals(100.0 * tripletsSequenced / multiplets, 2);
                        row["Multiplets Repeatedly Sequenced"] = tripletsRepeatedlySequenced;
                        row["Multiplets Repeatedly Sequenced [%]"] = NumUtil.RoundDecimals(100.0 * tripletsRepeatedlySequenced / tripletsSequenced, 2);
                        row["Multiplets Identified"] = tripletsIdentified;
                        // The identified percent is relative to sequenced multiplets, not all
                        // multiplets: 80 sequenced with 60 identified gives 75.
                        row["Multiplets Identified [%]"] = NumUtil.RoundDecimals(100.0 * tripletsIdentified / tripletsSequenced, 2);
                        break;
                    // Runs the same steps as case 2 under its own local names.
                    case 3:
                        int multipletCount = peaklist.MultipletCount;
                        int[] multipletCountsByCharge = peaklist.GetMultipletCountByCharge(groupParams.maxCharge);
                        for (int j = 0; j < multipletCountsByCharge.Length; j++)
                            MultipletsMulticharge[j] += multipletCountsByCharge[j];
                        int multipletsSequenced = peaklist.CountSequencedSils(ids, out int multipletsRepeatedlySequenced, out int multipletsIdentified);
                        Score += multipletCount;
                        TripletsRepeatedlySequenced += multipletsRepeatedlySequenced;
                        TripletsSequenced += multipletsSequenced;
                        TripletsIdentified += multipletsIdentified;
                        row["Multiplets"] = multipletCount;
                        for (int charge = 1; charge <= combinedData.TotalMaxCharge; charge++)
                            row["Multiplets z=" + charge] = charge < multipletCountsByCharge.Length ? multipletCountsByCharge[charge] : 0;
                        row["Multiplets Sequenced"] = multipletsSequenced;
                        row["Multiplets Sequenced [%]"] = NumUtil.RoundDecimals(100.0 * multipletsSequenced / multipletCount, 2);
                        row["Multiplets Repeatedly Sequenced"] = multipletsRepeatedlySequenced;
                        row["Multiplets Repeatedly Sequenced [%]"] = NumUtil.RoundDecimals(100.0 * multipletsRepeatedlySequenced / multipletsSequenced, 2);
                        row["Multiplets Identified"] = multipletsIdentified;
                        row["Multiplets Identified [%]"] = NumUtil.RoundDecimals(100.0 * multipletsIdentified / multipletsSequenced, 2);
                        break;
                }
                // Written as '+' only when true; otherwise the cell stays empty.
                if (peaklist.IsRecalibrated)
                {
                    row["Recalibrated"] = "+";
                }
                // The key is the layer's raw file name, which has to match the name
                // GetEvidenceInfo took from mqpar.GetFileName. Files without multiplet MS/MS
                // evidence have no entry and keep these cells empty.
                if (derivedInfo.ContainsKey(layer.RawFileName))
                {
                    row["Av. Absolute Mass Deviation"] = NumUtils.RoundSignificantDigits(derivedInfo[layer.RawFileName].AbsoluteMassDeviation, 5);
                    row["Mass Standard Deviation"] = NumUtils.RoundSignificantDigits(derivedInfo[layer.RawFileName].MassStandardDeviation, 5);
                }
                if (mqpar.matchBetweenRunsFdr)
                {
                    // mbrfdr is indexed by file position; its extra last entry is kept for the
                    // Total row.
                    row["MBRFDR"] = NumUtils.RoundSignificantDigits(mbrfdr[i], 5);
                }
                table.AddRow(row);

                run.DeepDispose();
            }

            // Experiment rows follow all file rows. They carry only a name and a peptide count,
            // which is the distinct-sequence count over that experiment's files.
            if (mqpar.HasExperiments)
            {
                string[] experiments = mqpar.AllExperimentValues;
                foreach (string experiment in experiments)
                {
                    DataRow2 experimentRow = table.NewRow();

                    experimentRow["Raw file"] = experiment;
                    experimentRow["Peptide Sequences Identified"] = peptidesPerExperiment[experiment];
                    table.AddRow(experimentRow);
                }
            }

            // The Total row is added last. Its percentages are recomputed from summed counts, not
            // averaged: files with 50/100 and 10/400 identified give 60/500 = 12, while the mean
            // of 50 and 2.5 would be 26.25.
            DataRow2 totalRow = table.NewRow();
            totalRow["Raw file"] = "Total";
            totalRow["MS"] = MS;
            totalRow["MS/MS"] = MSMS;
            totalRow["MS/MS Identified"] = MSMSIdentified;
            totalRow["MS/MS Identified (SIL)"] = MSMSIdentifiedSIL;
            totalRow["MS/MS Identified (ISO)"] = MSMSIdentifiedISO;
            totalRow["MS/MS Identified (PEAK)"] = MSMSIdentifiedPEAK;
            totalRow["MS/MS Identified [%]"] = NumUtil.RoundDecimals(100.0 * MSMSIdentified / MsmsSubmitted, 2);
            totalRow["MS/MS Identified (SIL) [%]"] = NumUtil.RoundDecimals(100.0 * MSMSIdentifiedSIL / MsmsSubmittedSIL, 2);
            totalRow["MS/MS Identified (ISO) [%]"] = NumUtil.RoundDecimals(100.0 * MSMSIdentifiedISO / MsmsSubmittedISO, 2);
            totalRow["MS/MS Identified (PEAK) [%]"] = NumUtil.RoundDecimals(100.0 * MSMSIdentifiedPEAK / MsmsSubmittedPEAK, 2);
            // Distinct sequences over all files, so generally smaller than the sum of the per-file
            // counts.
            totalRow["Peptide Sequences Identified"] = peptidesTotalParamOverall;
            totalRow["MS/MS Submitted"] = MsmsSubmitted;
            totalRow["MS/MS Submitted (SIL)"] = MsmsSubmittedSIL;
            totalRow["MS/MS Submitted (ISO)"] = MsmsSubmittedISO;
            totalRow["MS/MS Submitted (PEAK)"] = MsmsSubmittedPEAK;
            totalRow["MS/MS on Polymers"] = MsmsPoly;
            totalRow["Peaks"] = Peaks;
            totalRow["Isotope Patterns"] = IsotopePatterns;
            totalRow["Isotope Patterns Sequenced"] = IsotopePatternsSequenced;
            // This total cell gets IsotopePatternsSequencedCorrected, the summed repeatedly
            // sequenced counts.
            totalRow["Isotope Patterns Repeatedly Sequenced"] = IsotopePatternsSequencedCorrected;
            totalRow["Isotope Patterns Sequenced [%]"] = NumUtil.RoundDecimals(100.0 * IsotopePatternsSequenced / IsotopePatterns, 2);
            totalRow["Isotope Patterns Sequenced (z>1)"] = IsotopePatternsSequencedMulticharge;
            totalRow["Isotope Patterns Sequenced (z>1) [%]"] = NumUtil.RoundDecimals(100.0 * IsotopePatternsSequencedMulticharge / IsotopePatternsCorrected, 2);
            totalRow["Isotope Patterns Repeatedly Sequenced [%]"] = NumUtil.RoundDecimals(100.0 * IsotopePatternsSequencedCorrected / IsotopePatternsSequenced, 2);
            // The multiplet totals follow the overall MaxMultiplicity, which decides whether the
            // columns exist, and not any single file's multiplicity.
            switch (combinedData.MaxMultiplicity)
            {
                case 2:
                    totalRow["Multiplets"] = Score;
                    for (int charge = 1; charge <= combinedData.TotalMaxCharge; charge++)
                        totalRow["Multiplets z=" + charge] = MultipletsMulticharge[charge];
                    totalRow["Multiplets Sequenced"] = TripletsSequenced;
                    totalRow["Multiplets Repeatedly Sequenced"] = TripletsRepeatedlySequenced;
                    totalRow["Multiplets Identified"] = TripletsIdentified;
                    totalRow["Multiplets Sequenced [%]"] = NumUtil.RoundDecimals(100.0 * TripletsSequenced / Score, 2);
                    totalRow["Multiplets Repeatedly Sequenced [%]"] = NumUtil.RoundDecimals(100.0 * TripletsRepeatedlySequenced / TripletsSequenced, 2);
                    totalRow["Multiplets Identified [%]"] = NumUtil.RoundDecimals(100.0 * TripletsIdentified / TripletsSequenced, 2);
                    break;
                case 3:
                    totalRow["Multiplets"] = Score;
                    for (int charge = 1; charge <= combinedData.TotalMaxCharge; charge++)
                        totalRow["Multiplets z=" + charge] = MultipletsMulticharge[charge];
                    totalRow["Multiplets Sequenced"] = TripletsSequenced;
                    totalRow["Multiplets Repeatedly Sequenced"] = TripletsRepeatedlySequenced;
                    totalRow["Multiplets Identified"] = TripletsIdentified;
                    totalRow["Multiplets Sequenced [%]"] = NumUtil.RoundDecimals(100.0 * TripletsSequenced / Score, 2);
                    totalRow["Multiplets Repeatedly Sequenced [%]"] = NumUtil.RoundDecimals(100.0 * TripletsRepeatedlySequenced / TripletsSequenced, 2);
                    totalRow["Multiplets Identified [%]"] = NumUtil.RoundDecimals(100.0 * TripletsIdentified / TripletsSequenced, 2);
                    break;
            }
            // GetEvidenceInfo always adds the "total" key, so this test holds for the dictionary
            // it builds.
            if (derivedInfo.ContainsKey("total"))
            {
                EvidenceTableDerivedInfo info = derivedInfo["total"];
                totalRow["Av. Absolute Mass Deviation"] = NumUtils.RoundSignificantDigits(info.AbsoluteMassDeviation, 5);
                totalRow["Mass Standard Deviation"] = NumUtils.RoundSignificantDigits(info.MassStandardDeviation, 5);
            }
            if (mqpar.matchBetweenRunsFdr)
            {
                // Uses the last value read from the MBRFDR file, the line that follows the
                // per-file lines.
                totalRow["MBRFDR"] = NumUtils.RoundSignificantDigits(mbrfdr[mbrfdr.Length - 1], 5);
            }
            table.AddRow(totalRow);
        }

        /// <summary>
        /// Reads nfiles+1 lines from mbrfdr_result in combinedFolder and parses the text before the
        /// first tab on each line as a double. The first nfiles lines are the files in order, and
        /// the last line is the total; with 3 files it reads 4 lines and returns an array of length
        /// 4. double.Parse follows the current culture's number format. A missing line makes
        /// ReadLine return null, so the Split call then throws.
        /// </summary>
        private static double[] ReadMbrfdr(string combinedFolder, int nfiles)
        {
            double[] mbrfdr = new double[nfiles + 1];
            string mbrfdrpath = combinedFolder + @"\mbrfdr_result";
            System.IO.StreamReader sr = new System.IO.StreamReader(mbrfdrpath);
            for (int i = 0; i < nfiles + 1; i++)
            {
                string line = sr.ReadLine();
                string[] toks = line.Split('\t');
                mbrfdr[i] = double.Parse(toks[0]);
            }
            sr.Close();

            return mbrfdr;
        }

        /// <summary>
        /// Maps the run type to the text shown in the LC-MS run type column; any value outside the
        /// four listed cases throws.
        /// </summary>
        private static string LcmsRunTypeToString(LcmsRunType type)
        {
            switch (type)
            {
                case LcmsRunType.Standard: return "Standard";
                case LcmsRunType.QuantificationOnly: return "Quantification only";
                case LcmsRunType.AllIonFragmentation: return "All ion fragmentation";
                case LcmsRunType.ReporterIon: return "Reporter ions";
                default: throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Groups the ppm mass errors of MultipletMsmsEvidence entries by raw file name and also
        /// adds each one to a "total" entry. It then calls Finish on every entry to produce the
        /// deviation statistics that Fill reads. Other evidence types are skipped.
        /// </summary>
        private static Dictionary<string, EvidenceTableDerivedInfo> GetEvidenceInfo(BasicParams mqpar, CombinedData combinedData)
        {
            Dictionary<string, EvidenceTableDerivedInfo> derivedInfo = new Dictionary<string, EvidenceTableDerivedInfo>();
            // "total" is added up front so the Total row can always look it up, even when there is
            // no evidence; Finish runs on it regardless.
            derivedInfo.Add("total", new EvidenceTableDerivedInfo());
            for (int i = 0; i < combinedData.EvidenceCount; i++)
            {
                AbstractEvidence e = combinedData.GetEvidenceAt(i);
                // The 'is' test also admits subclasses of MultipletMsmsEvidence.
                if (e is MultipletMsmsEvidence)
                {
                    string filename = mqpar.GetFileName(e.RawFileIndex);
                    double massError = e.GetMassErrorPpm();
                    // Entries are created on first use, so only files with at least one such
                    // evidence get a key.
                    if (!derivedInfo.ContainsKey(filename))
                        derivedInfo.Add(filename, new EvidenceTableDerivedInfo());
                    derivedInfo[filename].AddMassError(massError);
                    derivedInfo["total"].AddMassError(massError);
                }
            }
            // Finish runs only after every error has been added, and Fill reads the results only
            // after this method returns.
            foreach (string name in derivedInfo.Keys)
            {
                derivedInfo[name].Finish();
            }
            return derivedInfo;
        }

    }
}
