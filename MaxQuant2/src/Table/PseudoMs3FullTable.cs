/*
 * Builds a table with one row per pseudo-MS3 full scan for each file path in the parameters.
 * CreateColumns must run before Fill, because Fill writes row cells by those header strings.
 * Scan-level measurements are passed to RoundSignificantDigits with 2 before storage.
 */
using BasicLib.Forms.Table;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using BasicLib.Num;

namespace MaxQuant2.Table
{
    class PseudoMs3FullTable
    {
        /// <summary>
        /// Header strings used both to create the columns and as row keys in Fill.
        /// </summary>
        static readonly string COL_RAWFILE = "Raw file";
        static readonly string COL_SCANNUMBER = "Scan number";
        static readonly string COL_SCANINDEX = "Scan index";
        static readonly string COL_RETENTIONTIME = "Retention time";
        static readonly string COL_SID = "Source induced dissociation";
        static readonly string COL_IIT = "Ion injection time";
        static readonly string COL_TIC = "Total ion current";
        static readonly string COL_AGC_FILL = "AGC fill";
        static readonly string COL_PEAK_LENGTH = "Peak length [s]";
        static readonly string COL_IDRATE = "Identification rate [%]";

        /// <summary>
        /// All ten columns are added visible at width 120, with an empty fourth argument.
        /// </summary>
        public static void CreateColumns(IDataTable table, CombinedData combinedData, MaxQuantParams mqpar)
        {
            table.AddColumn(COL_RAWFILE, 120, ColumnType.Text, "", Visibility.Visible);
            table.AddColumn(COL_SCANNUMBER, 120, ColumnType.Integer, "", Visibility.Visible);
            table.AddColumn(COL_SCANINDEX, 120, ColumnType.Integer, "", Visibility.Visible);
            table.AddColumn(COL_RETENTIONTIME, 120, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn(COL_SID, 120, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn(COL_IIT, 120, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn(COL_TIC, 120, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn(COL_AGC_FILL, 120, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn(COL_PEAK_LENGTH, 120, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn(COL_IDRATE, 120, ColumnType.Double, "", Visibility.Visible);
        }

        /// <summary>
        /// Opens a Run for each file path in order and adds that file's rows in scan-index order.
        /// Scan index is therefore the position j within the file's PseudoMs3Full arrays and
        /// restarts at 0 for each file.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData combinedData, MaxQuantParams mqParams)
        {
            for (int i = 0; i < mqParams.FilePaths.Length; i++)
            {
                var run = new Run(mqParams.FilePaths[i]);
                var posLayer = run.GetPosLayer();
                var rawFileLayer = posLayer.RawFileLayer;
                var peakListLayer = posLayer.PeakListLayer;

                for (int j = 0; j < rawFileLayer.PseudoMs3Full.Count; j++)
                {
                    var row = table.NewRow();

                    row[COL_RAWFILE] = mqParams.FilePaths[i];
                    // The scan number and index are written unrounded, while the measurements
                    // below go through RoundSignificantDigits with 2.
                    row[COL_SCANNUMBER] = rawFileLayer.PseudoMs3Full.ScanNumbers[j];
                    row[COL_SCANINDEX] = j;
                    row[COL_RETENTIONTIME] = NumUtils.RoundSignificantDigits(rawFileLayer.PseudoMs3Full.Rt[j], 2);
                    row[COL_SID] = NumUtils.RoundSignificantDigits(rawFileLayer.PseudoMs3Full.Sid[j], 2);
                    row[COL_IIT] = NumUtils.RoundSignificantDigits(rawFileLayer.PseudoMs3Full.IonInjectionTimes[j], 2);
                    row[COL_TIC] = NumUtils.RoundSignificantDigits(rawFileLayer.PseudoMs3Full.Tic[j], 2);
                    row[COL_AGC_FILL] = NumUtils.RoundSignificantDigits(rawFileLayer.PseudoMs3Full.AgcFill[j], 2);
                    table.AddRow(row);
                }
            }
        }
    }
}
