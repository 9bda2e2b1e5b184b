/*
 * Builds the sites table of one modification in two ways: as a virtual table that asks the
 * combined data for each row when it is needed, and through the static CreateColumns and Fill,
 * which define the columns on an ITable and then write one row per site into an IDataTable.
 * CreateColumns and Fill must get the same combined data and the same lfqOcc, because both decide
 * from them which optional columns exist, and Fill sets cells by column name. The static helpers
 * at the end compute occupancies from ratios of two labelled states and average them.
 */
using System;
using System.Collections.Generic;
using BasicLib.Forms.Table;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Evidence;
using MsLib.Data;

namespace MaxQuant2.Table
{
    /// <summary>
    /// Table of the sites of one modification: CreateColumns defines the columns and Fill writes
    /// one row per site, row i for site i of that modification in the combined data.
    /// </summary>
    public class SiteTable : VirtualDataTable
    {
        private readonly CombinedData combinedData;
        private readonly string mod;
        private readonly int modIndex;

        /// <summary>
        /// The row count handed to the base is the site count of modIndex at the moment of
        /// construction.
        /// </summary>
        public SiteTable(CombinedData combinedData, string mod, int modIndex)
            : base(mod + " sites", "", combinedData.GetSiteCount(modIndex))
        {
            this.combinedData = combinedData;
            this.mod = mod;
            this.modIndex = modIndex;
        }

        /// <summary>
        /// Each row is built on request by the combined data from the row index, the modification
        /// name and its index; nothing is kept here.
        /// </summary>
        public override object[] GetRowData(int row)
        {
            return combinedData.GetSiteTableRow(row, mod, modIndex);
        }

        /// <summary>
        /// Names and gene names appear where the combined data has them; the occupancy columns
        /// only for modifications whose occupancy is quantified label-free.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData combinedData, string mod, MaxQuantParams mqpar, bool lfqOcc)
        {
            table.Description = "Identified " + mod + " sites.";
            table.AddColumn("Proteins", 100, ColumnType.StringArray, new ColumnDescription(";", "Identifiers of the proteins that contain this site."));
            table.AddColumn("Positions within proteins", 70, ColumnType.StringArray, new ColumnDescription(";", "Positions of the site within the proteins, in the order of the column 'Proteins'."));
            table.AddColumn("Leading proteins", 100, ColumnType.StringArray, new ColumnDescription(";", "Identifiers of the leading proteins of the protein groups that contain this site."));
            table.AddColumn("Protein", 100, ColumnType.String, "Identifier of the razor protein of the site.");
            // Fill tests the same two flags before setting these cells, so the columns and the
            // cells it fills stay in step.
            if (combinedData.HasProteinNames)
                table.AddColumn("Protein names", 100, ColumnType.StringArray, new ColumnDescription(";", "Names of the proteins that contain this site."));
            if (combinedData.HasGeneNames)
                table.AddColumn("Gene names", 80, ColumnType.StringArray, new ColumnDescription(";", "Names of the genes of the proteins that contain this site."));
            table.AddColumn("Fasta headers", 100, ColumnType.StringArray, new ColumnDescription(";", "Fasta headers of the proteins that contain this site."));
            table.AddColumn("Localization prob", 60, ColumnType.Double, "Best localization probability of the modification at this site over all evidence.");
            table.AddColumn("Score diff", 60, ColumnType.Double, "Score difference of the best localized evidence.");
            table.AddColumn("Amino acid", 45, ColumnType.String, "The modified amino acid.");
            table.AddColumn("Sequence window", 200, ColumnType.StringArray, new ColumnDescription(";", "Protein sequence around the site, the site in the middle."));
            table.AddColumn("Position", 60, ColumnType.Int, "Position of the site within the razor protein.");
            table.AddColumn("Intensity", 70, ColumnType.Double, "Summed intensity of the evidence with the modification at this site.");
            // Both occupancy columns come and go together; Fill must receive the same lfqOcc so
            // that its two extra cells have columns to go into.
            if (lfqOcc)
            {
                table.AddColumn("Intensity unmodified", 70, ColumnType.Double, "Summed intensity of the evidence with this site unmodified.");
                table.AddColumn("Occupancy", 60, ColumnType.Double, "Fraction of the intensity at this site that is modified.");
            }
            table.AddColumn("Reverse", 30, ColumnType.String, "'+' where the site was found on a reversed (decoy) protein only.");
            table.AddColumn("Potential contaminant", 30, ColumnType.String, "'+' where the site was found on a contaminant protein.");
            // Fill writes its loop index here, so id equals the site's index within this
            // modification.
            table.AddColumn("id", TableUtils.idColumnWidth, ColumnType.Int, "A unique (consecutive) identifier for each row in the sites table.");
            table.AddColumn("Protein group IDs", 100, ColumnType.StringArray, new ColumnDescription(";", "Identifiers of the protein groups that contain this site."));
            table.AddColumn("Peptide IDs", 100, ColumnType.StringArray, new ColumnDescription(";", "Identifiers of the peptides that contain this site."));
            table.AddColumn("Mod. peptide IDs", 100, ColumnType.StringArray, new ColumnDescription(";", "Identifiers of the modification-specific peptides that contain this site."));
            table.AddColumn("Evidence IDs", 100, ColumnType.StringArray, new ColumnDescription(";", "Identifiers of the evidence of this site."));
            table.AddColumn("MS/MS IDs", 100, ColumnType.StringArray, new ColumnDescription(";", "Identifiers of the MS/MS spectra of this site."));
            table.AddColumn("Best localization evidence ID", 60, ColumnType.Int, "Identifier of the evidence with the best localization probability.");
            table.AddColumn("Best localization MS/MS ID", 60, ColumnType.Int, "Identifier of the best MS/MS spectrum of the best localized evidence.");
            table.AddColumn("Best score evidence ID", 60, ColumnType.Int, "Identifier of the evidence with the best score.");
            table.AddColumn("Best score MS/MS ID", 60, ColumnType.Int, "Identifier of the best MS/MS spectrum of the best scoring evidence.");
            table.AddColumn("Best PEP evidence ID", 60, ColumnType.Int, "Identifier of the evidence with the lowest posterior error probability.");
        }

        public static void Fill(IDataTable table, CombinedData combinedData, string mod, int modIndex, ProteinSet proteinSet, MaxQuantParams mqpar, bool lfqOcc)
        {
            // Clearing first lets a table that was filled before start over; on
            // DataTableWriterSerializer the call does nothing, as written rows stay.
            table.Clear();
            bool hasProteinNames = combinedData.HasProteinNames;
            bool hasGeneNames = combinedData.HasGeneNames;
            for (int i = 0; i < combinedData.GetSiteCount(modIndex); i++)
            {
                Site site = combinedData.GetSiteAt(i, modIndex);
                // Both maps are built once per site and passed to most of the site getters below
                // instead of being rebuilt by each.
                Dictionary<int, IdentifiedPeptide> peptideMap = site.GetPeptideMap(combinedData);
                Dictionary<int, ProteinGroup> proteinMap = site.GetProteinGroupMap(combinedData);
                // The row is added at the end of the same iteration, before the next NewRow, which
                // a writer that reuses one row object, such as DataTableWriterSerializer, needs.
                DataRow2 row = table.NewRow();
                int[] positions;
                // GetProteinIds also fills positions through its out parameter, so the next line
                // has to come after it; both lists share one order.
                row["Proteins"] = StringUtils.Concat(";", site.GetProteinIds(proteinSet, peptideMap, proteinMap, out positions));
                row["Positions within proteins"] = StringUtils.Concat(";", positions);
                row["Leading proteins"] = StringUtils.Concat(";", site.GetLeadingProteinIds(combinedData, proteinMap));
                // A site without a razor protein gets an empty string rather than null.
                row["Protein"] = site.GetRazorProteinId(peptideMap, proteinMap) ?? "";
                // The annotations are fetched once and shared by the names, gene names and fasta
                // header cells.
                ProteinAnnotation[] annotations = site.GetProteinAnnotations(proteinSet, peptideMap, proteinMap);
                if (hasProteinNames) row["Protein names"] = StringUtils.Concat(";", site.GetProteinNames(annotations));
                if (hasGeneNames) row["Gene names"] = StringUtils.Concat(";", site.GetGeneNames(annotations));
                row["Fasta headers"] = StringUtils.Concat(";", site.GetProteinDescriptions(annotations));
                row["Localization prob"] = site.BestLocProb;
                row["Score diff"] = site.BestLocScoreDiff;
                row["Amino acid"] = site.Aa.ToString();
                row["Sequence window"] = StringUtils.Concat(";", site.GetSequenceWindows(proteinSet, proteinMap));
                row["Position"] = site.PosWithinRazorProt(peptideMap, proteinMap);
                // Intensity is kept in a local because the occupancy below divides by it.
                double intensity = site.GetIntensity(0, peptideMap);
                row["Intensity"] = intensity;
                if (lfqOcc)
                {
                    double unmod = site.GetIntensityUnmod(0, peptideMap);
                    row["Intensity unmodified"] = unmod;
                    // Occupancy is the modified share of the total: intensity 3 and unmodified 1
                    // give 3 / (3 + 1) = 0.75; when the sum is not positive, e.g. both 0, the cell
                    // is NaN instead of a division by zero.
                    row["Occupancy"] = intensity + unmod > 0 ? intensity / (intensity + unmod) : double.NaN;
                }
                row["Reverse"] = site.IsReverse(peptideMap) ? "+" : "";
                row["Potential contaminant"] = site.IsContaminant(peptideMap) ? "+" : "";
                row["id"] = i;
                row["Protein group IDs"] = StringUtils.Concat(";", site.ProtGroupIds);
                row["Peptide IDs"] = StringUtils.Concat(";", site.PepIds);
                row["Mod. peptide IDs"] = StringUtils.Concat(";", site.GetModPepIds(peptideMap));
                row["Evidence IDs"] = StringUtils.Concat(";", site.GetEvidenceIds(peptideMap));
                row["MS/MS IDs"] = StringUtils.Concat(";", site.GetMsmsIds(peptideMap));
                row["Best localization evidence ID"] = site.BestLocEvidenceIndex;
                // Both best MS/MS cells go through GetBestMsmsId, which turns a negative evidence
                // index or a missing hit into -1.
                row["Best localization MS/MS ID"] = GetBestMsmsId(combinedData, site.BestLocEvidenceIndex);
                row["Best score evidence ID"] = site.BestScoreEvidenceIndex;
                row["Best score MS/MS ID"] = GetBestMsmsId(combinedData, site.BestScoreEvidenceIndex);
                row["Best PEP evidence ID"] = site.BestPepEvidenceIndex;
                table.AddRow(row);
            }
        }

        /// <summary>
        /// The best scoring MS/MS spectrum of the evidence, -1 for none.
        /// </summary>
        private static int GetBestMsmsId(CombinedData combinedData, int evidenceIndex)
        {
            // A negative index stands for no evidence and returns before GetEvidenceAt is called
            // with it.
            if (evidenceIndex < 0) return -1;
            MsmsHit hit = combinedData.GetEvidenceAt(evidenceIndex).GetBestScoreMsmsHit();
            return hit == null ? -1 : hit.Id;
        }

        /// <summary>
        /// Occupancies of a site in two labelled states from the ratios (second state over first)
        /// of its modified peptide x, its unmodified peptide y and its protein z:
        /// first state (y - z) / (y - x), second state x (y - z) / (z (y - x)). The first out value
        /// is the second state's. Values outside [0, 1] have no meaning and give NaN.
        /// </summary>
        public static void CalcOccupancyDoublets(double x, double y, double z, out double occ2, out double occ1)
        {
            // Example: x = 2, y = 0.5, z = 1 give occ1 = (0.5 - 1) / (0.5 - 2) = 1/3 and occ2 = 2
            // * (1/3) / 1 = 2/3, both in range.
            occ1 = (y - z) / (y - x);
            // occ2 is derived from the raw occ1 before the range checks, so an out-of-range occ1
            // does not by itself turn occ2 into NaN.
            occ2 = x * occ1 / z;
            // The negated test also rejects NaN, which fails both comparisons, and infinities,
            // which fail one, as come from y equal to x or z equal to 0.
            if (!(occ1 >= 0 && occ1 <= 1)) occ1 = double.NaN;
            if (!(occ2 >= 0 && occ2 <= 1)) occ2 = double.NaN;
        }

        /// <summary>
        /// The mean of the two occupancy estimates that exist.
        /// </summary>
        public static double AvOcc(double a, double b)
        {
            // When one estimate is NaN the other is returned unchanged, so two NaN inputs give
            // NaN; 0.4 and 0.6 give 0.5, NaN and 0.6 give 0.6.
            if (double.IsNaN(a)) return b;
            if (double.IsNaN(b)) return a;
            return (a + b) / 2;
        }
    }
}
