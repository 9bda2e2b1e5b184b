/*
 * Builds output tables from combined results. CrosslinksTable declares the crosslink columns and
 * then fills one row per labile crosslink evidence; rows assign cells by column name, so
 * CreateColumns must run on the table before FillLabileCrosslinks. Both methods test
 * MaxMultiplicity == 2 to add and fill the light/heavy columns, so the two conditions must stay
 * the same. MatchedFeatureTable is a virtual table whose rows are fetched from CombinedData on
 * request.
 */
using System;
using MaxQuant2.Data;
using MaxQuant2.Features;
using BasicLib.Forms.Table;
using BasicLib.Util;
using ColumnType = BasicLib.Forms.Table.ColumnType;
using Visibility = BasicLib.Forms.Table.Visibility;
using Utils.Num;
using MaxQuant2.Basic;
using MsLib.Data;
using System.Linq;

namespace MaxQuant2.Table
{
    public class CrosslinksTable
    {
        public static void CreateColumns(IDataTable table, CombinedData combinedData, MaxQuantParams mqpar)
        {
            // Every column uses width 120, an empty description and is visible; only the name and
            // value type differ.
            table.AddColumn(COL_AB_LINKER, 120, ColumnType.String, "", Visibility.Visible);
            table.AddColumn(COL_AB_LINKINDICES, 120, ColumnType.String, "", Visibility.Visible);
            table.AddColumn(COL_AB_SEQUENCES, 120, ColumnType.String, "", Visibility.Visible);
            table.AddColumn(COL_AB_MODIFIEDSEQUENCES, 120, ColumnType.String, "", Visibility.Visible);
            table.AddColumn(COL_AB_GENENAMES, 120, ColumnType.String, "", Visibility.Visible);
            table.AddColumn(COL_AB_LINKTYPE, 120, ColumnType.String, "", Visibility.Visible);
            table.AddColumn(COL_AB_LINKCONFIDENCE, 120, ColumnType.Float, "", Visibility.Visible);
            table.AddColumn(COL_AB_INTENSITY, 120, ColumnType.Float, "", Visibility.Visible);
            // Light, heavy and H/L ratio columns exist only for duplex data; FillLabileCrosslinks
            // fills them under the same condition.
            if(combinedData.MaxMultiplicity == 2)
            {
                table.AddColumn(COL_AB_INTENSITY_L, 120, ColumnType.Float, "", Visibility.Visible);
                table.AddColumn(COL_AB_INTENSITY_H, 120, ColumnType.Float, "", Visibility.Visible);
                table.AddColumn(COL_AB_RATIO_HL, 120, ColumnType.Float, "", Visibility.Visible);
            }
            table.AddColumn(COL_AB_MINSCORE, 120, ColumnType.Float, "", Visibility.Visible);
            table.AddColumn(COL_AB_MINSCORRELATION, 120, ColumnType.Float, "", Visibility.Visible);
            table.AddColumn(COL_AB_UNIPROTA, 120, ColumnType.String, "", Visibility.Visible);
            table.AddColumn(COL_AB_GENENAMEA, 120, ColumnType.String, "", Visibility.Visible);
            table.AddColumn(COL_AB_PROTEINNAMEA, 120, ColumnType.String, "", Visibility.Visible);
            table.AddColumn(COL_AB_SCOREA, 120, ColumnType.Float, "", Visibility.Visible);
            table.AddColumn(COL_AB_CORRELATIONA, 120, ColumnType.Float, "", Visibility.Visible);
            table.AddColumn(COL_AB_MISCLEAVAGESA, 120, ColumnType.Int, "", Visibility.Visible);
            table.AddColumn(COL_AB_POSITIONSA, 120, ColumnType.String, "", Visibility.Visible);
            table.AddColumn(COL_AB_UNIPROTB, 120, ColumnType.String, "", Visibility.Visible);
            table.AddColumn(COL_AB_GENENAMEB, 120, ColumnType.String, "", Visibility.Visible);
            table.AddColumn(COL_AB_PROTEINNAMEB, 120, ColumnType.String, "", Visibility.Visible);
            table.AddColumn(COL_AB_SCOREB, 120, ColumnType.Float, "", Visibility.Visible);
            table.AddColumn(COL_AB_CORRELATIONB, 120, ColumnType.Float, "", Visibility.Visible);
            table.AddColumn(COL_AB_MISCLEAVAGESB, 120, ColumnType.Int, "", Visibility.Visible);
            table.AddColumn(COL_AB_POSITIONSB, 120, ColumnType.String, "", Visibility.Visible);
            table.AddColumn(COL_AB_MSMSSCANSA, 120, ColumnType.String, "", Visibility.Visible);
            table.AddColumn(COL_AB_MSMSSCANSB, 120, ColumnType.String, "", Visibility.Visible);
            table.AddColumn(COL_AB_REVERSE, 120, ColumnType.Bool, "", Visibility.Visible);
            table.AddColumn(COL_AB_CONTAMINANT, 120, ColumnType.Bool, "", Visibility.Visible);
        }
        
        public static void FillLabileCrosslinks(IDataTable table, CombinedData combinedData, MaxQuantParams mqpar, ProteinSet proteinSet)
        {
            // Evidences are computed from the combined data and parameters at fill time; each one
            // becomes exactly one row.
            var evidences = PseudoMs3LabileCrosslinker.GetCrossLinkEvidences(combinedData, mqpar);
            foreach(var evidence in evidences)
            {
                var row = table.NewRow();
                // The linker column holds the same configured linker name on every row.
                row[COL_AB_LINKER] = mqpar.labileCrossLinker;
                // List-valued fields are written as one string joined with ";", e.g. link indices
                // {3, 17} become "3;17".
                row[COL_AB_LINKINDICES] = StringUtils.Concat(";", evidence.LinkIndices);
                row[COL_AB_SEQUENCES] = evidence.CompleteSequenceAndPos;
                row[COL_AB_MODIFIEDSEQUENCES] = evidence.CompleteModifiedSequence;
                row[COL_AB_GENENAMES] = evidence.CompleteGeneNames;
                row[COL_AB_LINKTYPE] = evidence.LinkType;
                row[COL_AB_INTENSITY] = evidence.Intensity;
                // The minimum of the two peptides' best scores; with score A 80 and score B 45 the
                // row shows 45. Min correlation is taken the same way.
                row[COL_AB_MINSCORE] = Math.Min(evidence.BestScoreA, evidence.BestScoreB);
                row[COL_AB_MINSCORRELATION] = Math.Min(evidence.BestCorrelationA, evidence.BestCorrelationB);
                row[COL_AB_UNIPROTA] = StringUtils.Concat(";", evidence.ProteinIndicesA);
                row[COL_AB_GENENAMEA] = StringUtils.Concat(";", evidence.GeneNamesA);
                row[COL_AB_PROTEINNAMEA] = StringUtils.Concat(";", evidence.ProteinNamesA);
                row[COL_AB_POSITIONSA] = StringUtils.Concat(";", evidence.ProteinPositionsA);
                row[COL_AB_UNIPROTB] = StringUtils.Concat(";", evidence.ProteinIndicesB);
                row[COL_AB_GENENAMEB] = StringUtils.Concat(";", evidence.GeneNamesB);
                row[COL_AB_PROTEINNAMEB] = StringUtils.Concat(";", evidence.ProteinNamesB);
                row[COL_AB_POSITIONSB] = StringUtils.Concat(";", evidence.ProteinPositionsB);
                row[COL_AB_SCOREA] = evidence.BestScoreA;
                row[COL_AB_SCOREB] = evidence.BestScoreB;
                row[COL_AB_CORRELATIONA] = evidence.BestCorrelationA;
                row[COL_AB_CORRELATIONB] = evidence.BestCorrelationB;
                row[COL_AB_MISCLEAVAGESA] = evidence.MisCleavagesA;
                row[COL_AB_MISCLEAVAGESB] = evidence.MisCleavagesB;
                row[COL_AB_MSMSSCANSA] = StringUtils.Concat(";", evidence.MsmsScanNumbersA);
                row[COL_AB_MSMSSCANSB] = StringUtils.Concat(";", evidence.MsmsScanNumbersB);
                row[COL_AB_REVERSE] = evidence.Reverse;
                row[COL_AB_CONTAMINANT] = evidence.Contaminant;
                if(combinedData.MaxMultiplicity == 2)
                {
                    // GetRatioHl fills the ratio and the heavy and light values through out
                    // parameters; each is rounded to 3 decimals, e.g. 0.123456 becomes 0.123.
                    double ratio;
                    float mh, ml;
                    evidence.GetRatioHl(out ratio, out mh, out ml);
                    row[COL_AB_INTENSITY_L] = NumUtil.RoundDecimals(ml, 3);
                    row[COL_AB_INTENSITY_H] = NumUtil.RoundDecimals(mh, 3);
                    row[COL_AB_RATIO_HL] = NumUtil.RoundDecimals(ratio, 3);
                }
                // The row is added only after all its cells are set.
                table.AddRow(row);
            }
        }

        /// <summary>
        /// These strings are both the header text and the keys that link CreateColumns to the cell
        /// assignments; changing one changes the output header, and both places use the same
        /// constant.
        /// </summary>
        private static readonly string COL_AB_LINKER = "Linker";
        private static readonly string COL_AB_LINKINDICES = "Link indices";
        private static readonly string COL_AB_SEQUENCES = "Sequences";
        private static readonly string COL_AB_MODIFIEDSEQUENCES = "Modified sequences";
        private static readonly string COL_AB_GENENAMES = "Gene names";
        private static readonly string COL_AB_LINKTYPE = "Link type";
        private static readonly string COL_AB_LINKCONFIDENCE = "Link confidence";
        private static readonly string COL_AB_INTENSITY = "Intensity";
        private static readonly string COL_AB_INTENSITY_L = "Intensity L";
        private static readonly string COL_AB_INTENSITY_M = "Intensity M";
        private static readonly string COL_AB_INTENSITY_H = "Intensity H";
        private static readonly string COL_AB_RATIO_HL = "Ratio H/L";
        private static readonly string COL_AB_RATIO_ML = "Ratio M/L";
        private static readonly string COL_AB_RATIO_HM = "Ratio H/M";
        private static readonly string COL_AB_MINSCORE = "Min score";
        private static readonly string COL_AB_MINSCORRELATION = "Min correlation";
        private static readonly string COL_AB_UNIPROTA = "Uniprot A";
        private static readonly string COL_AB_GENENAMEA = "Gene name A";
        private static readonly string COL_AB_PROTEINNAMEA = "Protein name A";
        private static readonly string COL_AB_SCOREA = "Score A";
        private static readonly string COL_AB_CORRELATIONA = "Correlation A";
        private static readonly string COL_AB_MISCLEAVAGESA = "Miscleavages A";
        private static readonly string COL_AB_POSITIONSA = "Positions A";
        private static readonly string COL_AB_MSMSSCANSA = "MS/MS A";
        private static readonly string COL_AB_UNIPROTB = "Uniprot B";
        private static readonly string COL_AB_GENENAMEB = "Gene name B";
        private static readonly string COL_AB_PROTEINNAMEB = "Protein name B";
        private static readonly string COL_AB_SCOREB = "Score B";
        private static readonly string COL_AB_CORRELATIONB = "Correlation B";
        private static readonly string COL_AB_MISCLEAVAGESB = "Miscleavages B";
        private static readonly string COL_AB_POSITIONSB = "Positions B";
        private static readonly string COL_AB_MSMSSCANSB = "MS/MS B";
        private static readonly string COL_AB_REVERSE = "Reverse";
        private static readonly string COL_AB_CONTAMINANT = "Contaminant";
    }

    /// <summary>
    /// Rows are not stored; the base table is given the name "MatchedFeatures" and a row count of
    /// MatchedFeaturesCount.
    /// </summary>
    public class MatchedFeatureTable : VirtualDataTable
    {
        private readonly CombinedData combinedData;

        public MatchedFeatureTable(CombinedData combinedData)
            : base("MatchedFeatures", "", combinedData.MatchedFeaturesCount)
        {
            this.combinedData = combinedData;
        }

        /// <summary>
        /// Each requested row index is passed to CombinedData, which builds the row values from its
        /// evidence data.
        /// </summary>
        public override object[] GetRowData(int row)
        {
            return combinedData.GetEvidenceTableRow(row);
        }

        public static void CreateColumns(ITable table, CombinedData combinedData, MaxQuantParams mqpar)
        {
        }

        public static void Fill(IDataTable table, CombinedData combinedData, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
        }
    }
}
