/*
 * Builds and fills the SIM scans table, one row per SIM scan of each raw file. Each row holds scan
 * number, timing, ion current, m/z range, precursor and per-file annotation columns. As with the
 * peptides table, rows can come lazily from combined data, or Fill can open each raw file in turn
 * and let FillTable write its scans with a shared running id. CreateColumns and FillTable both
 * take the extra column names from the parameters, so the same MaxQuantParams has to be used for
 * both steps.
 */
#region

using System.Collections.Generic;
using BasicLib.Forms.Table;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using Rawfiles;

#endregion

namespace MaxQuant2.Table
{
    public class SimScansTable : VirtualDataTable
    {
        /// <summary>
        /// Supplies the row count at construction and each row on request.
        /// </summary>
        private readonly CombinedData combinedData;

        public SimScansTable(string name, CombinedData combinedData)
            : base(name, "", combinedData.GetSimScansTableCount())
        {
            this.combinedData = combinedData;
        }


        public override object[] GetRowData(int row)
        {
            // Forwards the row index unchanged to the combined data.
            return combinedData.GetSimScansTableRow(row);
        }

        public static void CreateColumns(ITable table, CombinedData combinedData, MaxQuantParams mqpar)
        {
            table.Description = "This table contains details about the performed SIM scans, which have been retrieved from the raw-file. This data can for example be used to determine whether the ion ion jection time equals to the maximum time set, which is generally indicative of lower data quality.";
            
            table.AddColumn("id", 70, ColumnType.Integer, "A unique (consecutive) identifier for each row in the SIM peptides table, which is used to cross-link the information in this file with the information stored in the other files.");
            table.AddColumn("Region", 70, ColumnType.Integer, "Index of the region this sim-scan is part of.");
            table.AddColumn("Raw file", 120, ColumnType.String, "Name of the RAW file the spectral SIM data was extracted from.");
            table.AddColumn("Scan Number", 70, ColumnType.Integer, "The scan number of the SIM scan.");
            table.AddColumn("Retention time", 70, ColumnType.Float, "The retention time of the SIM scan.");
            table.AddColumn("Ion Injection Time", 70, ColumnType.Float, "The ion inject time for the SIM scan. This can be used to determine if this time equals to the maximum ion inject time, generally indicative of a lower quality spectrum.");
            table.AddColumn("Total Ion Current", 70, ColumnType.Float, "The total ion current of the SIM scan. This value is calculated by summing all the intensity values found in the mass spectral data, which is different from the Xcalibur reported TIC (Xcalibur TIC is 25% of the value reported here).");
            table.AddColumn("Min m/z", 70, ColumnType.Float, "The low m/z value for this scan.");
            table.AddColumn("Max m/z", 70, ColumnType.Float, "The high m/z value for this scan.");
            table.AddColumn("Elapsed Time", 70, ColumnType.Float, "The total time used to record spectral data. This value can be used to determine whether scans where recorded in parallel, in which case this value is larger than the cycle-time (elapsed time between full-scans).");
            table.AddColumn("Precursor m/z", 70, ColumnType.Float, "The m/z of the precursor.");
            table.AddColumn("Precursor charge", 70, ColumnType.Integer, "The m/z of the precursor.");

            

            // The "Fraction" column exists only when fractions are set, matching the sentinel
            // check in the fill.
            if (mqpar.HasFractions)
            {
                table.AddColumn("Fraction", 60, ColumnType.Integer);
            }
            // One string column per name from the parameters; the fill writes each raw file's
            // value for that name into every row of that file.
            string[] names = mqpar.GetColumnNames();
            foreach (string name in names)
            {
                table.AddColumn(name, 35, ColumnType.String);
            }

            table.AddColumn("AGC Fill", 80, ColumnType.IntegerArray, "Taken from the Thermo RAW file.");
        }

        /// <summary>
        /// The index into rawFiles is used to look up fractions and per-file values, so rawFiles
        /// must follow the same file order as the parameters.
        /// </summary>
        public static void Fill(IDataTable table, string[] rawFiles, MaxQuantParams mqpar)
        {
            // Ids run across all raw files without restarting.
            int id = 0;
            for (int i = 0; i < rawFiles.Length; i++)
            {
                string rawFile = rawFiles[i];
                Run run = new Run(rawFile);

                FillTable(table, run, i, mqpar, ref id);

                // Released before the next file is opened.
                run.DeepDispose();
            }
        }


        /// <summary>
        /// Writes one row per SIM scan of the run's positive layer. The scan count is the length of
        /// the retention time array, and the m/z range, precursor m/z and charge arrays are read at
        /// each index without a length check, so they need at least that many entries.
        /// </summary>
        public static void FillTable(IDataTable table, Run run, int rawFileIndex, MaxQuantParams mqpar, ref int id)
        {
            RawFileLayer rawFileLayer = run.GetPosLayer().RawFileLayer;
            RawFileSim rawFileSim = new RawFileSim(rawFileLayer);
            int[] scanNumbers = rawFileLayer.SimScanNumbers;
            float[] rts = rawFileLayer.SimRt;


            float[] times = rawFileLayer.SimIonInjectionTimes;
            float[] elapsedTimes = rawFileLayer.SimElapsedTimes;
            float[] tics = rawFileLayer.SimTic;

            int count = rts.Length;


            // short.MaxValue marks "no fraction", so the Fraction cell is written only when the
            // parameters define fractions.
            short rawFileIndexInFraction = short.MaxValue;
            if (mqpar.HasFractions)
            {
                rawFileIndexInFraction = mqpar.Fractions[rawFileIndex];
            }

            

            string[] columnNames = mqpar.GetColumnNames();

            // Per-file values are looked up once here and copied into each row, instead of once
            // per scan.
            Dictionary<string, string> extraData = new Dictionary<string, string>();
            foreach (string name in columnNames)
            {
                extraData[name] = mqpar.GetValue(rawFileIndex, name);
            }

            for (int j = 0; j < count; j++)
            {
                DataRow2 row = table.NewRow();

                row["id"] = id++;

                // The region index is computed from the scan's position j in the SIM scan arrays.
                row["Region"] = rawFileSim.GetRegionIndex(j);
                row["Raw file"] = run.RawFileName;
                if (scanNumbers.Length > 0)
                {
                    row["Scan Number"] = scanNumbers[j];
                }
                if (rts.Length > 0)
                {
                    row["Retention time"] = NumUtils.RoundSignificantDigits(rts[j], 5);
                }
                // Optional arrays: a cell is written only when the array has an entry for this
                // scan, otherwise the cell stays unset.
                if (times.Length > 0 && j < times.Length)
                {
                    row["Ion Injection Time"] = NumUtils.RoundSignificantDigits(times[j], 5);
                }
                if (tics.Length > 0 && j < tics.Length)
                {
                    row["Total Ion Current"] = NumUtils.RoundSignificantDigits(tics[j], 5);
                }
                row["Min m/z"] = NumUtils.RoundSignificantDigits(rawFileLayer.SimMzMin[j], 5);
                row["Max m/z"] = NumUtils.RoundSignificantDigits(rawFileLayer.SimMzMax[j], 5);
                row["Precursor m/z"] = NumUtils.RoundSignificantDigits(rawFileLayer.SimMz[j], 5);
                row["Precursor charge"] = rawFileLayer.SimCharge[j];
                if (elapsedTimes.Length > 0 && j < elapsedTimes.Length)
                {
                    row["Elapsed Time"] = NumUtils.RoundSignificantDigits(elapsedTimes[j], 5);
                }
                if (rawFileIndexInFraction != short.MaxValue)
                {
                    row["Fraction"] = rawFileIndexInFraction;
                }
                foreach (string name in columnNames)
                {
                    row[name] = extraData[name];
                }

                table.AddRow(row);

                // The AGC fill for scan j is read from the diagnostic data through an out
                // parameter.
                float agcFill = new float();
                rawFileLayer.GetSimDiagnosticData(j, out agcFill);
                row["AGC Fill"] = agcFill;
            }
        }
    }
}
