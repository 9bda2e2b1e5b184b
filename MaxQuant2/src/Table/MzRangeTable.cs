/*
 * Builds and fills a table of per-m/z complexity, with one row per raw file and 1-unit m/z step
 * across the file's combined MS1 and MS/MS mass range. CreateColumns and FillTable both call
 * combinedData.ReadFileInfo first. FillTable then opens the run, takes its complexity data and
 * mass range, disposes the peak-list and raw-file layers, and samples each complexity curve at
 * every step. Which of the AIF or MS/MS blocks gets filled follows the file's run type, while
 * those column blocks exist according to combinedData.HasAif and HasMsms. An instance serves rows
 * from CombinedData on demand.
 */
using System;
using BasicLib.Forms.Table;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Data;
using MaxQuant2.Basic;

namespace MaxQuant2.Table
{
    public class MzRangeTable : VirtualDataTable
    {
        readonly CombinedData combinedData;

        /// <summary>
        /// The row count handed to the base is read once from GetMzRangeTableCount, at
        /// construction.
        /// </summary>
        public MzRangeTable(string name, CombinedData combinedData)
            : base(name, "", combinedData.GetMzRangeTableCount())
        {
            this.combinedData = combinedData;
        }

        public override object[] GetRowData(int row)
        {
            return combinedData.GetMzRangeTableRow(row);
        }

        /// <summary>
        /// Column names here must equal the keys FillTable writes, case included, e.g. AIF Peaks /
        /// Da next to Peaks / Da.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData combinedData)
        {
            combinedData.ReadFileInfo();
            table.AddColumn("Raw file", 120, ColumnType.String, "The name of the RAW-file the mass spectral data was derived from.");
            table.AddColumn("m/z", 80, ColumnType.Double, "The mass-over-charge value.");
            table.AddColumn("Peaks / Da", 70, ColumnType.Double, "The average number of peaks detected per Dalton.");
            table.AddColumn("Single peaks / Da", 70, ColumnType.Double, "The average number of single peaks detected per Dalton.");
            table.AddColumn("Isotope patterns / Da", 70, ColumnType.Double,
                "The average number of isotope patterns detected per Dalton.");
            table.AddColumn("Single isotope patterns / Da", 70, ColumnType.Double,
                "The average number of single isotope patterns detected per Dalton.");
            table.AddColumn("SILAC pairs / Da", 70, ColumnType.Double, "The average number of SILAC pairs detected per Dalton.");
            table.AddColumn("Identified SILAC pairs / Da", 70, ColumnType.Double, "The percentage of SILAC pairs actually identified.");
            table.AddColumn("SILAC identification rate [%]", 70, ColumnType.Double, "The percentage of the detected SILAC pairs that were identified.");

            if (combinedData.HasAif)
            {
                table.AddColumn("AIF Peaks / Da", 70, ColumnType.Double, "The average number of AIF peaks detected per Dalton.");
                table.AddColumn("AIF Single peaks / Da", 70, ColumnType.Double, "The average number of AIF single peaks detected per Dalton.");
                table.AddColumn("AIF Isotope patterns / Da", 70, ColumnType.Double,
                    "The average number of AIF isotope patterns detected per Dalton.");
                table.AddColumn("AIF Single isotope patterns / Da", 70, ColumnType.Double,
                    "The average number of AIF single isotope patterns detected per Dalton.");
                table.AddColumn("AIF SILAC pairs / Da", 70, ColumnType.Double, "The average number of AIF SILAC pairs detected per Dalton.");
            }
            if (combinedData.HasMsms)
            {
                table.AddColumn("MS/MS / Da", 70, ColumnType.Double, "The average number of MS/MS events per Dalton.");
                table.AddColumn("Identified MS/MS / Da", 70, ColumnType.Double, "The average number of identified MS/MS events per Dalton.");
                table.AddColumn("Identification rate [%]", 70, ColumnType.Double, "The percentage of tandem MS scans that were identified.");
            }
        }

        /// <summary>
        /// There is no Fill loop in this class; the caller passes each raw file together with its
        /// index and group parameters, and rows for that file are appended in ascending m/z.
        /// </summary>
        public static void FillTable(IDataTable table, string rawFile, int rawFileIndex, CombinedData combinedData, GroupParams param)
        {
            combinedData.ReadFileInfo();
            Run run = new Run(rawFile);
            RunLayer layer = run.GetPosLayer();
            PeakListLayer peakListLayer = layer.PeakListLayer;
            ComplexityData complexityData = peakListLayer.GetComplexityData();
            // Without complexity data the file contributes no rows, and the method returns before
            // reading the mass range.
            if (complexityData == null) 
            {
                return;
            }

            Rawfiles.RawFileLayer rawFileLayer = layer.RawFileLayer;
            // The range spans both scan levels, e.g. MS1 350-1600 and MS/MS 100-2000 give 100 to
            // 2000.
            double mi = Math.Min(rawFileLayer.Ms1MassMin, rawFileLayer.Ms2MassMin);
            double ma = Math.Max(rawFileLayer.Ms1MassMax, rawFileLayer.Ms2MassMax);
            // Name, run type and range are copied out before the layers are disposed, so the loop
            // reads only these copies and complexityData.
            string rawFileName = layer.RawFileName;
            LcmsRunType lcmsRunType = param.lcmsRunType;
            layer.PeakListLayer.Dispose();
            layer.RawFileLayer.Dispose();

            // Steps of 1 start from mi itself, not from an integer: mi 300.2 and ma 302.0 give
            // rows at 300.2 and 301.2 only. If mi exceeds ma, no rows are added.
            for (double m = mi; m <= ma; m++)
            {
                DataRow2 row = table.NewRow();
                row["Raw file"] = rawFileName;
                row["m/z"] = m;
                if (complexityData.peakHistMInt != null)
                {
                    row["Peaks / Da"] = NumUtils.RoundSignificantDigits(complexityData.peakHistMInt.Get(m), 4);
                }
                if (complexityData.peakNoIsoHistMInt != null)
                {
                    row["Single peaks / Da"] = NumUtils.RoundSignificantDigits(complexityData.peakNoIsoHistMInt.Get(m), 4);
                }
                if (complexityData.isoHistMInt != null)
                {
                    row["Isotope patterns / Da"] = NumUtils.RoundSignificantDigits(complexityData.isoHistMInt.Get(m), 4);
                }
                if (complexityData.isoNoSilHistMInt != null)
                {
                    row["Single isotope patterns / Da"] = NumUtils.RoundSignificantDigits(complexityData.isoNoSilHistMInt.Get(m), 4);
                }
                // Missing SILAC curves give NaN. The pair and identified cells are written
                // regardless, and the rate only when sil > 0, e.g. 3 identified of 4 gives 75.
                double sil = (complexityData.silHistMInt != null) ? complexityData.silHistMInt.Get(m) : double.NaN;
                double silIden = (complexityData.silHistIdenMInt != null) ? complexityData.silHistIdenMInt.Get(m) : double.NaN;
                row["SILAC pairs / Da"] = NumUtils.RoundSignificantDigits(sil, 4);
                row["Identified SILAC pairs / Da"] = NumUtils.RoundSignificantDigits(silIden, 4);
                if (sil > 0)
                {
                    row["SILAC identification rate [%]"] = NumUtils.RoundSignificantDigits(silIden / sil * 100, 4);
                }
                // Run types are exclusive, so at most one of these blocks is filled per file.
                if (lcmsRunType == LcmsRunType.AllIonFragmentation)
                {
                    row["AIF Peaks / Da"] = NumUtils.RoundSignificantDigits(complexityData.peakHistFrfMInt.Get(m), 4);
                    row["AIF Single peaks / Da"] = NumUtils.RoundSignificantDigits(complexityData.peakNoIsoHistFrfMInt.Get(m), 4);
                    row["AIF Isotope patterns / Da"] = NumUtils.RoundSignificantDigits(complexityData.isoHistFrfMInt.Get(m), 4);
                    row["AIF Single isotope patterns / Da"] = NumUtils.RoundSignificantDigits(complexityData.isoNoSilHistFrfMInt.Get(m), 4);
                    row["AIF SILAC pairs / Da"] = NumUtils.RoundSignificantDigits(complexityData.silHistFrfMInt.Get(m), 4);
                }
                if (lcmsRunType == LcmsRunType.Standard)
                {
                    double msms = complexityData.msmsHistMInt.Get(m);
                    double msmsIden = complexityData.msmsIdenHistMInt.Get(m);
                    row["MS/MS / Da"] = NumUtils.RoundSignificantDigits(msms, 4);
                    row["Identified MS/MS / Da"] = NumUtils.RoundSignificantDigits(msmsIden, 4);
                    if (msms > 0)
                    {
                        row["Identification rate [%]"] = NumUtils.RoundSignificantDigits(msmsIden / msms * 100, 4);
                    }
                }
                table.AddRow(row);
            }
            // DeepDispose releases the run itself, whose two layers were already disposed before
            // the loop.
            run.DeepDispose();
        }
    }
}
