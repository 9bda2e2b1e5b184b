/*
 * Turns the combined protein-group results into the rows of the protein groups table.
 * CreateColumns adds every column in a fixed order chosen by the parameters: experiments,
 * fractions, label and reporter multiplicity per scope, the iBAQ and avalon flags, the label-free
 * results and the internal modifications. Fill then walks the groups by index and builds one row
 * for each. It assigns cells by the same column names and dispatches through matching switches on
 * multiplicity, so a cell is written only where its column was created. Both methods must see the
 * same parameters, the same CombinedData flags and the same report flag. A ProteinGroupTable
 * instance only serves stored rows from CombinedData.
 */
using BasicLib.Data;
using BasicLib.Forms.Table;
using BasicLib.Num;
using BasicLib.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MaxQuant2.Data;
using MsLib.Data;
using Utils.Util;
using MaxQuant2.Evidence;
using MaxQuant2.Basic;
using MaxQuant2.Lfq;

namespace MaxQuant2.Table
{
    /// <summary>
    /// The instance side is a virtual table over CombinedData. The base constructor gets a name, an
    /// empty second argument and the group count, and rows are fetched one index at a time. The
    /// static methods form a separate pair, one adding columns and one filling rows, and they do
    /// not touch the instance field.
    /// </summary>
    public class ProteinGroupTable : VirtualDataTable
    {
        /// <summary>
        /// Kept only for GetRowData. It is assigned once in the constructor and never replaced, so
        /// the row count given to the base stays tied to the data this object reads from.
        /// </summary>
        private readonly CombinedData combinedData;

        /// <summary>
        /// The row count is fixed at construction from the protein group count. Rows are produced
        /// on demand.
        /// </summary>
        public ProteinGroupTable(CombinedData combinedData)
            : base("Protein Groups", "", combinedData.ProteinGroupCount)
        {
            this.combinedData = combinedData;
        }

        /// <summary>
        /// Each call returns the stored row for that index. The row must line up with the columns
        /// made by CreateColumns.
        /// </summary>
        public override object[] GetRowData(int row)
        {
            // The index is passed on unchanged. The row count this table reports came from
            // ProteinGroupCount of the same object at construction.
            return combinedData.GetProteinTableRow(row);
        }

        /// <summary>
        /// Column names created here are the exact keys that Fill assigns. Renaming one side
        /// without the other breaks filling. The order of the AddColumn calls is the column order
        /// of the table.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData combinedData, MaxQuantParams mqpar)
        {
            // These four values are read once up front. Fill reads the same properties from its
            // own CombinedData argument, so the column set and the written cells agree only when
            // both get the same object.
            bool hasProteinNames = combinedData.HasProteinNames;
            bool hasGeneNames = combinedData.HasGeneNames;
            // The ibaq parameter gates every iBAQ column, both the all-files set and each
            // experiment's set. Fill reads the same flag into a variable of the same name before
            // writing any iBAQ cell.
            bool metaInformation = mqpar.ibaq;
            // The order of this array fixes the order of the site columns at the end of the table.
            // Its positions are also the index k that Fill passes to GetSiteIds and
            // GetSitePositions.
            string[] internalModifications = combinedData.GetInternalModifications();

            // The description is set before any column is added and applies to the whole table
            // rather than to a single column.
            table.Description = "The Protein Groups table contains information on the identified proteins in the processed raw-files. Each single row contains the group of proteins that could be reconstructed from a set of peptides.";
            // This flag is passed to the ratio helpers under the parameter name release, and their
            // correlation columns are added only when that parameter is false. Fill computes the
            // same flag the same way, so the columns created here and the cells written there stay
            // in step.
            bool report = Utils.BuildType.versionType != Utils.VersionType.PublicRelease;

            // The ';' given to ColumnDescription for these list columns is the same separator Fill
            // uses when it joins the group's values with StringUtils.Concat.
            table.AddColumn("Protein IDs", 180, ColumnType.String, new ColumnDescription(";", "Identifier(s) of protein(s) contained in the protein group. They are sorted by number of identified peptides in descending order."));
            table.AddColumn("Majority protein IDs", 180, ColumnType.String, new ColumnDescription(";", "These are the IDs of those proteins that have at least half of the peptides that the leading protein has."));
            // The three peptide count columns hold one count per protein, joined with ';' in the
            // same order as the protein IDs. They are String columns because each cell is a joined
            // list, not a single number.
            table.AddColumn("Peptide counts (all)", 45, ColumnType.String, new ColumnDescription(";", "Number of peptides associated with each protein in protein group, occuring in the order as the protein IDs occur in the 'Protein IDs' column. Here distinct peptide sequences are counted. Modified forms or different charges are counted as one peptide."));
            table.AddColumn("Peptide counts (razor+unique)", 45, ColumnType.String, new ColumnDescription(";", "Number of peptides associated with each protein in protein group, occuring in the order as the protein IDs occur in the 'Protein IDs' column. Here distinct peptide sequences are counted. Modified forms or different charges are counted as one peptide."));
            table.AddColumn("Peptide counts (unique)", 45, ColumnType.String, new ColumnDescription(";", "Number of peptides associated with each protein in protein group, occuring in the order as the protein IDs occur in the 'Protein IDs' column. Here distinct peptide sequences are counted. Modified forms or different charges are counted as one peptide."));

            // Name columns exist only when CombinedData reports names. Fill tests the same flags
            // before writing, so a table without names has neither the column nor a cell for it.
            if (hasProteinNames)
            {
                table.AddColumn("Protein names", 80, ColumnType.String, new ColumnDescription(";", "Name(s) of protein(s) contained within the group."));
            }
            if (hasGeneNames)
            {
                table.AddColumn("Gene names", 80, ColumnType.String, new ColumnDescription(";", "Name(s) of the gene(s) associated to the protein(s) contained within the group."));
            }
            // Fasta headers are added in every configuration. Fill cuts the joined text to 256
            // characters before writing it here.
            table.AddColumn("Fasta headers", 150, ColumnType.String, new ColumnDescription(";", "Fasta headers(s) of protein(s) contained within the group."));
            // Integer column types accept the int values assigned in Fill.
            table.AddColumn("Number of proteins", 45, ColumnType.Integer, "Number of proteins contained within the group. This corresponds to the number of entries in the colum 'Protein IDs'.");
            // The total peptide count here comes from GetPeptideCount without file indices. The
            // per-experiment counts further down use the overload that takes the experiment's raw
            // files.
            table.AddColumn("Peptides", 45, ColumnType.Integer, "The total number of peptide sequences associated with the protein group (i.e. for all the proteins in the group).");
            table.AddColumn("Razor + unique peptides", 45, ColumnType.Integer, "The total number of razor + unique peptides associated with the protein group (i.e. these peptides are shared with another protein group).");
            table.AddColumn("Unique peptides", 45, ColumnType.Integer, "The total number of unique peptides associated with the protein group (i.e. these peptides are not shared with another protein group).");
            // Per-experiment count columns are grouped by kind rather than by experiment. With
            // experiments A and B the order is "Peptides A", "Peptides B", "Razor + unique
            // peptides A", "Razor + unique peptides B", "Unique peptides A", "Unique peptides B".
            // Fill writes them in another order, which has no effect on placement because cells
            // are assigned by name.
            if (mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                foreach (var exp in exps)
                {
                    table.AddColumn("Peptides " + exp, 45, ColumnType.Integer, "Number of peptides (distinct peptide sequences) in experiment " + exp);
                }

                foreach (var exp in exps)
                {
                    table.AddColumn("Razor + unique peptides " + exp, 45, ColumnType.Integer, "Number of  razor + unique peptides (distinct peptide sequences) in experiment " + exp);
                }

                foreach (var exp in exps)
                {
                    table.AddColumn("Unique peptides " + exp, 45, ColumnType.Integer, "Number of unique peptides (distinct peptide sequences) in experiment " + exp);
                }
            }
            // These three coverage columns, and the weight and length columns after them, are
            // written by Fill only when a protein set is passed. Otherwise they stay empty in
            // every row.
            table.AddColumn("Sequence coverage [%]", 45, ColumnType.Double, "Percentage of the sequence that is covered by the identified peptides of the best protein sequence contained in the group.");
            table.AddColumn("Unique + razor sequence coverage [%]", 45, ColumnType.Double, "Percentage of the sequence that is covered by the identified unique and razor peptides of the best protein sequence contained in the group.");
            table.AddColumn("Unique sequence coverage [%]", 45, ColumnType.Double, "Percentage of the sequence that is covered by the identified unique peptides of the best protein sequence contained in the group.");
            // Fill writes the molecular weight with 5 as the SetDouble argument, while the
            // coverage columns above use 3.
            table.AddColumn("Mol. weight [kDa]", 60, ColumnType.Double, "Molecular weight of the leading protein sequence contained in the protein group.");
            table.AddColumn("Sequence length", 60, ColumnType.Integer, "The length of the leading protein sequence contained in the group.");
            // Fill writes this cell as a ';'-joined string of all lengths. The single Sequence
            // length column above takes only the first entry of the same array.
            table.AddColumn("Sequence lengths", 60, ColumnType.MultiInteger, "The length of all sequences of the proteins contained in the group.");
            if (mqpar.HasFractions)
            {
                // One integer column is added per fraction value, plus the average. Fill names
                // cells by the fraction id from mqpar.Fractions, which must appear among these
                // values.
                short[] fractions = mqpar.AllFractionValues;
                // The average comes before the per-fraction columns and is Double because Fill
                // writes a mean there. The per-fraction columns hold whole counts.
                table.AddColumn("Fraction average", 60, ColumnType.Double);
                foreach (var fraction in fractions)
                {
                    // The name is built from the short fraction value, so fraction 3 gives
                    // "Fraction 3". Fill builds the name from the int key of its count dictionary,
                    // which prints the same text.
                    table.AddColumn("Fraction " + fraction, 35, ColumnType.Integer);
                }
            }
            // One integer column is added per pair of column name and experiment value. Fill
            // writes only the pairs that have razor evidence.
            string[] technicalReplicates = mqpar.GetColumnNames();
            // For each column name every experiment value gets one integer column, so names X and
            // Y with experiments A and B give "X A", "X B", "Y A", "Y B". In Fill the experiment
            // part comes from mqpar.GetValue for each evidence's raw file. Only values that appear
            // in AllExperimentValues therefore have a column to receive a cell.
            foreach (var name in technicalReplicates)
            {
                // This uses every experiment value for each column name, whether or not
                // HasExperiments is true.
                string[] exps = mqpar.AllExperimentValues;
                foreach (var exp in exps)
                {
                    table.AddColumn(name + " " + exp, 35, ColumnType.Integer);
                }
            }

            // Fill writes PEP for every group after rounding it to 5 significant digits. The
            // column sits between the replicate count columns and the first ratio columns.
            table.AddColumn("PEP", 70, ColumnType.Float, "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.");

            // The null call adds the columns over all files before any per-experiment set. The
            // same order is used for reporters, intensities and iBAQ.
            AddRatioColumns(mqpar, table, report, null);
            // Each experiment's ratio set is decided by its own multiplicity, which
            // GetMultiplicity returns per scope. An experiment may therefore get doublet, triplet
            // or no ratio columns independently of the all-files set.
            if (mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                foreach (var exp in exps)
                {
                    AddRatioColumns(mqpar, table, report, exp);
                }
            }

            // Reporter columns follow all ratio columns. The null call covers all files, and each
            // experiment then gets its own set when its reporter multiplicity is not negative.
            AddReporterColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                var exps = mqpar.AllExperimentValues;
                foreach (var exp in exps)
                {
                    AddReporterColumns(mqpar, table, exp);
                }
            }

            // The overall coverage columns were added earlier beside weight and length. Only the
            // per-experiment ones sit here, after the reporter columns and before the intensity
            // columns.
            if (mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                foreach (var exp in exps)
                {
                    table.AddColumn("Sequence coverage " + exp + " [%]", 45, ColumnType.Double, "Percentage of the sequence that is covered by the identified peptides in this sample of the longest protein sequence contained within the group.");
                }
            }

            // Intensity columns come after coverage. The null scope uses unsuffixed names such as
            // "Intensity L", and experiment scopes append the experiment, as in "Intensity L A".
            AddIntensityColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                string[] exps = mqpar.AllExperimentValues;
                foreach (var exp in exps)
                {
                    AddIntensityColumns(mqpar, table, exp);
                }
            }

            // When ibaq is off, no iBAQ column exists in any scope, and Fill skips every FillIbaq
            // call under the same flag.
            if (metaInformation)
            {
                AddIbaqColumns(mqpar, table, null);
                if (mqpar.HasExperiments)
                {
                    var exps = mqpar.AllExperimentValues;
                    foreach (var exp in exps)
                    {
                        AddIbaqColumns(mqpar, table, exp);
                    }
                }
            }
            // The avalon parameter adds one AQUAREL column for the whole table, with no
            // per-experiment variant. Fill tests the same flag before looking up the value.
            if (mqpar.avalon)
            {
                AddAquarelColumns(table);
            }

            // LFQ columns are added once per label-free result, in the order of its experiments.
            // Fill walks the same results in the same order.
            var lfqResult = combinedData.LabelFreeResult;
            if (lfqResult != null)
            {
                // For each result, all its LFQ columns come first and its MS/MS count columns
                // follow. Two results each with experiments A and B give LFQ A, LFQ B, count A,
                // count B, and then the same pattern for the second result.
                foreach (var lf in lfqResult)
                {
                    var exps = lf.GetExperiments();
                    foreach (var exp in exps)
                    {
                        AddLfqColumns(mqpar, table, exp);
                    }
                    foreach (var exp in exps)
                    {
                        AddMsmsCountColumns(mqpar, table, exp);
                    }
                }
            }

            // These flag columns and the identifier columns follow all quantitative columns in
            // every configuration.
            table.AddColumn("Only identified by site", 50, ColumnType.Flag, "When marked with '+', this particular protein group was identified only by a modification site.");
            // The three flag columns receive "+" from Fill when set. Reverse and Contaminant are
            // left unassigned otherwise, while "Only identified by site" gets an empty string.
            table.AddColumn("Reverse", 50, ColumnType.Flag, "When marked with '+', this particular protein group contains no protein, made up of at least 50% of the peptides of the leading protein, with a peptide derived from the reversed part of the decoy database. These should be removed for further data analysis. The 50% rule is in place to prevent spurious protein hits to erroneously flag the protein group as reverse.");
            table.AddColumn("Contaminant", 50, ColumnType.Flag, "When marked with '+', this particular protein group was found to be a commonly occurring contaminant. These should be removed for further data analysis.");
            // Fill writes the group index i here, so ids run 0, 1, 2 and so on in row order.
            table.AddColumn("id", 45, ColumnType.Integer, "A unique (consecutive) identifier for each row in the proteinGroups table, which is used to cross-link the information in this file with the information stored in the other files.");

            // Peptide IDs and Peptide is razor are both joined lists from the group. Fill writes
            // them from group.PeptideIds and group.RazorPeptide with the same separator.
            table.AddColumn("Peptide IDs", 45, ColumnType.String, new ColumnDescription(";", "Identifier(s) of the associated peptide sequence(s) summary, which can be found in the file 'peptides.txt'."));
            table.AddColumn("Peptide is razor", 45, ColumnType.String, new ColumnDescription(";", "Indicates for each peptide ID if it is a razor or group unique peptide (true) or a non unique non razor peptide (false)."));

            table.AddColumn("Mod. peptide IDs", 45, ColumnType.String, new ColumnDescription(";", ""));
            // Evidence and MS/MS IDs are added without a ColumnDescription, yet Fill still joins
            // their values with ';'.
            table.AddColumn("Evidence IDs", 45, ColumnType.String);
            table.AddColumn("MS/MS IDs", 45, ColumnType.String);
            // This ColumnDescription gets only a text, unlike the list columns above that also get
            // ';'. Fill nevertheless joins the best MS/MS ids with ';'.
            table.AddColumn("Best MS/MS", 45, ColumnType.String, new ColumnDescription("The identifier of the best (in terms of quality) MS/MS scans identifying the peptides of this protein, referenced against the msms table."));

            // Two separate loops place all site ID columns before all site position columns. Index
            // k in Fill matches this modification order.
            foreach (var mod in internalModifications)
            {
                // Each modification name gives a column such as "<name> site IDs". Fill builds the
                // same string from the same array element.
                table.AddColumn(mod + " site IDs", 45, ColumnType.String,
                    new ColumnDescription(";", "", "Identifier(s) for site(s) associated with the protein group, which show(s) evidence of the modification, referenced against the appropriate modification site file."));
            }
            foreach (var mod in internalModifications)
            {
                // Site positions are written by Fill as a sorted, ';'-joined list after each
                // position is raised by one.
                table.AddColumn(mod + " site positions", 45, ColumnType.String, "Positions of the sites in the leading protein of this group.");
            }
        }

        /// <summary>
        /// The label suffixes L, M and H must match the names used in FillTripletLfq.
        /// </summary>
        private static void AddTripletLfqColumns(ITable table, string exp)
        {
            // All three labeled LFQ columns are Float, while the singlet LFQ column is Numeric.
            // The name pattern is prefix, label, then experiment, for example "LFQ intensity M A".
            table.AddColumn("LFQ intensity L " + exp, 70, ColumnType.Float);
            table.AddColumn("LFQ intensity M " + exp, 70, ColumnType.Float);
            table.AddColumn("LFQ intensity H " + exp, 70, ColumnType.Float);
        }

        /// <summary>
        /// A doublet has only light and heavy columns. FillDoubletLfq writes label row 0 to L and
        /// row 1 to H.
        /// </summary>
        private static void AddDoubletLfqColumns(ITable table, string exp)
        {
            table.AddColumn("LFQ intensity L " + exp, 70, ColumnType.Float);
            table.AddColumn("LFQ intensity H " + exp, 70, ColumnType.Float);
        }

        /// <summary>
        /// This single column is also the one written for hybrid experiments, whatever their
        /// multiplicity.
        /// </summary>
        private static void AddSingletLfqColumns(ITable table, string exp)
        {
            table.AddColumn("LFQ intensity " + exp, 70, ColumnType.Numeric);
        }

        private static void AddTripletIbaqColumns(ITable table, string exp)
        {
            // The unlabeled iBAQ column comes first, then one column per label. Fill writes their
            // sum into the first.
            table.AddColumn("iBAQ " + exp, 70, ColumnType.Float); table.AddColumn("iBAQ L " + exp, 70, ColumnType.Float);
            table.AddColumn("iBAQ M " + exp, 70, ColumnType.Float);
            table.AddColumn("iBAQ H " + exp, 70, ColumnType.Float);
        }

        /// <summary>
        /// The all-files iBAQ set has the same four columns without an experiment suffix. The
        /// all-files FillTripletIbaq overload writes the sum of the labels into "iBAQ".
        /// </summary>
        private static void AddTripletIbaqColumns(ITable table)
        {
            table.AddColumn("iBAQ", 70, ColumnType.Float); table.AddColumn("iBAQ L", 70, ColumnType.Float);
            table.AddColumn("iBAQ M", 70, ColumnType.Float);
            table.AddColumn("iBAQ H", 70, ColumnType.Float);
        }

        /// <summary>
        /// For a doublet the summed column is followed by L and H only. FillDoubletIbaq writes
        /// ibaqL + ibaqH into the first.
        /// </summary>
        private static void AddDoubletIbaqColumns(ITable table, string exp)
        {
            table.AddColumn("iBAQ " + exp, 70, ColumnType.Float); table.AddColumn("iBAQ L " + exp, 70, ColumnType.Float);
            table.AddColumn("iBAQ H " + exp, 70, ColumnType.Float);
        }

        /// <summary>
        /// These are the unsuffixed doublet iBAQ columns for the all-files scope, filled from the
        /// overall IbaqA and IbaqB values.
        /// </summary>
        private static void AddDoubletIbaqColumns(ITable table)
        {
            table.AddColumn("iBAQ", 70, ColumnType.Float); table.AddColumn("iBAQ L", 70, ColumnType.Float);
            table.AddColumn("iBAQ H", 70, ColumnType.Float);
        }

        /// <summary>
        /// A singlet experiment gets one iBAQ column and no labeled ones.
        /// </summary>
        private static void AddSingletIbaqColumns(ITable table, string exp)
        {
            table.AddColumn("iBAQ " + exp, 70, ColumnType.Float);
        }

        /// <summary>
        /// The all-files singlet column is named just "iBAQ", the same name the triplet and doublet
        /// all-files sets use for their summed column.
        /// </summary>
        private static void AddSingletIbaqColumns(ITable table)
        {
            table.AddColumn("iBAQ", 70, ColumnType.Float);
        }

        /// <summary>
        /// Fill writes this cell from AvalonResult.GetIntensity at the group index.
        /// </summary>
        private static void AddAquarelColumns(ITable table)
        {
            table.AddColumn("AQUAREL", 70, ColumnType.Float);
        }

        /// <summary>
        /// A null exp selects the all-files scope, both for GetMultiplicity and for the unsuffixed
        /// overloads. Any other exp chooses the overloads that append it to each name.
        /// </summary>
        private static void AddIntensityColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            // The multiplicity is read per scope, so the all-files set and each experiment's set
            // can differ in size.
            int multiplicity = TableUtils.GetMultiplicity(mqpar, exp);
            // Only multiplicities 1 to 3 produce intensity columns. Any other value adds none, and
            // FillIntensities then writes none.
            switch (multiplicity)
            {
                case 1:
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
                default:
                    break;
            }
        }

        /// <summary>
        /// Worked example: a hybrid doublet experiment A first gets "LFQ intensity A" from the
        /// hybrid branch, then "LFQ intensity L A" and "LFQ intensity H A" from the switch. FillLfq
        /// writes only "LFQ intensity A" for hybrid experiments, so the L and H cells stay unset.
        /// </summary>
        private static void AddLfqColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, exp);
            bool isHybrid = TableUtils.GetIsHybrid(mqpar, exp);
            // Hybrid experiments get an unlabeled LFQ column, and the switch below still runs.
            // Column names that are already present depend on the multiplicity.
            if (isHybrid)
            {
                AddSingletLfqColumns(table, exp);
            }
            // The switch has no default branch, so multiplicities outside 1 to 3 add no labeled
            // LFQ columns. FillLfq's matching switch then writes none.
            switch (mult)
            {
                case 1:
                    AddSingletLfqColumns(table, exp);
                    break;
                case 2:
                    AddDoubletLfqColumns(table, exp);
                    break;
                case 3:
                    AddTripletLfqColumns(table, exp);
                    break;
            }
        }

        /// <summary>
        /// Here exp always comes from a label-free result's experiment list, so the name always
        /// carries an experiment suffix, as in "MS/MS Count A".
        /// </summary>
        private static void AddMsmsCountColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, exp);
            // MS/MS count columns are created only for singlet experiments. FillMsmsCount uses the
            // same test.
            switch (mult)
            {
                case 1:
                    table.AddColumn("MS/MS Count " + exp, 70, ColumnType.Float);
                    break;
            }
        }

        /// <summary>
        /// As with intensities, a null exp means the all-files iBAQ set and a named exp means that
        /// experiment's set.
        /// </summary>
        private static void AddIbaqColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            // This is read per scope, so one experiment can have a triplet iBAQ set while another
            // has a singlet one.
            int multiplicity = TableUtils.GetMultiplicity(mqpar, exp);
            // This follows the same multiplicity rule as intensities: 1 to 3 only. FillIbaq
            // switches identically.
            switch (multiplicity)
            {
                case 1:
                    if (exp == null)
                    {
                        AddSingletIbaqColumns(table);
                    }
                    else
                    {
                        AddSingletIbaqColumns(table, exp);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        AddDoubletIbaqColumns(table);
                    }
                    else
                    {
                        AddDoubletIbaqColumns(table, exp);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        AddTripletIbaqColumns(table);
                    }
                    else
                    {
                        AddTripletIbaqColumns(table, exp);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Labeled intensity columns use the pattern prefix, label, experiment, such as "Intensity
        /// M A". FillTripletIntensities builds the same strings.
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
            table.AddColumn("Intensity M " + exp, 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the medium label partner.");
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
        }

        /// <summary>
        /// The all-files triplet set uses the bare names. The plain "Intensity" column receives L +
        /// M + H in Fill.
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
            table.AddColumn("Intensity M", 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the medium label partner.");
            table.AddColumn("Intensity H", 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
        }

        /// <summary>
        /// A doublet per-experiment set has the summed column followed by L and H only.
        /// </summary>
        private static void AddDoubletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
        }

        /// <summary>
        /// These are the unsuffixed doublet intensity columns for the all-files scope.
        /// </summary>
        private static void AddDoubletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
            table.AddColumn("Intensity H", 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
        }

        /// <summary>
        /// A singlet experiment gets only the summed column, which FillSingletIntensities fills
        /// from label index 0.
        /// </summary>
        private static void AddSingletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        /// <summary>
        /// This is the all-files singlet intensity column. FillSingletIntensities fills it from
        /// label 0 over all files.
        /// </summary>
        private static void AddSingletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        /// <summary>
        /// Each of the three label pairs gets a block in the order ratio, normalized, variability,
        /// count, then the optional correlation and type columns. A block has 4 columns, plus
        /// sequence correlation when release is false, plus slice correlation when release is false
        /// and fractions exist, plus a type column with advancedRatios. A full configuration gives
        /// 7 per pair and 21 in all.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, bool release, string exp, MaxQuantParams mqpar)
        {
            table.AddColumn("Ratio M/L " + exp, 70, ColumnType.Float, "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L normalized " + exp, 70, ColumnType.Numeric, "Normalized ratio between two heavy and light label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio M/L variability [%] " + exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio M/L count " + exp, 50, ColumnType.Integer, "Number of redundant peptides used for quantitation.");
            // CreateColumns passes its report flag as release, so these correlation columns exist
            // only when report is false.
            if (!release)
            {
                table.AddColumn("Ratio M/L sequence correlation " + exp, 70, ColumnType.Double);
                if (mqpar.HasFractions)
                {
                    table.AddColumn("Ratio M/L slice correlation " + exp, 70, ColumnType.Double);
                }
            }
            // The type column is a String that Fill fills through RatioEstimationToString from the
            // estimation returned with the ratio.
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio M/L type " + exp, 70, ColumnType.String);
            }
            // The H/L block repeats the M/L layout. Fill writes it from label pair (2, 0) in a
            // triplet.
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Float, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Numeric, "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer, "Number of redundant peptides used for quantitation.");
            if (!release)
            {
                table.AddColumn("Ratio H/L sequence correlation " + exp, 70, ColumnType.Double);
                if (mqpar.HasFractions)
                {
                    table.AddColumn("Ratio H/L slice correlation " + exp, 70, ColumnType.Double);
                }
            }
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.String);
            }
            // The H/M block is last. Fill writes it from label pair (2, 1).
            table.AddColumn("Ratio H/M " + exp, 70, ColumnType.Float, "The ratio between two heavy and medium label partners.");
            table.AddColumn("Ratio H/M normalized " + exp, 70, ColumnType.Numeric, "Normalized ratio between two heavy and medium label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/M variability [%] " + exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio H/M count " + exp, 50, ColumnType.Integer, "Number of redundant peptides used for quantitation.");
            if (!release)
            {
                table.AddColumn("Ratio H/M sequence correlation " + exp, 70, ColumnType.Double);
                if (mqpar.HasFractions)
                {
                    table.AddColumn("Ratio H/M slice correlation " + exp, 70, ColumnType.Double);
                }
            }
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/M type " + exp, 70, ColumnType.String);
            }
        }

        /// <summary>
        /// These are the same blocks as the per-experiment triplet, without the experiment suffix.
        /// Only the normalized columns change type with whether experiments exist.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, bool release, MaxQuantParams mqpar)
        {
            bool normal = mqpar.HasExperiments;

            table.AddColumn("Ratio M/L", 70, ColumnType.Float, "The ratio between two medium and light label partners.");
            // The normalized ratio over all files is Float when experiments exist and Numeric
            // otherwise. Per-experiment normalized columns are always Numeric.
            table.AddColumn("Ratio M/L normalized", 70, normal ? ColumnType.Float : ColumnType.Numeric, "Normalized ratio between two heavy and light label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio M/L variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio M/L count", 50, ColumnType.Integer, "Number of redundant peptides used for quantitation.");
            if (!release)
            {
                table.AddColumn("Ratio M/L sequence correlation", 70, ColumnType.Double);
                if (mqpar.HasFractions)
                {
                    table.AddColumn("Ratio M/L slice correlation", 70, ColumnType.Double);
                }
            }
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio M/L type", 70, ColumnType.String);
            }
            table.AddColumn("Ratio H/L", 70, ColumnType.Float, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70, normal ? ColumnType.Float : ColumnType.Numeric, "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Integer, "Number of redundant peptides used for quantitation.");
            if (!release)
            {
                table.AddColumn("Ratio H/L sequence correlation", 70, ColumnType.Double);
                if (mqpar.HasFractions)
                {
                    table.AddColumn("Ratio H/L slice correlation", 70, ColumnType.Double);
                }
            }
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type", 70, ColumnType.String);
            }
            table.AddColumn("Ratio H/M", 70, ColumnType.Float, "The ratio between two heavy and medium label partners.");
            table.AddColumn("Ratio H/M normalized", 70, normal ? ColumnType.Float : ColumnType.Numeric, "Normalized ratio between two heavy and medium label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/M variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio H/M count", 50, ColumnType.Integer, "Number of redundant peptides used for quantitation.");
            if (!release)
            {
                table.AddColumn("Ratio H/M sequence correlation", 70, ColumnType.Double);
                if (mqpar.HasFractions)
                {
                    table.AddColumn("Ratio H/M slice correlation", 70, ColumnType.Double);
                }
            }
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/M type", 70, ColumnType.String);
            }
        }

        /// <summary>
        /// A doublet experiment has the single H/L block, ordered like each triplet block.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, bool release, string exp, MaxQuantParams mqpar)
        {
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Float, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Numeric, "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer, "Number of redundant peptides used for quantitation.");
            if (!release)
            {
                table.AddColumn("Ratio H/L sequence correlation " + exp, 70, ColumnType.Double);
                if (mqpar.HasFractions)
                {
                    table.AddColumn("Ratio H/L slice correlation " + exp, 70, ColumnType.Double);
                }
            }
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.String);
            }
        }

        /// <summary>
        /// This is the all-files doublet H/L block. Only its normalized column varies in type with
        /// HasExperiments.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, bool release, MaxQuantParams mqpar)
        {
            bool normal = mqpar.HasExperiments;

            table.AddColumn("Ratio H/L", 70, ColumnType.Float, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70, normal ? ColumnType.Float : ColumnType.Numeric, "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Integer, "Number of redundant peptides used for quantitation.");
            if (!release)
            {
                table.AddColumn("Ratio H/L sequence correlation", 70, ColumnType.Double);
                if (mqpar.HasFractions)
                {
                    table.AddColumn("Ratio H/L slice correlation", 70, ColumnType.Double);
                }
            }
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type", 70, ColumnType.String);
            }
        }

        /// <summary>
        /// Multiplicity 1 and any value above 3 fall into the default branch. FillRatios dispatches
        /// on the same value, so no ratio cell is written for those scopes.
        /// </summary>
        private static void AddRatioColumns(MaxQuantParams mqpar, ITable table, bool release, string exp)
        {
            int multiplicity = TableUtils.GetMultiplicity(mqpar, exp);
            // Ratio columns exist only for doublets and triplets. Singlet scopes get no ratio
            // columns.
            switch (multiplicity)
            {
                case 2:
                    if (exp == null)
                    {
                        AddDoubletRatioColumns(table, release, mqpar);
                    }
                    else
                    {
                        AddDoubletRatioColumns(table, release, exp, mqpar);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        AddTripletRatioColumns(table, release, mqpar);
                    }
                    else
                    {
                        AddTripletRatioColumns(table, release, exp, mqpar);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// A multiplicity of zero passes the negative test, but the loops in the overloads below
        /// then add nothing.
        /// </summary>
        private static void AddReporterColumns(MaxQuantParams mqpar, ITable table, string exp)
        {
            int mult = TableUtils.GetReporterMultiplicity(mqpar, exp);
            // A negative reporter multiplicity means no reporter quantification for this scope, so
            // no reporter columns are added.
            if (mult < 0)
            {
                return;
            }
            // The null scope goes to the overload that takes the parameters, because its intensity
            // column type depends on HasExperiments. The experiment overload takes the name
            // instead.
            if (exp == null)
            {
                AddReporterColumns(mult, table, mqpar);
            }
            else
            {
                AddReporterColumns(mult, table, exp);
            }
        }

        private static void AddReporterColumns(int mult, ITable table, BasicParams mqpar)
        {
            bool withExperiments = mqpar.HasExperiments;
            // Each reporter index gets three columns, starting at 0. For mult 2 the order is
            // "Reporter intensity 0", "Reporter intensity not corrected 0", "Reporter intensity
            // count 0", then the same three for 1.
            for (int i = 0; i < mult; i++)
            {
                // The reporter intensity over all files is Float when experiments exist and
                // Numeric otherwise, matching the choice made for the normalized ratio columns.
                table.AddColumn("Reporter intensity " + i, 70, withExperiments ? ColumnType.Float : ColumnType.Numeric);
                table.AddColumn("Reporter intensity not corrected " + i, 70, ColumnType.Float);
                table.AddColumn("Reporter intensity count " + i, 70, ColumnType.Integer);
            }
        }

        /// <summary>
        /// Per-experiment reporter names put the index before the experiment, as in "Reporter
        /// intensity 0 A". FillReporterRatios builds the same pattern, and the corrected column
        /// here is always Numeric.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table, string exp)
        {
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity " + i + " " + exp, 70, ColumnType.Numeric);
                table.AddColumn("Reporter intensity not corrected " + i + " " + exp, 70, ColumnType.Float);
                table.AddColumn("Reporter intensity count " + i + " " + exp, 70, ColumnType.Integer);
            }
        }

        /// <summary>
        /// Fill produces one row per protein group. Group index i is also written as the id column
        /// and used to look up the AQUAREL and LFQ results.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData cdata, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            // These mirror the values CreateColumns reads. They must come from the same
            // CombinedData and parameters so that every name assigned below exists.
            bool hasProteinNames = cdata.HasProteinNames;
            bool hasGeneNames = cdata.HasGeneNames;
            bool metaInformation = mqpar.ibaq;
            string[] internalModifications = cdata.GetInternalModifications();
            // This must be computed exactly as in CreateColumns. The ratio fill methods write the
            // correlation cells only under the same condition that created those columns, and a
            // row cannot be assigned a column that does not exist.
            bool report = Utils.BuildType.versionType != Utils.VersionType.PublicRelease;

            // This is read once for all groups. A null result skips the LFQ and MS/MS count cells,
            // just as CreateColumns skips their columns.
            LabelFreeQuantResult[] lfqResult = cdata.LabelFreeResult;
            int length = cdata.ProteinGroupCount;
            // Groups are processed in index order and each row is added at the end of its
            // iteration, so rows are added in group-index order.
            for (int i = 0; i < length; i++)
            {
                ProteinGroup group = cdata.GetProteinGroupAt(i);
                // The peptide map is built once per group and shared by all the per-group
                // calculations below.
                Dictionary<int, IdentifiedPeptide> peptideMap = group.GetPeptideMap(cdata.GetPeptides());
                // Each group gets a fresh row. Cells that no branch below assigns keep whatever
                // NewRow gives them.
                DataRow2 row = table.NewRow();
                // The first forward protein's sequence drives the enzyme-specific peptide counts
                // that feed the iBAQ calculation.
                string firstForwardProteinSequence = group.GetFirstForwardProteinSequence(proteinSet);
                // The returned map is keyed by the enzyme arrays from Ibaq.GetEnzyme. The
                // all-files lookup and the per-experiment lookups below both index into it.
                Dictionary<EquatableArray<string>, int> proteaseIdMap = Ibaq.GetIbaqPeptideCount(firstForwardProteinSequence, cdata, mqpar);
                // A value of -1 stands for "no enzyme available". It is passed unchanged into the
                // aggregate iBAQ calculation.
                int tPepCount = -1;
                // This enzyme lookup covers all files. The per-experiment loop reassigns ea with
                // lookups restricted to each experiment's file indices.
                EquatableArray<string> ea = Ibaq.GetEnzyme(mqpar);
                if (ea != null)
                {
                    // The dictionary indexer throws if the map returned for this sequence has no
                    // entry for the enzyme key.
                    tPepCount = proteaseIdMap[ea];
                }
                // This is built per group because the counts come from this group's sequence. The
                // per-experiment iBAQ fill methods index it by experiment name.
                Dictionary<string, int> ePepCounts = new Dictionary<string, int>();
                // This covers all experiment values even when HasExperiments is false. The
                // dictionary then simply has fewer entries or none.
                string[] expArray = mqpar.AllExperimentValues;
                foreach (string exp in expArray)
                {
                    ea = Ibaq.GetEnzyme(mqpar, mqpar.GetFileIndices(exp));
                    if (ea != null)
                    {
                        // Add throws on a repeated key, so the experiment values must be distinct.
                        // Experiments without an enzyme get -1, which ensures every experiment has
                        // an entry for the per-experiment iBAQ lookups.
                        ePepCounts.Add(exp, proteaseIdMap[ea]);
                    }
                    else
                    {
                        // With -1 stored instead of a missing key, a later ePepCounts[exp] lookup
                        // finds an entry for every experiment value.
                        ePepCounts.Add(exp, -1);
                    }
                }

                // The row id is the loop index, which is also the index used for the AQUAREL and
                // LFQ lookups further down.
                row["id"] = i;
                // These id lists are all joined with ';', matching the separator declared for the
                // list columns.
                row["Peptide IDs"] = StringUtils.Concat(";", group.PeptideIds);
                row["Peptide is razor"] = StringUtils.Concat(";", group.RazorPeptide);
                row["Peptide counts (all)"] = StringUtils.Concat(";", group.PeptideCountsAll);
                row["Peptide counts (razor+unique)"] = StringUtils.Concat(";", group.PeptideCountsRazor);
                row["Peptide counts (unique)"] = StringUtils.Concat(";", group.PeptideCountsUnique);
                // The modified peptide, evidence and MS/MS id lists are computed from peptideMap,
                // so they cover only peptides present in that map.
                row["Mod. peptide IDs"] = StringUtils.Concat(";", group.GetModifiedPeptideIds(peptideMap));
                row["Evidence IDs"] = StringUtils.Concat(";", group.GetEvidenceIds(peptideMap));
                row["MS/MS IDs"] = StringUtils.Concat(";", group.GetMsmsIds(peptideMap));
                row["Best MS/MS"] = StringUtils.Concat(";", group.GetBestMsmsIds(peptideMap));
                for (int k = 0; k < internalModifications.Length; k++)
                {
                    // The site index k must follow the order of GetInternalModifications, because
                    // column names are built from that same array.
                    row[internalModifications[k] + " site IDs"] = StringUtils.Concat(";", group.GetSiteIds(k));
                }
                for (int k = 0; k < internalModifications.Length; k++)
                {
                    // Positions come from modification k of this group together with the group
                    // index i. The loop below changes the returned array in place.
                    int[] sitePositions = group.GetSitePositions(k, cdata, i);
                    for (int j = 0; j < sitePositions.Length; j++)
                    {
                        // Site positions are shifted by one before sorting, so a position of 0 is
                        // written as 1. The increment modifies the returned array in place.
                        sitePositions[j]++;
                    }
                    // Sorting runs after the shift. For example, returned positions [9, 2] become
                    // [10, 3] and then [3, 10], written as "3;10"; an empty array gives an empty
                    // join.
                    Array.Sort(sitePositions);
                    row[internalModifications[k] + " site positions"] = StringUtils.Concat(";", sitePositions);
                }
                // Protein and majority ids are joined in the order the group stores them.
                row["Protein IDs"] = StringUtils.Concat(";", group.ProteinIds);
                row["Majority protein IDs"] = StringUtils.Concat(";", group.MajorityProteinIds);
                if (hasProteinNames)
                {
                    row["Protein names"] = StringUtil.Replace(StringUtils.Concat(";", group.ProteinNames), StringUtil.invalidR);
                }
                if (hasGeneNames)
                {
                    row["Gene names"] = StringUtil.Replace(StringUtils.Concat(";", group.GeneNames), StringUtil.invalidR);
                }
                // The headers are joined first, so the 256-character cut below applies to the
                // whole joined text, not to each header.
                string fastaHeaders = StringUtils.Concat(";", group.FastaHeaders);
                // Headers are cut to their first 256 characters after joining. A 300-character
                // joined string, for example, keeps characters 0 to 255, and the cut can fall in
                // the middle of a header.
                if (fastaHeaders.Length > 256)
                {
                    fastaHeaders = fastaHeaders.Substring(0, 256);
                }
                // The replacement with StringUtil.invalidR runs after the cut, as it does for
                // protein and gene names.
                row["Fasta headers"] = StringUtil.Replace(fastaHeaders, StringUtil.invalidR);
                // An empty string marks an unset flag. Reverse and Contaminant are left unassigned
                // instead.
                row["Only identified by site"] = group.SavedBySite ? "+" : "";
                // These counts are written as ints, matching the Integer columns created for them.
                row["Number of proteins"] = group.ProteinCount;
                int peptideCount = group.GetPeptideCount();
                row["Peptides"] = peptideCount;
                row["Razor + unique peptides"] = group.GetQuantPeptideCount();
                // The overall unique count here and the per-experiment counts below use the
                // overloads without and with file indices on the same group and map.
                row["Unique peptides"] = group.GetUniquePeptideCount(cdata, peptideMap);
                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp in exps)
                    {
                        // Each experiment's three counts are restricted to that experiment's raw
                        // files.
                        var fileIndices = mqpar.GetFileIndices(exp);
                        row["Unique peptides " + exp] = group.GetUniquePeptideCount(cdata, fileIndices, peptideMap);
                        row["Razor + unique peptides " + exp] = group.GetRazorPeptideCount(cdata, fileIndices, peptideMap);
                        row["Peptides " + exp] = group.GetPeptideCount(cdata, fileIndices, peptideMap);
                    }
                }
                // Without a protein set the coverage, weight and length cells stay unset. The
                // per-experiment coverage further down is still computed with the same possibly
                // null set.
                if (proteinSet != null)
                {
                    // All five values need the protein set, so they are computed together inside
                    // this test.
                    double sequenceCoverage = group.CalcSequenceCoverage(proteinSet, cdata, peptideMap);
                    double uniqueAndRazorSequenceCoverage = group.CalcRazorSequenceCoverage(proteinSet, cdata, peptideMap);
                    double uniqueSequenceCoverage = group.CalcUniqueSequenceCoverage(proteinSet, cdata, peptideMap);
                    double molecularWeight = group.CalcMolecularWeight(proteinSet);
                    int[] sequenceLengths = group.GetSequenceLengths(proteinSet);
                    // Coverage is written with 3 digits and molecular weight with 5, as passed to
                    // SetDouble.
                    TableUtils.SetDouble(row, "Sequence coverage [%]", sequenceCoverage, 3);
                    TableUtils.SetDouble(row, "Unique + razor sequence coverage [%]", uniqueAndRazorSequenceCoverage, 3);
                    TableUtils.SetDouble(row, "Unique sequence coverage [%]", uniqueSequenceCoverage, 3);
                    TableUtils.SetDouble(row, "Mol. weight [kDa]", molecularWeight, 5);
                    // The first entry is taken as the leading protein's length. An empty array
                    // from GetSequenceLengths would throw here.
                    row["Sequence length"] = sequenceLengths[0];
                    row["Sequence lengths"] = StringUtils.Concat(";", sequenceLengths);
                }
                // The evidence list is fetched once and reused by the fraction loop and by the
                // per-column-name loop below.
                AbstractEvidence[] ev = group.GetEvidence(peptideMap);
                if (mqpar.HasFractions)
                {
                    // distri counts every evidence per fraction, while frac counts only razor
                    // evidence. Both are keyed by the fraction number.
                    Dictionary<int, double> distri = new Dictionary<int, double>();
                    Dictionary<int, double> frac = new Dictionary<int, double>();
                    double summedFractions = 0;
                    int count = 0;
                    foreach (AbstractEvidence evidence in ev)
                    {
                        // The evidence's modified peptide must resolve to a peptide present in
                        // peptideMap, or the indexer throws.
                        int id = peptideMap[cdata.GetModifiedPeptideAt(evidence.ModifiedPeptideId, peptideMap).PeptideId].Id;
                        // Razor status is tested on the resolved peptide id, so all evidence of
                        // one peptide counts the same way.
                        bool isRazor = group.IsRazor(id);
                        // Fractions is indexed by raw file index, so it needs an entry for each
                        // raw file index that occurs in this group's evidence.
                        short fracId = mqpar.Fractions[evidence.RawFileIndex];
                        // Raw files whose fraction entry is short.MaxValue are treated as having
                        // no fraction. Their evidence counts neither toward the fraction average
                        // nor toward any per-fraction cell.
                        if (fracId == short.MaxValue)
                        {
                            continue;
                        }
                        if (isRazor)
                        {
                            if (!frac.ContainsKey(fracId))
                            {
                                frac.Add(fracId, 0);
                            }
                            frac[fracId] = frac[fracId] + 1;
                            // The fraction number itself is added, not a count, so dividing by
                            // count after the loop gives the mean fraction.
                            summedFractions += fracId;
                            count++;
                        }
                        // Every evidence that passed the short.MaxValue test is counted here,
                        // razor or not.
                        if (!distri.ContainsKey(fracId))
                        {
                            distri.Add(fracId, 0);
                        }
                        distri[fracId] = distri[fracId] + 1;
                    }

                    if (count > 0)
                    {
                        // This is the mean fraction number over razor evidence only. For example,
                        // razor evidence in fractions 2, 2 and 5 gives 9 / 3 = 3. With no razor
                        // evidence the average is NaN, never a division by zero.
                        summedFractions = summedFractions / count;
                    }
                    else
                    {
                        summedFractions = double.NaN;
                    }
                    TableUtils.SetDouble(row, "Fraction average", summedFractions, 3);
                    // The keys come only from frac, so only fractions with razor evidence produce
                    // a cell.
                    int[] keys = ArrayUtils.GetKeys(frac);
                    foreach (int k in keys)
                    {
                        // Only fractions that have at least one razor evidence receive a value.
                        // Cells for the other fraction columns are left unset. The distri counts
                        // gathered above include non-razor evidence but are not written to the
                        // row.
                        row["Fraction " + k] = (int)Math.Round(frac[k]);
                    }
                }
                // For each column name two counts per experiment value are gathered, one over all
                // evidence and one over razor evidence only.
                string[] columnValues = mqpar.GetColumnNames();
                foreach (string n in columnValues)
                {
                    // Both dictionaries are rebuilt for each column name, so counts never carry
                    // over from one name to the next.
                    Dictionary<string, double> allExperiments = new Dictionary<string, double>();
                    Dictionary<string, double> allExperimentsRazor = new Dictionary<string, double>();
                    foreach (AbstractEvidence evidence in ev)
                    {
                        // This uses the same lookup as the fraction loop, with the same
                        // requirement that the peptide exists in peptideMap.
                        int id = peptideMap[cdata.GetModifiedPeptideAt(evidence.ModifiedPeptideId, peptideMap).PeptideId].Id;
                        bool isRazor = group.IsRazor(id);
                        // GetValue maps the evidence's raw file and the column name to an
                        // experiment value, which becomes the second part of the cell name.
                        string experiment = mqpar.GetValue(evidence.RawFileIndex, n);
                        // Evidence from raw files that have no value for this column name is
                        // skipped.
                        if (experiment == null)
                        {
                            continue;
                        }
                        if (!allExperiments.ContainsKey(experiment))
                        {
                            allExperiments.Add(experiment, 0);
                        }
                        allExperiments[experiment] = allExperiments[experiment] + 1;
                        // The razor dictionary gets a key only on the first razor evidence for
                        // that value, so its keys can be fewer than those of allExperiments.
                        if (isRazor)
                        {
                            if (!allExperimentsRazor.ContainsKey(experiment))
                            {
                                allExperimentsRazor.Add(experiment, 0);
                            }
                            allExperimentsRazor[experiment] = allExperimentsRazor[experiment] + 1;
                        }
                    }

                    string[] keys = ArrayUtils.GetKeys(allExperimentsRazor);
                    foreach (string exp in keys)
                    {
                        // Only razor counts are written to the technical-replicate cells; the
                        // all-evidence counts are not. An experiment value with no razor evidence
                        // leaves its cell unset.
                        row[n + " " + exp] = (int)Math.Round(allExperimentsRazor[exp]);
                    }
                }

                // The PEP value is rounded to 5 significant digits.
                row["PEP"] = NumUtils.RoundSignificantDigits(group.GetPep(cdata), 5);

                // Ratio cells are written for the all-files scope first and then for each
                // experiment, the same scopes for which AddRatioColumns made columns.
                FillRatios(group, cdata, mqpar, row, proteinSet, report, null, peptideMap);
                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp in exps)
                    {
                        FillRatios(group, cdata, mqpar, row, proteinSet, report, exp, peptideMap);
                    }
                }

                // Reporter cells follow the same scopes as their columns, and a negative reporter
                // multiplicity in a scope writes nothing.
                FillReporters(group, cdata, mqpar, row, null, peptideMap);
                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp in exps)
                    {
                        FillReporters(group, cdata, mqpar, row, exp, peptideMap);
                    }
                }

                // Intensity cells are written for all files, then for each experiment, using the
                // multiplicity of each scope.
                FillIntensities(group, cdata, mqpar, row, null, peptideMap);
                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp in exps)
                    {
                        FillIntensities(group, cdata, mqpar, row, exp, peptideMap);
                    }
                }

                if (mqpar.HasExperiments)
                {
                    string[] exps = mqpar.AllExperimentValues;
                    foreach (string exp in exps)
                    {
                        // Coverage per experiment uses that experiment's raw files and the shared
                        // peptide map.
                        double sequenceCoverage = group.CalcSequenceCoverage(proteinSet, cdata, mqpar.GetFileIndices(exp), peptideMap);
                        TableUtils.SetDouble(row, "Sequence coverage " + exp + " [%]", sequenceCoverage, 3);
                    }
                }

                if (metaInformation)
                {
                    // The same IbaqResult supplies the fit values for the all-files call through
                    // IbaqA and IbaqB and for each experiment through GetIbaqA and GetIbaqB.
                    IbaqResult ir = cdata.IbaqResult;
                    // The iBAQ over all files uses the enzyme peptide count tPepCount.
                    // Per-experiment iBAQ uses the count for that experiment's files from
                    // ePepCounts.
                    FillIbaq(group, cdata, mqpar, row, ir, tPepCount, null, null, peptideMap);
                    if (mqpar.HasExperiments)
                    {
                        string[] exps = mqpar.AllExperimentValues;
                        foreach (string exp in exps)
                        {
                            FillIbaq(group, cdata, mqpar, row, ir, tPepCount, exp, ePepCounts, peptideMap);
                        }
                    }
                }

                if (mqpar.avalon)
                {
                    AvalonResult ir = cdata.AvalonResult;
                    // The group index i is passed, not the group, so AvalonResult must hold its
                    // intensities in group-index order.
                    FillAquarel(i, ir, row);
                }

                if (lfqResult != null)
                {
                    // Results are walked in the same order as in CreateColumns, writing LFQ cells
                    // and then MS/MS count cells for each result's experiments.
                    foreach (var lf in lfqResult)
                    {
                        // The LFQ value for experiment k is column k of the result's row for this
                        // group index. This requires the result rows to be ordered like the
                        // protein groups.
                        var exps = lf.GetExperiments();
                        for (int k = 0; k < exps.Length; k++)
                        {
                            // Both the list and the single name exps[k] are passed. FillLfq uses
                            // the name for the multiplicity and hybrid tests, and k for the
                            // position inside the result row.
                            FillLfq(row, exps, lf, i, k, mqpar, exps[k]);
                        }
                        foreach (string exp in exps)
                        {
                            // MS/MS counts are written per experiment name, and only singlet
                            // experiments get a cell.
                            FillMsmsCount(group, cdata, mqpar, row, exp, peptideMap);
                        }
                    }
                }

                // Reverse and Contaminant are assigned only when set, unlike "Only identified by
                // site", which gets an empty string otherwise.
                if (group.IsReverse)
                {
                    row["Reverse"] = "+";
                }

                if (group.IsContaminant)
                {
                    row["Contaminant"] = "+";
                }

                // The row is added once all its cells are set, and nothing writes to it
                // afterwards.
                table.AddRow(row);
                // A full collection runs every 50 groups, starting with the first one (i = 0).
                // This bounds memory held by the per-group maps and evidence arrays.
                if (i % 50 == 0)
                {
                    GC.Collect();
                }
            }
        }

        /// <summary>
        /// Worked example: for group 4 and k = 1, the L cell takes lf.GetRow(4, 0)[1], M takes
        /// lf.GetRow(4, 1)[1] and H takes lf.GetRow(4, 2)[1], each named with exps[1].
        /// </summary>
        private static void FillTripletLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k)
        {
            // The second argument of GetRow selects the label row: 0 is L, 1 is M and 2 is H for a
            // triplet.
            TableUtils.SetDouble(row, "LFQ intensity L " + exps[k], lf.GetRow(i, 0)[k], 5);
            TableUtils.SetDouble(row, "LFQ intensity M " + exps[k], lf.GetRow(i, 1)[k], 5);
            TableUtils.SetDouble(row, "LFQ intensity H " + exps[k], lf.GetRow(i, 2)[k], 5);
        }

        /// <summary>
        /// For a doublet only label rows 0 and 1 are read, written as L and H.
        /// </summary>
        private static void FillDoubletLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k)
        {
            TableUtils.SetDouble(row, "LFQ intensity L " + exps[k], lf.GetRow(i, 0)[k], 5);
            TableUtils.SetDouble(row, "LFQ intensity H " + exps[k], lf.GetRow(i, 1)[k], 5);
        }

        /// <summary>
        /// Hybrid and singlet experiments both read label row 0 into the unlabeled column.
        /// </summary>
        private static void FillSingletLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k)
        {
            TableUtils.SetDouble(row, "LFQ intensity " + exps[k], lf.GetRow(i, 0)[k], 5);
        }

        /// <summary>
        /// Each label value uses its label index, the experiment's raw files, the experiment's
        /// peptide count and the experiment's fit values A and B. The fit mode comes from
        /// mqpar.ibaqLogFit.
        /// </summary>
        private static void FillTripletIbaq(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, IbaqResult ir,
            string exp, IDictionary<string, int> ePepCounts, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            // ePepCounts[exp] relies on every experiment having been added in Fill, with -1 where
            // no enzyme was found.
            double ibaqL = group.GetIbaq(cdata, mqpar.GetFileIndices(exp), 0, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit, mqpar, peptideMap, false);
            double ibaqM = group.GetIbaq(cdata, mqpar.GetFileIndices(exp), 1, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit, mqpar, peptideMap, false);
            double ibaqH = group.GetIbaq(cdata, mqpar.GetFileIndices(exp), 2, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit, mqpar, peptideMap, false);

            // The unlabeled iBAQ value is the sum of the label values. For example, L = 10, M = 20
            // and H = 30 give 60.
            TableUtils.SetDouble(row, "iBAQ " + exp, ibaqL + ibaqM + ibaqH, 5);
            TableUtils.SetDouble(row, "iBAQ L " + exp, ibaqL, 5);
            TableUtils.SetDouble(row, "iBAQ M " + exp, ibaqM, 5);
            TableUtils.SetDouble(row, "iBAQ H " + exp, ibaqH, 5);
        }

        /// <summary>
        /// The doublet per-experiment iBAQ reads labels 0 and 1 and writes their sum as the
        /// unlabeled value, so 10 and 30 give 40.
        /// </summary>
        private static void FillDoubletIbaq(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, IbaqResult ir,
           string exp, IDictionary<string, int> ePepCounts, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ibaqL = group.GetIbaq(cdata, mqpar.GetFileIndices(exp), 0, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit, mqpar, peptideMap, false);
            double ibaqH = group.GetIbaq(cdata, mqpar.GetFileIndices(exp), 1, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit, mqpar, peptideMap, false);

            TableUtils.SetDouble(row, "iBAQ " + exp, ibaqL + ibaqH, 5);
            TableUtils.SetDouble(row, "iBAQ L " + exp, ibaqL, 5);
            TableUtils.SetDouble(row, "iBAQ H " + exp, ibaqH, 5);
        }

        /// <summary>
        /// A singlet reads label 0 only, and with no label columns its one value goes to "iBAQ
        /// exp".
        /// </summary>
        private static void FillSingletIbaq(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, IbaqResult ir,
           string exp, IDictionary<string, int> ePepCounts, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ibaq = group.GetIbaq(cdata, mqpar.GetFileIndices(exp), 0, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), mqpar.ibaqLogFit, mqpar, peptideMap, false);

            TableUtils.SetDouble(row, "iBAQ " + exp, ibaq, 5);
        }

        /// <summary>
        /// The all-files overload uses the enzyme count tPepCount, which is -1 when no enzyme was
        /// found, and the result's overall IbaqA and IbaqB instead of per-experiment values.
        /// </summary>
        private static void FillTripletIbaq(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, IbaqResult ir, int tPepCount, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ibaqL = group.GetIbaq(cdata, 0, tPepCount, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit, mqpar, peptideMap, false);
            double ibaqM = group.GetIbaq(cdata, 1, tPepCount, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit, mqpar, peptideMap, false);
            double ibaqH = group.GetIbaq(cdata, 2, tPepCount, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit, mqpar, peptideMap, false);

            TableUtils.SetDouble(row, "iBAQ", ibaqL + ibaqM + ibaqH, 5);
            TableUtils.SetDouble(row, "iBAQ L", ibaqL, 5);
            TableUtils.SetDouble(row, "iBAQ M", ibaqM, 5);
            TableUtils.SetDouble(row, "iBAQ H", ibaqH, 5);
        }

        /// <summary>
        /// This works like the all-files triplet with labels 0 and 1 only. The summed column gets
        /// ibaqL + ibaqH.
        /// </summary>
        private static void FillDoubletIbaq(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, IbaqResult ir, int tPepCount, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ibaqL = group.GetIbaq(cdata, 0, tPepCount, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit, mqpar, peptideMap, false);
            double ibaqH = group.GetIbaq(cdata, 1, tPepCount, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit, mqpar, peptideMap, false);

            TableUtils.SetDouble(row, "iBAQ", ibaqL + ibaqH, 5);
            TableUtils.SetDouble(row, "iBAQ L", ibaqL, 5);
            TableUtils.SetDouble(row, "iBAQ H", ibaqH, 5);
        }

        /// <summary>
        /// The all-files singlet iBAQ is taken from label 0.
        /// </summary>
        private static void FillSingletIbaq(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, IbaqResult ir, int tPepCount, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ibaq = group.GetIbaq(cdata, 0, tPepCount, ir.IbaqA, ir.IbaqB, mqpar.ibaqLogFit, mqpar, peptideMap, false);

            TableUtils.SetDouble(row, "iBAQ", ibaq, 5);
        }

        /// <summary>
        /// The result is a single value per group index, written with 5 as the SetDouble argument.
        /// </summary>
        private static void FillAquarel(int pgindex, AvalonResult ir, DataRow2 row)
        {
            // The AQUAREL value is looked up by protein group index, not by any group identifier.
            TableUtils.SetDouble(row, "AQUAREL", ir.GetIntensity(pgindex), 5);
        }

        /// <summary>
        /// Label index 0 over this experiment's raw files gives the single intensity.
        /// </summary>
        private static void FillSingletIntensities(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double intensityL = group.GetIntensity(cdata, mqpar.GetFileIndices(exp), 0, mqpar, peptideMap);

            TableUtils.SetDouble(row, "Intensity " + exp, intensityL, 5);
        }

        /// <summary>
        /// Labels 0, 1 and 2 are read separately over this experiment's files, and the unlabeled
        /// column gets their sum.
        /// </summary>
        private static void FillTripletIntensities(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double intensityL = group.GetIntensity(cdata, mqpar.GetFileIndices(exp), 0, mqpar, peptideMap);
            double intensityM = group.GetIntensity(cdata, mqpar.GetFileIndices(exp), 1, mqpar, peptideMap);
            double intensityH = group.GetIntensity(cdata, mqpar.GetFileIndices(exp), 2, mqpar, peptideMap);

            // The total intensity is the sum of the label intensities. For example, L = 1e6 and H
            // = 3e6 give 4e6 for a doublet.
            TableUtils.SetDouble(row, "Intensity " + exp, intensityL + intensityM + intensityH, 5);
            TableUtils.SetDouble(row, "Intensity L " + exp, intensityL, 5);
            TableUtils.SetDouble(row, "Intensity M " + exp, intensityM, 5);
            TableUtils.SetDouble(row, "Intensity H " + exp, intensityH, 5);
        }

        /// <summary>
        /// A doublet experiment reads labels 0 and 1, so L = 1e6 and H = 3e6 give 4e6 in "Intensity
        /// exp".
        /// </summary>
        private static void FillDoubletIntensities(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double intensityL = group.GetIntensity(cdata, mqpar.GetFileIndices(exp), 0, mqpar, peptideMap);
            double intensityH = group.GetIntensity(cdata, mqpar.GetFileIndices(exp), 1, mqpar, peptideMap);

            TableUtils.SetDouble(row, "Intensity " + exp, intensityL + intensityH, 5);
            TableUtils.SetDouble(row, "Intensity L " + exp, intensityL, 5);
            TableUtils.SetDouble(row, "Intensity H " + exp, intensityH, 5);
        }

        /// <summary>
        /// The all-files overloads call GetIntensity without file indices, covering every raw file.
        /// </summary>
        private static void FillTripletIntensities(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double intensityL = group.GetIntensity(cdata, 0, mqpar, peptideMap);
            double intensityM = group.GetIntensity(cdata, 1, mqpar, peptideMap);
            double intensityH = group.GetIntensity(cdata, 2, mqpar, peptideMap);

            TableUtils.SetDouble(row, "Intensity", intensityL + intensityM + intensityH, 5);
            TableUtils.SetDouble(row, "Intensity L", intensityL, 5);
            TableUtils.SetDouble(row, "Intensity M", intensityM, 5);
            TableUtils.SetDouble(row, "Intensity H", intensityH, 5);
        }

        /// <summary>
        /// The all-files doublet sum is ibaqL-style: labels 0 and 1 added into the plain
        /// "Intensity" cell.
        /// </summary>
        private static void FillDoubletIntensities(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double intensityL = group.GetIntensity(cdata, 0, mqpar, peptideMap);
            double intensityH = group.GetIntensity(cdata, 1, mqpar, peptideMap);

            TableUtils.SetDouble(row, "Intensity", intensityL + intensityH, 5);
            TableUtils.SetDouble(row, "Intensity L", intensityL, 5);
            TableUtils.SetDouble(row, "Intensity H", intensityH, 5);
        }

        /// <summary>
        /// The all-files singlet writes label 0 into the plain "Intensity" cell.
        /// </summary>
        private static void FillSingletIntensities(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double intensity = group.GetIntensity(cdata, 0, mqpar, peptideMap);

            TableUtils.SetDouble(row, "Intensity", intensity, 5);
        }

        /// <summary>
        /// This mirrors AddIntensityColumns case by case, so any multiplicity outside 1 to 3 writes
        /// nothing.
        /// </summary>
        private static void FillIntensities(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row,
            string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            int multiplicity = TableUtils.GetMultiplicity(mqpar, exp);
            switch (multiplicity)
            {
                case 1:
                    if (exp == null)
                    {
                        FillSingletIntensities(group, cdata, mqpar, row, peptideMap);
                    }
                    else
                    {
                        FillSingletIntensities(group, cdata, mqpar, row, exp, peptideMap);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        FillDoubletIntensities(group, cdata, mqpar, row, peptideMap);
                    }
                    else
                    {
                        FillDoubletIntensities(group, cdata, mqpar, row, exp, peptideMap);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletIntensities(group, cdata, mqpar, row, peptideMap);
                    }
                    else
                    {
                        FillTripletIntensities(group, cdata, mqpar, row, exp, peptideMap);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Unlike AddLfqColumns, the hybrid test here bypasses the switch, so a hybrid experiment
        /// gets only its unlabeled cell.
        /// </summary>
        private static void FillLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k, MaxQuantParams mqpar, string exp)
        {
            int mult =  TableUtils.GetMultiplicity(mqpar, exp);
            bool isHybrid = TableUtils.GetIsHybrid(mqpar, exp);
            // For hybrid experiments only the single unlabeled LFQ value is written, whatever the
            // multiplicity.
            if (isHybrid)
            {
                FillSingletLfq(row, exps, lf, i, k);
            }
            else
            {
                // With no default branch, multiplicities outside 1 to 3 write no LFQ cell,
                // matching the columns AddLfqColumns skipped.
                switch (mult)
                {
                    case 1:
                        FillSingletLfq(row, exps, lf, i, k);
                        break;
                    case 2:
                        FillDoubletLfq(row, exps, lf, i, k);
                        break;
                    case 3:
                        FillTripletLfq(row, exps, lf, i, k);
                        break;
                }
            }
        }

        /// <summary>
        /// Only multiplicity 1 writes, matching AddMsmsCountColumns. Any other multiplicity leaves
        /// the scope without a cell because its column does not exist.
        /// </summary>
        private static void FillMsmsCount(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            int mult = TableUtils.GetMultiplicity(mqpar, exp);
            switch (mult)
            {
                case 1:
                    // The MS/MS count is taken only over the raw files of this experiment.
                    TableUtils.SetDouble(row, "MS/MS Count " + exp, group.GetMsmsCount(cdata, mqpar.GetFileIndices(exp), mqpar, peptideMap), 5);
                    break;
            }
        }

        /// <summary>
        /// This dispatches like AddIbaqColumns. tPepCount is used by the all-files branches and
        /// ePepCounts by the experiment branches.
        /// </summary>
        private static void FillIbaq(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, IbaqResult ir, int tPepCount,
            string exp, IDictionary<string, int> ePepCounts, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            int multiplicity = TableUtils.GetMultiplicity(mqpar, exp);
            switch (multiplicity)
            {
                case 1:
                    if (exp == null)
                    {
                        // A null experiment selects the overloads that ignore ePepCounts. This is
                        // why the aggregate call can pass null for it.
                        FillSingletIbaq(group, cdata, mqpar, row, ir, tPepCount, peptideMap);
                    }
                    else
                    {
                        FillSingletIbaq(group, cdata, mqpar, row, ir, exp, ePepCounts, peptideMap);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        FillDoubletIbaq(group, cdata, mqpar, row, ir, tPepCount, peptideMap);
                    }
                    else
                    {
                        FillDoubletIbaq(group, cdata, mqpar, row, ir, exp, ePepCounts, peptideMap);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletIbaq(group, cdata, mqpar, row, ir, tPepCount, peptideMap);
                    }
                    else
                    {
                        FillTripletIbaq(group, cdata, mqpar, row, ir, exp, ePepCounts, peptideMap);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// A null exp writes the unsuffixed all-files ratio cells, and a named exp writes that
        /// experiment's suffixed cells.
        /// </summary>
        private static void FillRatios(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, ProteinSet proteinSet, bool release, string exp, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            // This follows the same multiplicity dispatch as AddRatioColumns, so only doublet and
            // triplet cells are written.
            int multiplicity = TableUtils.GetMultiplicity(mqpar, exp);
            switch (multiplicity)
            {
                case 2:
                    if (exp == null)
                    {
                        FillDoubletRatios(group, cdata, mqpar, row, proteinSet, release, peptideMap);
                    }
                    else
                    {
                        FillDoubletRatios(group, cdata, mqpar, row, proteinSet, release, exp, peptideMap);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletRatios(group, cdata, mqpar, row, proteinSet, release, peptideMap);
                    }
                    else
                    {
                        FillTripletRatios(group, cdata, mqpar, row, proteinSet, release, exp, peptideMap);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The reporter multiplicity comes from GetReporterMultiplicity, separate from the label
        /// multiplicity that drives ratios and intensities.
        /// </summary>
        private static void FillReporters(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            int mult = TableUtils.GetReporterMultiplicity(mqpar, exp);
            // This mirrors AddReporterColumns, so cells are written only when the columns were
            // created.
            if (mult < 0)
            {
                return;
            }
            if (exp == null)
            {
                FillReporterRatios(mult, group, cdata, mqpar, row, peptideMap);
            }
            else
            {
                FillReporterRatios(mult, group, cdata, mqpar, row, exp, peptideMap);
            }
        }

        /// <summary>
        /// This writes reporter intensities, uncorrected intensities and counts over all files. One
        /// call fills all three arrays through out parameters, then index i writes to the columns
        /// for reporter i.
        /// </summary>
        private static void FillReporterRatios(int mult, ProteinGroup proteinGroup, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double[] intensities;
            double[] intensitiesNotCorrected;
            int[] counts;
            proteinGroup.GetReporterIntensities(mult, cdata, out intensities, out intensitiesNotCorrected, out counts, mqpar, peptideMap);
            for (int i = 0; i < mult; i++)
            {
                // The arrays returned through out must hold at least mult entries. Index i here
                // matches the "Reporter intensity i" column created for the same multiplicity.
                TableUtils.SetDouble(row, "Reporter intensity " + i, intensities[i], 5);
                TableUtils.SetDouble(row, "Reporter intensity not corrected " + i, intensitiesNotCorrected[i], 5);
                // Counts are assigned directly as ints rather than through SetDouble, matching the
                // Integer count columns.
                row["Reporter intensity count " + i] = counts[i];
            }
        }

        /// <summary>
        /// This is the experiment-scoped counterpart, writing names such as "Reporter intensity 0
        /// A".
        /// </summary>
        private static void FillReporterRatios(int mult, ProteinGroup proteinGroup, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            // Reporter intensities here are restricted to the raw files of the experiment.
            HashSet<int> indices = mqpar.GetFileIndices(exp);
            double[] intensities;
            double[] intensitiesNotCorrected;
            int[] counts;
            // The file-index overload restricts all three arrays to this experiment's raw files.
            proteinGroup.GetReporterIntensities(mult, indices, cdata, out intensities, out intensitiesNotCorrected, out counts, mqpar, peptideMap);
            for (int i = 0; i < mult; i++)
            {
                TableUtils.SetDouble(row, "Reporter intensity " + i + " " + exp, intensities[i], 5);
                TableUtils.SetDouble(row, "Reporter intensity not corrected " + i + " " + exp, intensitiesNotCorrected[i], 5);
                row["Reporter intensity count " + i + " " + exp] = counts[i];
            }
        }

        /// <summary>
        /// The all-files doublet uses the overloads without file indices for the ratio and both
        /// correlations.
        /// </summary>
        private static void FillDoubletRatios(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, ProteinSet proteinSet, bool release, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ratio, ratioN, ratioStdDev;
            int ratioC;
            RatioEstimation estimation;
            // In a doublet the heavy label has index 1, so the pair (1, 0) is the H/L ratio.
            group.GetRatio(1, 0, cdata, out ratio, out ratioN, out ratioC, out ratioStdDev, mqpar, peptideMap, out estimation);
            TableUtils.SetDouble(row, "Ratio H/L", ratio, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized", ratioN, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%]", ratioStdDev, 5);
            // The count is written as an int into the Integer count column.
            row["Ratio H/L count"] = ratioC;
            if (!release)
            {
                // The arguments true, 1 and 0 follow the same label order as GetRatio, so the
                // correlation belongs to the H/L pair.
                TableUtils.SetDouble(row, "Ratio H/L sequence correlation", group.GetSequenceRatioCorrelation(cdata, proteinSet, true, 1, 0, mqpar, peptideMap), 5);
                if (mqpar.HasFractions)
                {
                    // The slice correlation cell is written only under the same fraction condition
                    // that created its column.
                    TableUtils.SetDouble(row, "Ratio H/L slice correlation", group.GetRatioSliceCorrelation(cdata, true, 1, 0, mqpar, peptideMap), 5);
                }
            }
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type"] = RatioEstimationToString(estimation);
            }
        }

        /// <summary>
        /// This maps an estimation mode to the text of the "type" column. It is public so that
        /// other code can produce the same text.
        /// </summary>
        public static string RatioEstimationToString(RatioEstimation ratioEstimation)
        {
            switch (ratioEstimation)
            {
                case RatioEstimation.Linear:
                    return "Linear";
                case RatioEstimation.Plateau:
                    return "Plateau";
                case RatioEstimation.LeaveOutIso:
                    return "Leave out requantified";
                default:
                    // Any estimation value other than the three listed, including ones added to
                    // the enum later, is reported as "Median".
                    return "Median";
            }
        }

        /// <summary>
        /// This is the experiment-scoped doublet, writing the same cells with the experiment
        /// appended.
        /// </summary>
        private static void FillDoubletRatios(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, ProteinSet proteinSet, bool release, string exp, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ratio, ratioN, ratioStdDev;
            int ratioC;
            // The file set is fetched once and reused for the ratio and both correlations.
            HashSet<int> fileIndices = mqpar.GetFileIndices(exp);
            RatioEstimation estimation;
            // Label pair (1, 0) again gives H/L, now restricted to this experiment's files.
            group.GetRatio(1, 0, fileIndices, cdata, out ratio, out ratioN, out ratioC, out ratioStdDev, mqpar, peptideMap, out estimation);
            TableUtils.SetDouble(row, "Ratio H/L " + exp, ratio, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized " + exp, ratioN, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, ratioStdDev, 5);
            row["Ratio H/L count " + exp] = ratioC;
            if (!release)
            {
                // Both correlations take the same fileIndices as the ratio, so all three values
                // describe the same set of raw files.
                TableUtils.SetDouble(row, "Ratio H/L sequence correlation " + exp, group.GetSequenceRatioCorrelation(cdata, proteinSet, true, fileIndices, 1, 0, mqpar, peptideMap), 5);
                if (mqpar.HasFractions)
                {
                    TableUtils.SetDouble(row, "Ratio H/L slice correlation " + exp, group.GetRatioSliceCorrelation(cdata, true, 1, 0, fileIndices, mqpar, peptideMap), 5);
                }
            }
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type " + exp] = RatioEstimationToString(estimation);
            }
        }

        /// <summary>
        /// Three GetRatio calls fill the three blocks in the same order as AddTripletRatioColumns:
        /// M/L, H/L, H/M.
        /// </summary>
        private static void FillTripletRatios(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, ProteinSet proteinSet, bool release, string exp, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ratio, ratioM, ratioN, ratioStdDev;
            int ratioC;
            HashSet<int> fileIndices = mqpar.GetFileIndices(exp);
            RatioEstimation estimation;
            // Label indices are 0 for L, 1 for M and 2 for H. In a triplet, (1, 0) is M/L, (2, 0)
            // is H/L and (2, 1) is H/M, and each call overwrites the shared out variables before
            // they are written.
            group.GetRatio(1, 0, fileIndices, cdata, out ratio, out ratioN, out ratioC, out ratioStdDev, mqpar, peptideMap, out estimation);
            TableUtils.SetDouble(row, "Ratio M/L " + exp, ratio, 5);
            TableUtils.SetDouble(row, "Ratio M/L normalized " + exp, ratioN, 5);
            TableUtils.SetDouble(row, "Ratio M/L variability [%] " + exp, ratioStdDev, 5);
            row["Ratio M/L count " + exp] = ratioC;
            if (!release)
            {
                // The sequence correlation for M/L uses the pair (1, 0) and the experiment's
                // files.
                TableUtils.SetDouble(row, "Ratio M/L sequence correlation " + exp, group.GetSequenceRatioCorrelation(cdata, proteinSet, true, fileIndices, 1, 0, mqpar, peptideMap), 5);
                if (mqpar.HasFractions)
                {
                    TableUtils.SetDouble(row, "Ratio M/L slice correlation " + exp, group.GetRatioSliceCorrelation(cdata, true, 1, 0, fileIndices, mqpar, peptideMap), 5);
                }
            }
            if (mqpar.advancedRatios)
            {
                row["Ratio M/L type " + exp] = RatioEstimationToString(estimation);
            }
            // ratioM receives the H/L ratio here; ratioN, ratioC and ratioStdDev are reused from
            // the M/L call.
            group.GetRatio(2, 0, fileIndices, cdata, out ratioM, out ratioN, out ratioC, out ratioStdDev, mqpar, peptideMap, out estimation);
            // The H/L values come from the second call and are written before the third call
            // overwrites the shared variables.
            TableUtils.SetDouble(row, "Ratio H/L " + exp, ratioM, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized " + exp, ratioN, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, ratioStdDev, 5);
            row["Ratio H/L count " + exp] = ratioC;
            if (!release)
            {
                TableUtils.SetDouble(row, "Ratio H/L sequence correlation " + exp, group.GetSequenceRatioCorrelation(cdata, proteinSet, true, fileIndices, 2, 0, mqpar, peptideMap), 5);
                if (mqpar.HasFractions)
                {
                    TableUtils.SetDouble(row, "Ratio H/L slice correlation " + exp, group.GetRatioSliceCorrelation(cdata, true, 2, 0, fileIndices, mqpar, peptideMap), 5);
                }
            }
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type " + exp] = RatioEstimationToString(estimation);
            }
            // The third call writes back into ratio. Its M/L value has already been written to the
            // row by then.
            group.GetRatio(2, 1, fileIndices, cdata, out ratio, out ratioN, out ratioC, out ratioStdDev, mqpar, peptideMap, out estimation);
            TableUtils.SetDouble(row, "Ratio H/M " + exp, ratio, 5);
            TableUtils.SetDouble(row, "Ratio H/M normalized " + exp, ratioN, 5);
            TableUtils.SetDouble(row, "Ratio H/M variability [%] " + exp, ratioStdDev, 5);
            row["Ratio H/M count " + exp] = ratioC;
            if (!release)
            {
                // The H/M correlations use the pair (2, 1) over the experiment's files.
                TableUtils.SetDouble(row, "Ratio H/M sequence correlation " + exp, group.GetSequenceRatioCorrelation(cdata, proteinSet, true, fileIndices, 2, 1, mqpar, peptideMap), 5);
                if (mqpar.HasFractions)
                {
                    TableUtils.SetDouble(row, "Ratio H/M slice correlation " + exp, group.GetRatioSliceCorrelation(cdata, true, 2, 1, fileIndices, mqpar, peptideMap), 5);
                }
            }
            if (mqpar.advancedRatios)
            {
                row["Ratio H/M type " + exp] = RatioEstimationToString(estimation);
            }
        }

        /// <summary>
        /// The all-files triplet fills the unsuffixed cells using the overloads without file
        /// indices.
        /// </summary>
        private static void FillTripletRatios(ProteinGroup group, CombinedData cdata, MaxQuantParams mqpar, DataRow2 row, ProteinSet proteinSet, bool release, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            double ratio, ratioM, ratioN, ratioStdDev;
            int ratioC;
            RatioEstimation estimation;
            // The same index pairs as the per-experiment triplet apply here: 1/0 gives M/L, 2/0
            // gives H/L and 2/1 gives H/M, taken over all raw files.
            group.GetRatio(1, 0, cdata, out ratio, out ratioN, out ratioC, out ratioStdDev, mqpar, peptideMap, out estimation);
            TableUtils.SetDouble(row, "Ratio M/L", ratio, 5);
            TableUtils.SetDouble(row, "Ratio M/L normalized", ratioN, 5);
            TableUtils.SetDouble(row, "Ratio M/L variability [%]", ratioStdDev, 5);
            row["Ratio M/L count"] = ratioC;
            if (!release)
            {
                // The all-files M/L sequence correlation uses the pair (1, 0) over all raw files.
                TableUtils.SetDouble(row, "Ratio M/L sequence correlation", group.GetSequenceRatioCorrelation(cdata, proteinSet, true, 1, 0, mqpar, peptideMap), 5);
                if (mqpar.HasFractions)
                {
                    TableUtils.SetDouble(row, "Ratio M/L slice correlation", group.GetRatioSliceCorrelation(cdata, true, 1, 0, mqpar, peptideMap), 5);
                }
            }
            if (mqpar.advancedRatios)
            {
                row["Ratio M/L type"] = RatioEstimationToString(estimation);
            }
            // As in the per-experiment version, the H/L ratio goes into ratioM.
            group.GetRatio(2, 0, cdata, out ratioM, out ratioN, out ratioC, out ratioStdDev, mqpar, peptideMap, out estimation);
            TableUtils.SetDouble(row, "Ratio H/L", ratioM, 5);
            TableUtils.SetDouble(row, "Ratio H/L normalized", ratioN, 5);
            TableUtils.SetDouble(row, "Ratio H/L variability [%]", ratioStdDev, 5);
            row["Ratio H/L count"] = ratioC;
            if (!release)
            {
                TableUtils.SetDouble(row, "Ratio H/L sequence correlation", group.GetSequenceRatioCorrelation(cdata, proteinSet, true, 2, 0, mqpar, peptideMap), 5);
                if (mqpar.HasFractions)
                {
                    TableUtils.SetDouble(row, "Ratio H/L slice correlation", group.GetRatioSliceCorrelation(cdata, true, 2, 0, mqpar, peptideMap), 5);
                }
            }
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type"] = RatioEstimationToString(estimation);
            }
            // The H/M values overwrite ratio and the shared out variables after the M/L and H/L
            // cells are already set.
            group.GetRatio(2, 1, cdata, out ratio, out ratioN, out ratioC, out ratioStdDev, mqpar, peptideMap, out estimation);
            TableUtils.SetDouble(row, "Ratio H/M", ratio, 5);
            TableUtils.SetDouble(row, "Ratio H/M normalized", ratioN, 5);
            TableUtils.SetDouble(row, "Ratio H/M variability [%]", ratioStdDev, 5);
            row["Ratio H/M count"] = ratioC;
            if (!release)
            {
                TableUtils.SetDouble(row, "Ratio H/M sequence correlation", group.GetSequenceRatioCorrelation(cdata, proteinSet, true, 2, 1, mqpar, peptideMap), 5);
                if (mqpar.HasFractions)
                {
                    TableUtils.SetDouble(row, "Ratio H/M slice correlation", group.GetRatioSliceCorrelation(cdata, true, 2, 1, mqpar, peptideMap), 5);
                }
            }
            if (mqpar.advancedRatios)
            {
                row["Ratio H/M type"] = RatioEstimationToString(estimation);
            }
        }
    }
}
