/*
 * Builds the peptides results table from the combined search data. CreateColumns lays out the
 * column schema from the data and the parameters. Fill then walks the peptides in index order and
 * writes each value into a row by column name. Both halves test the same conditions: enzyme set
 * count, gene and protein names, fractions, experiments, label and reporter multiplicity, and the
 * modification list. Ratio, reporter and intensity groups go through small dispatchers that pick a
 * singlet, doublet or triplet helper from the multiplicity, where a null experiment means all
 * files and a string means that experiment's files. An instance serves rows lazily through
 * GetRowData from the CombinedData it holds.
 */
using System;
using System.Collections.Generic;
using BasicLib.Data;
using BasicLib.Forms.Table;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Evidence;
using MsLib.Data;
using MsLib.Mol;
using Utils.Util;

namespace MaxQuant2.Table
{
    /// <summary>
    /// Peptides results table: CreateColumns defines the columns and Fill writes one row per
    /// peptide, with row i taken from peptide i of the combined data.
    /// </summary>
    public class PeptideTable : VirtualDataTable
    {

        /// <summary>
        /// The only state an instance keeps. Every GetRowData call reads from it, while the row
        /// count was fixed once in the constructor.
        /// </summary>
        private readonly CombinedData combinedData;

        /// <summary>
        /// The row count is fixed from PeptideCount when the table is built, and rows are served
        /// lazily from the combined data.
        /// </summary>
        public PeptideTable(CombinedData combinedData):
            base("Peptides", "", combinedData.PeptideCount)
        {
            // The base call reads combinedData.PeptideCount before this assignment runs, so a null
            // argument already fails in the base initializer.
            this.combinedData = combinedData;
        }

        /// <summary>
        /// The row index is passed straight through with no check in this method.
        /// </summary>
        public override object[] GetRowData(int row)
        {
            // Row content comes from CombinedData, not from Fill, so both must produce the same
            // column layout.
            return combinedData.GetPeptideTableRow(row);
        }

        /// <summary>
        /// Adds the columns in display order. Several groups depend on the data (more than one
        /// enzyme, gene or protein names present, fractions, experiments, label multiplicity,
        /// reporter multiplicity, modifications), and Fill must apply the same conditions when it
        /// writes the row.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData combinedData, MaxQuantParams mqpar)
        {
            // Fetched once and used at the end for the "site IDs" columns. Fill calls the same
            // method and indexes the result by position, so both sides see the list in the same
            // order.
            var mods = combinedData.GetInternalModifications();
            // Read once up front, so both name columns below depend on a single reading of each
            // flag for the whole call. Fill reads the same two flags before deciding whether to
            // write those keys.
            bool hasProteinNames = combinedData.HasProteinNames;
            bool hasGeneNames = combinedData.HasGeneNames;

            // Sets the description shown for the table as a whole, separate from the per-column
            // descriptions passed to AddColumn.
            table.Description =
                "The peptides table contains information on the identified peptides in the processed raw-files.";
            // The seven sequence and flanking-residue columns come first and do not depend on the
            // data. Fill fills the flanking pair only when the first protein group has a forward
            // protein sequence.
            table.AddColumn("Sequence", 200, ColumnType.String,
                "The amino acid sequence of the identified peptide.", Visibility.Shown);
            table.AddColumn("Amino acid before", 45, ColumnType.String,
                "The amino acid in the protein sequence before the peptide.", Visibility.Shown);
            table.AddColumn("First amino acid", 45, ColumnType.String,
                "The amino acid in the first position of the peptide sequence.", Visibility.Shown);
            table.AddColumn("Second amino acid", 45, ColumnType.String,
                "The amino acid in the first position of the peptide sequence.", Visibility.Shown);
            table.AddColumn("Second last amino acid", 45, ColumnType.String,
                "The amino acid in the last position of the peptide sequence.", Visibility.Shown);
            table.AddColumn("Last amino acid", 45, ColumnType.String,
                "The amino acid in the last position of the peptide sequence.", Visibility.Shown);
            table.AddColumn("Amino acid after", 45, ColumnType.String,
                "The amino acid in the protein sequence after the peptide.", Visibility.Shown);
            // Adds one count column per letter in AminoAcid.SingleLetterAas, in that collection's
            // order. Fill loops over the same collection, so the set of count keys matches.
            foreach (char aa in AminoAcid.SingleLetterAas)
            {
                // char + string yields a string, so the letter 'K' gives the column name "K
                // Count". This description is wrapped in a ColumnDescription instead of being
                // passed as a plain string.
                table.AddColumn(aa + " Count", 45, ColumnType.Integer,
                    new ColumnDescription("The number of instances of the '" + aa + "' amino acid contained within the sequence."), Visibility.Shown);
            }
            // Fill writes sequence.Length here, so the value counts residues of the plain sequence
            // string.
            table.AddColumn("Length", 45, ColumnType.Integer,
                "The length of the sequence stored in the column \"Sequence\".", Visibility.Shown);
            // With several enzyme sets, each gets its own column named after its comma-joined
            // enzymes. With one or none, a single plain column is used.
            if (combinedData.AllEnzymes.Length > 1)
            {
                // Each entry is an enzyme set, and its Array holds the enzyme names that are
                // joined into the column title.
                foreach (var enzymes in combinedData.AllEnzymes)
                {
                    // For example, a set holding enzymes a and b gives "a,b" and the column
                    // "Missed cleavages (a,b)". Fill rebuilds the same string to address it.
                    string enzymeNames = StringUtils.Concat(",", enzymes.Array);
                    table.AddColumn("Missed cleavages (" + enzymeNames + ")", 45, ColumnType.Integer,
                        "Number of missed enzymatic cleavages.", Visibility.Shown);
                }
            }
            else
            {
                // Added even when AllEnzymes is empty. In that case neither enzyme branch in Fill
                // writes, so the column stays blank for every row.
                table.AddColumn("Missed cleavages", 45, ColumnType.Integer,
                    "Number of missed enzymatic cleavages.", Visibility.Shown);
            }
            // Typed Double. Fill rounds the mass to 8 significant digits before storing it.
            table.AddColumn("Mass", 70, ColumnType.Double,
                "Monoisotopic mass of the peptide.", Visibility.Shown);
            // Fill stores a ';'-joined list from GetProteinIds here.
            table.AddColumn("Proteins", 100, ColumnType.String,
                "Identifiers of proteins this peptide is associated with.", Visibility.Shown);
            // Fill stores the first protein ID of the peptide's razor protein group here.
            table.AddColumn("Leading razor protein", 100, ColumnType.String,
                "Identifiers of the best scoring protein this peptide is associated with.", Visibility.Shown);
            // Gene names is added before Protein names. The order of the writes in Fill does not
            // matter, because rows are addressed by name.
            if (hasGeneNames)
            {
                table.AddColumn("Gene names", 80, ColumnType.String,
                    "Names of genes this peptide is associated with.", Visibility.Shown);
            }
            // Present only when HasProteinNames is true. Fill checks the same flag before writing
            // the key.
            if (hasProteinNames)
            {
                table.AddColumn("Protein names", 80, ColumnType.String,
                    "Names of proteins this peptide is associated with.", Visibility.Shown);
            }
            // Both uniqueness columns are Flag typed. The values Fill stores come from the
            // peptide's UniqueGroup and UniqueProtein properties.
            table.AddColumn("Unique (Groups)", 45, ColumnType.Flag,
                "When marked with '+', this particular peptide is unique to a single protein group in the proteinGroups file.", Visibility.Shown);
            table.AddColumn("Unique (Proteins)", 45, ColumnType.Flag,
                "When marked with '+', this particular peptide is unique to a single protein sequence in the fasta file(s).", Visibility.Shown);
            // A String column, because Fill joins the observed charges with ',' instead of storing
            // a number.
            table.AddColumn("Charges", 70, ColumnType.String,
                "All charge states that have been observed.", Visibility.Shown);
            // PEP uses Double1 while Score uses Double. Fill rounds PEP to 5 significant digits
            // and sends Score through TableUtils.SetDouble with 5.
            table.AddColumn("PEP", 70, ColumnType.Double1,
                "Posterior Error Probability of the identification. This value essentially " +
                "operates as a p-value, where smaller is better.", Visibility.Shown);
            table.AddColumn("Score", 70, ColumnType.Double,
                "Andromeda score for the best associated MS/MS spectrum.", Visibility.Shown);

            // The "Slice n" columns are made for every configured fraction value, even ones that
            // no peptide hits.
            if (mqpar.HasFractions)
            {
                // Both summary columns are Double with empty descriptions. Fill writes them
                // through SetDouble with 3 digits, or NaN when no evidence has a fraction.
                table.AddColumn("Slice Average", 60, ColumnType.Double, "", Visibility.Shown);
                table.AddColumn("Slice Std. Dev.", 60, ColumnType.Double, "", Visibility.Shown);
                // The order of AllFractionValues fixes the column order. For example, the fraction
                // values 1, 2 and 3 give "Slice 1", "Slice 2" and "Slice 3".
                foreach (var fraction in mqpar.AllFractionValues)
                {
                    table.AddColumn("Slice " + fraction, 35, ColumnType.Integer, "", Visibility.Shown);
                }
            }

            // One column is made for each parameter name and experiment value pair. Fill writes to
            // "<name> <value>", so the values returned by GetValue must lie within
            // AllExperimentValues.
            string[] names = mqpar.GetColumnNames();
            // The nested loops give one Integer column per name and value pair, in name-major
            // order. For example, 2 names and 3 experiment values make 6 columns: all 3 values for
            // the first name, then all 3 for the second.
            foreach (var name in names)
            {
                // The same AllExperimentValues array is read for every name, so every name gets
                // the same set of value suffixes.
                var values = mqpar.AllExperimentValues;
                foreach (var value in values)
                {
                    table.AddColumn(name + " " + value, 35, ColumnType.Integer, "", Visibility.Shown);
                }
            }

            // The null call adds the columns summed over all files. The per-experiment pass then
            // adds suffixed copies, whose names end in " <exp>".
            AddRatioColumns(mqpar, table, null);
            // Each quantitative group is added for all files first. Then, only when HasExperiments
            // holds, one suffixed copy is added per experiment in AllExperimentValues order. The
            // result is the blocks ratio, reporter, intensity, each unsuffixed then suffixed.
            if (mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                foreach (string exp in exps)
                {
                    AddRatioColumns(mqpar, table, exp);
                }
            }

            // Reporter columns follow the same null-then-per-experiment sequence. A negative
            // reporter multiplicity for a given pass makes that call add nothing.
            AddReporterColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                foreach (string exp in exps)
                {
                    AddReporterColumns(mqpar, table, exp);
                }
            }

            // Intensity columns close the quantitative block. A multiplicity outside 1 to 3 for a
            // pass adds no columns.
            AddIntensityColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                foreach (string exp in exps)
                {
                    AddIntensityColumns(mqpar, table, exp);
                }
            }
            // Fill writes "+" to Reverse and Contaminant only when the peptide's flag is true.
            // Otherwise the cell stays empty.
            table.AddColumn("Reverse", 50, ColumnType.Flag,
                            "When marked with '+', this particular peptide was found to be part of a protein derived from the reversed part of the decoy database. These should be removed for further data analysis.", Visibility.Shown);
            table.AddColumn("Contaminant", 50, ColumnType.Flag,
                            "When marked with '+', this particular peptide was found to be part of a commonly occurring contaminant. These should be removed for further data analysis.", Visibility.Shown);
            // Fill writes the loop index i, the peptide's position in CombinedData, into this
            // column.
            table.AddColumn("id", 45, ColumnType.Integer,
                            new ColumnDescription("A unique (consecutive) identifier for each row in the peptides table, which is used to cross-link the information in this table with the information stored in the other tables."), Visibility.Shown);
            // The ';' given to ColumnDescription is the same separator Fill passes to
            // StringUtils.Concat when joining these ID lists.
            table.AddColumn("Protein group IDs", 45, ColumnType.String,
                            new ColumnDescription(";", null, "The identifiers of the protein groups this peptide was linked to, referenced against the proteinGroups table."), Visibility.Shown);
            table.AddColumn("Mod. peptide IDs", 45, ColumnType.String,
                new ColumnDescription(";", null, "Identifier(s) for peptide sequence(s), associated with the peptide, referenced against the corresponding modified peptides table."), Visibility.Shown);
            table.AddColumn("Evidence IDs", 45, ColumnType.String,
                            new ColumnDescription(";", null, "Identifier(s) for analyzed peptide evidence associated with the protein group referenced against the evidences table."), Visibility.Shown);
            table.AddColumn("MS/MS IDs", 45, ColumnType.String,
                new ColumnDescription(";", null, "The identifiers of the MS/MS scans identifying this peptide, referenced against the msms table."), Visibility.Shown);
            // Fill leaves this blank when GetBestPeptideHit returns null, and otherwise stores the
            // hit's Id.
            table.AddColumn("Best MS/MS", 45, ColumnType.Integer,
                new ColumnDescription("The identifier of the best (in terms of quality) MS/MS scan identifying this peptide, referenced against the msms table."), Visibility.Shown);
            // The order of the modifications here matches the index j that Fill uses for
            // GetSiteIds, since both come from GetInternalModifications.
            foreach (string mod in mods)
            {
                // For example, a modification named m gives the column "m site IDs". Fill
                // addresses it as mods[j] + " site IDs".
                table.AddColumn(mod + " site IDs", 45, ColumnType.String,
                    new ColumnDescription(";", null, "Identifier(s) for site(s) associated with the protein group, which show(s) evidence of the modification, referenced against the appropriate modification site file."), Visibility.Shown);
            }
        }

        /// <summary>
        /// A negative reporter multiplicity means no reporter columns at all for this experiment
        /// (null means all files).
        /// </summary>
        private static void AddReporterColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            // The multiplicity comes from TableUtils for one experiment, or for all files when exp
            // is null.
            int mult = TableUtils.GetReporterMultiplicity(mqpar, exp);
            if (mult < 0) { return; }
            // The overload is chosen explicitly. The BasicParams version builds the unsuffixed
            // columns, and the string version builds the copies suffixed with " <exp>".
            if (exp == null)
            {
                AddReporterColumns(mult, table, mqpar);
            }
            else
            {
                AddReporterColumns(mult, table, exp);
            }
        }

        /// <summary>
        /// The corrected column is typed Parameter only when there are no experiments. Otherwise
        /// the per-experiment columns carry that type.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table, BasicParams mqpar)
        {
            // hasExps changes only the type of the corrected intensity column. The not-corrected
            // and count columns are Double1 and Integer in both cases.
            bool hasExps = mqpar.HasExperiments;
            // Three columns per channel, interleaved by channel. For example, mult 2 gives
            // intensity 0, not corrected 0 and count 0, then the same three for channel 1. A mult
            // of 0 adds nothing.
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity " + i, 70, hasExps ? ColumnType.Double1 : ColumnType.Parameter, "", Visibility.Shown);
                table.AddColumn("Reporter intensity not corrected " + i, 70, ColumnType.Double1, "", Visibility.Shown);
                table.AddColumn("Reporter intensity count " + i, 70, ColumnType.Integer, "", Visibility.Shown);
            }
        }

        /// <summary>
        /// The per-experiment copy. Here the corrected intensity column is Parameter typed whatever
        /// the experiment setting.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table, string exp)
        {
            for (int i = 0; i < mult; i++)
            {
                // For example, channel 0 of an experiment named e gives "Reporter intensity 0 e",
                // the same key the per-experiment FillReporterRatios builds.
                table.AddColumn("Reporter intensity " + i + " " + exp, 70, ColumnType.Parameter, "", Visibility.Shown);
                table.AddColumn("Reporter intensity not corrected " + i + " " + exp, 70, ColumnType.Double1, "", Visibility.Shown);
                table.AddColumn("Reporter intensity count " + i + " " + exp, 70, ColumnType.Integer, "", Visibility.Shown);
            }
        }

        /// <summary>
        /// Only multiplicities 1 to 3 add intensity columns. Any other value adds none, and
        /// FillIntensities likewise writes none.
        /// </summary>
        private static void AddIntensityColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            // The switch has no default branch, so a multiplicity of 0 or above 3 falls through
            // and adds no intensity columns.
            switch (TableUtils.GetMultiplicity(mqpar, exp))
            {
                case 1:
                    // exp == null marks the all-files pass and selects the unsuffixed overload.
                    // Any string selects the suffixed one.
                    if (exp == null)
                    {
                        AddSingletIntensityColumns(table);
                    }
                    else
                    {
                        AddSingletIntensityColumns(table, exp);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        AddDoubletIntensityColumns(table);
                    }
                    else
                    {
                        AddDoubletIntensityColumns(table, exp);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        AddTripletIntensityColumns(table);
                    }
                    else
                    {
                        AddTripletIntensityColumns(table, exp);
                    }
                    break;
            }
        }

        /// <summary>
        /// Per-experiment triplet block: total, then L, M and H, all Double1, with names ending in
        /// " &lt;exp&gt;".
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double1,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated " +
                "with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the " +
                "isotopic patterns in the label cluster.", Visibility.Shown);
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Double1,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.", Visibility.Shown);
            table.AddColumn("Intensity M " + exp, 70, ColumnType.Double1,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the medium label partner.", Visibility.Shown);
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Double1,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.", Visibility.Shown);
        }

        /// <summary>
        /// Unsuffixed triplet block for all files. Its four columns are Double1, with no Parameter
        /// typing.
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double1,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated " +
                "with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the " +
                "isotopic patterns in the label cluster.", Visibility.Shown);
            table.AddColumn("Intensity L", 70, ColumnType.Double1,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.", Visibility.Shown);
            table.AddColumn("Intensity M", 70, ColumnType.Double1,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the medium label partner.", Visibility.Shown);
            table.AddColumn("Intensity H", 70, ColumnType.Double1,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.", Visibility.Shown);
        }

        /// <summary>
        /// Per-experiment doublet block: total plus L and H, with no M column.
        /// FillDoubletIntensities maps label 1 to H.
        /// </summary>
        private static void AddDoubletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double1,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated " +
                "with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the " +
                "isotopic patterns in the label cluster.", Visibility.Shown);
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Double1,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.", Visibility.Shown);
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Double1,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.", Visibility.Shown);
        }

        /// <summary>
        /// Unsuffixed doublet block for all files. The three columns match the keys in the
        /// all-files FillDoubletIntensities.
        /// </summary>
        private static void AddDoubletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double1,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated " +
                "with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the " +
                "isotopic patterns in the label cluster.", Visibility.Shown);
            table.AddColumn("Intensity L", 70, ColumnType.Double1,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.", Visibility.Shown);
            table.AddColumn("Intensity H", 70, ColumnType.Double1,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.", Visibility.Shown);
        }

        /// <summary>
        /// The per-experiment singlet total is Parameter typed, while the all-files singlet total
        /// is Double1.
        /// </summary>
        private static void AddSingletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Parameter,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated " +
                "with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the " +
                "isotopic patterns in the label cluster.", Visibility.Shown);
        }

        /// <summary>
        /// Unsuffixed singlet column. FillSingletIntensities fills it from label 0.
        /// </summary>
        private static void AddSingletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double1,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated " +
                "with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the " +
                "isotopic patterns in the label cluster.", Visibility.Shown);
        }

        /// <summary>
        /// Per-experiment triplet ratios in M/L, H/L, H/M order. Each pair gets a ratio, a
        /// Parameter-typed normalized ratio, a variability and a count, plus a type column with
        /// advancedRatios. That makes 12 columns, or 15 with the flag.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, string exp, MaxQuantParams mqpar)
        {
            table.AddColumn("Ratio M/L " + exp, 70, ColumnType.Double1,
                "The ratio between two medium and light label partners.", Visibility.Shown);
            table.AddColumn("Ratio M/L normalized " + exp, 70, ColumnType.Parameter,
                "The ratio between two medium and light label partners.", Visibility.Shown);
            table.AddColumn("Ratio M/L variability [%] " + exp, 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the " +
                "standard deviation of the naturally logarithmized ratios times 100.", Visibility.Shown);
            table.AddColumn("Ratio M/L count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides used for quantitation.", Visibility.Shown);
            // The type column exists only when advancedRatios is set. The per-experiment
            // FillTripletRatios tests the same flag before writing the key.
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio M/L type " + exp, 70, ColumnType.String,
                    "", Visibility.Shown);
            }
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double1,
                "The ratio between two heavy and light label partners.", Visibility.Shown);
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Parameter,
                "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.", Visibility.Shown);
            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the " +
                "standard deviation of the naturally logarithmized ratios times 100.", Visibility.Shown);
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides used for quantitation.", Visibility.Shown);
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.String,
                    "", Visibility.Shown);
            }
            table.AddColumn("Ratio H/M " + exp, 70, ColumnType.Double1,
                "The ratio between two heavy and medium label partners.", Visibility.Shown);
            table.AddColumn("Ratio H/M normalized " + exp, 70, ColumnType.Parameter,
                "Normalized ratio between two heavy and medium label partners. The median of the total ratio population was shifted to 1.", Visibility.Shown);
            table.AddColumn("Ratio H/M variability [%] " + exp, 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the " +
                "standard deviation of the naturally logarithmized ratios times 100.", Visibility.Shown);
            table.AddColumn("Ratio H/M count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides used for quantitation.", Visibility.Shown);
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/M type " + exp, 70, ColumnType.String,
                    "", Visibility.Shown);
            }
        }

        /// <summary>
        /// Per-experiment doublet ratios cover H/L only: 4 columns, or 5 with advancedRatios.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, string exp, MaxQuantParams mqpar)
        {
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double1,
                "The ratio between two heavy and light label partners.", Visibility.Shown);
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Parameter,
                "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.", Visibility.Shown);
            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the " +
                "standard deviation of the naturally logarithmized ratios times 100.", Visibility.Shown);
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides used for quantitation.", Visibility.Shown);
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.String,
                    "", Visibility.Shown);
            }
        }

        /// <summary>
        /// All-files triplet ratios. The normalized columns are Parameter typed only when there are
        /// no experiments, mirroring the reporter rule.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, MaxQuantParams mqpar)
        {
            // Read once and applied to all three normalized ratio columns below.
            bool hasExps = mqpar.HasExperiments;
            table.AddColumn("Ratio M/L", 70, ColumnType.Double1,
                "The ratio between two medium and light label partners.", Visibility.Shown);
            table.AddColumn("Ratio M/L normalized", 70, hasExps ? ColumnType.Double1 : ColumnType.Parameter,
                "Normalized ratio between two heavy and light label partners. The median of the total ratio population was shifted to 1.", Visibility.Shown);
            table.AddColumn("Ratio M/L variability [%]", 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the " +
                "standard deviation of the naturally logarithmized ratios times 100.", Visibility.Shown);
            table.AddColumn("Ratio M/L count", 50, ColumnType.Integer,
                "Number of redundant peptides used for quantitation.", Visibility.Shown);
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio M/L type", 70, ColumnType.String,
                    "", Visibility.Shown);
            }
            table.AddColumn("Ratio H/L", 70, ColumnType.Double1,
                "The ratio between two heavy and light label partners.", Visibility.Shown);
            table.AddColumn("Ratio H/L normalized", 70, hasExps ? ColumnType.Double1 : ColumnType.Parameter,
                "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.", Visibility.Shown);
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the " +
                "standard deviation of the naturally logarithmized ratios times 100.", Visibility.Shown);
            table.AddColumn("Ratio H/L count", 50, ColumnType.Integer,
                "Number of redundant peptides used for quantitation.", Visibility.Shown);
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type", 70, ColumnType.String,
                    "", Visibility.Shown);
            }
            table.AddColumn("Ratio H/M", 70, ColumnType.Double1,
                "The ratio between two heavy and medium label partners.", Visibility.Shown);
            table.AddColumn("Ratio H/M normalized", 70, hasExps ? ColumnType.Double1 : ColumnType.Parameter,
                "Normalized ratio between two heavy and medium label partners. The median of the total ratio population was shifted to 1.", Visibility.Shown);
            table.AddColumn("Ratio H/M variability [%]", 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the " +
                "standard deviation of the naturally logarithmized ratios times 100.", Visibility.Shown);
            table.AddColumn("Ratio H/M count", 50, ColumnType.Integer,
                "Number of redundant peptides used for quantitation.", Visibility.Shown);
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/M type", 70, ColumnType.String, "", Visibility.Shown);
            }
        }

        /// <summary>
        /// All-files doublet ratios: H/L only, with the same normalized-column typing rule as the
        /// triplet version.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, MaxQuantParams mqpar)
        {
            bool hasExps = mqpar.HasExperiments;
            table.AddColumn("Ratio H/L", 70, ColumnType.Double1,
                "The ratio between two heavy and light label partners.", Visibility.Shown);
            table.AddColumn("Ratio H/L normalized", 70, hasExps ? ColumnType.Double1 : ColumnType.Parameter,
                "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.", Visibility.Shown);
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the " +
                "standard deviation of the naturally logarithmized ratios times 100.", Visibility.Shown);
            table.AddColumn("Ratio H/L count", 50, ColumnType.Integer,
                "Number of redundant peptides used for quantitation.", Visibility.Shown);
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type", 70, ColumnType.String, "", Visibility.Shown);
            }
        }

        /// <summary>
        /// Fills one row per peptide in index order, so the "id" column equals the peptide's
        /// position in the combined data. Every key written here must match a column added by
        /// CreateColumns, under the same conditions, or the row lookup by name has no column to
        /// hit.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData combinedData,
            ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            // Clear runs before the first NewRow, so this call's rows are added to a cleared
            // table.
            table.Clear();
            // These reads match the ones in CreateColumns. If the two disagreed, the name writes
            // below would address columns that were never added.
            bool hasProteinNames = combinedData.HasProteinNames;
            bool hasGeneNames = combinedData.HasGeneNames;
            string[] mods = combinedData.GetInternalModifications();
            // The loop index is the peptide index in CombinedData, the value of the "id" column
            // and the row order all at once.
            for (int i = 0; i < combinedData.PeptideCount; i++)
            {
                // A new row for each peptide. Columns this iteration does not write stay empty.
                DataRow2 row = table.NewRow();
                IdentifiedPeptide peptide = combinedData.GetPeptideAt(i);
                // bestHit may be null, and only the "Best MS/MS" column depends on it.
                MsmsHit bestHit = peptide.GetBestPeptideHit();
                // The group IDs go into "Protein group IDs", and the first one selects pgroup for
                // the flanking residue lookup.
                int[] proteinGroupIds = peptide.GetProteinGroupIds(combinedData);
                // Only the first protein group is used to look up the flanking residues, so the
                // peptide must belong to at least one group or this index fails.
                ProteinGroup pgroup = combinedData.GetProteinGroupAt(proteinGroupIds[0]);
                row["id"] = i;
                // For example, groups 3 and 7 give "3;7".
                row["Protein group IDs"] = StringUtils.Concat(";", proteinGroupIds);
                row["Mod. peptide IDs"] = StringUtils.Concat(";", peptide.ModifiedPeptideIds);
                row["Evidence IDs"] = StringUtils.Concat(";", peptide.EvidenceIDs);
                row["MS/MS IDs"] = StringUtils.Concat(";", peptide.MsmsIDs);
                if (bestHit != null)
                {
                    row["Best MS/MS"] = bestHit.Id;
                }
                // j indexes mods and is also passed to GetSiteIds, so the j-th site list lands in
                // the column of the j-th modification.
                for (int j = 0; j < mods.Length; j++)
                {
                    row[mods[j] + " site IDs"] = StringUtils.Concat(";", peptide.GetSiteIds(j, combinedData));
                }
                // The sequence drives the flanking lookup, the position columns, the letter counts
                // and Length below.
                string sequence = peptide.Sequence;
                // The flanking residues come only from the first forward protein of that group.
                // With no such sequence, "Amino acid before" and "Amino acid after" stay unset.
                string proteinSequence = pgroup.GetFirstForwardProteinSequence(proteinSet);
                if (proteinSequence != null)
                {
                    // If the peptide is not found in that protein, IndexOf gives -1. "Before" then
                    // becomes "-", and "after" reads the residue at sequence.Length - 1 of the
                    // protein.
                    int index = proteinSequence.IndexOf(sequence, StringComparison.InvariantCulture);
                    // A peptide at the protein start (index 0) has no preceding residue and gets
                    // "-". For example, index 0 gives "-", and index 5 gives the residue at
                    // position 4.
                    row["Amino acid before"] = index > 0 ? "" + proteinSequence[index - 1] : "-";
                    // A peptide that ends at the last protein residue gets "-". For example, a
                    // protein of length 100 with index 90 and peptide length 10 gives 100 < 100,
                    // which is false, so "-".
                    row["Amino acid after"] = index + sequence.Length < proteinSequence.Length ? "" + proteinSequence[index + sequence.Length] : "-";
                }
                // Stored as the plain peptide sequence, the same string searched for in the
                // protein.
                row["Sequence"] = sequence;
                // The second and second-last positions assume a sequence of at least two residues.
                // A one-residue sequence would make sequence[1] throw.
                row["First amino acid"] = sequence[0];
                row["Second amino acid"] = sequence[1];
                row["Second last amino acid"] = sequence[sequence.Length - 2];
                row["Last amino acid"] = sequence[sequence.Length - 1];
                // "" + aa turns the char into a string, so the key equals the aa + " Count" name
                // from CreateColumns.
                foreach (char aa in AminoAcid.SingleLetterAas)
                {
                    row["" + aa + " Count"] = MolUtil.CountAas(sequence, aa);
                }
                // For example, a 10-residue peptide stores 10.
                row["Length"] = sequence.Length;
                // The multi-enzyme naming "Missed cleavages (a,b)" must use the same comma join as
                // CreateColumns, or the key misses its column.
                if (combinedData.AllEnzymes.Length > 1)
                {
                    // Each enzyme set gets its own count, computed by GetMissedCleavages for that
                    // set.
                    foreach (EquatableArray<string> enzymes in combinedData.AllEnzymes)
                    {
                        int missedCleavages = peptide.GetMissedCleavages(enzymes);
                        // A negative count is left blank, not written.
                        if (missedCleavages >= 0)
                        {
                            string enzymeNames = StringUtils.Concat(",", enzymes.Array);
                            row["Missed cleavages (" + enzymeNames + ")"] = missedCleavages;
                        }
                    }
                }
                else if (combinedData.AllEnzymes.Length > 0)
                {
                    // The single-set case reads AllEnzymes[0]. With no sets at all, neither branch
                    // writes, and the plain column stays blank.
                    int missedCleavages = peptide.GetMissedCleavages(combinedData.AllEnzymes[0]);
                    if (missedCleavages >= 0) row["Missed cleavages"] = missedCleavages;
                }
                // The mass is rounded to 8 significant digits and PEP to 5, so values are not
                // exact copies of the internal doubles.
                row["Mass"] = NumUtils.RoundSignificantDigits(peptide.Mass, 8);
                // GetProteinIds takes proteinSet as well as combinedData, and the IDs are joined
                // with ';'.
                row["Proteins"] = StringUtils.Concat(";", peptide.GetProteinIds(combinedData, proteinSet));
                // razorIndex is a protein group index into combinedData, looked up in the same way
                // as pgroup above.
                int razorIndex = peptide.GetRazorProteinGroupId(combinedData);
                // The leading razor protein is the first protein ID of the razor group, so that
                // group needs at least one ID.
                row["Leading razor protein"] = combinedData.GetProteinGroupAt(razorIndex).ProteinIds[0];
                if (hasProteinNames)
                {
                    // Names are joined with ';' and then passed through StringUtil.Replace with
                    // StringUtil.invalidR before being stored.
                    row["Protein names"] = StringUtil.Replace(StringUtils.Concat(";", peptide.GetProteinNames(combinedData, proteinSet)), StringUtil.invalidR);
                }
                // Gene names get the same join and StringUtil.Replace treatment as protein names,
                // under HasGeneNames.
                if (hasGeneNames)
                {
                    row["Gene names"] = StringUtil.Replace(StringUtils.Concat(";", peptide.GetGeneNames(combinedData, proteinSet)), StringUtil.invalidR);
                }
                // These are written as "yes"/"no" although the columns are Flag typed, whereas
                // Reverse and Contaminant use "+".
                row["Unique (Groups)"] = peptide.UniqueGroup ? "yes" : "no";
                row["Unique (Proteins)"] = peptide.UniqueProtein ? "yes" : "no";
                row["PEP"] = NumUtils.RoundSignificantDigits(peptide.GetPep(), 5);
                // Charges are joined with ','. For example, charges 2 and 3 give "2,3".
                row["Charges"] = StringUtils.Concat(",", peptide.Charges);
                // Score goes through TableUtils.SetDouble with 5 instead of a direct assignment
                // like PEP.
                TableUtils.SetDouble(row, "Score", peptide.GetScore(), 5);

                // The same evidence array feeds both the fraction statistics and the per-parameter
                // counts below.
                AbstractEvidence[] evidences = peptide.Evidence;
                // Slice counts and statistics use only evidence whose raw file has a fraction. A
                // fraction of short.MaxValue is skipped and counts toward neither the mean nor the
                // count.
                if (mqpar.HasFractions)
                {
                    // Counts are kept as doubles keyed by fraction and rounded back to int when
                    // written.
                    var fractionCounts = new Dictionary<int, double>();
                    double fractionGroupMean = 0, fractionGroupSd = 0;
                    int fractionN = 0;
                    foreach (AbstractEvidence evidence in evidences)
                    {
                        // Fractions is indexed by raw file index, so each evidence's RawFileIndex
                        // must lie within it.
                        short fraction = mqpar.Fractions[evidence.RawFileIndex];
                        if (fraction == short.MaxValue) { continue; }
                        if (!fractionCounts.ContainsKey(fraction))
                        {
                            fractionCounts.Add(fraction, 0);
                        }
                        fractionCounts[fraction]++;
                        // A running sum of fractions, which becomes the mean once it is divided by
                        // fractionN.
                        fractionGroupMean += fraction;
                        // This accumulates the sum of squares for a population variance, E[x²] -
                        // E[x]². For example, fractions 1, 1 and 3 give a mean of 5/3 and E[x²] of
                        // 11/3, so the variance is 8/9 and the SD is about 0.943.
                        fractionGroupSd += fraction * fraction;
                        // fractionN counts only evidence that passed the short.MaxValue check, so
                        // it is the divisor for both statistics.
                        fractionN++;
                    }
                    if (fractionN > 0)
                    {
                        // After these two divisions, fractionGroupMean holds E[x] and
                        // fractionGroupSd holds E[x²].
                        fractionGroupMean /= fractionN;
                        fractionGroupSd /= fractionN;
                        // Floating rounding can push this slightly below zero when all fractions
                        // are equal, in which case Math.Sqrt returns NaN.
                        fractionGroupSd -= fractionGroupMean * fractionGroupMean;
                        fractionGroupSd = Math.Sqrt(fractionGroupSd);
                    }
                    else
                    {
                        // With no fractioned evidence, both statistics are NaN rather than 0, so
                        // the caller can tell "no data" apart from a spread of zero.
                        fractionGroupMean = double.NaN;
                        fractionGroupSd = double.NaN;
                    }
                    // Both statistics go through SetDouble with 3 digits. How a NaN value is
                    // stored is decided inside SetDouble.
                    TableUtils.SetDouble(row, "Slice Average", fractionGroupMean, 3);
                    TableUtils.SetDouble(row, "Slice Std. Dev.", fractionGroupSd, 3);
                    // GetKeys gives the keys of the count dictionary as an int array to iterate
                    // over.
                    int[] sliceKeys = ArrayUtils.GetKeys(fractionCounts);
                    // Only fractions actually seen get a "Slice n" value, and the other slice
                    // columns stay empty. The key must match the "Slice " + fraction name from
                    // AllFractionValues.
                    foreach (int s in sliceKeys)
                    {
                        // For example, two evidences in fraction 4 write 2 to "Slice 4".
                        row["Slice " + s] = (int)Math.Round(fractionCounts[s]);
                    }

                }

                // The same GetColumnNames call as in CreateColumns, so each name here has its own
                // block of value columns.
                string[] columnNames = mqpar.GetColumnNames();
                foreach (string columnName in columnNames)
                {
                    // This counts evidence per experiment value for one parameter column, skipping
                    // files with no value (null). valsU collects the counts only for group-unique
                    // peptides, but only vals is written to the row.
                    var vals = new Dictionary<string, double>();
                    var valsU = new Dictionary<string, double>();
                    foreach (AbstractEvidence evidence in evidences)
                    {
                        // UniqueGroup is a property of the peptide, so it has the same value for
                        // every evidence in this loop.
                        bool uniqueGroup = peptide.UniqueGroup;
                        // GetValue maps the evidence's raw file to its value under this column
                        // name.
                        string value = mqpar.GetValue(evidence.RawFileIndex, columnName);
                        if (value == null) { continue; }
                        if (!vals.ContainsKey(value))
                        {
                            vals.Add(value, 0);
                        }
                        // For example, three evidences with values x, x and y give x → 2 and y →
                        // 1, which are written to "<name> x" and "<name> y".
                        vals[value]++;
                        if (uniqueGroup)
                        {
                            if (!valsU.ContainsKey(value))
                            {
                                valsU.Add(value, 0);
                            }
                            valsU[value]++;
                        }
                    }
                    var keys = ArrayUtils.GetKeys(vals);
                    foreach (var key in keys)
                    {
                        // The column key is "<name> <value>", matching the loop in CreateColumns
                        // that pairs each name with AllExperimentValues.
                        row[columnName + " " + key] = (int)Math.Round(vals[key]);
                    }
                }

                // Ratios, reporters and intensities are each filled first without an experiment
                // (null, meaning all files) and then once per experiment. This mirrors the column
                // order and conditions in CreateColumns.
                FillRatios(peptide, combinedData, row, mqpar, null);
                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp in exps)
                    {
                        FillRatios(peptide, combinedData, row, mqpar, exp);
                    }
                }
                // A negative reporter multiplicity makes either pass return early, matching the
                // columns CreateColumns skipped.
                FillReporters(peptide, combinedData, mqpar, row, null);
                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp in exps)
                    {
                        FillReporters(peptide, combinedData, mqpar, row, exp);
                    }
                }
                // Multiplicities outside 1 to 3 make these calls write nothing, matching
                // AddIntensityColumns.
                FillIntensities(peptide, combinedData, row, mqpar, null);
                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp in exps)
                    {
                        FillIntensities(peptide, combinedData, row, mqpar, exp);
                    }
                }
                // Both flags are written only when true, so otherwise the cells stay blank.
                if (peptide.Reverse)
                {
                    row["Reverse"] = "+";
                }
                if (peptide.Contaminant)
                {
                    row["Contaminant"] = "+";
                }

                // The row is added only after every group has been written.
                table.AddRow(row);
            }
        }

        /// <summary>
        /// Skips the experiment when its reporter multiplicity is negative, matching
        /// AddReporterColumns, so no missing columns are written.
        /// </summary>
        private static void FillReporters(IdentifiedPeptide group, CombinedData cdata,
            MaxQuantParams mqpar, DataRow2 row, string exp)
        {
            int mult = TableUtils.GetReporterMultiplicity(mqpar, exp);
            if (mult < 0) { return; }
            // A null exp takes the all-files overload, and a string takes the per-experiment
            // overload with its file-index set.
            if (exp == null)
            {
                FillReporterRatios(mult, group, cdata, mqpar, row);
            }
            else
            {
                FillReporterRatios(mult, group, cdata, mqpar, row, exp);
            }
        }

        /// <summary>
        /// Reporter values for all files. The out arrays are indexed 0 to mult-1 and must hold at
        /// least mult entries.
        /// </summary>
        private static void FillReporterRatios(int mult, IdentifiedPeptide peptide,
            CombinedData cdata, MaxQuantParams mqpar, DataRow2 row)
        {
            // Filled by GetReporterIntensities through out parameters, one entry per channel.
            double[] reporterSigs, reporterSigsNotcorrected;
            int[] reporterSigsCount;
            peptide.GetReporterIntensities(mult, cdata,
                out reporterSigs, out reporterSigsNotcorrected, out reporterSigsCount, mqpar);
            for (int k = 0; k < mult; k++)
            {
                // The two intensities are rounded to 5 digits through SetDouble, and the count is
                // stored directly.
                TableUtils.SetDouble(row, "Reporter intensity " + k, reporterSigs[k], 5);
                TableUtils.SetDouble(row, "Reporter intensity not corrected " + k, reporterSigsNotcorrected[k], 5);
                row["Reporter intensity count " + k] = reporterSigsCount[k];
            }
        }

        /// <summary>
        /// The same as above, but limited to the raw files of one experiment, and keys end in "
        /// &lt;exp&gt;".
        /// </summary>
        private static void FillReporterRatios(int mult, IdentifiedPeptide peptide,
            CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, string exp)
        {
            // qq is the file-index set for this experiment, passed to the GetReporterIntensities
            // overload that takes such a set.
            HashSet<int> qq = mqpar.GetFileIndices(exp);
            double[] reporterSigs, reporterSigsNotcorrected;
            int[] reporterSigsCount;
            peptide.GetReporterIntensities(mult, qq, cdata,
                out reporterSigs, out reporterSigsNotcorrected, out reporterSigsCount, mqpar);
            for (int k = 0; k < mult; k++)
            {
                // Keys end in " " + exp, the same suffix AddReporterColumns used.
                TableUtils.SetDouble(row, "Reporter intensity " + k + " " + exp, reporterSigs[k], 5);
                TableUtils.SetDouble(row, "Reporter intensity not corrected " + k + " " + exp, reporterSigsNotcorrected[k], 5);
                row["Reporter intensity count " + k + " " + exp] = reporterSigsCount[k];
            }
        }

        private static void FillIntensities(IdentifiedPeptide peptide, CombinedData cdata,
            DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            // The same multiplicity switch as AddIntensityColumns, so Fill writes exactly the
            // intensity columns that were created.
            switch (TableUtils.GetMultiplicity(mqpar, exp))
            {
                case 1:
                    if (exp == null)
                    {
                        FillSingletIntensities(peptide, cdata, row, mqpar);
                    }
                    else
                    {
                        FillSingletIntensities(peptide, cdata, row, mqpar, exp);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        FillDoubletIntensities(peptide, cdata, row, mqpar);
                    }
                    else
                    {
                        FillDoubletIntensities(peptide, cdata, row, mqpar, exp);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletIntensities(peptide, cdata, row, mqpar);
                    }
                    else
                    {
                        FillTripletIntensities(peptide, cdata, row, mqpar, exp);
                    }
                    break;
            }
        }

        private static void FillRatios(IdentifiedPeptide peptide, CombinedData cdata,
            DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            // Label indices are passed as (numerator, denominator): 1,0 is H/L for doublets, and
            // 1,0, 2,0 and 2,1 are M/L, H/L and H/M for triplets.
            switch (TableUtils.GetMultiplicity(mqpar, exp))
            {
                // There is no case for multiplicity 1, matching AddRatioColumns, which adds no
                // ratio columns for a singlet.
                case 2:
                    if (exp == null)
                    {
                        FillDoubletRatios(peptide, cdata, row, mqpar);
                    }
                    else
                    {
                        FillDoubletRatios(peptide, cdata, row, mqpar, exp);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletRatios(peptide, cdata, row, mqpar);
                    }
                    else
                    {
                        FillTripletRatios(peptide, cdata, row, mqpar, exp);
                    }
                    break;
            }
        }

        /// <summary>
        /// Ratios need at least two labels, so multiplicity 1 or any other value adds no ratio
        /// columns. This must stay in step with FillRatios.
        /// </summary>
        private static void AddRatioColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            // The switch has only cases 2 and 3, so any other multiplicity adds nothing.
            switch (TableUtils.GetMultiplicity(mqpar, exp))
            {
                case 2:
                    if (exp == null)
                    {
                        AddDoubletRatioColumns(table, mqpar);
                    }
                    else
                    {
                        AddDoubletRatioColumns(table, exp, mqpar);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        AddTripletRatioColumns(table, mqpar);
                    }
                    else
                    {
                        AddTripletRatioColumns(table, exp, mqpar);
                    }
                    break;
            }
        }

        /// <summary>
        /// Per experiment, index 0, 1 and 2 are L, M and H, and the overload without a label index
        /// gives the total intensity.
        /// </summary>
        private static void FillTripletIntensities(IdentifiedPeptide peptide, CombinedData combinedData,
            DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            // GetFileIndices(exp) is evaluated anew for each of the four values. The overload
            // without a label index gives the total.
            TableUtils.SetDouble(row, "Intensity " + exp, peptide.GetIntensity(combinedData, mqpar.GetFileIndices(exp), mqpar), 5);
            TableUtils.SetDouble(row, "Intensity L " + exp, peptide.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 0, mqpar), 5);
            TableUtils.SetDouble(row, "Intensity M " + exp, peptide.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 1, mqpar), 5);
            TableUtils.SetDouble(row, "Intensity H " + exp, peptide.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 2, mqpar), 5);
        }

        private static void FillDoubletIntensities(IdentifiedPeptide peptide, CombinedData combinedData,
            DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            // Doublet: label 0 is L and label 1 is H, with the total first.
            TableUtils.SetDouble(row, "Intensity " + exp, peptide.GetIntensity(combinedData, mqpar.GetFileIndices(exp), mqpar), 5);
            TableUtils.SetDouble(row, "Intensity L " + exp, peptide.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 0, mqpar), 5);
            TableUtils.SetDouble(row, "Intensity H " + exp, peptide.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 1, mqpar), 5);
        }

        /// <summary>
        /// A singlet reads label 0 as its only intensity.
        /// </summary>
        private static void FillSingletIntensities(IdentifiedPeptide peptide, CombinedData combinedData,
            DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            // Uses the label-0 overload, not the total overload, for the single "Intensity" column
            // of this experiment.
            TableUtils.SetDouble(row, "Intensity " + exp, peptide.GetIntensity(combinedData, mqpar.GetFileIndices(exp), 0, mqpar), 5);
        }

        /// <summary>
        /// Label indices 0, 1 and 2 map to L, M and H, and the overload without an index gives the
        /// total. The write order does not matter because each key is distinct.
        /// </summary>
        private static void FillTripletIntensities(IdentifiedPeptide peptide, CombinedData combinedData,
            DataRow2 row, MaxQuantParams mqpar)
        {
            // Triplet for all files: labels 0, 1 and 2 are read without a file-index set.
            TableUtils.SetDouble(row, "Intensity L", peptide.GetIntensity(combinedData, 0, mqpar), 5);
            TableUtils.SetDouble(row, "Intensity M", peptide.GetIntensity(combinedData, 1, mqpar), 5);
            TableUtils.SetDouble(row, "Intensity H", peptide.GetIntensity(combinedData, 2, mqpar), 5);
            TableUtils.SetDouble(row, "Intensity", peptide.GetIntensity(combinedData, mqpar), 5);
        }

        private static void FillDoubletIntensities(IdentifiedPeptide peptide, CombinedData combinedData,
            DataRow2 row, MaxQuantParams mqpar)
        {
            // Doublet for all files: the total, then label 0 for L and label 1 for H.
            TableUtils.SetDouble(row, "Intensity", peptide.GetIntensity(combinedData, mqpar), 5);
            TableUtils.SetDouble(row, "Intensity L", peptide.GetIntensity(combinedData, 0, mqpar), 5);
            TableUtils.SetDouble(row, "Intensity H", peptide.GetIntensity(combinedData, 1, mqpar), 5);
        }

        private static void FillSingletIntensities(IdentifiedPeptide peptide, CombinedData combinedData,
            DataRow2 row, MaxQuantParams mqpar)
        {
            // The all-files singlet also reads label 0 rather than the total overload.
            TableUtils.SetDouble(row, "Intensity", peptide.GetIntensity(combinedData, 0, mqpar), 5);
        }

        /// <summary>
        /// Triplet ratios within one experiment: M/L uses labels 1 over 0, H/L uses 2 over 0, and
        /// H/M uses 2 over 1. The type column is written only when advancedRatios is set, as in its
        /// column.
        /// </summary>
        private static void FillTripletRatios(IdentifiedPeptide peptide, CombinedData combinedData,
            DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            // These out variables are reused across the three GetRatio calls. The language
            // requires each call to assign all of them, so no value carries over between pairs.
            double ratioMean, ratioNormalized, ratioVariability;
            int ratioC;
            RatioEstimation ratioType;
            // Labels 1 over 0 with this experiment's file indices give M/L.
            peptide.GetRatio(combinedData, out ratioMean, out ratioNormalized, out ratioC, out ratioVariability,
                mqpar.GetFileIndices(exp), 1, 0, mqpar, out ratioType);
            TableUtils.SetDouble(row, "Ratio M/L " + exp, ratioMean, 5);
            TableUtils.SetDouble(row, "Ratio M/L normalized " + exp, ratioNormalized, 5);
            TableUtils.SetDouble(row, "Ratio M/L variability [%] " + exp, ratioVariability, 5);
            // The count is stored as an int, without the rounding that SetDouble applies.
            row["Ratio M/L count " + exp] = ratioC;
            if (mqpar.advancedRatios)
            {
                // ProteinGroupTable.RatioEstimationToString turns the estimation type into the
                // text stored in the type column.
                row["Ratio M/L type " + exp] = ProteinGroupTable.RatioEstimationToString(ratioType);
            }

            // Labels 2 over 0 give H/L.
            peptide.GetRatio(combinedData, out ratioMean, out ratioNormalized, out ratioC, out ratioVariability,
                mqpar.GetFileIndices(exp), 2, 0, mqpar, out ratioType);
            TableUtils.SetDouble(row, "Ratio H/L " + exp, ratioMean, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized " + exp, ratioNormalized, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, ratioVariability, 5);
            row["Ratio H/L count " + exp] = ratioC;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(ratioType);
            }

            // Labels 2 over 1 give H/M.
            peptide.GetRatio(combinedData, out ratioMean, out ratioNormalized, out ratioC, out ratioVariability,
                mqpar.GetFileIndices(exp), 2, 1, mqpar, out ratioType);
            TableUtils.SetDouble(row, "Ratio H/M " + exp, ratioMean, 5);
            TableUtils.SetDouble(row, "Ratio H/M normalized " + exp, ratioNormalized, 5);
            TableUtils.SetDouble(row, "Ratio H/M variability [%] " + exp, ratioVariability, 5);
            row["Ratio H/M count " + exp] = ratioC;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/M type " + exp] = ProteinGroupTable.RatioEstimationToString(ratioType);
            }
        }

        /// <summary>
        /// Doublet ratios within one experiment: heavy is label 1 and light is label 0.
        /// </summary>
        private static void FillDoubletRatios(IdentifiedPeptide peptide, CombinedData combinedData,
            DataRow2 row, MaxQuantParams mqpar, string exp)
        {
            double ratioMean, ratioNormalized, ratioVariability;
            int ratioC;
            RatioEstimation ratioType;
            // Labels 1 over 0 with this experiment's file indices give H/L.
            peptide.GetRatio(combinedData, out ratioMean, out ratioNormalized, out ratioC, out ratioVariability,
                mqpar.GetFileIndices(exp), 1, 0, mqpar, out ratioType);
            TableUtils.SetDouble(row, "Ratio H/L " + exp, ratioMean, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized " + exp, ratioNormalized, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, ratioVariability, 5);
            row["Ratio H/L count " + exp] = ratioC;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(ratioType);
            }
        }

        /// <summary>
        /// Triplet ratios over all files, with the same label pairs as the per-experiment version.
        /// </summary>
        private static void FillTripletRatios(IdentifiedPeptide peptide, CombinedData combinedData,
            DataRow2 row, MaxQuantParams mqpar)
        {
            double ratioMean, ratioNormalized, ratioVariability;
            int ratioC;
            RatioEstimation ratioType;
            // The GetRatio overload without file indices covers all files. Labels 1 over 0 give
            // M/L.
            peptide.GetRatio(combinedData, out ratioMean, out ratioNormalized, out ratioC, out ratioVariability, 1, 0, mqpar, out ratioType);
            TableUtils.SetDouble(row, "Ratio M/L", ratioMean, 5);
            TableUtils.SetDouble(row, "Ratio M/L normalized", ratioNormalized, 5);
            TableUtils.SetDouble(row, "Ratio M/L variability [%]", ratioVariability, 5);
            row["Ratio M/L count"] = ratioC;
            if (mqpar.advancedRatios)
            {
                row["Ratio M/L type"] = ProteinGroupTable.RatioEstimationToString(ratioType);
            }

            // Labels 2 over 0 give H/L for all files.
            peptide.GetRatio(combinedData, out ratioMean, out ratioNormalized, out ratioC, out ratioVariability, 2, 0, mqpar, out ratioType);
            TableUtils.SetDouble(row, "Ratio H/L", ratioMean, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized", ratioNormalized, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%]", ratioVariability, 5);
            row["Ratio H/L count"] = ratioC;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(ratioType);
            }

            // Labels 2 over 1 give H/M for all files.
            peptide.GetRatio(combinedData, out ratioMean, out ratioNormalized, out ratioC, out ratioVariability, 2, 1, mqpar, out ratioType);
            TableUtils.SetDouble(row, "Ratio H/M", ratioMean, 5);
            TableUtils.SetDouble(row, "Ratio H/M normalized", ratioNormalized, 5);
            TableUtils.SetDouble(row, "Ratio H/M variability [%]", ratioVariability, 5);
            row["Ratio H/M count"] = ratioC;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/M type"] = ProteinGroupTable.RatioEstimationToString(ratioType);
            }
        }

        /// <summary>
        /// Doublet ratios over all files, with H/L taken as label 1 over 0.
        /// </summary>
        private static void FillDoubletRatios(IdentifiedPeptide peptide, CombinedData combinedData,
            DataRow2 row, MaxQuantParams mqpar)
        {
            double ratioMean, ratioNormalized, ratioVariability;
            int ratioC;
            RatioEstimation ratioType;
            // Labels 1 over 0 give H/L for all files. The unsuffixed keys match
            // AddDoubletRatioColumns(table, mqpar).
            peptide.GetRatio(combinedData, out ratioMean, out ratioNormalized, out ratioC, out ratioVariability, 1, 0, mqpar, out ratioType);
            TableUtils.SetDouble(row, "Ratio H/L", ratioMean, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized", ratioNormalized, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%]", ratioVariability, 5);
            row["Ratio H/L count"] = ratioC;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(ratioType);
            }
        }
    }
}
