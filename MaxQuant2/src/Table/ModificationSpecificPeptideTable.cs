/*
 * Builds and fills the modification-specific peptides table, with one row for each modified
 * peptide held in CombinedData. CreateColumns lays out the schema from the data and the run
 * parameters: sequence, amino-acid counts, modification counts, fraction and experiment tallies,
 * identification scores, then ratio, reporter and intensity blocks, and cross-reference IDs. Fill
 * walks the peptides in index order and writes each cell by column name, so its names must match
 * the ones CreateColumns built from the same CombinedData and MaxQuantParams. The ratio, reporter
 * and intensity parts first run once for all files with a null experiment, then once for each
 * experiment, and a multiplicity lookup picks the helper for each part.
 */
using BasicLib.Forms.Table;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Evidence;
using MsLib;
using MsLib.Data;
using MsLib.Mol;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MaxQuant2.Table
{
    /// <summary>
    /// Virtual view over the modified peptides: the row count is fixed when the table is built, and
    /// row contents are fetched on demand from the shared CombinedData.
    /// </summary>
    public class ModificationSpecificPeptideTable : VirtualDataTable
    {
        /// <summary>
        /// Source of both the row count and the row contents. It is set once and shared with
        /// whatever built the table.
        /// </summary>
        private readonly CombinedData combinedData;

        /// <summary>
        /// Passes the table title, an empty description and the modified-peptide count to the base
        /// class, so the row count does not follow later changes to the data.
        /// </summary>
        public ModificationSpecificPeptideTable(CombinedData combinedData)
            : base("Modification-specific peptides", "", combinedData.ModifiedPeptideCount)
        {
            this.combinedData = combinedData;
        }

        /// <summary>
        /// Hands row building to CombinedData. The row's values must come in the same column order
        /// as CreateColumns lays out.
        /// </summary>
        public override object[] GetRowData(int row)
        {
            return combinedData.GetModifiedPeptideTableRow(row);
        }

        /// <summary>
        /// Adds every column in display order. Optional blocks appear only when the data or
        /// parameters call for them, such as gene or protein names, fractions, experiments, ratio
        /// multiplicities and reporter channels. Fill later writes cells by the exact names built
        /// here, so a renamed column must change in both places.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData combinedData, MaxQuantParams mqpar)
        {
            bool hasProteinNames = combinedData.HasProteinNames;
            bool hasGeneNames = combinedData.HasGeneNames;

            // Internal modifications decide which "<mod> site IDs" columns appear at the end. Fill
            // calls the same method so the names line up.
            string[] internalMods = combinedData.GetInternalModifications();
            // Each amino acid in this array gets its own count column. Fill loops over the same
            // array to set them.
            char[] aas = combinedData.AllAas;
            // Converts the variable modification names to modification indices. The title of each
            // index, looked up in Tables.ModificationList, becomes a column name.
            ushort[] mods = Modification.FromStringsToInds(combinedData.AllVarMods);

            table.AddColumn("Sequence", 200, ColumnType.Text, new ColumnDescription("The identified AA sequence of the peptide."));
            foreach (char aa in aas)
            {
                table.AddColumn(aa + " Count", 45, ColumnType.Integer, new ColumnDescription("The number of instances of the '" + aa + "' AA contained within the sequence. The value for this can reliably be determined in the case of SILAC partners based on the distance between the partners. These counts are used to solidify the peptide identification process."));
            }
            // The ColumnDescription overload that takes ";" marks this as a multi-valued text
            // column. Fill writes a modification summary string into it.
            table.AddColumn("Modifications", 120, ColumnType.Text, new ColumnDescription(";", "", "Post-translational modifications contained within the sequence. When no modifications exist, this is set to 'unmodified'."));
            table.AddColumn("Mass", 70, ColumnType.Numeric, "Charge corrected mass of the precursor ion.");
            table.AddColumn("Mass Fractional Part", 70, ColumnType.Numeric, "The values after the decimal point (ie value - floor(value)).");
            table.AddColumn("Protein Groups", 100, ColumnType.Text, new ColumnDescription("IDs of the protein groups to whoch this peptide belongs."));
            table.AddColumn("Proteins", 100, ColumnType.Text, new ColumnDescription("The identifiers of the proteins this particular peptide is associated with."));
            if (hasGeneNames)
                table.AddColumn("Gene Names", 80, ColumnType.Text, new ColumnDescription("Names of genes this peptide is associated with."));
            if (hasProteinNames)
                table.AddColumn("Protein Names", 80, ColumnType.Text, new ColumnDescription("Names of proteins this peptide is associated with."));
            table.AddColumn("Unique (Groups)", 45, ColumnType.Indicator, "When marked with '+', this particular peptide is unique to a single protein group in the proteinGroups file.");
            table.AddColumn("Unique (Proteins)", 45, ColumnType.Indicator, "When marked with '+', this particular peptide is unique to a single protein sequence in the fasta file(s).");

            // Adds one integer column per variable modification, named by its title. In Fill, each
            // one receives how many times that modification occurs on the peptide.
            foreach (string title in mods.Select(t => Tables.ModificationList[t].Title))
            {
                table.AddColumn(title, 45, ColumnType.Integer, "Number of " + title + " on this peptide.");
            }

            // Fraction columns come in two parallel blocks, all evidence and unique evidence. Each
            // block has an average, a standard deviation and one count column per fraction value
            // taken from AllFractionValues.
            if (mqpar.HasFractions)
            {
                table.AddColumn("Slice Average", 60, ColumnType.Numeric, "");
                table.AddColumn("Slice Std. Dev.", 60, ColumnType.Numeric, "");
                foreach (short frac in mqpar.AllFractionValues)
                {
                    short f = frac;
                    table.AddColumn("Slice " + f, 35, ColumnType.Integer, "");
                }
                table.AddColumn("Unique Slice Average", 60, ColumnType.Numeric, "");
                table.AddColumn("Unique Slice Std. Dev.", 60, ColumnType.Numeric, "");
                foreach (short frac in mqpar.AllFractionValues)
                {
                    short f = frac;
                    table.AddColumn("Unique Slice " + f, 35, ColumnType.Integer, "");
                }
            }

            // Adds one integer column for every pair of a parameter column name and an experiment
            // value. For example, names {A} and experiments {x, y} give "A x" and "A y". The
            // unique block below repeats the same pairs with a "Unique " prefix.
            string[] cnames = mqpar.GetColumnNames();
            foreach (string cname in cnames)
            {
                string name = cname;

                string[] exps = mqpar.AllExperimentValues;
                foreach (string exp1 in exps)
                {
                    string exp = exp1;

                    table.AddColumn(name + " " + exp, 35, ColumnType.Integer, "");
                }
            }
            foreach (string cname in cnames)
            {
                string name = cname;

                string[] exps = mqpar.AllExperimentValues;
                foreach (string exp1 in exps)
                {
                    string exp = exp1;

                    table.AddColumn("Unique " + name + " " + exp, 35, ColumnType.Integer, "");
                }
            }

            table.AddColumn("Retention time", 70, ColumnType.Numeric, "Retention time in minutes averaged over the evidence entries belonging to this modification-specific peptide.");
            table.AddColumn("B mixture", 70, ColumnType.Numeric, "B mixture [%] averaged over the evidence entries belonging to this modification-specific peptide.");
            table.AddColumn("Calibrated Retention Time", 70, ColumnType.Numeric, "Calibrated retention time averaged over the evidence entries belonging to this modification-specific peptide. Obviously this only makes sense if retention time recalibration has been performed which is the case when matching between run is selected.");
            table.AddColumn("Charges", 70, ColumnType.Text, "All charge states that have been observed.");
            table.AddColumn("PEP", 70, ColumnType.Double, "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.");
            table.AddColumn("MS/MS Count", 50, ColumnType.Integer, new ColumnDescription("The number of sequencing events for this sequence, which matches the number of identifiers stored in the column 'MS/MS IDs'. This number is independent of the times the AA sequence has been identified through (other) modifications (e.g. heavy SILAC label, oxidation, etc.), about which information can be found in the columns 'SILAC State' and 'Modification'."));
            table.AddColumn("MS/MS Scan Number", 50, ColumnType.Integer, new ColumnDescription("The RAW-file derived scan number of the MS/MS with the highest peptide identification score (the highest score is stored in the column 'Score')."));
            table.AddColumn("Raw file", 120, ColumnType.Indicator, new ColumnDescription("The name of the RAW-file the mass spectral data was derived from."));
            table.AddColumn("Score", 70, ColumnType.Numeric, "Andromeda score for the best associated MS/MS spectrum.");
            table.AddColumn("Delta score", 70, ColumnType.Numeric, "Score difference to the second best identified peptide.");

            // The null call adds the ratio columns that cover all files. With experiments, each
            // experiment then gets its own copy suffixed with its name. Nothing is added when the
            // multiplicity is neither 2 nor 3.
            AddRatioColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                foreach (string exp1 in exps)
                {
                    string exp = exp1;
                    AddRatioColumns(mqpar, table, exp);
                }
            }

            // The cast picks the MaxQuantParams overload instead of an ambiguous null argument. As
            // with ratios, there is one all-files block and then one block per experiment.
            AddReporterColumns(mqpar, table, (string)null);
            if (mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                foreach (string exp1 in exps)
                {
                    string exp = exp1;
                    AddReporterColumns(mqpar, table, exp);
                }
            }

            // Intensity columns follow the same pattern: all files first, then one set per
            // experiment. How many columns there are depends on the label multiplicity.
            AddIntensityColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                foreach (string exp1 in exps)
                {
                    string exp = exp1;
                    AddIntensityColumns(mqpar, table, exp);
                }
            }

            table.AddColumn("Reverse", 50, ColumnType.Indicator, new ColumnDescription("When marked with '+', this particular peptide was found to be part of a protein derived from the reversed part of the decoy database. These should be removed for further data analysis."));
            table.AddColumn("Contaminant", 50, ColumnType.Indicator, new ColumnDescription("When marked with '+', this particular peptide was found to be part of a commonly occurring contaminant. These should be removed for further data analysis."));

            // "id" receives the row's loop index in Fill, so ids run from 0 in the order of
            // CombinedData's modified peptides.
            table.AddColumn("id", 45, ColumnType.Integer, new ColumnDescription("A unique (consecutive) identifier for each row in the peptides table, which is used to cross-link the information in this table with the information stored in the other tables."));
            table.AddColumn("Protein group IDs", 45, ColumnType.Text, new ColumnDescription(";", "", "The identifiers of the protein groups this peptide was linked to, referenced against the proteinGroups table."));
            table.AddColumn("Peptide ID", 45, ColumnType.Integer, new ColumnDescription("Identifier of the associated peptide sequence summary, which can be found in the file 'peptides.txt'."));
            table.AddColumn("Evidence IDs", 45, ColumnType.Text, new ColumnDescription(";", "", "Identifier(s) for analyzed peptide evidence associated with the protein group referenced against the evidences table."));
            table.AddColumn("MS/MS IDs", 45, ColumnType.Text, new ColumnDescription(";", "", "The identifiers of the MS/MS scans identifying this peptide, referenced against the msms table."));
            table.AddColumn("Best MS/MS", 45, ColumnType.Integer, new ColumnDescription("The identifier of the best (in terms of quality) MS/MS scan identifying this peptide, referenced against the msms table."));
            // One site-ID column per internal modification. Its position in internalMods is the
            // index Fill passes to GetSiteIds.
            foreach (string str in internalMods)
            {
                string internalMod = str;
                table.AddColumn(internalMod + " site IDs", 45, ColumnType.Text, new ColumnDescription(";", "", "Identifier(s) for site(s) associated with this peptide, which show(s) evidence of the modification, referenced against the appropriate modification site file."));
            }

        }

        /// <summary>
        /// Adds no reporter columns when TableUtils gives a negative reporter multiplicity for this
        /// experiment. Otherwise a null experiment picks the all-files overload and any other value
        /// picks the per-experiment one.
        /// </summary>
        private static void AddReporterColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            int mult = TableUtils.GetReporterMultiplicity(mqpar, exp);
            if (mult < 0)
                return;

            if (exp == null)
                AddReporterColumns(mult, table, mqpar);
            else
                AddReporterColumns(mult, table, exp);
        }

        /// <summary>
        /// All-files reporter columns: three per channel, for channels 0 to mult-1. With no
        /// experiments the corrected intensity column uses the two-digit double type; when
        /// experiments exist it uses the plain double type.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table, MaxQuantParams mqpar)
        {
            bool hasExperiments = mqpar.HasExperiments;
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity " + i, 70, hasExperiments ? ColumnType.Double : ColumnType.DoubleTwoDigits, "");
                table.AddColumn("Reporter intensity not corrected " + i, 70, ColumnType.Double, "");
                table.AddColumn("Reporter intensity count " + i, 70, ColumnType.Integer, "");
            }
        }

        /// <summary>
        /// Per-experiment reporter columns, with the experiment name appended after the channel
        /// number, for example "Reporter intensity 0 x". The corrected intensity always uses the
        /// two-digit double type here.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table, string exp)
        {
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity " + i + " " + exp, 70, ColumnType.DoubleTwoDigits, "");
                table.AddColumn("Reporter intensity not corrected " + i + " " + exp, 70, ColumnType.Double, "");
                table.AddColumn("Reporter intensity count " + i + " " + exp, 70, ColumnType.Integer, "");
            }
        }

        /// <summary>
        /// Picks the intensity filler by label multiplicity: 1 is singlet, 2 is doublet, 3 is
        /// triplet. Any other value writes nothing, which matches AddIntensityColumns adding no
        /// columns in that case.
        /// </summary>
        private static void FillIntensities(ModificationSpecificPeptide peptide, CombinedData cdata, DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, exp);

            switch (mult)
            {
                case 1:
                    if (exp == null)
                        FillSingletIntensities(peptide, cdata, row);
                    else
                        FillSingletIntensities(peptide, cdata, row, mqpar, exp);
                    break;
                case 2:
                    if (exp == null)
                        FillDoubletIntensities(peptide, cdata, row);
                    else
                        FillDoubletIntensities(peptide, cdata, row, mqpar, exp);
                    break;
                case 3:
                    if (exp == null)
                        FillTripletIntensities(peptide, cdata, row);
                    else
                        FillTripletIntensities(peptide, cdata, row, mqpar, exp);
                    break;
            }
        }

        /// <summary>
        /// Only multiplicities 2 and 3 have ratios. A singlet or any other value leaves the row
        /// without ratio cells, just as AddRatioColumns adds none.
        /// </summary>
        private static void FillRatios(ModificationSpecificPeptide peptide, CombinedData cdata, DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, exp);

            switch (mult)
            {
                case 2:
                    if (exp == null)
                        FillDoubletRatios(peptide, cdata, row, mqpar);
                    else
                        FillDoubletRatios(peptide, cdata, row, exp, mqpar);
                    break;
                case 3:
                    if (exp == null)
                        FillTripletRatios(peptide, cdata, row, mqpar);
                    else
                        FillTripletRatios(peptide, cdata, row, exp, mqpar);
                    break;
            }
        }

        /// <summary>
        /// Mirrors FillRatios. The switch on multiplicity and experiment here must stay in step
        /// with it, or cells would be written to columns that do not exist.
        /// </summary>
        private static void AddRatioColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, exp);
            switch (mult)
            {
                case 2:
                    if (exp == null)
                        AddDoubletRatioColumns(table, mqpar);
                    else
                        AddDoubletRatioColumns(table, exp, mqpar);
                    break;
                case 3:
                    if (exp == null)
                        AddTripletRatioColumns(table, mqpar);
                    else
                        AddTripletRatioColumns(table, exp, mqpar);
                    break;
            }
        }

        /// <summary>
        /// Mirrors FillIntensities, choosing singlet, doublet or triplet columns and the all-files
        /// or per-experiment naming.
        /// </summary>
        private static void AddIntensityColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, exp);
            switch (mult)
            {
                case 1:
                    if (exp == null)
                        AddSingletIntensityColumns(table);
                    else
                        AddSingletIntensityColumns(table, exp);
                    break;
                case 2:
                    if (exp == null)
                        AddDoubletIntensityColumns(table);
                    else
                        AddDoubletIntensityColumns(table, exp);
                    break;
                case 3:
                    if (exp == null)
                        AddTripletIntensityColumns(table);
                    else
                        AddTripletIntensityColumns(table, exp);
                    break;
            }
        }

        /// <summary>
        /// Per-experiment triplet columns: a total and then one column each for light, medium and
        /// heavy, each suffixed with the experiment name.
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
            table.AddColumn("Intensity M " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the medium label partner.");
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
        }

        private static void AddDoubletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
        }

        /// <summary>
        /// A per-experiment singlet has only the total intensity, shown with the two-digit double
        /// type, while the all-files singlet uses the plain double type.
        /// </summary>
        private static void AddSingletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.DoubleTwoDigits, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        private static void AddTripletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
            table.AddColumn("Intensity M", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the medium label partner.");
            table.AddColumn("Intensity H", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
        }

        private static void AddDoubletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
            table.AddColumn("Intensity H", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
        }

        private static void AddSingletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        /// <summary>
        /// Per-experiment triplet ratios for the pairs M/L, H/L and H/M. Each pair has raw,
        /// normalized, variability and count columns, plus a type column when advancedRatios is
        /// set.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, string exp, MaxQuantParams mqpar)
        {
            table.AddColumn("Ratio M/L " + exp, 70, ColumnType.Double, "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L normalized " + exp, 70, ColumnType.DoubleTwoDigits, "Normalized ratio between two heavy and light label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio M/L variability [%] " + exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio M/L count " + exp, 50, ColumnType.Integer, "Number of redundant peptides used for quantitation.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio M/L type " + exp, 70, ColumnType.Text, "");

            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.DoubleTwoDigits, "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer, "Number of redundant peptides used for quantitation.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.Text, "");

            table.AddColumn("Ratio H/M " + exp, 70, ColumnType.Double, "The ratio between two heavy and medium label partners.");
            table.AddColumn("Ratio H/M normalized " + exp, 70, ColumnType.DoubleTwoDigits, "Normalized ratio between two heavy and medium label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/M variability [%] " + exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio H/M count " + exp, 50, ColumnType.Integer, "Number of redundant peptides used for quantitation.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio H/M type " + exp, 70, ColumnType.Text, "");
        }

        /// <summary>
        /// A per-experiment doublet has only the H/L pair, laid out the same way as each triplet
        /// pair.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, string exp, MaxQuantParams mqpar)
        {
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.DoubleTwoDigits, "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer, "Number of redundant peptides used for quantitation.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.Text, "");
        }

        /// <summary>
        /// All-files triplet ratios. The normalized columns use the two-digit double type only when
        /// the run has no experiments.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, MaxQuantParams mqpar)
        {
            bool hasExperiments = mqpar.HasExperiments;

            table.AddColumn("Ratio M/L", 70, ColumnType.Double, "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L normalized", 70, hasExperiments ? ColumnType.Double : ColumnType.DoubleTwoDigits, "Normalized ratio between two heavy and light label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio M/L variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio M/L count", 50, ColumnType.Integer, "Number of redundant peptides used for quantitation.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio M/L type", 70, ColumnType.Text, "");

            table.AddColumn("Ratio H/L", 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70, hasExperiments ? ColumnType.Double : ColumnType.DoubleTwoDigits, "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Integer, "Number of redundant peptides used for quantitation.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio H/L type", 70, ColumnType.Text, ""); 

            table.AddColumn("Ratio H/M", 70, ColumnType.Double, "The ratio between two heavy and medium label partners.");
            table.AddColumn("Ratio H/M normalized", 70, hasExperiments ? ColumnType.Double : ColumnType.DoubleTwoDigits, "Normalized ratio between two heavy and medium label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/M variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio H/M count", 50, ColumnType.Integer, "Number of redundant peptides used for quantitation.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio H/M type", 70, ColumnType.Text, "");            
        }

        /// <summary>
        /// All-files doublet ratios. With no experiments the normalized column uses two-digit
        /// display, the same rule as the triplet case.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, MaxQuantParams mqpar)
        {
            bool hasExperiments = mqpar.HasExperiments;

            table.AddColumn("Ratio H/L", 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70, hasExperiments ? ColumnType.Double : ColumnType.DoubleTwoDigits, "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Integer, "Number of redundant peptides used for quantitation.");
            if (mqpar.advancedRatios)
                table.AddColumn("Ratio H/L type", 70, ColumnType.Text, "");
        }

        /// <summary>
        /// Rebuilds every row. The table is cleared first so a repeated fill does not add to old
        /// rows. For each modified peptide, the method reads the parent IdentifiedPeptide and fills
        /// the cross-references, sequence data, fraction and experiment tallies and scores, then
        /// the ratio, reporter and intensity blocks, and adds the row to the table.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData combinedData, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            table.Clear();

            bool hasProteinNames = combinedData.HasProteinNames;
            bool hasGeneNames = combinedData.HasGeneNames;
            ushort[] mods = Modification.FromStringsToInds(combinedData.AllVarMods);
            char[] aas = combinedData.AllAas;

            string[] internalMods = combinedData.GetInternalModifications();
            // Modification ids that run parallel to internalMods: entry j names the site-ID column
            // and entry j goes to GetSiteIds.
            ushort[] internalModIds = Tables.ToModificationIds(internalMods);
            for (int i = 0; i < combinedData.ModifiedPeptideCount; i++)
            {
                DataRow2 row = table.NewRow();
                IdentifiedPeptide peptide;
                // Returns the modification-specific peptide at index i and, through the out
                // parameter, the identified peptide it belongs to. Protein, sequence, uniqueness
                // and decoy fields come from that parent.
                ModificationSpecificPeptide modPeptide = combinedData.GetModifiedPeptideAt(i, out peptide);
                int[] proteinGroupIds = peptide.ProteinGroupIds;
                // Sizes are negated peptide counts, so an ascending order puts the groups with the
                // most peptides first. For example, groups [7, 3, 9] with 2, 10 and 5 peptides
                // give sizes [-2, -10, -5], then order [1, 2, 0], then [3, 9, 7].
                int[] sizes = new int[proteinGroupIds.Length];
                for (int j = 0; j < proteinGroupIds.Length; j++)
                {
                    ProteinGroup pg = combinedData.GetProteinGroupAt(proteinGroupIds[j]);
                    sizes[j] = -pg.PeptideIds.Length;
                }
                int[] order = ArrayUtils.Order(sizes);
                // The reordered ids feed only the comma-joined "Protein Groups" cell. "Protein
                // group IDs" below keeps the peptide's own order with ";" separators.
                proteinGroupIds = ArrayUtils.SubArray(proteinGroupIds, order);

                row["id"] = i;
                row["Protein group IDs"] = StringUtils.Concat(";", peptide.ProteinGroupIds);
                row["Peptide ID"] = modPeptide.PeptideId;
                row["Evidence IDs"] = StringUtils.Concat(";", modPeptide.EvidenceIds);
                row["MS/MS IDs"] = StringUtils.Concat(";", modPeptide.MsmsIds);
                // The best hit may be null. When it is, "Best MS/MS" is left unset rather than
                // given a placeholder.
                MsmsHit peptideHit = modPeptide.GetBestPeptideHit();
                if (peptideHit != null)
                    row["Best MS/MS"] = peptideHit.Id;
                // The column name is rebuilt from internalMods[j] with the same " site IDs" suffix
                // CreateColumns used.
                for (int j = 0; j < internalMods.Length; j++)
                    row[internalMods[j] + " site IDs"] = StringUtils.Concat(";", modPeptide.GetSiteIds(j, internalModIds[j], combinedData));
                string sequence = peptide.Sequence;
                row["Sequence"] = sequence;
                // Counts every occurrence of each amino acid in the sequence. For example,
                // "PEPTIDE" gives a "P Count" of 2 and an "E Count" of 2.
                foreach (char aa in aas)
                    row[aa + " Count"] = MsLib.Mol.MolUtil.CountAas(sequence, aa);
                row["Modifications"] = modPeptide.Counts.ToString();
                // Mass is rounded to 8 significant digits, not 8 decimal places.
                row["Mass"] = NumUtils.RoundSignificantDigits(modPeptide.Mass, 8);
                // The fractional part is mass minus its floor. For example, a mass of 1234.5678
                // gives 0.5678, which is then rounded to 8 significant digits.
                row["Mass Fractional Part"] = NumUtils.RoundSignificantDigits(modPeptide.Mass - Math.Floor(modPeptide.Mass), 8);
                row["Protein Groups"] = StringUtils.Concat(",", proteinGroupIds);
                row["Proteins"] = StringUtils.Concat(";", peptide.GetProteinIds(combinedData, proteinSet));
                if (hasProteinNames)
                    row["Protein Names"] = StringUtils.Concat(";", peptide.GetProteinNames(combinedData, proteinSet));

                if (hasGeneNames)
                    row["Gene Names"] = StringUtils.Concat(";", peptide.GetGeneNames(combinedData, proteinSet));
                // These indicator cells receive "yes" or "no" from the peptide's uniqueness flags.
                row["Unique (Groups)"] = peptide.UniqueGroup ? "yes" : "no";
                row["Unique (Proteins)"] = peptide.UniqueProtein ? "yes" : "no";

                // Fills each per-modification column with the count of that modification index on
                // this peptide, keyed by the same title CreateColumns used.
                foreach (ushort mod in mods)
                {
                    row[Tables.ModificationList[mod].Title] = modPeptide.Counts.GetModificationCount(mod);
                }

                List<AbstractEvidence> evis = modPeptide.Evidence;
                // Fraction tallies go through each evidence's raw file. Counts per fraction go
                // into dictionaries, and the sum and the sum of squares build up for a mean and a
                // population standard deviation.
                if (mqpar.HasFractions)
                {
                    Dictionary<int, double> sliceDict = new Dictionary<int, double>();
                    double sliceAv = 0.0;
                    double sliceStd = 0.0;
                    int sliceCount = 0;

                    Dictionary<int, double> u_sliceDict = new Dictionary<int, double>();
                    double u_sliceAv = 0.0;
                    double u_sliceStd = 0.0;
                    int u_sliceCount = 0;

                    foreach (AbstractEvidence evi in evis)
                    {
                        AbstractEvidence e = evi;
                        // Uniqueness comes from the peptide and not from the evidence, so for a
                        // given peptide every evidence counts as unique or none does. The unique
                        // tallies therefore either match the full tallies or stay empty.
                        bool unique = peptide.UniqueGroup;

                        // The fraction is looked up by the evidence's raw file index. Files whose
                        // fraction is short.MaxValue are skipped entirely and add to neither tally
                        // nor either average.
                        short frac = mqpar.Fractions[e.RawFileIndex];
                        if (frac == short.MaxValue)
                            continue;

                        if (unique)
                        {
                            if (!u_sliceDict.ContainsKey(frac))
                                u_sliceDict.Add(frac, 0);
                            u_sliceDict[frac] = u_sliceDict[frac] + 1;
                            u_sliceAv += frac;
                            u_sliceStd += frac * frac;
                            u_sliceCount++;
                        }

                        if (!sliceDict.ContainsKey(frac))
                            sliceDict.Add(frac, 0);
                        sliceDict[frac] = sliceDict[frac] + 1;
                        sliceAv += frac;
                        sliceStd += frac * frac;
                        sliceCount++;
                    }
                    // Std dev is sqrt(E[x²] − mean²). For example, fractions 2, 2 and 4 give a
                    // mean of 8/3 ≈ 2.667 and E[x²] = 24/3 = 8, so the variance is 8 − 7.111 ≈
                    // 0.889 and the std dev ≈ 0.943.
                    if (sliceCount > 0)
                    {
                        sliceAv /= sliceCount;
                        sliceStd /= sliceCount;
                        sliceStd -= sliceAv * sliceAv;
                        sliceStd = Math.Sqrt(sliceStd);
                    }
                    else
                    {
                        sliceAv = Double.NaN;
                        sliceStd = Double.NaN;
                    }
                    if (u_sliceCount > 0)
                    {
                        u_sliceAv /= u_sliceCount;
                        u_sliceStd /= u_sliceCount;
                        u_sliceStd -= u_sliceAv * u_sliceAv;
                        u_sliceStd = Math.Sqrt(u_sliceStd);
                    }
                    else
                    {
                        u_sliceAv = Double.NaN;
                        u_sliceStd = Double.NaN;
                    }

                    // SetDouble writes the value with 3 digits of rounding. NaN values from the
                    // empty case go through the same call.
                    TableUtils.SetDouble(row, "Slice Average", sliceAv, 3);
                    TableUtils.SetDouble(row, "Slice Std. Dev.", sliceStd, 3);
                    // Only fractions that actually occurred get a cell, and the other "Slice n"
                    // columns stay unset. The key is cast back to short so the name formats
                    // exactly as in CreateColumns.
                    foreach (int frac in ArrayUtils.GetKeys(sliceDict))
                    {
                        short f = (short)frac;
                        row["Slice " + f] = (int)Math.Round(sliceDict[f]);
                    }

                    TableUtils.SetDouble(row, "Unique Slice Average", u_sliceAv, 3);
                    TableUtils.SetDouble(row, "Unique Slice Std. Dev.", u_sliceStd, 3);
                    foreach (int frac in ArrayUtils.GetKeys(u_sliceDict))
                    {
                        row["Unique Slice " + frac] = (int)Math.Round(u_sliceDict[frac]);
                    }
                }

                // Same tally pattern per parameter column. Each evidence maps through its raw file
                // to an experiment value, and evidences whose value is null are skipped. Counts
                // per value fill "<name> <value>" and, for unique peptides, "Unique <name>
                // <value>".
                string[] cnames = mqpar.GetColumnNames();
                foreach (string cname1 in cnames)
                {
                    string cname = cname1;
                    Dictionary<string, double> dict = new Dictionary<string, double>();
                    Dictionary<string, double> u_dict = new Dictionary<string, double>();
                    foreach (AbstractEvidence evi in evis)
                    {
                        AbstractEvidence e = evi;
                        bool unique = peptide.UniqueGroup;

                        string exp = mqpar.GetValue(e.RawFileIndex, cname);
                        if (exp == null) continue;

                        if (!dict.ContainsKey(exp))
                            dict.Add(exp, 0);
                        dict[exp] = dict[exp] + 1;

                        if (unique)
                        {
                            if (!u_dict.ContainsKey(exp))
                                u_dict.Add(exp, 0);
                            u_dict[exp] = u_dict[exp] + 1;
                        }
                    }

                    // Only values seen in this peptide's evidence get a cell, and the counts,
                    // stored as doubles, are rounded back to int.
                    string[] keys = ArrayUtils.GetKeys(dict);
                    foreach (string key1 in keys)
                    {
                        string key = key1;
                        row[cname + " " + key] = (int)Math.Round(dict[key]);
                    }

                    keys = ArrayUtils.GetKeys(u_dict);
                    foreach (string key1 in keys)
                    {
                        string key = key1;
                        row["Unique " + cname + " " + key] = (int)Math.Round(u_dict[key]);
                    }
                }

                // Retention time, B mixture and calibrated retention time are each rounded to 5
                // significant digits.
                row["Retention time"] = NumUtils.RoundSignificantDigits(modPeptide.RetentionTime, 5);
                row["B mixture"] = NumUtils.RoundSignificantDigits(modPeptide.MixtureB, 5);
                row["Calibrated Retention Time"] = NumUtils.RoundSignificantDigits(modPeptide.CalibratedRetentionTime, 5);
                row["Charges"] = StringUtils.Concat(",", modPeptide.Charges);
                row["PEP"] = NumUtils.RoundSignificantDigits(modPeptide.GetPep(), 5);
                // The MS/MS count is the number of MS/MS hits on this modified peptide.
                row["MS/MS Count"] = modPeptide.MsmsHits.Length;
                // The best hit is fetched again for scan number and raw file name. Both cells stay
                // unset when there is no hit.
                MsmsHit peptide_hit = modPeptide.GetBestPeptideHit();
                if (peptide_hit != null)
                {
                    row["MS/MS Scan Number"] = peptide_hit.ScanNumber;
                    row["Raw file"] = mqpar.GetFileName(peptide_hit.RawFileIndex);
                }
                // Score and delta score come from the peptide's Andromeda values and are written
                // with 5-digit rounding.
                TableUtils.SetDouble(row, "Score", modPeptide.GetAndromedaScore(), 5);
                TableUtils.SetDouble(row, "Delta score", modPeptide.GetAndromedaDelta(), 5);

                // The all-files ratios come first, then a pass per experiment. The same
                // null-then-experiments order is used for reporters and intensities, matching the
                // column blocks from CreateColumns.
                FillRatios(modPeptide, combinedData, row, mqpar, null);
                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp1 in exps)
                    {
                        string exp = exp1;
                        FillRatios(modPeptide, combinedData, row, mqpar, exp);
                    }
                }

                FillReporters(modPeptide, combinedData, mqpar, row, null);
                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp1 in exps)
                    {
                        string exp = exp1;
                        FillReporters(modPeptide, combinedData, mqpar, row, exp);
                    }
                }

                FillIntensities(modPeptide, combinedData, row, mqpar, null);
                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp1 in exps)
                    {
                        string exp = exp1;
                        FillIntensities(modPeptide, combinedData, row, mqpar, exp);
                    }
                }

                // Decoy and contaminant cells are set to "+" only when the flag is true and are
                // left empty otherwise.
                if (peptide.Reverse)
                    row["Reverse"] = "+";
                if (peptide.Contaminant)
                    row["Contaminant"] = "+";

                table.AddRow(row);
            }
        }

        /// <summary>
        /// Does nothing when the reporter multiplicity for this experiment is negative, matching
        /// AddReporterColumns. Otherwise it fills the all-files or the per-experiment reporter
        /// cells.
        /// </summary>
        private static void FillReporters(ModificationSpecificPeptide group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, string exp)
        {
            int mult = TableUtils.GetReporterMultiplicity(mqpar, exp);
            if (mult < 0)
                return;

            if (exp == null)
                FillReporterRatios(mult, group, cdata, mqpar, row);
            else
                FillReporterRatios(mult, group, cdata, mqpar, row, exp);
        }


        /// <summary>
        /// Gets corrected intensities, uncorrected intensities and counts for each reporter channel
        /// across all files. The loop reads indices 0 to mult-1 of each array, so every array needs
        /// at least mult entries.
        /// </summary>
        private static void FillReporterRatios(int mult, ModificationSpecificPeptide peptide, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row)
        {
            double[] intens, intensNonCorrected;
            int[] counts;
            peptide.GetReporterIntensities(mult, cdata, out intens, out intensNonCorrected, out counts, mqpar);
            for (int i = 0; i < mult; i++)
            {
                TableUtils.SetDouble(row, "Reporter intensity " + i, intens[i], 5);
                TableUtils.SetDouble(row, "Reporter intensity not corrected " + i, intensNonCorrected[i], 5);
                row["Reporter intensity count " + i] = counts[i];
            }
        }

        /// <summary>
        /// Same as the all-files version, but limited to the raw files of one experiment through
        /// GetFileIndices. Cell names carry the experiment suffix.
        /// </summary>
        private static void FillReporterRatios(int mult, ModificationSpecificPeptide peptide, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, string exp)
        {
            HashSet<int> indices = mqpar.GetFileIndices(exp);
            double[] intens, intensNonCorrected;
            int[] counts;
            peptide.GetReporterIntensities(mult, indices, cdata, out intens, out intensNonCorrected, out counts, mqpar);
            for (int i = 0; i < mult; i++)
            {
                TableUtils.SetDouble(row, "Reporter intensity " + i + " " + exp, intens[i], 5);
                TableUtils.SetDouble(row, "Reporter intensity not corrected " + i + " " + exp, intensNonCorrected[i], 5);
                row["Reporter intensity count " + i + " " + exp] = counts[i];
            }
        }


        /// <summary>
        /// The total is the sum of the three channel intensities from this experiment's files. For
        /// example, L=100, M=50 and H=25 give an "Intensity x" of 175. The file set is looked up
        /// again for each getter call.
        /// </summary>
        private static void FillTripletIntensities(ModificationSpecificPeptide modPeptide, CombinedData combinedData, DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            TableUtils.SetDouble(row, "Intensity " + exp, modPeptide.GetIntensity0(combinedData, mqpar.GetFileIndices(exp)) + modPeptide.GetIntensity1(combinedData, mqpar.GetFileIndices(exp)) + modPeptide.GetIntensity2(combinedData, mqpar.GetFileIndices(exp)), 5);
            TableUtils.SetDouble(row, "Intensity L " + exp, modPeptide.GetIntensity0(combinedData, mqpar.GetFileIndices(exp)), 5);
            TableUtils.SetDouble(row, "Intensity M " + exp, modPeptide.GetIntensity1(combinedData, mqpar.GetFileIndices(exp)), 5);
            TableUtils.SetDouble(row, "Intensity H " + exp, modPeptide.GetIntensity2(combinedData, mqpar.GetFileIndices(exp)), 5);
        }

        /// <summary>
        /// The doublet total is channel 0 plus channel 1 (light plus heavy), limited to this
        /// experiment's files.
        /// </summary>
        private static void FillDoubletIntensities(ModificationSpecificPeptide modPeptide, CombinedData combinedData, DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            TableUtils.SetDouble(row, "Intensity " + exp, modPeptide.GetIntensity0(combinedData, mqpar.GetFileIndices(exp)) + modPeptide.GetIntensity1(combinedData, mqpar.GetFileIndices(exp)), 5);
            TableUtils.SetDouble(row, "Intensity L " + exp, modPeptide.GetIntensity0(combinedData, mqpar.GetFileIndices(exp)), 5);
            TableUtils.SetDouble(row, "Intensity H " + exp, modPeptide.GetIntensity1(combinedData, mqpar.GetFileIndices(exp)), 5);
        }

        /// <summary>
        /// A single channel, so the total intensity is channel 0 on its own, limited to this
        /// experiment's files.
        /// </summary>
        private static void FillSingletIntensities(ModificationSpecificPeptide modPeptide, CombinedData combinedData, DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            TableUtils.SetDouble(row, "Intensity " + exp, modPeptide.GetIntensity0(combinedData, mqpar.GetFileIndices(exp)), 5);
        }

        /// <summary>
        /// All-files triplet: channels 0, 1 and 2 fill L, M and H, and the total is their sum.
        /// </summary>
        private static void FillTripletIntensities(ModificationSpecificPeptide modPeptide, CombinedData combinedData, DataRow2 row)
        {
            TableUtils.SetDouble(row, "Intensity L", modPeptide.GetIntensity0(combinedData), 5);
            TableUtils.SetDouble(row, "Intensity M", modPeptide.GetIntensity1(combinedData), 5);
            TableUtils.SetDouble(row, "Intensity H", modPeptide.GetIntensity2(combinedData), 5);
            TableUtils.SetDouble(row, "Intensity", modPeptide.GetIntensity0(combinedData) + modPeptide.GetIntensity1(combinedData) + modPeptide.GetIntensity2(combinedData), 5);
        }

        /// <summary>
        /// All-files doublet: channel 1 fills the H column, since there is no medium channel.
        /// </summary>
        private static void FillDoubletIntensities(ModificationSpecificPeptide modPeptide, CombinedData combinedData, DataRow2 row)
        {
            TableUtils.SetDouble(row, "Intensity L", modPeptide.GetIntensity0(combinedData), 5);
            TableUtils.SetDouble(row, "Intensity H", modPeptide.GetIntensity1(combinedData), 5);
            TableUtils.SetDouble(row, "Intensity", modPeptide.GetIntensity0(combinedData) + modPeptide.GetIntensity1(combinedData), 5);
        }

        /// <summary>
        /// All-files singlet: the total intensity is channel 0.
        /// </summary>
        private static void FillSingletIntensities(ModificationSpecificPeptide modPeptide, CombinedData combinedData, DataRow2 row)
        {
            TableUtils.SetDouble(row, "Intensity", modPeptide.GetIntensity0(combinedData), 5);
        }

        /// <summary>
        /// Each GetRatio call takes a numerator and a denominator channel: (1,0) fills M/L, (2,0)
        /// fills H/L and (2,1) fills H/M. The call returns the raw ratio, the normalized ratio, the
        /// variability and the count, all limited to this experiment's files. When advanced ratios
        /// are on, the estimation kind goes into the type cell as text.
        /// </summary>
        private static void FillTripletRatios(ModificationSpecificPeptide modPeptide, CombinedData combinedData, DataRow2 row, string exp, MaxQuantParams mqpar)
        {
            double ratio_mean, ratio, ratio_mean_dev;
            int ratio_nr;
            RatioEstimation est;

            modPeptide.GetRatio(combinedData, out ratio, out ratio_mean, out ratio_nr, out ratio_mean_dev, mqpar.GetFileIndices(exp), 1, 0, mqpar, out est);
            TableUtils.SetDouble(row, "Ratio M/L " + exp, ratio, 5);
            TableUtils.SetDouble(row, "Ratio M/L normalized " + exp, ratio_mean, 5);
            TableUtils.SetDouble(row, "Ratio M/L variability [%] " + exp, ratio_mean_dev, 5);
            row["Ratio M/L count " + exp] = ratio_nr;
            if (mqpar.advancedRatios)
                row["Ratio M/L type " + exp] = ProteinGroupTable.RatioEstimationToString(est);

            modPeptide.GetRatio(combinedData, out ratio, out ratio_mean, out ratio_nr, out ratio_mean_dev, mqpar.GetFileIndices(exp), 2, 0, mqpar, out est);
            TableUtils.SetDouble(row, "Ratio H/L " + exp, ratio, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized " + exp, ratio_mean, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, ratio_mean_dev, 5);
            row["Ratio H/L count " + exp] = ratio_nr;
            if (mqpar.advancedRatios)
                row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(est);

            modPeptide.GetRatio(combinedData, out ratio, out ratio_mean, out ratio_nr, out ratio_mean_dev, mqpar.GetFileIndices(exp), 2, 1, mqpar, out est);
            TableUtils.SetDouble(row, "Ratio H/M " + exp, ratio, 5);
            TableUtils.SetDouble(row, "Ratio H/M normalized " + exp, ratio_mean, 5);
            TableUtils.SetDouble(row, "Ratio H/M variability [%] " + exp, ratio_mean_dev, 5);
            row["Ratio H/M count " + exp] = ratio_nr;
            if (mqpar.advancedRatios)
                row["Ratio H/M type " + exp] = ProteinGroupTable.RatioEstimationToString(est);
        }

        /// <summary>
        /// In a doublet, channel 1 is heavy, so the pair (1,0) fills the H/L columns here, while
        /// the same pair means M/L in the triplet.
        /// </summary>
        private static void FillDoubletRatios(ModificationSpecificPeptide modPeptide, CombinedData combinedData, DataRow2 row, string exp, MaxQuantParams mqpar)
        {
            double ratio_mean, ratio, ratio_mean_dev;
            int ratio_nr;
            RatioEstimation est;

            modPeptide.GetRatio(combinedData, out ratio, out ratio_mean, out ratio_nr, out ratio_mean_dev, mqpar.GetFileIndices(exp), 1, 0, mqpar, out est);
            TableUtils.SetDouble(row, "Ratio H/L " + exp, ratio, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized " + exp, ratio_mean, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, ratio_mean_dev, 5);
            row["Ratio H/L count " + exp] = ratio_nr;
            if (mqpar.advancedRatios)
                row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(est);
        }

        /// <summary>
        /// All-files triplet ratios use the GetRatio overload with no file-index set. The channel
        /// pairs are the same as in the per-experiment version.
        /// </summary>
        private static void FillTripletRatios(ModificationSpecificPeptide modPeptide, CombinedData combinedData, DataRow2 row, MaxQuantParams mqpar)
        {
            double ratio_mean, ratio, ratio_mean_dev;
            int ratio_nr;
            RatioEstimation est;

            modPeptide.GetRatio(combinedData, out ratio, out ratio_mean, out ratio_nr, out ratio_mean_dev, 1, 0, mqpar, out est);
            TableUtils.SetDouble(row, "Ratio M/L", ratio, 5);
            TableUtils.SetDouble(row, "Ratio M/L normalized", ratio_mean, 5);
            TableUtils.SetDouble(row, "Ratio M/L variability [%]", ratio_mean_dev, 5);
            row["Ratio M/L count"] = ratio_nr;
            if (mqpar.advancedRatios)
                row["Ratio M/L type"] = ProteinGroupTable.RatioEstimationToString(est);

            modPeptide.GetRatio(combinedData, out ratio, out ratio_mean, out ratio_nr, out ratio_mean_dev, 2, 0, mqpar, out est);       
            TableUtils.SetDouble(row, "Ratio H/L", ratio, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized", ratio_mean, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%]", ratio_mean_dev, 5);
            row["Ratio H/L count"] = ratio_nr;
            if (mqpar.advancedRatios)
                row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(est);

            modPeptide.GetRatio(combinedData, out ratio, out ratio_mean, out ratio_nr, out ratio_mean_dev, 2, 1, mqpar, out est);
            TableUtils.SetDouble(row, "Ratio H/M", ratio, 5);
            TableUtils.SetDouble(row, "Ratio H/M normalized", ratio_mean, 5);
            TableUtils.SetDouble(row, "Ratio H/M variability [%]", ratio_mean_dev, 5);
            row["Ratio H/M count"] = ratio_nr;
            if (mqpar.advancedRatios)
                row["Ratio H/M type"] = ProteinGroupTable.RatioEstimationToString(est);
        }

        /// <summary>
        /// All-files doublet ratio: channel pair (1,0) fills the H/L columns, and the type cell is
        /// written only with advanced ratios.
        /// </summary>
        private static void FillDoubletRatios(ModificationSpecificPeptide modPeptide, CombinedData combinedData, DataRow2 row, MaxQuantParams mqpar)
        {
            double ratio_mean, ratio, ratio_mean_dev;
            int ratio_nr;
            RatioEstimation est;

            modPeptide.GetRatio(combinedData, out ratio, out ratio_mean, out ratio_nr, out ratio_mean_dev, 1, 0, mqpar, out est);
            TableUtils.SetDouble(row, "Ratio H/L", ratio, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized", ratio_mean, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%]", ratio_mean_dev, 5);
            row["Ratio H/L count"] = ratio_nr;
            if (mqpar.advancedRatios)
                row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(est);
        }
    }
}
