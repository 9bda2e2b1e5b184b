 /*
  * Builds and serves a two-column parameter table with Parameter and Value columns. ParameterTable
  * is a virtual view whose row count comes from CombinedData when it is built, and each row is
  * fetched from CombinedData only when GetRowData asks for it. The static methods fill a separate
  * IDataTable instead: CreateColumns must run first so that the "Parameter" and "Value" column
  * names exist, then Fill writes a version row followed by one row per processing setting read
  * from MaxQuantParams. Every value is turned into a string before it is stored.
  */
 using System.Collections.Generic;
using System.Reflection;
using BasicLib.Forms.Table;
using BasicLib.Util;
using MaxQuant2.Data;
using System;
using MaxQuant2.Basic;

namespace MaxQuant2.Table{
    public class ParameterTable:VirtualDataTable{
        private readonly CombinedData combinedData;
        /// <summary>
        /// The row count is fixed when the table is built, so rows added to CombinedData afterwards
        /// are not counted.
        /// </summary>
        public ParameterTable(string name,CombinedData combinedData)
            :base(name,"",combinedData.GetParametersTableCount())
        {
            this.combinedData = combinedData;
        }

        /// <summary>
        /// Hands the request straight to CombinedData, so row indexes must stay below the count
        /// given to the base constructor.
        /// </summary>
        public override object[] GetRowData(int row)
        {
            return combinedData.GetParametersTableRow(row);
        }

        /// <summary>
        /// Both columns are strings because Fill turns every setting into text, including numbers
        /// and booleans.
        /// </summary>
        public static void CreateColumns(ITable table)
        {
            table.Description = "This table contains the values of all parameters that were used for processing the data.";
            table.AddColumn("Parameter", 200, ColumnType.String, "The name of the paramater.", Visibility.Always);
            table.AddColumn("Value", 120, ColumnType.String, "The value of the parameter.", Visibility.Always); 
        }
        /// <summary>
        /// Expects a table whose columns were set up by CreateColumns. The version is read from the
        /// assembly that contains this code.
        /// </summary>
        public static void Fill(IDataTable table,string[] internalMods,MaxQuantParams mqpar)
        {
            DataRow2 row = table.NewRow();
            Add(row, table, "Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            FillIdentifyParams(table, internalMods, mqpar);
        }

        /// <summary>
        /// Rows are written in a fixed order. Some are written only when a feature switch is on, so
        /// the number of rows depends on the settings.
        /// </summary>
        private static void FillIdentifyParams(IDataTable table, IList<String> internalMods, MaxQuantParams mqpar) {
            // This single row object is passed to every Add call below, and each call sets both
            // fields before it is added.
            DataRow2 row = table.NewRow();
            // Fixed modifications are joined with "; ", while the other lists below are joined
            // with ";" and no space.
            Add(row, table, "Fixed modifications", StringUtils.Concat("; ", mqpar.fixedModifications));

            Add(row, table, "Decoy mode", mqpar.decoyMode == null ? "" : mqpar.decoyMode);
            Add(row, table, "Special AAs", mqpar.specialAas);
            // Appending "" turns a value into text, so a bool is shown as "True" or "False".
            Add(row, table, "Include contaminants", mqpar.includeContamiants + "");

            // Writes three rows for each activation key, in the order the dictionary returns its
            // keys.
            foreach (var activation in mqpar.msmsParams.Keys) {
                var spectrumSettings = mqpar.msmsParams[activation];
                Add(row, table, "MS/MS tol. (" + activation + ")", spectrumSettings.Tolerance.Value + " " + spectrumSettings.Unit);
                Add(row, table, "Top MS/MS peaks per 100 Da. (" + activation + ")", spectrumSettings.Topx + "");
                Add(row, table, "MS/MS deisotoping (" + activation + ")", spectrumSettings.Deisotope + "");
            }
            Add(row, table, "Peptide FDR", mqpar.peptideFdr + "");
            Add(row, table, "Max. peptide PEP", mqpar.peptidePep + "");
            Add(row, table, "Protein FDR", mqpar.proteinFdr + "");
            Add(row, table, "Site FDR", mqpar.siteFdr + "");
            Add(row, table, "Use Normalized Ratios For Occupancy", mqpar.useNormRatiosForOccupancy + "");
            Add(row, table, "Apply site FDR separately", mqpar.separateAasForSiteFdr + "");

            Add(row, table, "Min. peptide Length", mqpar.minPepLen + "");
            Add(row, table, "Min. score for unmodified peptides", mqpar.minScoreUnmodifiedPeptides + "");
            Add(row, table, "Min. score for modified peptides", mqpar.minScoreModifiedPeptides + "");
            Add(row, table, "Min. delta score for unmodified peptides", mqpar.minDeltaScoreUnmodifiedPeptides + "");
            Add(row, table, "Min. delta score for modified peptides", mqpar.minDeltaScoreModifiedPeptides + "");
            Add(row, table, "Min. unique peptides", mqpar.minUniquePeptides + "");
            Add(row, table, "Min. razor peptides", mqpar.minRazorPeptides + "");
            Add(row, table, "Min. peptides", mqpar.minPeptides + "");

            // The dependent row below is written only when this flag is true, so it is missing
            // when the flag is false.
            Add(row, table, "Use only unmodified peptides and", mqpar.restrictProteinQuantification + "");
            if (mqpar.restrictProteinQuantification) {
                Add(row, table, "Modifications included in protein quantification", StringUtils.Concat(";", mqpar.restrictMods));
            }

            // If quantMode matches none of the three cases, the value stays an empty string.
            string quantMode = "";
            switch (mqpar.quantMode) {
                case QuantMode.All: quantMode = "All"; break;
                case QuantMode.Razor: quantMode = "Razor"; break;
                case QuantMode.Unique: quantMode = "Unique"; break;                 
            }
            Add(row, table, "Peptides used for protein quantification",quantMode);
            // The value is the negation of useCounterparts, so useCounterparts = true is shown as
            // "False".
            Add(row, table, "Discard unmodified counterpart peptides", !mqpar.useCounterparts + "");
            Add(row, table, "Min. ratio count", mqpar.minRatioCount + "");

            // Unlike quantMode, this starts as null, so a mode matching neither case is written as
            // a null value.
            string quantMode2 = null;
            switch (mqpar.siteQuantMode) {
                case Enums.SiteQuantMode.LeastMods: quantMode2 = "Use least modified peptide";               
                    break;
                case Enums.SiteQuantMode.BiggestChange: quantMode2 = "Use highest change";                  
                    break;                 
            }
            Add(row, table, "Site quantification", quantMode2);

            Add(row, table, "Re-quantify", mqpar.reQuantify + "");
            Add(row, table, "Use delta score", mqpar.useDeltaScore + "");
            Add(row, table, "iBAQ", mqpar.ibaq + "");
            Add(row, table, "iBAQ log fit", mqpar.ibaqLogFit + "");
            Add(row, table, "MS/MS recalibration", mqpar.msmsRecalibration + "");
            Add(row, table, "Match between runs", mqpar.matchBetweenRuns + "");
            // The two time-window rows appear only when matching between runs is enabled.
            if (mqpar.matchBetweenRuns) {
                Add(row, table, "Matching time window [min]", mqpar.matchingTimeWindow + "");
                Add(row, table, "Alignment time window [min]", mqpar.alignmentTimeWindow + "");
            }
            Add(row, table, "Find dependent peptides", mqpar.dependentPeptides + "");
            if (mqpar.dependentPeptides) {
                Add(row, table, "Dependent peptide FDR", mqpar.dependentPeptideFdr + "");
                Add(row, table, "Mass bin size", mqpar.dependentPeptideMassBin + "");
            }
            // The FASTA rows are skipped when their arrays are empty.
            if (mqpar.fastaFiles.Length > 0) {
                Add(row, table, "Fasta file", StringUtils.Concat(";", mqpar.fastaFiles));
            }
            if (mqpar.fastaFilesFirstSearch.Length > 0) {               
                Add(row, table, "First search fasta file", StringUtils.Concat(";", mqpar.fastaFilesFirstSearch));
            }

            // Builds one site table file name per internal modification. For example, a
            // modification named "X" becomes "XSites.txt".
            string[] filenames = new string[internalMods.Count];
            for (int i = 0; i < internalMods.Count; i++) {
                filenames[i] = internalMods[i] + "Sites.txt";
            }
            Add(row, table, "Labeled amino acid filtering", mqpar.filterAacounts + "");
            Add(row, table, "Site tables", StringUtils.Concat(";", filenames));
            Add(row, table, "Cut peaks", mqpar.slicePeaks + "");


            Add(row, table, "Decoy mode", mqpar.decoyMode == null ? "" : mqpar.decoyMode);
            Add(row, table, "Special AAs", mqpar.specialAas);
            Add(row, table, "Include contaminants", mqpar.includeContamiants + "");
            Add(row, table, "RT shift", mqpar.rtShift + "");
            Add(row, table, "Advanced ratios",mqpar.advancedRatios + "");
            Add(row, table, "AIF correlation", mqpar.aifCorrelation + "");
            Add(row, table, "First pass AIF correlation", mqpar.aifCorrelationFirstPass + "");

            Add(row, table, "AIF topx", mqpar.aifTopx + "");
            Add(row, table, "AIF min mass", mqpar.aifMinMass + "");
            Add(row, table, "AIF SIL weight", mqpar.aifSilWeight + "");
            Add(row, table, "AIF ISO weight", mqpar.aifIsoWeight + "");
            Add(row, table, "AIF iterative", mqpar.aifIterative + "");
            Add(row, table, "AIF threshold FDR", mqpar.aifThresholdFdr + "");
        }

        /// <summary>
        /// Sets both fields on the shared row and then appends it through table.AddRow.
        /// </summary>
        private static void Add(DataRow2 row, IDataTable table, string key, string value)
        {
            row["Parameter"] = key;
            row["Value"] = value;
            table.AddRow(row);
        }
    }
}
