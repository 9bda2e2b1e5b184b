/*
 * Builds and fills the evidence table, with one row per evidence record in a CombinedData set.
 * CreateColumns defines the columns. Some of them depend on the data: gene and protein names, the
 * maximum multiplicity (1 to 3), fractions, the mqpar column names, the reporter multiplicity and
 * the modification lists. Fill then writes every cell by column name. The two methods must
 * therefore agree on names, and CreateColumns must run first with the same combinedData and mqpar.
 * The instance side only hands row lookups to CombinedData.GetEvidenceTableRow, with the row count
 * fixed when the table is built. Ratios and intensities come either from multiplet evidence or
 * from isotope MS/MS evidence that has a labeling partner.
 */
using System;
using System.Linq;
using BasicLib.Forms.Table;
using BasicLib.Util;
using BasicLib.Num;
using Utils.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Evidence;
using MsLib.Mol;
using MsLib.Data;

namespace MaxQuant2.Table {
    /// <summary>
    /// This table shows the peptide evidence.
    /// </summary>
    public class EvidenceTable : VirtualDataTable {
        /// <summary>
        /// Source of both the row count passed to the base constructor and every row GetRowData
        /// returns; it is assigned once in the constructor and never replaced.
        /// </summary>
        private readonly CombinedData combinedData;

        /// <remarks>
        /// Constructor.
        /// </remarks>
        /// <param name="combinedData">The underlying data set.</param>
        public EvidenceTable(CombinedData combinedData)
            : base("Evidence", "", combinedData.EvidenceCount) {
                // The base constructor has already received combinedData.EvidenceCount as the row
                // count; this reference is what GetRowData later uses to answer rows in that
                // range.
                this.combinedData = combinedData;
        }

        /// <summary>
        /// Row contents are produced entirely by CombinedData.GetEvidenceTableRow; no bounds check
        /// is done here, so the row index must already lie within the count given at construction.
        /// </summary>
        public override Object[] GetRowData(int row) {
            return combinedData.GetEvidenceTableRow(row);
        }

        /// <summary>
        /// Creates the columns in the underlying data table.
        /// This function needs to know some details of the underlying data set.
        /// </summary>
        /// <param name="table">The underlying data table.</param>
        /// <param name="combinedData">The underlying data set.</param>
        public static void CreateColumns(ITable table, CombinedData combinedData, MaxQuantParams mqpar) {
            // Initialize data.
            bool fullFasta = combinedData.HasProteinNames;
            // geneNames and fullFasta decide whether the "Gene Names" and "Protein Names" columns
            // exist; Fill reads the same two properties (as newreport and oldreport) before
            // writing those cells, which keeps writes limited to existing columns.
            bool geneNames = combinedData.HasGeneNames;
            // vars holds the internal modification names used only for the trailing "site IDs"
            // columns; Fill derives the same array and maps it to ids with
            // Tables.ToModificationIds.
            string[] vars = combinedData.GetInternalModifications();
            char[] aas = combinedData.AllAas;
            // varInds gives one count column per variable modification, while internalInds,
            // derived from it, gives the "Probabilities" and "Score Diffs" columns; Fill
            // recomputes both arrays the same way so the column titles match.
            ushort[] varInds = Modification.FromStringsToInds(combinedData.AllVarMods);
            ushort[] internalInds = Modification.GetInternalModifications(varInds);

            // Create columns.
            table.Description = "The evidence file combines all the information about the identified peptides and normally " +
                "is the only file required for processing the results. Additional information about the peptides, " +
                "modifications, proteins, etc. can be found in the other files by unique identifier linkage.";
            // d is only used to carry the three-part description of the "Type" column.
            ColumnDescription d;
            // Every column name added here is a key that Fill uses verbatim, so renaming a column
            // needs the same change in Fill.
            table.AddColumn("Sequence", 200, ColumnType.String, "The identified AA sequence of the peptide.");
            table.AddColumn("Length", 45, ColumnType.Integer, "The length of the sequence stored in the column \"Sequence\".");
            // One count column per amino acid in AllAas; for example, aas {'K','R'} yields "K
            // Count" and "R Count", filled in Fill with MolUtil.CountAas.
            foreach(char aa in aas)
                table.AddColumn(aa + " Count", 45, ColumnType.Integer, "The number of instances of " + aa + " contained within the sequence. The value for this can reliably be determined in the case of labeling partners based on the distance between the partners. These counts are used to solidify the peptide identification process.");
            table.AddColumn("Modifications", 120, ColumnType.String, new ColumnDescription(null, "Post-translational modifications contained within the identified peptide sequence.", "Unmodified – No modification was found."));
            table.AddColumn("Modified sequence", 200, ColumnType.String, new ColumnDescription(null, null, "Sequence representation including the post-translational modifications (abbreviation of the modification in brackets before the modified AA). The sequence is always surrounded by underscore characters ('_')."));
            // Titles are looked up through Tables.ModificationList by index, exactly as Fill does
            // when writing these cells, so header and cell key come from the same source.
            foreach(string v in internalInds.Select(t => Tables.ModificationList[t].Title))
                table.AddColumn(v + " Probabilities", 200, ColumnType.String, "Sequence representation of the peptide including PTM positioning probabilities ([0..1], where 1 is best match) for '" + v + "'.");
            foreach(string v in internalInds.Select(t => Tables.ModificationList[t].Title))
                table.AddColumn(v + " Score Diffs", 200, ColumnType.String, "Sequence representation for each of the possible PTM positions in each possible configuration, the difference is calculated between the identification score with the PTM added to that position and the best scoring identification where no PTM is added to that position. When this value is negative, it is unlikely that the particular modification is located at this position.");
            // The count column is named by the bare modification title, with no suffix; Fill
            // writes it as row[Title].
            foreach(string v in varInds.Select(t => Tables.ModificationList[t].Title))
                table.AddColumn(v, 45, ColumnType.Integer, "The number of occurrences of the modification '" + v + "'.");
            table.AddColumn("Proteins", 100, ColumnType.String, "The identifiers of the proteins this particular peptide is associated with.");
            table.AddColumn("Leading Proteins", 100, ColumnType.String, "The identifiers of the proteins in the proteinGroups file, with this protein as best match, this particular peptide is associated with. When multiple matches are found here, the best scoring protein can be found in the 'Leading Razor Protein' column.");
            table.AddColumn("Leading Razor Protein", 100, ColumnType.String, "The identifier of the best scoring protein, from the proteinGroups file this, this peptide is associated to.");
            // The two name columns are optional and appear only when the data set carries gene
            // names or protein names respectively.
            if(geneNames)
                table.AddColumn("Gene Names", 80, ColumnType.String, "Names of genes this peptide is associated with.");
            if(fullFasta)
                table.AddColumn("Protein Names", 80, ColumnType.String, "Names of proteins this peptide is associated with.");
            table.AddColumn("Fasta headers", 80, ColumnType.String, "Descriptions of the proteins this peptide is associated with.");
            // The third argument lists the possible "Type" values, one per line separated by '\n'.
            d = new ColumnDescription(null, "The type of MS/MS spectrum this sequence is derived from.", "MSMS – MS/MS for an unidentified peak.\nISO-MSMS – MS/MS from an identified isotope cluster.\nMULTI-MSMS – MS/MS from an identified labeling cluster.\n");
            table.AddColumn("Type", 80, ColumnType.Text, d);
            // The labeling state column exists only for labeled data (multiplicity above 1); Fill
            // writes it under the same multiplicity condition.
            if(combinedData.MaxMultiplicity > 1)
                table.AddColumn("Labeling State", 70, ColumnType.Text, "Labeling state of the precursor isotope pattern used to identify the peptide.");
            table.AddColumn("Raw file", 120, ColumnType.Text, "The name of the RAW-file the mass spectral data was derived from.");
            // The "Fraction" column exists only when fractions are configured; Fill checks
            // HasFractions before indexing mqpar.Fractions.
            if(mqpar.HasFractions)
                table.AddColumn("Fraction", 60, ColumnType.Integer, "The fraction in which this peptide was detected.");
            // One narrow text column, without description, is added per name returned by
            // mqpar.GetColumnNames.
            var aexpers = mqpar.GetColumnNames();
            foreach(string aexper in aexpers) {
                table.AddColumn(aexper, 35, ColumnType.Text);
            }

            table.AddColumn("MS/MS m/z", 70, ColumnType.Number, "The m/z used for fragmentation (not necessarily the mono-isotopic m/z).");
            table.AddColumn("Charge", 70, ColumnType.Integer, "The charge-state of the precursor ion.");
            table.AddColumn("m/z", 70, ColumnType.Number, "The recalibrated mass-over-charge value of the precursor ion.");
            table.AddColumn("Mass", 70, ColumnType.Number, "The predicted monoisotopic mass of the identified peptide sequence.");
            table.AddColumn("Resolution", 70, ColumnType.Number, "The resolution of precursor ion measured in Full Width at Half Maximum (FWHM).");
            table.AddColumn("Uncalibrated - Calibrated m/z [ppm]", 70, ColumnType.Number, "The difference between the uncalibrated and recalibrated mass-over-charge value of the precursor ion measured in parts-per-million. This gives an indication of the mass drift in the original data, which was automatically corrected by MaxQuant.");
            table.AddColumn("Mass Error [ppm]", 70, ColumnType.Number, "Mass error of the recalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence.");
            table.AddColumn("Uncalibrated Mass Error [ppm]", 70, ColumnType.Number, "Mass error of the uncalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence.\n\nNote: This column can contain missing values (denoted as NaN).");
            // One "Max intensity m/z k" column per label state k from 0 to MaxMultiplicity-1; any
            // multiplicity other than 1, 2 or 3 adds none. Fill mirrors this switch when writing
            // values or NaN.
            switch(combinedData.MaxMultiplicity) {
                case 1:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 2:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 1", 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 3:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 1", 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 2", 70, ColumnType.Number, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
            }

            // Raw retention values; Fill rounds each to 5 significant digits.
            table.AddColumn("Retention time", 70, ColumnType.Number, "The uncalibrated retention time in minutes in the elution profile of the precursor ion.");
            table.AddColumn("B mixture", 70, ColumnType.Number, "B mixture [%] in the elution profile of the precursor ion.");
            table.AddColumn("Retention Length", 70, ColumnType.Number, "The total retention time of the peak (last timepoint – first timepoint).");

            // The calibrated start and finish are not stored separately; Fill derives them by
            // shifting the raw start and end by the calibration difference.
            table.AddColumn("Calibrated Retention Time", 70, ColumnType.Number, "The recalibrated retention time in minutes in the elution profile of the precursor ion.");
            table.AddColumn("Calibrated Retention Time Start", 70, ColumnType.Number, "The recalibrated retention start in minutes in the elution profile of the precursor ion.");
            table.AddColumn("Calibrated Retention Time Finish", 70, ColumnType.Number, "The recalibrated retention finish in minutes in the elution profile of the precursor ion.");
            table.AddColumn("Retention Time Calibration", 70, ColumnType.Number, "The difference in minutes between the uncalibrated and recalibrated retention time. This gives an indication of the retention time drift in the original data, which was automatically corrected by MaxQuant.\n\nNote: This column can contain missing values (NaN).");
            table.AddColumn("Match Time Difference", 70, ColumnType.Number, "When the option ‘match-between-runs’ is used in MaxQuant, this value indicates the time difference between the feature from the raw file it was taken from and the feature from the raw file it was matched to.");
            table.AddColumn("Number of data points", 70, ColumnType.Integer, "The number of data points (peak centroids) collected for this peptide feature.");
            table.AddColumn("Number of scans", 70, ColumnType.Integer, "The number of MS scans that the 3d peaks of this peptide feature are overlapping with.");
            table.AddColumn("Number of isotopic peaks", 70, ColumnType.Integer, "The number of isotopic peaks contained in this peptide feature.");
            table.AddColumn("PIF", 70, ColumnType.Number, "Short for Parent Ion Fraction; indicates the fraction the target peak makes up of the total intensity in the inclusion window.");
            table.AddColumn("Fraction of total spectrum", 70, ColumnType.Number, "The percentage the ion intensity makes up of the total intensity of the whole spectrum.");
            table.AddColumn("Base peak fraction", 70, ColumnType.Number, "The percentage the parent ion intensity in comparison to the highest peak in the MS spectrum.");
            table.AddColumn("PEP", 70, ColumnType.Number2, "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is better.");
            table.AddColumn("MS/MS Count", 50, ColumnType.Integer, "The number of sequencing events for this sequence, which matches the number of identifiers stored in the column ‘MS/MS IDs’. This number is independent of the times the AA sequence has been identified through (other) modifications (e.g. heavy label, oxidation, etc.), about which information can be found in the columns 'Labeling State' and 'Modification'.");
            table.AddColumn("MS/MS Scan Number", 50, ColumnType.Integer, "The RAW-file derived scan number of the MS/MS with the highest peptide identification score (the highest score is stored in the column 'Score').");
            table.AddColumn("Score", 70, ColumnType.Number, "Andromeda score for the best associated MS/MS spectrum.");
            table.AddColumn("Delta score", 70, ColumnType.Number, "Score difference to the second best identified peptide.");
            table.AddColumn("Combinatorics", 70, ColumnType.Integer, "Number of possible distributions of the modifications over the peptide sequence.");
            // Ratio columns exist only for multiplicity 2 (H/L) or 3 (M/L, H/L, H/M), each with a
            // normalized and a shift column. Fill maps label index 0 to L, and 1 to H for doublets
            // or to M for triplets.
            switch(combinedData.MaxMultiplicity) {
                case 2:
                    table.AddColumn("Ratio H/L", 70, ColumnType.Number2, "The ratio between two heavy and light label partners.");
                    table.AddColumn("Ratio H/L normalized", 70, ColumnType.Number2, "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.");
                    table.AddColumn("Ratio H/L shift", 70, ColumnType.Integer);
                    break;
                case 3:
                    table.AddColumn("Ratio M/L", 70, ColumnType.Number2, "The ratio between two medium and light label partners.");
                    table.AddColumn("Ratio M/L normalized", 70, ColumnType.Number2, "Normalized ratio between two heavy and light label partners. The median of the total ratio population was shifted to 1.");
                    table.AddColumn("Ratio M/L shift", 70, ColumnType.Integer);
                    table.AddColumn("Ratio H/L", 70, ColumnType.Number2, "The ratio between two heavy and light label partners.");
                    table.AddColumn("Ratio H/L normalized", 70, ColumnType.Number2, "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.");
                    table.AddColumn("Ratio H/L shift", 70, ColumnType.Integer);
                    table.AddColumn("Ratio H/M", 70, ColumnType.Number2, "The ratio between two heavy and medium label partners.");
                    table.AddColumn("Ratio H/M normalized", 70, ColumnType.Number2, "Normalized ratio between two heavy and medium label partners. The median of the total ratio population was shifted to 1.");
                    table.AddColumn("Ratio H/M shift", 70, ColumnType.Integer);
                    break;
            }
            // The total "Intensity" column is added for multiplicities 1 to 3; per-label columns
            // follow for 2 (L, H) and 3 (L, M, H).
            switch(combinedData.MaxMultiplicity) {
                case 1:
                    table.AddColumn("Intensity", 70, ColumnType.Number2, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 2:
                    table.AddColumn("Intensity", 70, ColumnType.Number2, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Intensity L", 70, ColumnType.Number2, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
                    table.AddColumn("Intensity H", 70, ColumnType.Number2, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
                    break;
                case 3:
                    table.AddColumn("Intensity", 70, ColumnType.Number2, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Intensity L", 70, ColumnType.Number2, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
                    table.AddColumn("Intensity M", 70, ColumnType.Number2, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the medium label partner.");
                    table.AddColumn("Intensity H", 70, ColumnType.Number2, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
                    break;
            }

            // Reporter columns sit between the intensities and the Reverse/Contaminant flags, and
            // are added only when a non-negative reporter multiplicity is found.
            AddReporterColumns(mqpar, table);
            table.AddColumn("Reverse", 50, ColumnType.Text, "When marked with '+', this particular peptide was found to be part of a protein derived from the reversed part of the decoy database. These should be removed for further data analysis.");
            table.AddColumn("Contaminant", 50, ColumnType.Text, "When marked with '+', this particular peptide was found to be part of a commonly occurring contaminant. These should be removed for further data analysis.");

            // Fill writes the loop index here, so ids run consecutively from 0 to EvidenceCount-1
            // in row order.
            table.AddColumn("id", 45, ColumnType.Integer, "A unique (consecutive) identifier for each row in the evidence table, which is used to cross-link the information in this file with the information stored in the other files.");
            table.AddColumn("Protein group IDs", 100, ColumnType.String, "The identifier of the protein-group this redundant peptide sequence is associated with, which can be used to look up the extended protein information in the file 'proteinGroups.txt'.\nAs a single peptide can be linked to multiple proteins (e.g. in the case of razor-proteins), multiple id’s can be stored here separated by a semicolon.\nAs a protein can be identified by multiple peptides, the same id can be found in different rows.");
            table.AddColumn("Peptide ID", 45, ColumnType.Integer, "The identifier of the non-redundant peptide sequence.");
            table.AddColumn("Mod. peptide ID", 45, ColumnType.Integer, "Identifier of the associated modification summary stored in the file 'modificationSpecificPeptides.txt'.");
            table.AddColumn("MS/MS IDs", 45, ColumnType.String, "Identifier(s) of the associated MS/MS summary(s) stored in the file 'msms.txt'.");
            table.AddColumn("Best MS/MS", 45, ColumnType.String, "Identifier(s) of the best MS/MS associated spectrum stored in the file 'msms.txt'.");
            table.AddColumn("AIF MS/MS IDs", 45, ColumnType.String, "Identifier(s) of the associated All Ion Fragmentation MS/MS summary(s) stored in the file 'aifMsms.txt'.");
            // One site-ID column per internal modification name v, titled v + " site IDs"; Fill
            // writes it by position j using the parallel varTypes array.
            foreach(string v in vars)
                table.AddColumn(v + " site IDs", 45, ColumnType.String, "Identifier(s) of the modification summary stored in the file '" + v + "Sites.txt'.");
        }

        /// <summary>
        /// Asks TableUtils for the reporter multiplicity with a null experiment, as FillReporters
        /// does when called from Fill; a negative value means no reporter columns at all.
        /// </summary>
        private static void AddReporterColumns(MaxQuantParams mqpar, ITable table) {
            int mult = TableUtils.GetReporterMultiplicity(mqpar, null);
            if(mult < 0)
                return;
            AddReporterColumns(mult, table);
        }

        /// <summary>
        /// Adds mult corrected columns, then mult uncorrected columns, then PIF and fraction. For
        /// example, mult 4 gives "Reporter intensity 0".."3", "Reporter intensity not corrected
        /// 0".."3" and two more, ten columns in all; mult 0 adds only the last two.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table) {
            int i;
            for(i = 0; i < mult; i++)
                table.AddColumn("Reporter intensity " + i, 70, ColumnType.Number2);
            for(i = 0; i < mult; i++)
                table.AddColumn("Reporter intensity not corrected " + i, 70, ColumnType.Number2);
            table.AddColumn("Reporter PIF", 70, ColumnType.Number);
            table.AddColumn("Reporter fraction", 70, ColumnType.Number);
        }

        /// <summary>
        /// Fills the cells of the underlying data table based on the underlying data set.
        /// </summary>
        /// <param name="table">The underlying data table.</param>
        /// <param name="combinedData">The underlying data set.</param>
        public static void Fill(IDataTable table, CombinedData combinedData, ProteinSet proteinSet, 
            MaxQuantParams mqpar) {
            // The table must already have the columns from CreateColumns, built with the same
            // combinedData and mqpar, because every cell below is set by column name.
            table.Clear();

            // Initialize data.
            bool newreport = combinedData.HasGeneNames;
            // newreport guards the gene-name cells and oldreport the protein-name cells, matching
            // geneNames and fullFasta in CreateColumns.
            bool oldreport = combinedData.HasProteinNames;
            // These arrays are computed exactly as in CreateColumns, so the modification titles
            // built below match the existing column names.
            ushort[] varInds = Modification.FromStringsToInds(combinedData.AllVarMods);
            ushort[] internalInds = Modification.GetInternalModifications(varInds);
            char[] aas = combinedData.AllAas;
            string[] vars = combinedData.GetInternalModifications();
            // varTypes is parallel to vars: entry j is the modification id for the name vars[j],
            // and both are passed together to GetSiteIds.
            ushort[] varTypes = Tables.ToModificationIds(vars);

            // Set data rows.
            for(int i = 0; i < combinedData.EvidenceCount; i++) {
                // Each pass builds one row for evidence i, fills whichever cells apply to its
                // evidence type, and adds it at the end; cells left unset cover data that does not
                // apply.
                var row = table.NewRow();
                // Short-cuts.
                ModificationSpecificPeptide specGroup;
                IdentifiedPeptide group;
                // Besides the evidence itself, the out parameters give its modification-specific
                // peptide (mass, modification counts, site ids) and its identified peptide
                // (sequence, protein links, flags).
                AbstractEvidence peptide = combinedData.GetEvidenceAt(i, out specGroup, out group);
                // Sort groups by peptide number.
                int[] groups = group.ProteinGroupIds;
                // Peptide counts are negated so that an ascending order puts the group with the
                // most peptides first. For example, groups [5,8,9] with 2, 7 and 3 peptides give
                // olds [-2,-7,-3] and the reordered list [8,9,5].
                int[] olds = new int[groups.Length];
                for(int j = 0; j < groups.Length; j++) {
                    var mpg = combinedData.GetProteinGroupAt(groups[j]);
                    olds[j] = -mpg.PeptideIds.Length;
                }
                int[] order = ArrayUtils.Order(olds);
                groups = ArrayUtils.SubArray(groups, order);
                // Evidence data.
                row["id"] = i;
                // The sorted ids are joined with semicolons, for example "8;9;5".
                row["Protein group IDs"] = StringUtils.Concat(";", groups);
                row["Peptide ID"] = group.Id;
                row["Mod. peptide ID"] = peptide.ModifiedPeptideId;
                row["MS/MS IDs"] = StringUtils.Concat(";", peptide.MsmsHitIds);
                // Only evidence implementing IAifEvidence has an AIF hit; other rows leave this
                // cell unset.
                if(peptide is IAifEvidence)
                    row["AIF MS/MS IDs"] = "" + ((IAifEvidence) peptide).AifHit.Id;
                // Site ids for modification j are joined with semicolons and written under the
                // column named from vars[j].
                for(int j = 0; j < vars.Length; j++)
                    row[vars[j] + " site IDs"] = StringUtils.Concat(";", specGroup.GetSiteIds(j, varTypes[j], combinedData));
                // Peptide data.
                string seq = group.Sequence;
                row["Sequence"] = seq;
                row["Length"] = seq.Length;
                foreach(char aa in aas)
                    row[aa + " Count"] = MolUtil.CountAas(seq, aa);
                row["Modifications"] = specGroup.Counts.ToString();
                // When a best-PEP MS/MS hit exists, it supplies the modified sequence, the best
                // MS/MS id and the fragmented m/z. Without one, only MultipletMatchEvidence with
                // non-null VarMods still gets a modified sequence; all other cases leave these
                // cells unset.
                MsmsHit hit = peptide.GetBestPepMsmsHit();
                if(hit != null) {
                    row["Modified sequence"] = MsUtil.GetModifiedSequence(group.Sequence, hit.TrueModifications);
                    row["Best MS/MS"] = hit.Id;
                    row["MS/MS m/z"] = hit.Mz;
                } else {
                    if(peptide is MultipletMatchEvidence) {
                        var match = (MultipletMatchEvidence) peptide;
                        if(match.VarMods != null)
                            row["Modified sequence"] = MsUtil.GetModifiedSequence(
                                group.Sequence, match.VarMods);
                    }
                }
                // Each variable modification count is taken from the modification-specific
                // peptide, not from the hit, so it is written even when no MS/MS hit exists.
                foreach(ushort t in varInds)
                    row[Tables.ModificationList[t].Title] = specGroup.Counts.GetModificationCount(t);
                // hit is fetched again here and stays in use for the PIF and fraction cells
                // further down; localization probabilities and score diffs need a hit, so without
                // one those cells stay unset.
                hit = peptide.GetBestPepMsmsHit();
                if(hit != null)
                    foreach(ushort t in internalInds) {
                        row[Tables.ModificationList[t].Title + " Probabilities"] =
                            TableUtils.GetProbabilitySequence(group.Sequence, hit, t);
                        row[Tables.ModificationList[t].Title + " Score Diffs"] =
                            TableUtils.GetScoreDiffSequence(group.Sequence, hit, t);
                    }
                row["Type"] = peptide.Type;
                // Then the gory details.
                row["Proteins"] = StringUtils.Concat(";", group.GetProteinIds(
                    combinedData, proteinSet));
                row["Leading Proteins"] = StringUtils.Concat(";", group.GetLeadingProteinIds(
                    combinedData));
                row["Leading Razor Protein"] = group.GetLeadingRazorProteinId(
                    combinedData);
                // Names are joined with semicolons and then passed through StringUtil.Replace with
                // StringUtil.invalidR before storing; gene names below get the same treatment.
                if(oldreport)
                    row["Protein Names"] = StringUtil.Replace(StringUtils.Concat(
                        ";", group.GetProteinNames(combinedData, proteinSet)), StringUtil.invalidR);
                if(newreport)
                    row["Gene Names"] = StringUtil.Replace(StringUtils.Concat(
                        ";", group.GetGeneNames(combinedData, proteinSet)), StringUtil.invalidR);
                // The joined headers are cut to their first 256 characters before the replacement
                // step; for example, a 300-character join keeps characters 0 to 255.
                string h = StringUtils.Concat(";", group.GetFastaHeaders(combinedData,
                    proteinSet));
                if(h.Length > 256)
                    h = h.Substring(0, 256);
                row["Fasta headers"] = StringUtil.Replace(h, StringUtil.invalidR);
                // The raw file name and, below, the fraction are both looked up by the evidence's
                // RawFileIndex.
                row["Raw file"] = mqpar.GetFileName(peptide.RawFileIndex);
                if(mqpar.HasFractions) {
                    short f = mqpar.Fractions[peptide.RawFileIndex];
                    // A fraction equal to short.MaxValue is not written, so the cell stays empty
                    // for that raw file.
                    if(f != short.MaxValue)
                        row["Fraction"] = f;
                }
                var aexpers = mqpar.GetColumnNames();
                foreach(string aexper in aexpers) {
                    row["Experiment"] = mqpar.Experiments[peptide.RawFileIndex];
                }

                int z = peptide.Charge;
                row["Charge"] = z;
                double mass = specGroup.Mass;
                // The precursor m/z is derived from the peptide mass and charge as mass/z plus
                // MolUtil.MassProton; for example, mass 1000 at charge 2 gives 500 plus that
                // constant. Both values are rounded to 8 significant digits.
                double mz = mass/z + MolUtil.MassProton;
                row["m/z"] = NumUtils.RoundSignificantDigits(mz, 8);
                row["Mass"] = NumUtils.RoundSignificantDigits(mass, 8);
                // For multiplet evidence, the uncalibrated and calibrated masses are turned into
                // m/z the same way, and all ppm values are relative to the theoretical mz. For
                // example, umz 500.001, cmz 500.0005 and mz 500 give a calibration shift of 1 ppm,
                // an uncalibrated error of 2 ppm and a mass error of 1 ppm.
                if(peptide is MultipletEvidence) {
                    MultipletEvidence match = (MultipletEvidence) peptide;
                    double ume = match.UncalibratedMass;
                    double umz = ume/z + MolUtil.MassProton;
                    double cme = match.CalibratedMass;
                    double cmz = cme/z + MolUtil.MassProton;
                    row["Uncalibrated - Calibrated m/z [ppm]"] =
                        NumUtils.RoundSignificantDigits((umz - cmz)/mz*1e6, 5);
                    row["Uncalibrated Mass Error [ppm]"] =
                        NumUtils.RoundSignificantDigits((umz - mz) / mz * 1e6, 5);
                    row["Mass Error [ppm]"] = NumUtils.RoundSignificantDigits((cmz - mz) / mz * 1e6, 5);
                    // Resolution and the point, scan and isotope counts are only known for
                    // multiplet evidence; other types get NaN resolution and leave the counts
                    // unset.
                    row["Resolution"] = match.Resolution;
                    row["Number of data points"] = match.Npoints;
                    row["Number of scans"] = match.Nscans;
                    row["Number of isotopic peaks"] = match.Niso;
                } else {
                    // Outside multiplets, only IsotopeEvidence supplies its own mass error through
                    // GetMassErrorPpm; every other type gets NaN there and in the calibration and
                    // uncalibrated-error columns.
                    if(peptide is IsotopeEvidence)
                        row["Mass Error [ppm]"] = NumUtils.RoundSignificantDigits(peptide.GetMassErrorPpm(), 5);
                    else
                        row["Mass Error [ppm]"] = Double.NaN;
                    row["Uncalibrated - Calibrated m/z [ppm]"] = Double.NaN;
                    row["Resolution"] = Double.NaN;
                    row["Uncalibrated Mass Error [ppm]"] = Double.NaN;
                }
                // Retention and intensity.
                if(peptide is MultipletEvidence) {
                    // Index 0 of HighestPeakMzs is read without a length check, while indexes 1
                    // and 2 are read only when the array is long enough; otherwise those cells
                    // stay unset.
                    double[] highestMzs = ((MultipletEvidence) peptide).HighestPeakMzs;
                    switch(combinedData.MaxMultiplicity) {
                        case 1:
                            row["Max intensity m/z 0"] = highestMzs[0];
                            break;
                        case 2:
                            row["Max intensity m/z 0"] = highestMzs[0];
                            if(highestMzs.Length > 1)
                                row["Max intensity m/z 1"] = highestMzs[1];
                            break;
                        case 3:
                            row["Max intensity m/z 0"] = highestMzs[0];
                            if(highestMzs.Length > 1)
                                row["Max intensity m/z 1"] = highestMzs[1];
                            if(highestMzs.Length > 2)
                                row["Max intensity m/z 2"] = highestMzs[2];
                            break;
                    }
                } else {
                    // Non-multiplet evidence gets NaN in each max-intensity column that
                    // CreateColumns added for this multiplicity.
                    switch(combinedData.MaxMultiplicity) {
                        case 1:
                            row["Max intensity m/z 0"] = double.NaN;
                            break;
                        case 2:
                            row["Max intensity m/z 0"] = double.NaN;
                            row["Max intensity m/z 1"] = double.NaN;
                            break;
                        case 3:
                            row["Max intensity m/z 0"] = double.NaN;
                            row["Max intensity m/z 1"] = double.NaN;
                            row["Max intensity m/z 2"] = double.NaN;
                            break;
                    }
                }
                row["Retention time"] = NumUtils.RoundSignificantDigits(peptide.RetentionTime, 5);
                row["B mixture"] = NumUtils.RoundSignificantDigits(peptide.MixtureB, 5);
                row["Retention Length"] = NumUtils.RoundSignificantDigits(peptide.RetentionTimeLength, 5);
                // diff is the calibrated minus the raw retention time, and it shifts the raw start
                // and end the same way. For example, RT 30.0, calibrated 30.4, min 29.8 and max
                // 30.3 give diff 0.4, start 30.2 and finish 30.7.
                float diff = peptide.CalibratedRetentionTime - peptide.RetentionTime;
                row["Retention Time Calibration"] = NumUtils.RoundSignificantDigits(diff, 5);
                row["Calibrated Retention Time"] = NumUtils.RoundSignificantDigits(peptide.CalibratedRetentionTime, 5);
                row["Calibrated Retention Time Start"] = NumUtils.RoundSignificantDigits(peptide.RetentionTimeMin + diff, 5);
                row["Calibrated Retention Time Finish"] = NumUtils.RoundSignificantDigits(peptide.RetentionTimeMax + diff, 5);
                // Match time difference exists only for evidence matched between runs
                // (MultipletMatchEvidence); other rows leave it unset.
                if(peptide is MultipletMatchEvidence) {
                    var match = (MultipletMatchEvidence) peptide;
                    row["Match Time Difference"] = NumUtils.RoundSignificantDigits(match.MatchTimeDifference, 5);
                }
                // These three intensity fractions come from the best-PEP hit fetched above;
                // without a hit they are NaN.
                row["PIF"] = hit != null ? hit.IntensityFractionWindow : double.NaN;
                row["Fraction of total spectrum"] = hit != null ? hit.IntensityFractionTotal : double.NaN;
                row["Base peak fraction"] = hit != null ? hit.BasePeakFraction : double.NaN;
                row["PEP"] = NumUtils.RoundSignificantDigits(peptide.GetPep(), 5);
                row["MS/MS Count"] = peptide.MsmsHits.Count;
                // pep is the best-PEP hit once more; it sets the scan number here and also decides
                // the labeling state near the end of the row.
                MsmsHit pep = peptide.GetBestPepMsmsHit();
                if(pep != null)
                    row["MS/MS Scan Number"] = pep.ScanNumber;
                // Score, delta score and combinatorics are all written through
                // TableUtils.SetDouble with 5 as the last argument, like the ratio and intensity
                // cells.
                TableUtils.SetDouble(row, "Score", peptide.GetScore(), 5);
                TableUtils.SetDouble(row, "Delta score", peptide.GetDeltaScore(), 5);
                TableUtils.SetDouble(row, "Combinatorics", peptide.GetScoreCombinatorics(), 5);
                // Multiplet ratios use label index pairs (numerator, denominator): for doublets
                // (1,0) is H/L, and for triplets (1,0) is M/L, (2,0) is H/L and (2,1) is H/M. The
                // total intensity is the sum of the per-label values; for example, L 2e6 and H 1e6
                // give 3e6.
                if(peptide is MultipletEvidence) {
                    var eps = (MultipletEvidence) peptide;
                    switch(combinedData.MaxMultiplicity) {
                        case 2:
                            TableUtils.SetDouble(row, "Ratio H/L", eps.GetRatio(1, 0), 5);
                            TableUtils.SetDouble(row, "Ratio H/L normalized", eps.GetNormalizedRatio(1, 0), 5);
                            row["Ratio H/L shift"] = eps.GetShift(1, 0);
                            break;
                        case 3:
                            TableUtils.SetDouble(row, "Ratio M/L", eps.GetRatio(1, 0), 5);
                            TableUtils.SetDouble(row, "Ratio M/L normalized", eps.GetNormalizedRatio(1, 0), 5);
                            row["Ratio M/L shift"] = eps.GetShift(1, 0);
                            TableUtils.SetDouble(row, "Ratio H/L", eps.GetRatio(2, 0), 5);
                            TableUtils.SetDouble(row, "Ratio H/L normalized", eps.GetNormalizedRatio(2, 0), 5);
                            row["Ratio H/L shift"] = eps.GetShift(2, 0);
                            TableUtils.SetDouble(row, "Ratio H/M", eps.GetRatio(2, 1), 5);
                            TableUtils.SetDouble(row, "Ratio H/M normalized", eps.GetNormalizedRatio(2, 1), 5);
                            row["Ratio H/M shift"] = eps.GetShift(2, 1);
                            break;
                    }
                    switch(combinedData.MaxMultiplicity) {
                        case 1:
                            TableUtils.SetDouble(row, "Intensity", eps.GetIntensity(0), 5);
                            break;
                        case 2:
                            TableUtils.SetDouble(row, "Intensity", eps.GetIntensity(0) + eps.GetIntensity(1), 5);
                            TableUtils.SetDouble(row, "Intensity L", eps.GetIntensity(0), 5);
                            TableUtils.SetDouble(row, "Intensity H", eps.GetIntensity(1), 5);
                            break;
                        case 3:
                            TableUtils.SetDouble(row, "Intensity", eps.GetIntensity(0) + eps.GetIntensity(1) +
                                eps.GetIntensity(2), 5);
                            TableUtils.SetDouble(row, "Intensity L", eps.GetIntensity(0), 5);
                            TableUtils.SetDouble(row, "Intensity M", eps.GetIntensity(1), 5);
                            TableUtils.SetDouble(row, "Intensity H", eps.GetIntensity(2), 5);
                            break;
                    }
                }
                // Ratios
                if(peptide is IsotopeMsmsEvidence) {
                    var eps = (IsotopeMsmsEvidence) peptide;
                    // Isotope MS/MS evidence writes the same ratio and intensity cells only when
                    // the first entry of its best hit's MultipletIndexArray is not -1; with -1
                    // these cells stay unset.
                    int siso = eps.GetBestPepMsmsHit().MultipletIndexArray[0];
                    if(siso != -1) {
                        switch(combinedData.MaxMultiplicity) {
                            case 2:
                                TableUtils.SetDouble(row, "Ratio H/L", eps.GetRatio(1, 0), 5);
                                TableUtils.SetDouble(row, "Ratio H/L normalized", eps.GetNormalizedRatio(1, 0), 5);
                                row["Ratio H/L shift"] = eps.GetShift(1, 0);
                                break;
                            case 3:
                                TableUtils.SetDouble(row, "Ratio M/L", eps.GetRatio(1, 0), 5);
                                TableUtils.SetDouble(row, "Ratio M/L normalized", eps.GetNormalizedRatio(1, 0), 5);
                                row["Ratio M/L shift"] = eps.GetShift(1, 0);
                                TableUtils.SetDouble(row, "Ratio H/L", eps.GetRatio(2, 0), 5);
                                TableUtils.SetDouble(row, "Ratio H/L normalized", eps.GetNormalizedRatio(2, 0), 5);
                                row["Ratio H/L shift"] = eps.GetShift(2, 0);
                                TableUtils.SetDouble(row, "Ratio H/M", eps.GetRatio(2, 1), 5);
                                TableUtils.SetDouble(row, "Ratio H/M normalized", eps.GetNormalizedRatio(2, 1), 5);
                                row["Ratio H/M shift"] = eps.GetShift(2, 1);
                                break;
                        }
                        // Intensity
                        switch(combinedData.MaxMultiplicity) {
                            case 1:
                                TableUtils.SetDouble(row, "Intensity", eps.GetIntensity(0), 5);
                                break;
                            case 2:
                                TableUtils.SetDouble(row, "Intensity", eps.GetIntensity(0) + eps.GetIntensity(1), 5);
                                TableUtils.SetDouble(row, "Intensity L", eps.GetIntensity(0), 5);
                                TableUtils.SetDouble(row, "Intensity H", eps.GetIntensity(1), 5);
                                break;
                            case 3:
                                TableUtils.SetDouble(row, "Intensity", eps.GetIntensity(0) + eps.GetIntensity(1) +
                                    eps.GetIntensity(2), 5);
                                TableUtils.SetDouble(row, "Intensity L", eps.GetIntensity(0), 5);
                                TableUtils.SetDouble(row, "Intensity M", eps.GetIntensity(1), 5);
                                TableUtils.SetDouble(row, "Intensity H", eps.GetIntensity(2), 5);
                                break;
                        }
                    }
                }
                // Reporter cells are written with the default null experiment, matching how
                // AddReporterColumns asked for the multiplicity.
                FillReporters(peptide, mqpar, row);
                // The labeling state is set only for labeled data with a best hit and a non-null
                // state string, and never for MultipletEvidence rows.
                if(combinedData.MaxMultiplicity > 1 && pep != null) {
                    string s = pep.GetMultipletStateString();
                    if(s != null) {
                        if(!(peptide is MultipletEvidence))
                            row["Labeling State"] = s;
                    }
                }
                // Reverse and contaminant flags are written as "+" only when set; otherwise the
                // cells are left empty.
                if(group.Reverse)
                    row["Reverse"] = "+";
                if(group.Contaminant)
                    row["Contaminant"] = "+";
                // The row is added only after all its cells are set; evidence indexes map
                // one-to-one onto rows in order.
                table.AddRow(row);
            }
        }

        /// <summary>
        /// Reporter Intensities.
        /// </summary>
        /// <param name="group">The itentified peptide.</param>
        /// <param name="mqpar">The MaxQuant parameters.</param>
        /// <param name="row">The row to fill.</param>
        private static void FillReporters(AbstractEvidence group, MaxQuantParams mqpar,
            DataRow2 row, string exp = null) {
            // The multiplicity comes from TableUtils.GetReporterMultiplicity for the given
            // experiment; a negative value means no reporter columns exist, so nothing is written.
            int mult = TableUtils.GetReporterMultiplicity(mqpar, exp);
            if(mult < 0)
                return;
            FillReporterRatios(mult, group, row);
        }

        /// <summary>
        /// Normalized reporter ratios.
        /// </summary>
        /// <param name="mult">The multiplicity.</param>
        /// <param name="peptide">The peptide/protein.</param>
        /// <param name="row">The DataRow.</param>
        private static void FillReporterRatios(int mult, AbstractEvidence peptide, DataRow2 row) {
            // Only evidence implementing IMsmsEvidence carries reporter data; other evidence types
            // leave every reporter cell unset.
            if(!(peptide is IMsmsEvidence))
                return;
            IMsmsEvidence eps = (IMsmsEvidence) peptide;
            // Each non-null intensity array is read at indexes 0 to mult-1, so it must hold at
            // least mult entries. Reporter PIF and fraction are written only together with the
            // uncorrected intensities.
            if(eps.ReporterIntensities != null) {
                for(int i = 0; i < mult; i++)
                    TableUtils.SetDouble(row, "Reporter intensity " + i,
                        eps.ReporterIntensities[i], 5);
            }
            if(eps.ReporterIntensitiesNoCorrection != null) {
                for(int i = 0; i < mult; i++)
                    TableUtils.SetDouble(row, "Reporter intensity not corrected " + i,
                        eps.ReporterIntensitiesNoCorrection[i], 5);
                TableUtils.SetDouble(row, "Reporter PIF", eps.ReporterPif, 5);
                TableUtils.SetDouble(row, "Reporter fraction", eps.ReporterFraction, 5);
            }
        }
    }
}
