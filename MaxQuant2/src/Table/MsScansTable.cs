/*
 * Builds and fills a table with one row per MS1 scan. CreateColumns defines the schema: fixed scan
 * columns, an optional Fraction column, per-file annotation columns, complexity columns,
 * all-ion-fragmentation and MS/MS blocks, then diagnostic columns. Fill walks every raw file in
 * mqpar and hands each one to FillTable. FillTable opens the run, reads per-scan arrays from its
 * raw-file and peak-list layers, writes one row per MS1 scan keyed by the column names from
 * CreateColumns, and then releases the run. Cycle time, dead time and MS/MS count come from the
 * gap to the next MS1 scan. Complexity values are read at the scan's retention time.
 */
using System;
using BasicLib.Forms.Table;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Data;
using MaxQuant2.Basic;

namespace MaxQuant2.Table
{
    /// <summary>
    /// Virtual view over rows that CombinedData already holds; the instance reads no raw files
    /// itself, unlike the static CreateColumns, Fill and FillTable helpers below, which build and
    /// populate a separate IDataTable.
    /// </summary>
    public class MsScansTable : VirtualDataTable
    {
        /// <summary>
        /// Source of both the row count and the row contents; set once in the constructor and never
        /// replaced.
        /// </summary>
        readonly CombinedData combinedData;

        /// <summary>
        /// The row count handed to the base is read once from GetMsScansTableCount, at
        /// construction.
        /// </summary>
        public MsScansTable(string name, CombinedData combinedData)
            : base(name, "", combinedData.GetMsScansTableCount())
        {
            this.combinedData = combinedData;
        }

        /// <summary>
        /// Row values are not computed here but fetched by index from CombinedData, with the row
        /// index passed on unchanged.
        /// </summary>
        public override object[] GetRowData(int row)
        {
            return combinedData.GetMsScansTableRow(row);
        }

        /// <summary>
        /// Column order here is the table's layout: fixed scan columns, then Fraction only when
        /// mqpar.HasFractions, one narrow string column per annotation name, complexity columns,
        /// AIF and MS/MS blocks gated by data.HasAif and data.HasMsms, and finally four
        /// object-typed diagnostic columns. FillTable writes cells by these exact names, so
        /// renaming a column here needs the same change there.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData data, MaxQuantParams mqpar)
        {
            table.Description = "The msScans table contains information about the full scans, which can be used to verify data quality and generated useful statistics about the interaction between the samples and LC.";
            table.AddColumn("Raw file", 120, ColumnType.String, "The name of the RAW-file the mass spectral data originates from.");
            table.AddColumn("Scan number", 70, ColumnType.Int, "The scan number (defined in the raw-file) at which the full scan was made.");
            table.AddColumn("Scan index", 70, ColumnType.Int, "The consecutive index of this full scan.");
            table.AddColumn("Retention time", 70, ColumnType.Double, "The retention time at which the full scan was made.");
            table.AddColumn("B mixture", 70, ColumnType.Double, "The B mixture [%] at which the full scan was made.");
            table.AddColumn("Cycle time", 70, ColumnType.Double, "The total time (full scan including the tandem MS scans) this full scan has taken up.");
            table.AddColumn("Dead time", 70, ColumnType.Double, "Elapsed time minus actual cycle time. Negative values indicate parallel operation while positive values usually mean that time is lost somewhere.");
            table.AddColumn("Ion injection time", 70, ColumnType.Double, "The total injection time that was required to capture the specified amount of ions. This value is limited by a maximum, which can be used to determine whether the time has maxed out (indicative of a bad acquisition).");
            table.AddColumn("Basepeak intensity", 70, ColumnType.Double, "The intensity of the most intense ion in the spectrum.");
            table.AddColumn("Conversion parameter I", 70, ColumnType.Double, "Taken from the Thermo RAW file.");
            table.AddColumn("Conversion parameter A", 70, ColumnType.Double, "Taken from the Thermo RAW file.");
            table.AddColumn("Conversion parameter B", 70, ColumnType.Double, "Taken from the Thermo RAW file.");
            table.AddColumn("Conversion parameter C", 70, ColumnType.Double, "Taken from the Thermo RAW file.");
            table.AddColumn("Conversion parameter D", 70, ColumnType.Double, "Taken from the Thermo RAW file.");
            table.AddColumn("Conversion parameter E", 70, ColumnType.Double, "Taken from the Thermo RAW file.");
            table.AddColumn("Total ion current", 70, ColumnType.Double, "The total intensity acquired in the full scan.");
            table.AddColumn("Elapsed time", 70, ColumnType.Double, "The sum of the 'elapsed times' of this MS can as well as the succeding MS/MS scans in this cycle. The elapsed time are taken from the raw file scan headers.");
            table.AddColumn("MS/MS count", 70, ColumnType.Int, "The number of tandem MS scans that were made based on this full scan (e.g. a top 10 method selects the top 10 most intense ions in the scan and fragments those).");
            table.AddColumn("Mass calibration", 70, ColumnType.Double, "The applied mass correction in Th to the full scan.");
            // Matches FillTable, which writes Fraction only when mqpar.HasFractions replaced its
            // no-fraction marker.
            if (mqpar.HasFractions)
            {
                table.AddColumn("Fraction", 60, ColumnType.Int, "The fraction measured with this full scan.");
            }
            // Annotation columns are named by whatever mqpar.GetColumnNames returns and are added
            // as width-35 string columns with no description; FillTable uses the same list as row
            // keys.
            string[] columnNames = mqpar.GetColumnNames();
            foreach (string s in columnNames)
            {
                table.AddColumn(s, 35, ColumnType.String, "");
            }
            table.AddColumn("Peak length", 70, ColumnType.Double, "The average time between the start and the end of the peaks detected in the full scan.");
            table.AddColumn("Isotope pattern length", 70, ColumnType.Double, "The average time between the start and the end of the isotope patterns detected in the full scan.");
            table.AddColumn("Multiplet length", 70, ColumnType.Double, "The average time between the start and the end of the isotope patterns of the labeling multiplets detected in the full scan.");
            table.AddColumn("Peaks / s", 70, ColumnType.Double, "The average number of peaks detected per second of chromatography.");
            table.AddColumn("Single peaks / s", 70, ColumnType.Double, "The average number of single peaks detected per second of chromatography.");
            table.AddColumn("Isotope patterns / s", 70, ColumnType.Double,
                "The average number of isotope patterns detected per second of chromatography.");
            table.AddColumn("Single isotope patterns / s", 70, ColumnType.Double,
                "The average number of single isotope patterns detected per of second chromatography.");
            table.AddColumn("Multiplets / s", 70, ColumnType.Double, "The average number of labeling multiplets detected per of second chromatography.");
            table.AddColumn("Identified multiplets / s", 70, ColumnType.Double, "The percentage of labeling multiplets actually identified.");
            table.AddColumn("Multiplet identification rate [%]", 70, ColumnType.Double, "The percentage of the detected labeling multiplets that were identified.");

            // Gated on the combined data, while FillTable decides per file by run type, so rows
            // from a file that is not all-ion-fragmentation do not set these cells.
            if (data.HasAif)
            {
                table.AddColumn("AIF peaks / s", 70, ColumnType.Double, "The average number of AIF peaks detected per second of chromatography.");
                table.AddColumn("AIF single peaks / s", 70, ColumnType.Double, "The average number of AIF single peaks detected per second of chromatography.");
                table.AddColumn("AIF isotope patterns / s", 70, ColumnType.Double,
                    "The average number of AIF isotope patterns detected per second of chromatography.");
                table.AddColumn("AIF single isotope patterns / s", 70, ColumnType.Double,
                    "The average number of AIF single isotope patterns detected per of second chromatography.");
                table.AddColumn("AIF multiplets / s", 70, ColumnType.Double, "The average number of AIF labeling multiplets detected per of second chromatography.");
            }
            // FillTable sets these cells only for files whose run type is Standard.
            if (data.HasMsms)
            {
                table.AddColumn("MS/MS / s", 70, ColumnType.Double, "The average number of MS/MS events per second of chromatography.");
                table.AddColumn("Identified MS/MS / s", 70, ColumnType.Double, "The average number of identified MS/MS events per second of chromatography.");
                table.AddColumn("MS/MS identification rate [%]", 70, ColumnType.Double, "The percentage of tandem MS scans that were identified.");
            }
            // FillTable stores three doubles and one float from GetMs1DiagnosticData in these
            // object columns, without rounding.
            table.AddColumn("Intens Comp Factor", 80, ColumnType.Object, "Taken from the Thermo RAW file.");
            table.AddColumn("CTCD Comp", 80, ColumnType.Object, "Taken from the Thermo RAW file.");
            table.AddColumn("RawOvFtT", 80, ColumnType.Object, "Taken from the Thermo RAW file.");
            table.AddColumn("AGC Fill", 80, ColumnType.Object, "Taken from the Thermo RAW file.");
        }

        /// <summary>
        /// One pass per raw file in mqpar.FilePaths order. Each call appends that file's rows, so
        /// the table holds the files one after another. The index i also selects the file's group
        /// parameters, fraction and annotation values.
        /// </summary>
        public static void Fill(IDataTable table, MaxQuantParams mqpar)
        {
            for (int i = 0; i < mqpar.FilePaths.Length; i++)
            {
                FillTable(table, mqpar.FilePaths[i], i, mqpar.GetGroupParamsForFile(i), mqpar);
            }
        }

        /// <summary>
        /// Requires that the table already has the columns from CreateColumns. Rows are written in
        /// MS1 scan order, one per entry of the retention-time array, so an empty retention-time
        /// array yields no rows. Other per-scan arrays may be empty or shorter, and their cells are
        /// then skipped. The run is opened here and disposed at the end.
        /// </summary>
        public static void FillTable(IDataTable table, string rawFile, int rawFileIndex, GroupParams param, MaxQuantParams mqpar)
        {
            // Only the layer returned by GetPosLayer is read for this file.
            Run run = new Run(rawFile);
            RunLayer layer = run.GetPosLayer();
            PeakListLayer peakListLayer = layer.PeakListLayer;
            Rawfiles.RawFileLayer rawFileLayer = layer.RawFileLayer;

            // Fetched once before the loop. Each of these is indexed by MS1 scan position, except
            // ms2ElapsedTimes and ms2RetentionTimes, which are indexed by MS/MS scan.
            int[] ms1ScanNumbers = rawFileLayer.Ms1ScanNumbers;
            float[] ms1RetentionTimes = rawFileLayer.Ms1Rt;
            float[] ms1MixtureB = rawFileLayer.Ms1MixtureB;
            float[] ms1IonInjectionTimes = rawFileLayer.Ms1IonInjectionTimes;
            float[] ms1BasepeakIntensities = rawFileLayer.Ms1BasepeakIntensities;
            double[] ms1ConversionParametersI = rawFileLayer.Ms1ConversionParametersI;
            double[] ms1ConversionParametersA = rawFileLayer.Ms1ConversionParametersA;
            double[] ms1ConversionParametersB = rawFileLayer.Ms1ConversionParametersB;
            double[] ms1ConversionParametersC = rawFileLayer.Ms1ConversionParametersC;
            double[] ms1ConversionParametersD = rawFileLayer.Ms1ConversionParametersD;
            double[] ms1ConversionParametersE = rawFileLayer.Ms1ConversionParametersE;
            float[] ms1ElapsedTimes = rawFileLayer.Ms1ElapsedTimes;
            float[] ms2ElapsedTimes = rawFileLayer.Ms2ElapsedTimes;
            float[] ms1TotalIonCurrent = rawFileLayer.Ms1Tic;
            float[] ms2RetentionTimes = rawFileLayer.Ms2Rt;
            double[] massCalibration = peakListLayer.ScanDependentCalibration;
            // The retention-time array alone sets how many rows this file gets.
            int ms1Count = ms1RetentionTimes.Length;
            // short.MaxValue marks no fraction; the Fraction cell is written only when this marker
            // was replaced.
            short fraction = short.MaxValue;
            if (mqpar.HasFractions)
            {
                fraction = mqpar.Fractions[rawFileIndex];
            }
            // Annotation values depend only on the file, so they are looked up once per file and
            // copied into every row of it.
            string[] annotations = mqpar.GetColumnNames();
            System.Collections.Generic.Dictionary<string, string> annotationToValue = new System.Collections.Generic.Dictionary<string, string>();
            foreach (string annotation in annotations)
            {
                annotationToValue[annotation] = mqpar.GetValue(rawFileIndex, annotation);
            }
            // Complexity curves below are evaluated as functions of retention time. Most are
            // checked for null and then skipped, while the AIF and MS/MS curves are read whenever
            // the run type selects them.
            ComplexityData complexityData = peakListLayer.GetComplexityData();
            for (int ms1Index = 0; ms1Index < ms1Count; ms1Index++)
            {
                DataRow2 row = table.NewRow();
                row["Raw file"] = layer.RawFileName;
                // Scan index is the zero-based position among this file's MS1 scans, unlike Scan
                // number, which comes from the raw file.
                row["Scan index"] = ms1Index;
                if (ms1ScanNumbers.Length > 0)
                {
                    row["Scan number"] = ms1ScanNumbers[ms1Index];
                }
                // rt lives outside the branch because every complexity lookup further down is
                // evaluated at this retention time.
                double rt = 0;
                if (ms1RetentionTimes.Length > 0)
                {
                    rt = ms1RetentionTimes[ms1Index];
                    row["Retention time"] = NumUtils.RoundSignificantDigits(rt, 5);
                }
                if (ms1MixtureB.Length > 0)
                {
                    double b = ms1MixtureB[ms1Index];
                    row["B mixture"] = NumUtils.RoundSignificantDigits(b, 5);
                }
                // Cycle time needs the next MS1 scan, so the last scan of each file gets no Cycle
                // time, Dead time or MS/MS count.
                if (ms1RetentionTimes.Length > 0 && ms1ElapsedTimes.Length > 0)
                {
                    if (ms1Index < ms1Count - 1)
                    {
                        // The retention-time difference is multiplied by 60. For example, scans at
                        // 10.00 and 10.02 give 0.02 * 60 = 1.2. Dead time starts as that value
                        // minus this scan's own elapsed time, e.g. 1.2 - 0.3 = 0.9.
                        double cycleTime = (ms1RetentionTimes[ms1Index+1] - ms1RetentionTimes[ms1Index]) * 60.0;
                        double deadTime = cycleTime - ms1ElapsedTimes[ms1Index];
                        // ms2First and ms2Last bound the MS/MS scans looked up between this MS1
                        // retention time and the next one; the code treats -1 from either lookup
                        // as no such scan and then counts zero.
                        int ms2First = ArrayUtils.CeilIndex(ms2RetentionTimes, ms1RetentionTimes[ms1Index]);
                        int ms2Last = ArrayUtils.FloorIndex(ms2RetentionTimes, ms1RetentionTimes[ms1Index+1]);
                        row["Cycle time"] = NumUtils.RoundSignificantDigits(cycleTime, 5);
                        // Dead time and MS/MS count are written only when MS/MS elapsed times
                        // exist; otherwise only Cycle time is set for this scan.
                        if (ms2ElapsedTimes.Length > 0)
                        {
                            int ms2Count = 0;
                            if (ms2First != -1 && ms2Last != -1)
                            {
                                // Each MS/MS elapsed time in the inclusive range is subtracted.
                                // Continuing the example, three MS/MS scans of 0.25 each turn 0.9
                                // into 0.15. A negative result means the summed elapsed times
                                // exceed the gap between the two MS1 scans.
                                for (int i = ms2First; i <= ms2Last; i++)
                                {
                                    // Indices past the end of the MS/MS elapsed-time array are not
                                    // subtracted, but they still count toward MS/MS count.
                                    if (i < ms2ElapsedTimes.Length)
                                    {
                                        deadTime -= ms2ElapsedTimes[i];
                                    }
                                }
                                // Inclusive range, e.g. ms2First 5 and ms2Last 14 give 10 MS/MS
                                // scans.
                                ms2Count = ms2Last - ms2First + 1;
                            }
                            row["Dead time"] = NumUtils.RoundSignificantDigits(deadTime, 5);
                            row["MS/MS count"] = ms2Count;
                        }
                    }
                }
                // Each remaining per-scan value is written only when its array reaches this index,
                // so a short or empty array leaves the cell unset instead of throwing. Conversion
                // parameters go in as they are; the others pass through RoundSignificantDigits
                // with 5.
                if (ms1IonInjectionTimes.Length > 0 && ms1Index < ms1IonInjectionTimes.Length)
                {
                    row["Ion injection time"] = NumUtils.RoundSignificantDigits(ms1IonInjectionTimes[ms1Index], 5);
                }
                if (ms1BasepeakIntensities.Length > 0 && ms1Index < ms1BasepeakIntensities.Length)
                {
                    row["Basepeak intensity"] = NumUtils.RoundSignificantDigits(ms1BasepeakIntensities[ms1Index], 5);
                }
                if (ms1ConversionParametersI.Length > 0 && ms1Index < ms1ConversionParametersI.Length)
                {
                    row["Conversion parameter I"] = ms1ConversionParametersI[ms1Index];
                }
                if (ms1ConversionParametersA.Length > 0 && ms1Index < ms1ConversionParametersA.Length)
                {
                    row["Conversion parameter A"] = ms1ConversionParametersA[ms1Index];
                }
                if (ms1ConversionParametersB.Length > 0 && ms1Index < ms1ConversionParametersB.Length)
                {
                    row["Conversion parameter B"] = ms1ConversionParametersB[ms1Index];
                }
                if (ms1ConversionParametersC.Length > 0 && ms1Index < ms1ConversionParametersC.Length)
                {
                    row["Conversion parameter C"] = ms1ConversionParametersC[ms1Index];
                }
                if (ms1ConversionParametersD.Length > 0 && ms1Index < ms1ConversionParametersD.Length)
                {
                    row["Conversion parameter D"] = ms1ConversionParametersD[ms1Index];
                }
                if (ms1ConversionParametersE.Length > 0 && ms1Index < ms1ConversionParametersE.Length)
                {
                    row["Conversion parameter E"] = ms1ConversionParametersE[ms1Index];
                }
                if (ms1TotalIonCurrent.Length > 0 && ms1Index < ms1TotalIonCurrent.Length)
                {
                    row["Total ion current"] = NumUtils.RoundSignificantDigits(ms1TotalIonCurrent[ms1Index], 5);
                }
                if (ms1ElapsedTimes.Length > 0 && ms1Index < ms1ElapsedTimes.Length)
                {
                    row["Elapsed time"] = NumUtils.RoundSignificantDigits(ms1ElapsedTimes[ms1Index], 5);
                }
                // Mass calibration is the one array here that is also allowed to be null.
                if (massCalibration != null && massCalibration.Length > 0 && ms1Index < massCalibration.Length)
                {
                    row["Mass calibration"] = NumUtils.RoundSignificantDigits(massCalibration[ms1Index], 5);
                }
                if (fraction != short.MaxValue)
                {
                    row["Fraction"] = fraction;
                }
                // Every annotation column gets this file's value, identical for all of its scans.
                foreach (string annotation in annotations)
                {
                    row[annotation] = annotationToValue[annotation];
                }
                // Each curve is read at this scan's retention time and passed through
                // RoundSignificantDigits with 4; a null curve leaves its column unset.
                if (complexityData.peakLengthTInt != null)
                {
                    row["Peak length"] = NumUtils.RoundSignificantDigits(complexityData.peakLengthTInt.Get(rt), 4);
                }
                if (complexityData.isoLengthTInt != null)
                {
                    row["Isotope pattern length"] = NumUtils.RoundSignificantDigits(complexityData.isoLengthTInt.Get(rt), 4);
                }
                if (complexityData.silLengthTInt != null)
                {
                    row["Multiplet length"] = NumUtils.RoundSignificantDigits(complexityData.silLengthTInt.Get(rt), 4);
                }
                if (complexityData.peakHistTInt != null)
                {
                    row["Peaks / s"] = NumUtils.RoundSignificantDigits(complexityData.peakHistTInt.Get(rt), 4);
                }
                if (complexityData.peakNoIsoHistTInt != null)
                {
                    row["Single peaks / s"] = NumUtils.RoundSignificantDigits(complexityData.peakNoIsoHistTInt.Get(rt), 4);
                }
                if (complexityData.isoHistTInt != null)
                {
                    row["Isotope patterns / s"] = NumUtils.RoundSignificantDigits(complexityData.isoHistTInt.Get(rt), 4);
                }
                if (complexityData.isoNoSilHistTInt != null)
                {
                    row["Single isotope patterns / s"] = NumUtils.RoundSignificantDigits(complexityData.isoNoSilHistTInt.Get(rt), 4);
                }
                // A missing multiplet curve yields NaN rather than 0. NaN fails the > 0 test, so
                // no rate is written, while the two per-second cells still receive whatever
                // RoundSignificantDigits returns for NaN.
                double sil = (complexityData.silHistTInt != null) ? complexityData.silHistTInt.Get(rt) : double.NaN;
                double silIden = (complexityData.silHistIdenTInt != null) ? complexityData.silHistIdenTInt.Get(rt) : double.NaN;
                // The rate is identified over detected, times 100. For example, 1.0 of 2.5 per
                // second gives 40. The > 0 test also avoids dividing by zero.
                if (sil > 0)
                {
                    row["Multiplet identification rate [%]"] = NumUtils.RoundSignificantDigits(silIden / sil * 100, 4);
                }
                row["Multiplets / s"] = NumUtils.RoundSignificantDigits(sil, 4);
                row["Identified multiplets / s"] = NumUtils.RoundSignificantDigits(silIden, 4);
                // The two run-type tests are exclusive, so each file fills at most one of the AIF
                // and MS/MS blocks.
                if (param.lcmsRunType == LcmsRunType.AllIonFragmentation)
                {
                    row["AIF peaks / s"] = NumUtils.RoundSignificantDigits(complexityData.peakHistFrfTInt.Get(rt), 4);
                    row["AIF single peaks / s"] = NumUtils.RoundSignificantDigits(complexityData.peakNoIsoHistFrfTInt.Get(rt), 4);
                    row["AIF isotope patterns / s"] = NumUtils.RoundSignificantDigits(complexityData.isoHistFrfTInt.Get(rt), 4);
                    row["AIF single isotope patterns / s"] = NumUtils.RoundSignificantDigits(complexityData.isoNoSilHistFrfTInt.Get(rt), 4);
                    row["AIF multiplets / s"] = NumUtils.RoundSignificantDigits(complexityData.silHistFrfTInt.Get(rt), 4);
                }
                if (param.lcmsRunType == LcmsRunType.Standard)
                {
                    double msms = complexityData.msmsHistTInt.Get(rt);
                    double msmsIden = complexityData.msmsIdenHistTInt.Get(rt);
                    row["MS/MS / s"] = NumUtils.RoundSignificantDigits(msms, 4);
                    row["Identified MS/MS / s"] = NumUtils.RoundSignificantDigits(msmsIden, 4);
                    // Same guard as for multiplets: with no MS/MS at this time there is no rate.
                    // For example, 2 identified of 8 gives 25.
                    if (msms > 0)
                    {
                        row["MS/MS identification rate [%]"] = NumUtils.RoundSignificantDigits(msmsIden / msms * 100, 4);
                    }
                }
                // These zeros are overwritten through the out parameters of GetMs1DiagnosticData.
                double ms1IntensCompFactor = 0;
                double ms1CTCDCompensation = 0;
                double ms1RawOvFtT = 0;
                float ms1ActualAgcFill = 0;

                // The call fills the diagnostic values.
                layer.RawFileLayer.GetMs1DiagnosticData(ms1Index, out ms1IntensCompFactor, out ms1CTCDCompensation, out ms1RawOvFtT, out ms1ActualAgcFill);
                // Diagnostic values are written unrounded into every row, including the last scan
                // of the file.
                row["Intens Comp Factor"] = ms1IntensCompFactor;
                row["CTCD Comp"] = ms1CTCDCompensation;
                row["RawOvFtT"] = ms1RawOvFtT;
                row["AGC Fill"] = ms1ActualAgcFill;

                table.AddRow(row);

            }
            // Disposal waits until all rows of the file are added, since the loop reads the run's
            // layers on every scan through GetMs1DiagnosticData.
            run.DeepDispose();
        }
    }
}
