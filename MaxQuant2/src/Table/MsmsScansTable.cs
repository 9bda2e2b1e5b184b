/*
 * Builds the per-scan MS/MS table in two ways: as a virtual table whose rows come from
 * combinedData on demand, and by filling an IDataTable directly from one raw file's run data.
 * CreateColumns fixes the schema and must run first, with the same mqpar and combinedData, because
 * FillTable writes cells by column name. Several column groups appear only under the same
 * conditions on both sides: fractions, the per-file parameter columns, de novo results, dependent
 * peptides, and gene or protein names. FillTable opens the raw file's run, reads arrays indexed by
 * MS2 scan index, and emits one row for every pair of MS2 scan and precursor.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BasicLib.Forms.Table;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Dependent;
using MaxQuant2.Search;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Mol;
using Rawfiles;
using Utils.Num;

namespace MaxQuant2.Table {
    /// <summary>
    /// Virtual table: rows are not stored here but requested one at a time from combinedData, so
    /// this class holds only the data source and the row count given to the base.
    /// </summary>
    public class MsmsScansTable : VirtualDataTable {
        /// <summary>
        /// Source of both the row count and every row's contents; shared with the static methods
        /// only through their parameters.
        /// </summary>
        private readonly CombinedData combinedData;

        /// <summary>
        /// The row count is taken once, from GetMsmsScansTableCount, when the table is built, and
        /// is passed to the base together with an empty second string.
        /// </summary>
        public MsmsScansTable(string name, CombinedData combinedData) :
            base(name, "", combinedData.GetMsmsScansTableCount()) {
            this.combinedData = combinedData;
        }

        /// <summary>
        /// Passes the row index straight through; no range check is done here, so valid indices are
        /// whatever GetMsmsScansTableRow accepts.
        /// </summary>
        public override object[] GetRowData(int row) {
            return combinedData.GetMsmsScansTableRow(row);
        }

        /// <summary>
        /// Defines columns in display order with a width and type for each. The fixed columns come
        /// first, then the optional groups. Every name used in FillTable must be created here under
        /// the same condition, or the row write in FillTable refers to a column that does not
        /// exist.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData combinedData, MaxQuantParams mqpar) {
            // Read once so that the gene and protein name columns at the end of the dependent
            // peptide group follow the same flags FillTable checks.
            bool hasGeneNames = combinedData.HasGeneNames;
            bool hasProteinNames = combinedData.HasProteinNames;

            // Columns from here through Score are created unconditionally; FillTable sets most of
            // them for every row, filling identification columns with placeholders when the scan
            // is not identified.
            table.AddColumn("Raw file", 120, ColumnType.String,
                "Name of the RAW file the spectral MS/MS data was extracted from.");
            table.AddColumn("Scan number", 70, ColumnType.Int, "RAW file derived scan number for the MS/MS spectrum.");
            table.AddColumn("Scan index", 70, ColumnType.Int, "Consecutive index of the MS/MS spectrum.");
            table.AddColumn("Precursor", 80, ColumnType.Int,
                "The index of the precursor taken for the MS/MS spectrum.");
            table.AddColumn("Precursor count", 80, ColumnType.Int, "The number of precursors.");
            table.AddColumn("MS scan index", 70, ColumnType.Int,
                "Consecutive index of the MS spectrum prior to this MS/MS spectrum.");
            table.AddColumn("MS scan number", 70, ColumnType.Int,
                "Scan number of the MS spectrum prior to this MS/MS spectrum.");
            table.AddColumn("Retention time", 70, ColumnType.Double,
                "Time point along the elution profile at which the MS/MS data was recorded.");
            table.AddColumn("B mixture", 70, ColumnType.Double, "B mixture [%] at which the MS/MS data was recorded.");
            table.AddColumn("Ion injection time", 70, ColumnType.Double,
                "The ion inject time for the MS/MS scan. This can be used to determine if this time equals to the " +
                "maximum ion inject time, general indicative of a lower quality spectrum.");
            table.AddColumn("Total ion current", 70, ColumnType.Double,
                "The total ion current of the MS/MS scan. This value is calculated by summing all the intensity " +
                "values found in the mass spectral data, which is different from the Xcalibur reported TIC (Xcalibur " +
                "TIC is 25% of the value reported here).");
            table.AddColumn("Base peak intensity", 70, ColumnType.Double,
                "The intensity of the most intense ion in the spectrum.");
            table.AddColumn("Elapsed time", 70, ColumnType.Double,
                "The time the MS/MS scan took to complete.");
            table.AddColumn("Identified", 50, ColumnType.String,
                "When marked with '+' this particular MS/MS scan was identified as a peptide; when marked with ‘-‘ " +
                "no identification was made.");
            // FillTable writes -1 here both for unidentified scans and for identified scans whose
            // hit lookup returns null.
            table.AddColumn("MS/MS IDs", 50, ColumnType.Int,
                new ColumnDescription(";", "Unique identifier linking this identification to the MS/MS scans.", null));
            table.AddColumn("Sequence", 200, ColumnType.StringArray, "The identified AA sequence of the peptide.");
            table.AddColumn("Length", 80, ColumnType.Int,
                "The length of the sequence stored in the column “Sequence”.");
            // Filled from the stored spectrum's peak count, looked up by scan number rather than
            // scan index.
            table.AddColumn("Filtered peaks", 200, ColumnType.Int,
                "Number of peaks after the 'top X per 100 Da' filtering.");
            table.AddColumn("m/z", 80, ColumnType.Double, "Recalibrated m/z of the precursor ion.");
            // FillTable derives this from m/z and charge and writes NaN when the charge is zero.
            table.AddColumn("Mass", 80, ColumnType.Double, "Charge corrected mass of the precursor ion.");
            table.AddColumn("Charge", 80, ColumnType.Int, "Charge state of the precursor ion.");
            // The three codes listed here are exactly the strings FillTable's switch produces; any
            // other precursor type makes FillTable throw.
            table.AddColumn("Type", 80, ColumnType.String,
                new ColumnDescription(null, "The type of precursor ion as identified by MaxQuant.",
                    "ISO – isotopic cluster.\nPEAK – single peak.\nMULTI – labeling cluster."));
            // FillTable takes the name from the first fragmentation type recorded for the scan, so
            // scans with several types show only the first.
            table.AddColumn("Fragmentation", 80, ColumnType.String,
                new ColumnDescription(null, "The type of fragmentation used to create the MS/MS spectrum.",
                    "CID – Collision Induced Dissociation.\nHCD – High energy Collision induced Dissociation.\n" +
                    "ETD – Electron Transfer Dissociation."));
            table.AddColumn("Mass analyzer", 70, ColumnType.String,
                new ColumnDescription(null, "The mass analyzer used to record the MS/MS spectrum.",
                    "ITMS – Ion trap.\nFTMS – Fourier transform ICR or orbitrap cell.\nTOF – Time of flight."));
            // These three fractions are stored per precursor, so precursors of the same scan can
            // have different values.
            table.AddColumn("Parent intensity fraction", 70, ColumnType.Double,
                "The percentage the parent ion intensity makes up of the total intensity in the selection window.");
            table.AddColumn("Fraction of total spectrum", 70, ColumnType.Double,
                "The percentage the parent ion intensity makes up of the total intensity of the whole MS spectrum.");
            table.AddColumn("Base peak fraction", 70, ColumnType.Double,
                "The percentage the parent ion intensity in comparison to the highest peak in he MS spectrum.");
            // Unlike the other precursor columns this one is stored once per scan, so all
            // precursors of a scan share it.
            table.AddColumn("Precursor full scan number", 70, ColumnType.Int,
                "The full scan number where the precursor ion was selected for fragmentation.");
            table.AddColumn("Precursor intensity", 70, ColumnType.Double,
                "The intensity of the precursor ion at the scannumber it was selected.");
            table.AddColumn("Precursor apex fraction", 70, ColumnType.Double,
                "The fraction the intensity of the precursor ion makes up of the peak (apex) intensity.");
            table.AddColumn("Precursor apex offset", 70, ColumnType.Int,
                "How many full scans the precursor ion is offset from the peak (apex) position.");
            table.AddColumn("Precursor apex offset time", 70, ColumnType.Double,
                "How much time the precursor ion is offset from the peak (apex) position.");
            // Read from the raw file layer per MS2 scan index and written on every row without a
            // range check.
            table.AddColumn("Scan event number", 80, ColumnType.Int,
                "This number indicates which MS/MS scan this one is in the consecutive order of the MS/MS scans " +
                "that are acquired after an MS scan.");
            table.AddColumn("Modifications", 120, ColumnType.StringArray,
                new ColumnDescription(";", "Post-translational modifications contained within the sequence. When no " +
                    "modifications exist, this is set to ‘unmodified’.\n\n" +
                    "Note: This column only set when this MS/MS spectrum has been identified.", null));
            table.AddColumn("Modified sequence", 200, ColumnType.StringArray,
                "Sequence representation of the peptide including location(s) of modified AAs." +
                "\n\nNote: This column only set when this MS/MS spectrum has been identified.");
            // Joined with ";" in FillTable, matching the separator given in this column's
            // description.
            table.AddColumn("Proteins", 120, ColumnType.StringArray,
                new ColumnDescription(";", "Identifiers of proteins this peptide is associated with.\n\n" +
                    "Note: This column only set when this MS/MS spectrum has been identified.", null));
            table.AddColumn("Score", 80, ColumnType.Double, "The score of the identification (higher is better).\n\n" +
                "Note: This column only set when this MS/MS spectrum has been identified.");
            // Only created when the parameters define fractions; FillTable writes it under the
            // equivalent test of its sentinel value.
            if (mqpar.HasFractions) {
                table.AddColumn("Fraction", 60, ColumnType.Int,
                    "The identifier of the fraction the sample was taken from.");
            }
            // One narrow string column for each name from GetColumnNames; FillTable writes the
            // same per-file value into every row of a raw file.
            string[] colnames = mqpar.GetColumnNames();
            foreach (string colname in colnames) {
                table.AddColumn(colname, 35, ColumnType.StringArray, "");
            }

            // Eleven de novo columns: sequence, score, normalized score and terminal masses for
            // the best and second candidate, and the difference of their scores.
            if (mqpar.deNovoSequencing) {
                table.AddColumn("DN Sequence", 50, ColumnType.StringArray);
                table.AddColumn("DN Score", 50, ColumnType.Double);
                table.AddColumn("DN Normalized Score", 50, ColumnType.Double);
                table.AddColumn("DN nterm mass", 50, ColumnType.Double);
                table.AddColumn("DN cterm mass", 50, ColumnType.Double);
                table.AddColumn("DN Sequence2", 50, ColumnType.StringArray);
                table.AddColumn("DN Score2", 50, ColumnType.Double);
                table.AddColumn("DN Normalized Score2", 50, ColumnType.Double);
                table.AddColumn("DN nterm mass2", 50, ColumnType.Double);
                table.AddColumn("DN cterm mass2", 50, ColumnType.Double);
                table.AddColumn("DN Score diff", 50, ColumnType.Double);
            }
            // Dependent peptide columns, filled in FillTable from whichever of the two dependent
            // identification sets knows the scan number.
            if (mqpar.dependentPeptides) {
                table.AddColumn("DP Mass Difference", 70, ColumnType.Double,
                    new ColumnDescription("This dependent peptide's mass difference to the associated " +
                        "identified peptide."));
                table.AddColumn("DP Time Difference", 70, ColumnType.Double,
                    new ColumnDescription("This dependent peptide's time difference to the associated " +
                        "identified peptide."));
                table.AddColumn("DP Score", 70, ColumnType.Double,
                    new ColumnDescription("The andromeda identification score."));
                // Stored with the Percentage type, unlike the Double columns around it.
                table.AddColumn("DP PEP", 70, ColumnType.Percentage,
                    "Posterior Error Probability of the identification. This value essentially operates as a " +
                    "p-value, where smaller is more significant.");
                table.AddColumn("DP Positional Probability", 70, ColumnType.Double);
                table.AddColumn("DP Base Sequence", 70, ColumnType.StringArray);
                table.AddColumn("DP Probabilities", 70, ColumnType.StringArray);
                table.AddColumn("DP AA", 70, ColumnType.StringArray);
                table.AddColumn("DP Base Scan Number", 70, ColumnType.Int);
                table.AddColumn("DP Mod Scan Number", 70, ColumnType.Int);
                table.AddColumn("DP Decoy", 70, ColumnType.StringArray);
                table.AddColumn("DP Proteins", 100, ColumnType.StringArray);
                table.AddColumn("DP Cluster Index", 70, ColumnType.Int);
                table.AddColumn("DP Cluster Mass", 70, ColumnType.Double);
                table.AddColumn("DP Cluster Mass SD", 70, ColumnType.Double);
                table.AddColumn("DP Cluster Size Total", 70, ColumnType.Int);
                table.AddColumn("DP Cluster Size Forward", 70, ColumnType.Int);
                table.AddColumn("DP Cluster Size Reverse", 70, ColumnType.Int);
                table.AddColumn("DP Modification", 70, ColumnType.StringArray,
                    new ColumnDescription("Post-translational modifications contained within the sequence. " +
                    "When no modifications exist, this is set to 'unmodified'."));
                table.AddColumn("DP Peptide Length Difference", 70, ColumnType.Int);
                // Nested under the dependent peptide condition, so gene and protein name columns
                // exist only when both the option and the data are present.
                if (hasGeneNames) {
                    table.AddColumn("DP Gene Names", 80, ColumnType.StringArray,
                        new ColumnDescription(";", "", "Names of proteins the identified peptide is " +
                            "associated with."));
                }
                if (hasProteinNames) {
                    table.AddColumn("DP Protein Names", 80, ColumnType.StringArray,
                        new ColumnDescription(";", "", "Descriptions of the proteins the identified peptide " +
                            "is associated with."));
                }
            }
        }

        /// <summary>
        /// Adds rows for one raw file. It opens the run, reads per-scan arrays once, then loops
        /// over MS2 scans and, inside each, over that scan's precursors, writing one row per
        /// precursor. Values stored per scan are repeated on each precursor row of that scan;
        /// values stored per precursor use the [scan index][precursor] arrays. Columns must already
        /// exist as created by CreateColumns with the same mqpar and combinedData. The run is
        /// disposed at the end.
        /// </summary>
        [SuppressMessage("ReSharper", "PossibleLossOfFraction")]
        public static void FillTable(IDataTable table, string rawFile, int rawFileIndex,
            CombinedData combinedData, MsLib.Data.ProteinSet proteinSet, MaxQuantParams mqpar) {
            // The Run is created here and released by DeepDispose after the loop; every array read
            // below comes from it.
            var run = new Run(rawFile);
            RunLayer runLayer = run.GetPosLayer();
            bool hasGeneNames = combinedData.HasGeneNames;
            bool hasProteinNames = combinedData.HasProteinNames;

            PeakListLayer peakListLayer = runLayer.PeakListLayer;
            RawFileLayer fileLayer = runLayer.RawFileLayer;
            Denovo.DenovoIdentifications deNovoIds = runLayer.DenovoIdentifications;
            // Loaded before the loop because the de novo block reads its arrays by scan index for
            // every row.
            deNovoIds.Read();

            // Arrays prefixed ms2 are indexed by MS2 scan index mi, ms1 arrays by MS1 scan index;
            // the two index spaces differ.
            int[] ms2ScanNumbers = fileLayer.Ms2ScanNumbers;
            int[] ms1ScanNumbers = fileLayer.Ms1ScanNumbers;
            MsmsData msmsData = runLayer.MsmsData;
            float[] ms1Rt = fileLayer.Ms1Rt;
            float[] ms2Rt = fileLayer.Ms2Rt;
            float[] ms2MixtureB = fileLayer.Ms2MixtureB;
            float[] ms2IonInjectionTimes = fileLayer.Ms2IonInjectionTimes;
            float[] ms2BasepeakIntensities = fileLayer.Ms2BasepeakIntensities;
            // Jagged per scan; only entry 0 of each inner array is used for the Fragmentation
            // column.
            int[][] ms2FragTypes = fileLayer.Ms2FragTypes;
            int[] ms2MassAnalyzers = fileLayer.Ms2MassAnalyzers;
            int[] ms2ScanEventNumbers = fileLayer.Ms2ScanEventNumbers;
            float[] ms2ElapsedTimes = fileLayer.Ms2ElapsedTimes;
            float[] ms2Tic = fileLayer.Ms2Tic;

            // Per-precursor arrays, indexed as [mi][precursorNumber].
            float[][] parentIntensityFraction = peakListLayer.IntensityFractionWindow;
            float[][] fractionOfTotalSpectrum = peakListLayer.IntensityFractionTotal;
            float[][] basePeakFraction = peakListLayer.BasePeakFraction;
            float[][] precursorIntensity = peakListLayer.PrecursorIntensity;
            // Per-scan only, one value for each MS2 index regardless of the number of precursors.
            int[] precursorFullScanNumber = peakListLayer.PrecursorFullScanNumber;
            float[][] precursorApexFraction = peakListLayer.PrecursorApexFraction;
            int[][] precursorApexOffset = peakListLayer.PrecursorApexOffset;
            float[][] precursorApexOffsetTime = peakListLayer.PrecursorApexOffsetTime;

            string myRawFileName = runLayer.RawFileName;

            // The scan count comes from the retention time array; the loop also stops at the
            // length of ms2ScanNumbers, so with 1000 times and 998 scan numbers only 998 scans are
            // processed.
            int n = ms2Rt.Length;
            // short.MaxValue acts as the "no fraction" sentinel tested before writing the Fraction
            // column.
            short fraction = short.MaxValue;
            if (mqpar.HasFractions) {
                fraction = mqpar.Fractions[rawFileIndex];
            }

            // Parameter values depend only on the raw file index, so they are resolved once here
            // and copied into every row.
            string[] columnNames = mqpar.GetColumnNames();
            var parVals = new Dictionary<string, string>();
            // Receive this scan's diagnostic values from GetMs2DiagnosticData near the end of each
            // row.
            double ionCurrent = 0;
            double maxInjectedIonCurrent = 0;
            double ionInjectionTime = 0;
            float massCalibrationFactor = 0;
            foreach (string name in columnNames) {
                parVals[name] = mqpar.GetValue(rawFileIndex, name);
            }

            // Two dependent identification sets; a scan is looked up in multiDpi first and in
            // isoDpi only when multiDpi has no row for it.
            DependentIdentifications multiDpi = runLayer.MultiDpi;
            DependentIdentifications isoDpi = runLayer.IsoDpi;

            // Outer loop over MS2 scans by index; the inner loop creates one row per precursor of
            // that scan.
            for (int mi = 0; mi < n; mi++) {
                if (mi >= ms2ScanNumbers.Length) {
                    break;
                }
                int scanNumber = ms2ScanNumbers[mi];
                // The length of this array is the number of precursors of the scan; a scan with no
                // parent m/z values produces no row.
                double[] parentMzs = runLayer.RawFileLayer.GetMs2ParentMz(mi);
                for (byte precursorNumber = 0; precursorNumber < parentMzs.Length; precursorNumber++) {
                    DataRow2 row = table.NewRow();
                    row[@"Raw file"] = myRawFileName;
                    row["Precursor count"] = parentMzs.Length;
                    row["Scan number"] = scanNumber;
                    row["Scan index"] = mi;
                    row["Precursor"] = (int) precursorNumber;
                    // FloorIndex picks an MS1 position in ms1Rt for this MS2 time; the index is
                    // always written, but the MS1 scan number only when the index falls inside
                    // ms1ScanNumbers, so an out-of-range index such as a negative one leaves that
                    // cell empty.
                    if (ms2Rt.Length > 0) {
                        float rt = ms2Rt[mi];
                        int ind = ArrayUtils.FloorIndex(ms1Rt, rt);
                        // Rounded to five significant digits, e.g. 12.345678 becomes 12.346.
                        row["Retention time"] = NumUtils.RoundSignificantDigits(rt, 5);
                        row["MS scan index"] = ind;
                        if (ind >= 0 && ind < ms1ScanNumbers.Length) {
                            row["MS scan number"] = ms1ScanNumbers[ind];
                        }
                    }
                    // The optional acquisition columns are written only when the raw file supplied
                    // the corresponding array; cells stay empty otherwise.
                    if (ms2MixtureB.Length > 0) {
                        row["B mixture"] = NumUtils.RoundSignificantDigits(ms2MixtureB[mi], 5);
                    }
                    // These checks also require mi to be within the array, so a shorter array
                    // leaves the later scans' cells empty instead of failing.
                    if (ms2IonInjectionTimes.Length > 0 && mi < ms2IonInjectionTimes.Length) {
                        row["Ion injection time"] = NumUtils.RoundSignificantDigits(ms2IonInjectionTimes[mi], 5);
                    }
                    if (ms2BasepeakIntensities.Length > 0 && mi < ms2BasepeakIntensities.Length) {
                        row["Base peak intensity"] = NumUtils.RoundSignificantDigits(ms2BasepeakIntensities[mi], 5);
                    }
                    if (ms2Tic.Length > 0 && mi < ms2Tic.Length) {
                        row["Total ion current"] = NumUtils.RoundSignificantDigits(ms2Tic[mi], 5);
                    }
                    if (ms2ElapsedTimes.Length > 0 && mi < ms2ElapsedTimes.Length) {
                        row["Elapsed time"] = NumUtils.RoundSignificantDigits(ms2ElapsedTimes[mi], 5);
                    }
                    byte charge;
                    double mz;
                    byte type;
                    // Charge, m/z and peak type are looked up by scan number and precursor index,
                    // so each precursor row of a scan gets its own values.
                    runLayer.GetPrecursorInfo(out charge, out mz, out type, ms2ScanNumbers[mi], precursorNumber);
                    int numPeaks = msmsData.GetSpectrumPeakCountFromScanNumber(ms2ScanNumbers[mi]);
                    row["Filtered peaks"] = numPeaks;
                    row["m/z"] = mz;
                    // Neutral mass from m/z: subtract the proton mass and multiply by charge, e.g.
                    // m/z 500.5 at charge 2 gives (500.5 − 1.007276) × 2 ≈ 998.985; charge 0 gives
                    // NaN.
                    double mass = charge > 0 ? (mz - MolUtil.MassProton) * charge : double.NaN;
                    row["Mass"] = mass;
                    row["Charge"] = charge;
                    string typeString;
                    // Maps the stored type byte to the codes documented in CreateColumns; any
                    // other value throws and aborts filling for the whole raw file.
                    switch (type) {
                        case PeakType.Multi:
                            typeString = "MULTI";
                            break;
                        case PeakType.Isotopic:
                            typeString = "ISO";
                            break;
                        case PeakType.Peak:
                            typeString = "PEAK";
                            break;
                        default:
                            throw new System.Exception("Never get here.");
                    }
                    row["Type"] = typeString;
                    // Both lookups use the stored integer as an index into the global type lists
                    // and show the entry's name.
                    row["Fragmentation"] = FragmentationType.AllTypes[ms2FragTypes[mi][0]].Name;
                    row["Mass analyzer"] = MassAnalyzer.AllMassAnalyzers[ms2MassAnalyzers[mi]].Name;
                    // Defaults hold when the identification lookup throws, so the row is treated
                    // as unidentified.
                    string sequence = "";
                    string mappedSequence = "";
                    string modificationString = "";
                    double score = 0;
                    string[] proteinIds = { };
                    bool isIdentified = false;
                    // Any exception from IsIdentified is swallowed; isIdentified then stays false
                    // and the row gets the placeholder values below.
                    try {

                        isIdentified = runLayer.IsIdentified(
                            scanNumber, precursorNumber, out sequence, out mappedSequence, out modificationString,
                            out score, proteinSet, out proteinIds);
                    } catch (System.Exception) {
                        // ignored
                    }

                    row["Identified"] = isIdentified ? "+" : "-";
                    // Per-precursor values, read with the current scan index and precursor number.
                    row["Parent intensity fraction"] = parentIntensityFraction[mi][precursorNumber];
                    row["Fraction of total spectrum"] = fractionOfTotalSpectrum[mi][precursorNumber];
                    row["Base peak fraction"] = basePeakFraction[mi][precursorNumber];
                    // The whole precursor intensity group is gated on this one array; when it is
                    // null, all five cells stay empty.
                    if (precursorIntensity != null) {
                        row["Precursor full scan number"] = precursorFullScanNumber[mi];
                        row["Precursor intensity"] = precursorIntensity[mi][precursorNumber];
                        row["Precursor apex fraction"] = precursorApexFraction[mi][precursorNumber];
                        row["Precursor apex offset"] = precursorApexOffset[mi][precursorNumber];
                        row["Precursor apex offset time"] = precursorApexOffsetTime[mi][precursorNumber];
                    }

                    row["Scan event number"] = ms2ScanEventNumbers[mi];
                    // For identified rows, the MS/MS ID comes from the hit combinedData stores for
                    // this file, scan and precursor; a missing hit gives -1.
                    if (isIdentified) {
                        MsLib.Data.MsmsHit hit =
                            combinedData.GetMsmsHit(mqpar, runLayer.RawFileName, scanNumber, precursorNumber);
                        row["MS/MS IDs"] = hit == null ? -1 : hit.Id;
                        row["Sequence"] = sequence;
                        row["Length"] = sequence.Length;
                        row["Score"] = score;
                        row["Modified sequence"] = mappedSequence;
                        row["Modifications"] = modificationString;
                        row["Proteins"] = StringUtils.Concat(";", proteinIds);
                    } else {
                        row["MS/MS IDs"] = - 1;
                        row["Sequence"] = " ";
                        row["Length"] = 0;
                        row["Score"] = double.NaN;
                        row["Modified sequence"] = " ";
                        row["Modifications"] = " ";
                        row["Proteins"] = " ";
                    }
                    // De novo results are indexed by scan only, so every precursor row of a scan
                    // shows the same candidates; the score difference uses the unrounded scores.
                    if (mqpar.deNovoSequencing) {
                        row["DN Sequence"] = deNovoIds.Sequence[mi];
                        row["DN Score"] = NumUtils.RoundSignificantDigits(deNovoIds.Score[mi], 5);
                        row["DN Normalized Score"] = NumUtils.RoundSignificantDigits(deNovoIds.NormalizedScore[mi], 5);
                        row["DN nterm mass"] = deNovoIds.NtermMass[mi];
                        row["DN cterm mass"] = deNovoIds.CtermMass[mi];
                        row["DN Sequence2"] = deNovoIds.Sequence2[mi];
                        row["DN Score2"] = NumUtils.RoundSignificantDigits(deNovoIds.Score2[mi], 5);
                        row["DN Normalized Score2"] = NumUtils.RoundSignificantDigits(deNovoIds.NormalizedScore2[mi], 5);
                        row["DN nterm mass2"] = deNovoIds.NtermMass2[mi];
                        row["DN cterm mass2"] = deNovoIds.CtermMass2[mi];
                        row["DN Score diff"] = deNovoIds.Score[mi] - deNovoIds.Score2[mi];
                    }

                    // Dependent peptide lookup is by scan number only, so all precursor rows of a
                    // scan get the same values; GetRowByScanNumber returning a negative index
                    // means the scan is absent from that set.
                    if (mqpar.dependentPeptides) {
                        int dpInd = multiDpi.GetRowByScanNumber(scanNumber);
                        if (dpInd >= 0) {
                            row["DP Mass Difference"] = NumUtil.RoundDecimals(multiDpi.GetMassDifference(dpInd), 7);
                            row["DP Time Difference"] = NumUtil.RoundDecimals(multiDpi.GetTimeDifference(dpInd), 4);
                            row["DP Score"] = NumUtils.RoundSignificantDigits(multiDpi.GetScore(dpInd), 5);
                            row["DP PEP"] = NumUtils.RoundSignificantDigits(multiDpi.GetPep(dpInd), 5);
                            string dpPeptide = multiDpi.GetBaseSequence(dpInd);
                            double[] dpProfile = multiDpi.GetProfile(dpInd);
                            row["DP Base Sequence"] = dpPeptide;
                            int dpPosition = multiDpi.GetPosition(dpInd);
                            int[] dpPositions = multiDpi.GetPositions(dpInd);
                            // Collects the residues at the candidate positions, with "nterm" and
                            // "cterm" for the ends; the set removes repeats. E.g. for PEPTIDE with
                            // positions {0, 2, 6}: "nterm", "P", "cterm", "E" (P only once). A
                            // one-residue peptide at position 0 gets both terminal labels.
                            var aas = new HashSet<string>();
                            foreach (int dpp in dpPositions) {
                                if (dpp == 0) {
                                    aas.Add("nterm");
                                }
                                if (dpp == dpPeptide.Length - 1) {
                                    aas.Add("cterm");
                                }
                                aas.Add("" + dpPeptide[dpp]);
                            }
                            row["DP AA"] = StringUtils.Concat(";", aas.ToArray());
                            // The positional probability is the profile value at the single chosen
                            // position, while the probability string is built from the whole
                            // profile.
                            row["DP Positional Probability"] = NumUtils.RoundSignificantDigits(dpProfile[dpPosition], 7);
                            row["DP Probabilities"] = AllPeptidesTable.GetProbabilityString(dpPeptide, dpProfile);
                            row["DP Base Scan Number"] = multiDpi.GetBaseScanNumber(dpInd);
                            row["DP Mod Scan Number"] = multiDpi.GetModScanNumber(dpInd);
                            row["DP Proteins"] = StringUtils.Concat(";",
                                multiDpi.GetProteinIds(combinedData, dpInd, proteinSet));
                            if (hasGeneNames) {
                                row["DP Gene Names"] =
                                    StringUtils.Concat(";", multiDpi.GetGeneNames(combinedData, dpInd, proteinSet));
                            }
                            if (hasProteinNames) {
                                row["DP Protein Names"] =
                                    StringUtils.Concat(";", multiDpi.GetProteinNames(combinedData, dpInd, proteinSet));
                            }
                            // The decoy cell is set only for decoys and otherwise stays empty.
                            if (multiDpi.GetDecoy(dpInd)) {
                                row["DP Decoy"] = "+";
                            }
                            row["DP Cluster Index"] = multiDpi.GetClusterIndex(dpInd);
                            TableUtils.SetDouble(row, "DP Cluster Mass", multiDpi.GetClusterMass(dpInd), 8);
                            TableUtils.SetDouble(row, "DP Cluster Mass SD", multiDpi.GetClusterMassError(dpInd), 8);
                            // Total cluster size is the sum of the forward and reverse sizes
                            // written in the next two columns.
                            row["DP Cluster Size Total"] = multiDpi.GetForwardClusterSize(dpInd) +
                                                           multiDpi.GetReverseClusterSize(dpInd);
                            row["DP Cluster Size Forward"] = multiDpi.GetForwardClusterSize(dpInd);
                            row["DP Cluster Size Reverse"] = multiDpi.GetReverseClusterSize(dpInd);
                            row["DP Modification"] = multiDpi.GetModName(dpInd);
                            row["DP Peptide Length Difference"] = multiDpi.GetPepLengthDifference(dpInd);
                        } else {
                            int isoInd = isoDpi.GetRowByScanNumber(scanNumber);
                            // A scan found in neither set leaves all dependent peptide columns
                            // empty.
                            if (isoInd >= 0) {
                                row["DP Mass Difference"] = NumUtil.RoundDecimals(isoDpi.GetMassDifference(isoInd), 7);
                                row["DP Time Difference"] = NumUtil.RoundDecimals(isoDpi.GetTimeDifference(isoInd), 4);
                                row["DP Score"] = NumUtils.RoundSignificantDigits(isoDpi.GetScore(isoInd), 5);
                                row["DP PEP"] = NumUtils.RoundSignificantDigits(isoDpi.GetPep(isoInd), 5);
                                string dpPeptide = isoDpi.GetBaseSequence(isoInd);
                                double[] dpProfile = isoDpi.GetProfile(isoInd);
                                row["DP Base Sequence"] = dpPeptide;
                                int dpPosition = isoDpi.GetPosition(isoInd);
                                int[] dpPositions = isoDpi.GetPositions(isoInd);
                                var aas = new HashSet<string>();
                                foreach (int dpp in dpPositions) {
                                    if (dpp == 0) {
                                        aas.Add("nterm");
                                    }
                                    if (dpp == dpPeptide.Length - 1) {
                                        aas.Add("cterm");
                                    }
                                    aas.Add("" + dpPeptide[dpp]);
                                }
                                row["DP AA"] = StringUtils.Concat(";", aas.ToArray());
                                row["DP Positional Probability"] =
                                    NumUtils.RoundSignificantDigits(dpProfile[dpPosition], 7);
                                row["DP Probabilities"] = AllPeptidesTable.GetProbabilityString(dpPeptide, dpProfile);
                                row["DP Base Scan Number"] = isoDpi.GetBaseScanNumber(isoInd);
                                row["DP Mod Scan Number"] = isoDpi.GetModScanNumber(isoInd);
                                row["DP Proteins"] = StringUtils.Concat(";",
                                    isoDpi.GetProteinIds(combinedData, isoInd, proteinSet));
                                if (hasGeneNames) {
                                    row["DP Gene Names"] = StringUtils.Concat(";",
                                        isoDpi.GetGeneNames(combinedData, isoInd, proteinSet));
                                }
                                if (hasProteinNames) {
                                    row["DP Protein Names"] = StringUtils.Concat(";",
                                        isoDpi.GetProteinNames(combinedData, isoInd, proteinSet));
                                }
                                if (isoDpi.GetDecoy(isoInd)) {
                                    row["DP Decoy"] = "+";
                                }
                                row["DP Cluster Index"] = isoDpi.GetClusterIndex(isoInd);
                                TableUtils.SetDouble(row, "DP Cluster Mass", isoDpi.GetClusterMass(isoInd), 8);
                                TableUtils.SetDouble(row, "DP Cluster Mass SD", isoDpi.GetClusterMassError(isoInd), 8);
                                row["DP Cluster Size Total"] = isoDpi.GetForwardClusterSize(isoInd) +
                                                               isoDpi.GetReverseClusterSize(isoInd);
                                row["DP Cluster Size Forward"] = isoDpi.GetForwardClusterSize(isoInd);
                                row["DP Cluster Size Reverse"] = isoDpi.GetReverseClusterSize(isoInd);
                                row["DP Modification"] = isoDpi.GetModName(isoInd);
                                row["DP Peptide Length Difference"] = isoDpi.GetPepLengthDifference(isoInd);
                            }
                        }
                    }
                    runLayer.RawFileLayer.GetMs2DiagnosticData(
                        mi, out ionCurrent, out maxInjectedIonCurrent, out ionInjectionTime,
                        out massCalibrationFactor);
                    // Written only when a fraction was read for this raw file, matching the
                    // optional column from CreateColumns.
                    if (fraction != short.MaxValue) {
                        row["Fraction"] = fraction;
                    }
                    // Same per-file parameter values on every row, taken from the dictionary built
                    // before the loop.
                    foreach (string name in columnNames) {
                        row[name] = parVals[name];
                    }
                    // The row is added only after all its cells are set.
                    table.AddRow(row);
                }
            }
            // Releases the run and its layers once all rows for this raw file have been added.
            run.DeepDispose();
        }
    }
}
