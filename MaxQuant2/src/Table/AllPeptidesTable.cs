/*
 * Builds the all-peptides table for one raw file: one row for each detected multiplet, then one
 * row for each isotope cluster that belongs to no multiplet but has MS/MS scans. CreateColumns
 * fixes the column set from the combined data's highest multiplicity, the dependent-peptide
 * setting and whether gene and protein names exist. FillTable opens the run, walks its peak list
 * and hands each row to FillAllPeptideTableRowMulti or FillAllPeptideTableRowIso, which write
 * cells by column name. Both fill methods share a dependent-peptide block that calls
 * GetIntensities for the base and modified scans and GetProbabilityString for the localisation
 * text. An AllPeptidesTable instance is a virtual view whose rows are fetched from CombinedData on
 * demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BasicLib.Forms.Table;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Data;
using MaxQuant2.Features;
using MaxQuant2.Basic;
using MsLib;
using MsLib.Data;
using MsLib.Mol;
using Utils.Num;
using Math = System.Math;
using MaxQuant2.Dependent;

namespace MaxQuant2.Table
{
    /// <summary>
    /// populates the AllPeptides Table
    /// </summary>
    public class AllPeptidesTable : VirtualDataTable
    {
        /// <summary>
        /// Source of both the row count handed to the base class and every row returned by
        /// GetRowData; it is set once in the constructor and not replaced.
        /// </summary>
        private readonly CombinedData combinedData;

        /// <summary>
        /// The row count is read once from cdata.GetAllPeptideCount() when the table is constructed
        /// and passed to the base class together with the name.
        /// </summary>
        public AllPeptidesTable(string name, CombinedData cdata)
            : base(name, "", cdata.GetAllPeptideCount())
        {
            combinedData = cdata;
        }

        /// <summary>
        /// Rows are not held by this class; each request is forwarded to CombinedData with the same
        /// row index, and the array it returns is passed back unchanged.
        /// </summary>
        public override object[] GetRowData(int row)
        {
            return combinedData.GetAllPeptideTableRow(row);
        }

        /// <summary>
        /// fills column headers for the virtual all peptide table generated from cdata
        /// </summary>
        /// <param name="table"></param>
        /// <param name="cdata"></param>
        /// <param name="allAas"></param>
        /// <param name="mqpar"></param>
        public static void CreateColumns(ITable table, CombinedData cdata, AminoAcid[] allAas, MaxQuantParams mqpar)
        {
            // Column names created here are the keys the fill methods write to, so a name must
            // exist under the same conditions in which a row sets it. Label-dependent columns
            // branch on cdata.MaxMultiplicity, the highest multiplicity in the combined data,
            // while row filling branches on the group's param.multiplicity, so a group with fewer
            // labels leaves some columns unset. A MaxMultiplicity outside 1 to 3 matches no switch
            // case, and none of those label columns are added.
            bool hasProt = cdata.HasProteinNames, hasGene = cdata.HasGeneNames;

            table.AddColumn("Raw file", 120, ColumnType.Text, "Name of the raw file the spectral data was extracted from.");
            table.AddColumn("Type", 120, ColumnType.Text,
                new ColumnDescription(null, "The type of detection for the peptide.", "SILAC – A SILAC pair was detected.\nISO – An isotope pattern was detected."));
            table.AddColumn("Charge", 70, ColumnType.Int, "The charge state of the peptide.");
            table.AddColumn("m/z", 70, ColumnType.Double, "The mass divided by the charge of the charged peptide.");
            table.AddColumn("Mass", 70, ColumnType.Double, "The mass of the neutral peptide ((m/z-proton) * charge).");
            table.AddColumn("Resolution", 70, ColumnType.Double, "The resolution of the peak detected for the peptide measured in Full Width at Half Maximum (FWHM).");
            table.AddColumn("Number of data points", 70, ColumnType.Int, "The number of data points (peak centroids) collected for this peptide feature.");
            table.AddColumn("Number of scans", 70, ColumnType.Int, "The number of MS scans that the 3d peaks of this peptide feature are overlapping with.");
            table.AddColumn("Number of isotopic peaks", 70, ColumnType.Int, "The number of isotopic peaks contained in this peptide feature.");
            table.AddColumn("PIF", 70, ColumnType.Double, "Short for Parent Ion Fraction; indicates the fraction the target peak makes up of the total intensity in the inclusion window.");
            table.AddColumn("Mass fractional part", 70, ColumnType.Double, "The values after the radix point (ie value - floor(value)).");
            table.AddColumn("Mass deficit", 70, ColumnType.Double, new ColumnDescription(null, 
                "Empirically derived deviation measure to the next nearest integer scaled to center around 0. Can be used to visually detect contaminants in a plot setting Mass against this value.\n\nm*a+b – round(m*a+b)\nm: the peptide mass\na: 0.999555\nb: -0.10", null));
            table.AddColumn("Mass precision [ppm]", 70, ColumnType.Double, "The precision of the mass detection of the peptide in parts-per-million.");
            // One 'Max intensity m/z k' column per label, with k running from 0 to MaxMultiplicity
            // − 1; a triplet dataset gets m/z 0, 1 and 2. Multiplet rows fill them from the
            // highest-peak m/z values, isotope-cluster rows write NaN.
            switch (cdata.MaxMultiplicity)
            {
                case 1:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
                        "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 2:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. "
                        + "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 1", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. "
                        + "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 3:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. "
                        + "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 1", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. "
                        + "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 2", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. "
                        + "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
            }
            table.AddColumn("Retention time", 70, ColumnType.Double, "The retention time of the peak detected for the peptide measured in minutes.");
            table.AddColumn("B mixture", 70, ColumnType.Double, "B mixture [%] of the peak detected for the peptide.");
            table.AddColumn("Retention Length", 70, ColumnType.Double, "The total retention time width of the peak (last timepoint – first timepoint).");
            table.AddColumn("Retention Length (FWHM)", 70, ColumnType.Double, "The full width at half maximum value retention time width of the peak.");
            table.AddColumn("Min scan number", 70, ColumnType.Int, "The first scan-number at which the peak was encountered.");
            table.AddColumn("Max scan number", 70, ColumnType.Int, "The last scan-number at which the peak was encountered.");
            // Amino-acid count columns exist only for labeled data. Their names are each
            // abbreviation plus ' Count', and FillAllPeptideTableRowMulti rebuilds the same names
            // from its own allAas list and reads counts by position, so both lists must hold the
            // same amino acids in the same order.
            if (cdata.MaxMultiplicity > 1)
            {
                foreach (var aa in allAas)
                    table.AddColumn(aa.Abbreviation + " Count", 70, ColumnType.Int, "The number of instances of " + aa.Abbreviation + " contained within the sequence. The value for this can reliably be determined in the case of SILAC partners, based on the distance between the partners. These counts are used to solidify the peptide identification process.");
            }
            // Ratio columns: a doublet gets H/L only, a triplet gets M/L, H/L and H/M, each with a
            // normalized partner. The fill methods use label indices (1,0) for doublet H/L and
            // (1,0), (2,0), (2,1) for triplet M/L, H/L, H/M.
            switch (cdata.MaxMultiplicity)
            {
                case 2:
                    table.AddColumn("Ratio H/L", 70, ColumnType.Float, "The ratio between two heavy and light multiplet members.");
                    table.AddColumn("Ratio H/L normalized", 70, ColumnType.FloatLog, "Normalized ratio between two heavy and light multiplet members. The median of the total ratio population was shifted to 1.");
                    break;
                case 3:
                    table.AddColumn("Ratio M/L", 70, ColumnType.Float, "The ratio between two medium and light multiplet members.");
                    table.AddColumn("Ratio M/L normalized", 70, ColumnType.FloatLog, "Normalized ratio between two medium and light multiplet members. The median of the total ratio population was shifted to 1.");
                    table.AddColumn("Ratio H/L", 70, ColumnType.Float, "The ratio between two heavy and light multiplet members.");
                    table.AddColumn("Ratio H/L normalized", 70, ColumnType.FloatLog, "Normalized ratio between two heavy and light multiplet members. The median of the total ratio population was shifted to 1.");
                    table.AddColumn("Ratio H/M", 70, ColumnType.Float, "The ratio between two heavy and medium multiplet members.");
                    table.AddColumn("Ratio H/M normalized", 70, ColumnType.FloatLog, "Normalized ratio between two heavy and medium multiplet members. The median of the total ratio population was shifted to 1.");
                    break;
            }
            // 'Intensity' exists for every multiplicity from 1 to 3 and holds the sum of the
            // per-label intensities in labeled rows; only the unlabeled case uses the logarithmic
            // float column type.
            switch (cdata.MaxMultiplicity)
            {
                case 1:
                    table.AddColumn("Intensity", 70, ColumnType.FloatLog, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. "
                        + "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 2:
                    table.AddColumn("Intensity", 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. "
                        + "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Intensity L", 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
                    table.AddColumn("Intensity H", 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
                    break;
                case 3:
                    table.AddColumn("Intensity", 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. "
                        + "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Intensity L", 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
                    table.AddColumn("Intensity M", 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the medium label partner.");
                    table.AddColumn("Intensity H", 70, ColumnType.Float, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
                    break;
            }
            // Per-isotope intensity profiles, stored as ';'-joined text with one column per label.
            // 'Intensities' exists only when MaxMultiplicity is 1, so an unlabeled group inside a
            // labeled dataset writes its single profile to 'Intensities L'.
            switch (cdata.MaxMultiplicity)
            {
                case 1:
                    table.AddColumn("Intensities", 70, ColumnType.StringArray, new ColumnDescription(";", "The intensity values of the isotopes.", null));
                    break;
                case 2:
                    table.AddColumn("Intensities L", 70, ColumnType.StringArray, new ColumnDescription(";", null, "The intensity values of the light SILAC partner isotopes."));
                    table.AddColumn("Intensities H", 70, ColumnType.StringArray, new ColumnDescription(";", null, "The intensity values of the heavy SILAC partner isotopes."));
                    break;
                case 3:
                    table.AddColumn("Intensities L", 70, ColumnType.StringArray, new ColumnDescription(";", null, "The intensity values of the light SILAC partner isotopes."));
                    table.AddColumn("Intensities M", 70, ColumnType.StringArray, new ColumnDescription(";", null, "The intensity values of the medium SILAC partner isotopes."));
                    table.AddColumn("Intensities H", 70, ColumnType.StringArray, new ColumnDescription(";", null, "The intensity values of the heavy SILAC partner isotopes."));
                    break;
            }
            table.AddColumn("MS/MS Count", 50, ColumnType.Int, "The number of MS/MS spectra recorded for the peptide.");
            table.AddColumn("MSMS Scan Numbers", 70, ColumnType.StringArray, "The scan numbers where the MS/MS spectra were recorded.");
            table.AddColumn("MSMS Precursors", 70, ColumnType.StringArray, "The precursors where the MS/MS spectra were recorded.");
            // SILAC states are listed only for labeled data, and the multiplet fill writes them
            // only when the group itself is labeled.
            if (cdata.MaxMultiplicity > 1)
            {
                table.AddColumn("MSMS SILAC States", 70, ColumnType.StringArray, "The SILAC partner detected for the peptide. The value 0 is always the light partner. In the case of double SILAC labeling 1 is the heavy partner. In the case of triple SILAC labeling 1 is the medium and 2 the heavy partner.");
            }
            table.AddColumn("MSMS Isotope Indices", 70, ColumnType.StringArray, "Indices of the isotopic peaks that the MS/MS spectra reside on. A value of 0 corresponds to the monoisotopic peak.");

            // Dependent-peptide columns appear only when mqpar.dependentPeptides is set; both fill
            // methods test the same flag and then write these cells only for rows that have a
            // dependent-peptide identification.
            if (mqpar.dependentPeptides)
            {
                table.AddColumn("DP Mass Difference", 70, ColumnType.Double, "");
                table.AddColumn("DP Time Difference", 70, ColumnType.Double, "");
                table.AddColumn("DP Score", 70, ColumnType.Double, "");
                table.AddColumn("DP PEP", 70, ColumnType.Float, "");
                table.AddColumn("DP Positional Probability", 70, ColumnType.Double, "");
                table.AddColumn("DP Base Sequence", 70, ColumnType.StringArray, "");
                table.AddColumn("DP Probabilities", 70, ColumnType.StringArray, "");
                table.AddColumn("DP AA", 70, ColumnType.Text, "");
                table.AddColumn("DP Base Scan Number", 70, ColumnType.Int, "");
                table.AddColumn("DP Mod Scan Number", 70, ColumnType.Int, "");
                table.AddColumn("DP Decoy", 70, ColumnType.Text, "");
                table.AddColumn("DP Proteins", 100, ColumnType.StringArray, "");
                table.AddColumn("DP Cluster Index", 70, ColumnType.Int, "");
                table.AddColumn("DP Cluster Mass", 70, ColumnType.Double, "");
                table.AddColumn("DP Cluster Mass SD", 70, ColumnType.Double, "");
                table.AddColumn("DP Cluster Size Total", 70, ColumnType.Int, "");
                table.AddColumn("DP Cluster Size Forward", 70, ColumnType.Int, "");
                table.AddColumn("DP Cluster Size Reverse", 70, ColumnType.Int, "");
                table.AddColumn("DP Modification", 70, ColumnType.StringArray, "");
                table.AddColumn("DP Peptide Length Difference", 70, ColumnType.Int, "");
                if (hasGene) table.AddColumn("DP Gene Names", 80, ColumnType.StringArray, "");
                if (hasProt) table.AddColumn("DP Protein Names", 80, ColumnType.StringArray, "");
                // Occupancy columns per label: doublets get L and H from one occupancy
                // calculation, triplets get L, M and H, each combined from two pairwise
                // calculations.
                switch (cdata.MaxMultiplicity)
                {
                    case 1:
                        table.AddColumn("DP Ratio mod/base", 70, ColumnType.Float, "");
                        break;
                    case 2:
                        table.AddColumn("DP Ratio mod/base", 70, ColumnType.Float, "");
                        table.AddColumn("DP Base Ratio H/L", 70, ColumnType.Float, "");
                        table.AddColumn("DP Base Ratio H/L Normalized", 70, ColumnType.Float, "");
                        table.AddColumn("DP Occupancy L", 70, ColumnType.Double, "");
                        table.AddColumn("DP Occupancy H", 70, ColumnType.Double, "");
                        break;
                    case 3:
                        table.AddColumn("DP Ratio mod/base", 70, ColumnType.Float, "");
                        table.AddColumn("DP Base Ratio M/L", 70, ColumnType.Float, "");
                        table.AddColumn("DP Base Ratio M/L Normalized", 70, ColumnType.Float, "");
                        table.AddColumn("DP Base Ratio H/L", 70, ColumnType.Float, "");
                        table.AddColumn("DP Base Ratio H/L Normalized", 70, ColumnType.Float, "");
                        table.AddColumn("DP Base Ratio H/M", 70, ColumnType.Float, "");
                        table.AddColumn("DP Base Ratio H/M Normalized", 70, ColumnType.Float, "");
                        table.AddColumn("DP Occupancy L", 70, ColumnType.Double, "");
                        table.AddColumn("DP Occupancy M", 70, ColumnType.Double, "");
                        table.AddColumn("DP Occupancy H", 70, ColumnType.Double, "");
                        break;
                }
            }
        }

        /// <summary>
        /// Makes two passes over the raw file. The first writes one 'MULTI' row per multiplet using
        /// the run's multiplet dependent-peptide identifications; the second writes an 'ISO' row
        /// for each isotope cluster outside any multiplet that has at least one MS/MS scan, using
        /// the isotope-cluster identifications. The run, layer, peak list and requantification
        /// result are fetched again from a new Run for the second pass, while allAas and the
        /// recalibration flag are kept from the first.
        /// </summary>
        internal static void FillTable(IDataTable table, string rawFile, bool reQuantify, CombinedData combinedData, ProteinSet proteinSet, MaxQuantParams mqpar, GroupParams param)
        {
            Run running = new Run(rawFile);
            RunLayer runLayer = running.GetPosLayer();
            PeakListLayer peakList = runLayer.PeakListLayer;
            AminoAcid[] allAas = param.GetAllAas();
            DependentIdentifications dpi = runLayer.MultiDpi;
            bool recalibrated = peakList.IsRecalibrated;
            ReQuantResult reQuantResult = runLayer.ReQuantResult;

            // Multiplet rows come first in the table, in multiplet index order, before any
            // isotope-cluster row.
            for (int i = 0; i < peakList.MultipletCount; i++)
            {
                DataRow2 row = table.NewRow();
                FillAllPeptideTableRowMulti(i, row, peakList, param, runLayer, dpi, combinedData, recalibrated, allAas, reQuantResult, reQuantify, proteinSet, mqpar);
                table.AddRow(row);
            }
            // The loop above is the last use of the first run's layers; everything the second pass
            // needs is read from the new Run created next.
            running.DeepDispose();

            running = new Run(rawFile);
            runLayer = running.GetPosLayer();
            peakList = runLayer.PeakListLayer;
            reQuantResult = runLayer.ReQuantResult;
            dpi = runLayer.IsoDpi;

            for (int i = 0; i < peakList.IsotopeClusterCount; i++)
            {
                IsotopeCluster ic = peakList.GetIsotopeCluster(i);
                // A cluster with MultipletIndex ≥ 0 is already reported through its multiplet row,
                // so only clusters with a negative multiplet index go on.
                if (ic.MultipletIndex >= 0)
                    continue;

                IList<int> msmsArr = peakList.GetMsmsIdsForIsotopeCluster(i);
                // Unassigned clusters without any MS/MS scan get no row at all, so every ISO row
                // written by this loop has a positive MS/MS count.
                if (msmsArr.Count <= 0)
                    continue;

                DataRow2 row = table.NewRow();
                FillAllPeptideTableRowIso(i, row, peakList, param, runLayer, reQuantResult, reQuantify, dpi, combinedData, recalibrated, proteinSet, mqpar);
                table.AddRow(row);
            }
            running.DeepDispose();
        }

        /// <summary>
        /// fills data gathered from peakList into given table row for isotope cluster index i
        /// </summary>
        private static void FillAllPeptideTableRowIso(int i, DataRow2 row, PeakListLayer peakList, GroupParams param,
            RunLayer run, ReQuantResult reQuantResult, bool reQuantify, DependentIdentifications dpi, CombinedData cdata, bool isRecal,
            ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            // One flag chooses normalized or raw ratios for all three occupancy inputs together:
            // the modified peptide ratio, the base peptide ratio and the protein ratio.
            bool useNormRatios = mqpar.useNormRatiosForOccupancy;
            bool hasGene = cdata.HasGeneNames, hasProt = cdata.HasProteinNames;

            IsotopeCluster ic = peakList.GetIsotopeCluster(i);
            // An isotope cluster carries no stored mass, so it is estimated from this single
            // cluster starting at its IsotopePatternStart; the same call yields the data-point,
            // scan and isotope-peak counts written below.
            double mass = peakList.GetMassEstimate(new int[] { i }, new int[] { ic.IsotopePatternStart }, new double[1],
                out int npoints, out int nscans, out int niso);
            // The group's multiplicity decides which ratio and intensity cells are set, while
            // cdata.MaxMultiplicity, used for the 'Max intensity' cells, matches the columns that
            // exist.
            byte multiplicity = param.multiplicity;
            int charge = ic.Charge;
            // m/z is recovered from the neutral mass: for mass 1000.0 and charge 2 it is 1000.0 /
            // 2 plus the proton mass, about 501.007.
            double mz = mass / charge + MolUtil.MassProton;

            row["Raw file"] = run.RawFileName;
            row["Type"] = "ISO";
            // Mass and m/z are rounded to eight significant digits, so a mass of 1234.567891 is
            // stored as 1234.5679.
            row["Mass"] = NumUtils.RoundSignificantDigits(mass, 8);
            row["Mass deficit"] = MolUtil.GetMassDeficit(mass);
            row["Number of data points"] = npoints;
            row["Number of scans"] = nscans;
            row["Number of isotopic peaks"] = niso;
            // Isotope-cluster rows have no resolution, PIF or FWHM retention length: resolution
            // and FWHM are written as NaN and PIF is not written at all.
            row["Resolution"] = double.NaN;
            // Fractional part rounded to six decimals, so mass 1234.56789 gives 0.56789.
            row["Mass fractional part"] = NumUtil.RoundDecimals(mass - Math.Floor(mass), 6);
            row["m/z"] = NumUtils.RoundSignificantDigits(mz, 8);
            double massError = ic.GetMassError(peakList.MassErrorNormalization, mass);
            // Mass precision is set only for recalibrated peak lists, otherwise the cell stays
            // unset. It is the error relative to the mass in ppm: an error of 0.002 on mass 1000
            // gives 0.002 / 1000 × 1e6 = 2.
            if (isRecal)
            {
                row["Mass precision [ppm]"] = NumUtil.RoundDecimals(massError / mass * 1e+06, 6);
            }
            // Every existing 'Max intensity m/z' column is written as NaN, since a lone isotope
            // cluster provides no per-label highest-peak m/z.
            switch (cdata.MaxMultiplicity)
            {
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
            row["Charge"] = charge;
            row["Retention time"] = NumUtil.RoundDecimals(ic.RetentionTime, 3);
            row["B mixture"] = NumUtil.RoundDecimals(ic.MixtureB, 3);
            // Retention length is multiplied by 60 before rounding to three decimals, so 0.25
            // becomes 15.
            row["Retention Length"] = NumUtil.RoundDecimals(ic.RetentionTimeLength * 60f, 3);
            row["Retention Length (FWHM)"] = double.NaN;
            // Retention-time bounds are mapped to MS1 scan indices and then to scan numbers; an
            // index outside the scan-number array leaves that cell unset instead of throwing.
            int minIndex = run.RawFileLayer.GetMs1IndexFromRt(ic.RetentionTimeMin);
            int maxIndex = run.RawFileLayer.GetMs1IndexFromRt(ic.RetentionTimeMax);
            int[] ms1ScanNumbers = run.RawFileLayer.Ms1ScanNumbers;
            if (minIndex >= 0 && minIndex < ms1ScanNumbers.Length)
                row["Min scan number"] = ms1ScanNumbers[minIndex];
            if (maxIndex >= 0 && maxIndex < ms1ScanNumbers.Length)
                row["Max scan number"] = ms1ScanNumbers[maxIndex];

            // Unlabeled groups take the cluster intensity directly. Labeled groups get ratios and
            // intensities only when requantification is on and has a result for this cluster;
            // otherwise every ratio and intensity cell of the row stays unset.
            if (multiplicity == 1)
            {
                double intensity = peakList.GetIsotopeCluster(i).Intensity;
                TableUtils.SetDouble(row, "Intensity", intensity, 5);
            }
            if (multiplicity != 1 && reQuantify)
            {
                // Doublet: requantified ratio index 0 is H/L, intensities are ordered [L, H], and
                // the total is their sum, e.g. 2e6 + 1e6 = 3e6.
                if (multiplicity == 2 && reQuantResult.ContainsIsotopeIndex(i))
                {
                    double ratio = reQuantResult.GetRatios(i)[0];
                    double normRatio = reQuantResult.GetNormalizedRatios(i)[0];
                    float[] ints = reQuantResult.GetIntensities(i);
                    double intensityL = ints[0];
                    double intensityH = ints[1];
                    TableUtils.SetDouble(row, "Ratio H/L", ratio, 5);
                    TableUtils.SetDouble(row, "Ratio H/L normalized", normRatio, 5);
                    TableUtils.SetDouble(row, "Intensity L", intensityL, 5);
                    TableUtils.SetDouble(row, "Intensity H", intensityH, 5);
                    TableUtils.SetDouble(row, "Intensity", intensityL + intensityH, 5);
                }
                // Triplet: ratio indices 0, 1, 2 hold M/L, H/L and H/M, and the intensities [L, M,
                // H] add up to 'Intensity'.
                if (multiplicity == 3 && reQuantResult.ContainsIsotopeIndex(i))
                {
                    float[] ratios = reQuantResult.GetRatios(i);
                    float[] normRatios = reQuantResult.GetNormalizedRatios(i);
                    float[] ints = reQuantResult.GetIntensities(i);
                    TableUtils.SetDouble(row, "Ratio M/L", ratios[0], 5);
                    TableUtils.SetDouble(row, "Ratio M/L normalized", normRatios[0], 5);
                    TableUtils.SetDouble(row, "Ratio H/L", ratios[1], 5);
                    TableUtils.SetDouble(row, "Ratio H/L normalized", normRatios[1], 5);
                    TableUtils.SetDouble(row, "Ratio H/M", ratios[2], 5);
                    TableUtils.SetDouble(row, "Ratio H/M normalized", normRatios[2], 5);
                    TableUtils.SetDouble(row, "Intensity L", ints[0], 5);
                    TableUtils.SetDouble(row, "Intensity M", ints[1], 5);
                    TableUtils.SetDouble(row, "Intensity H", ints[2], 5);
                    TableUtils.SetDouble(row, "Intensity", ints[0] + ints[1] + ints[2], 5);
                }
            }

            // A null or empty list writes an MS/MS count of 0 and leaves the scan, precursor and
            // isotope lists unset.
            IList<int> msmsArr = peakList.GetMsmsIdsForIsotopeCluster(i);
            if (msmsArr != null && msmsArr.Count > 0)
            {
                int[] scanNumbers = new int[msmsArr.Count];
                int[] precursors = new int[msmsArr.Count];
                int[] isotopeIndices = new int[msmsArr.Count];
                for (int j = 0; j < msmsArr.Count; j++)
                {
                    // Each MS2 index becomes a scan number, and the precursor is the position of
                    // this cluster among the clusters assigned to that scan, or −1 if
                    // Array.IndexOf does not find it. For the isotope index, a scan listed under
                    // no member makes FindIndex return −1, giving IsotopePatternStart − 1; with
                    // start 0 and a match on member 2 the value is 2.
                    int scanNumber = peakList.GetScanNumberFromMs2Index(msmsArr[j]);
                    scanNumbers[j] = scanNumber;
                    int[] clusterIndices = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
                    precursors[j] = Array.IndexOf(clusterIndices, i);
                    // The isotope number of the member peak the scan was matched to, counted from
                    // the monoisotopic peak as for multiplets.
                    isotopeIndices[j] = ic.IsotopePatternStart + Array.FindIndex(ic.Members,
                        m => peakList.MsmsMatches[m] != null && Array.IndexOf(peakList.MsmsMatches[m], msmsArr[j]) >= 0);
                }
                // Lists are ';'-joined in MS2 order, so the k-th entries of scan numbers,
                // precursors and isotope indices belong to the same scan.
                row["MS/MS Count"] = msmsArr.Count;
                row["MSMS Scan Numbers"] = StringUtils.Concat(";", scanNumbers);
                row["MSMS Precursors"] = StringUtils.Concat(";", precursors);
                row["MSMS Isotope Indices"] = StringUtils.Concat(";", isotopeIndices);
            }
            else
            {
                row["MS/MS Count"] = 0;
            }

            // The dependent-peptide row is looked up by this cluster index; a negative result
            // means no identification and leaves every DP cell of the row unset.
            if (mqpar.dependentPeptides)
            {
                int dpidx = dpi.GetRowBySilIsoIndex(i);
                if (dpidx >= 0)
                {
                    row["DP Mass Difference"] = NumUtil.RoundDecimals(dpi.GetMassDifference(dpidx), 7);
                    row["DP Time Difference"] = NumUtil.RoundDecimals(dpi.GetTimeDifference(dpidx), 4);
                    row["DP Score"] = NumUtils.RoundSignificantDigits(dpi.GetScore(dpidx), 5);
                    row["DP PEP"] = NumUtils.RoundSignificantDigits(dpi.GetPep(dpidx), 5);
                    string dpBaseSequence = dpi.GetBaseSequence(dpidx);
                    double[] profile = dpi.GetProfile(dpidx);
                    row["DP Base Sequence"] = dpBaseSequence;
                    // iPos is the single reported modification position and indexes the profile,
                    // while poses may hold several candidate positions used for 'DP AA'.
                    int iPos = dpi.GetPosition(dpidx);
                    int[] poses = dpi.GetPositions(dpidx);
                    // The set collects each candidate residue letter, plus 'nterm' for position 0
                    // and 'cterm' for the last position, and drops duplicates. For base sequence
                    // 'MKR' with positions {0, 2} it holds nterm, M, cterm and R; the joined order
                    // follows the set's enumeration, which HashSet does not specify.
                    HashSet<string> aas = new HashSet<string>();
                    foreach (int pos in poses)
                    {
                        if (pos == 0) aas.Add("nterm");
                        if (pos == dpBaseSequence.Length - 1) aas.Add("cterm");
                        aas.Add(dpBaseSequence[pos] + "");
                    }

                    row["DP AA"] = StringUtils.Concat(";", ArrayUtils.ToArray(aas));
                    // The profile is indexed by sequence position, so it must have an entry for
                    // every residue of the base sequence here and in GetProbabilityString.
                    row["DP Positional Probability"] = NumUtils.RoundSignificantDigits(profile[iPos], 7);
                    row["DP Probabilities"] = GetProbabilityString(dpBaseSequence, profile);
                    row["DP Base Scan Number"] = dpi.GetBaseScanNumber(dpidx);
                    row["DP Mod Scan Number"] = dpi.GetModScanNumber(dpidx);
                    row["DP Proteins"] = StringUtils.Concat(";", dpi.GetProteinIds(cdata, dpidx, proteinSet));
                    if (hasGene) row["DP Gene Names"] = StringUtils.Concat(";", dpi.GetGeneNames(cdata, dpidx, proteinSet));
                    if (hasProt) row["DP Protein Names"] = StringUtils.Concat(";", dpi.GetProteinNames(cdata, dpidx, proteinSet));
                    // Decoy identifications are marked with '+'; forward ones leave the cell
                    // unset.
                    if (dpi.GetDecoy(dpidx))
                        row["DP Decoy"] = "+";
                    row["DP Cluster Index"] = dpi.GetClusterIndex(dpidx);
                    TableUtils.SetDouble(row, "DP Cluster Mass", dpi.GetClusterMass(dpidx), 8);
                    TableUtils.SetDouble(row, "DP Cluster Mass SD", dpi.GetClusterMassError(dpidx), 8);
                    // Total cluster size is the forward plus the reverse size, e.g. 40 + 2 = 42.
                    row["DP Cluster Size Total"] = dpi.GetForwardClusterSize(dpidx) + dpi.GetReverseClusterSize(dpidx);
                    row["DP Cluster Size Forward"] = dpi.GetForwardClusterSize(dpidx);
                    row["DP Cluster Size Reverse"] = dpi.GetReverseClusterSize(dpidx);
                    row["DP Modification"] = dpi.GetModName(dpidx);
                    row["DP Peptide Length Difference"] = dpi.GetPepLengthDifference(dpidx);

                    // Intensities and ratios are looked up separately for the unmodified base scan
                    // and the modified scan; GetIntensities resolves each scan to a multiplet or
                    // an isotope cluster on its own.
                    int scanNumberBase = dpi.GetBaseScanNumber(dpidx);
                    int scanNumberMod = dpi.GetModScanNumber(dpidx);
                    float[] ints1 = GetIntensities(scanNumberBase, peakList, param, reQuantify, reQuantResult, run, out float[] ratios1, out float[] normRatios1);
                    float[] ints2 = GetIntensities(scanNumberMod, peakList, param, reQuantify, reQuantResult, run, out float[] ratios2, out float[] normRatios2);
                    // Branches on the group multiplicity. Unlabeled: mod/base is a plain intensity
                    // quotient, and float division by a zero base intensity yields infinity or NaN
                    // rather than an exception.
                    switch (param.multiplicity)
                    {
                        case 1:
                            row["DP Ratio mod/base"] = ints2[0] / ints1[0];
                            break;
                        case 2:
                            // Doublet: the protein H/L ratio (label indices 1 over 0) and the
                            // modified and base peptide ratios feed CalcOccupancyDoublets. Its
                            // first output is written as the H occupancy and its second as L.
                            // mod/base sums both labels, e.g. (1 + 3) / (2 + 2) = 1.
                            dpi.GetProteinRatio(cdata, out float protR, out float protNormR, 1, 0, dpidx, proteinSet, mqpar);
                            SiteTable.CalcOccupancyDoublets(useNormRatios ? normRatios2[0] : ratios2[0], useNormRatios ? normRatios1[0] : ratios1[0],
                                useNormRatios ? protNormR : protR, out double occ1, out double occ2);
                            row["DP Ratio mod/base"] = (ints2[0] + ints2[1]) / (ints1[0] + ints1[1]);
                            row["DP Base Ratio H/L"] = ratios1[0];
                            row["DP Base Ratio H/L Normalized"] = normRatios1[0];
                            row["DP Occupancy L"] = occ2;
                            row["DP Occupancy H"] = occ1;
                            break;
                        case 3:
                            // Triplet: protein ratios M/L (1,0), H/L (2,0) and H/M (2,1) each give
                            // one occupancy pair, the first output for the numerator label and the
                            // second for the denominator. Every label is in two pairs, and
                            // SiteTable.AvOcc combines its two estimates: L from M/L and H/L, M
                            // from M/L and H/M, H from H/L and H/M.
                            float[] fRatio = new float[3], fNormRatio = new float[3];
                            dpi.GetProteinRatio(cdata, out fRatio[0], out fNormRatio[0], 1, 0, dpidx, proteinSet, mqpar);
                            dpi.GetProteinRatio(cdata, out fRatio[1], out fNormRatio[1], 2, 0, dpidx, proteinSet, mqpar);
                            dpi.GetProteinRatio(cdata, out fRatio[2], out fNormRatio[2], 2, 1, dpidx, proteinSet, mqpar);
                            SiteTable.CalcOccupancyDoublets(useNormRatios ? normRatios2[0] : ratios2[0], useNormRatios ? normRatios1[0] : ratios1[0],
                                useNormRatios ? fNormRatio[0] : fRatio[0], out double occ11, out double occ21);
                            SiteTable.CalcOccupancyDoublets(useNormRatios ? normRatios2[1] : ratios2[1], useNormRatios ? normRatios1[1] : ratios1[1],
                                useNormRatios ? fNormRatio[1] : fRatio[1], out double occ12, out double occ22);
                            SiteTable.CalcOccupancyDoublets(useNormRatios ? normRatios2[2] : ratios2[2], useNormRatios ? normRatios1[2] : ratios1[2],
                                useNormRatios ? fNormRatio[2] : fRatio[2], out double occ13, out double occ23);
                            row["DP Ratio mod/base"] = (ints2[0] + ints2[1] + ints2[2]) / (ints1[0] + ints1[1] + ints1[2]);
                            row["DP Base Ratio M/L"] = ratios1[0];
                            row["DP Base Ratio M/L Normalized"] = normRatios1[0];
                            row["DP Base Ratio H/L"] = ratios1[1];
                            row["DP Base Ratio H/L Normalized"] = normRatios1[1];
                            row["DP Base Ratio H/M"] = ratios1[2];
                            row["DP Base Ratio H/M Normalized"] = normRatios1[2];
                            row["DP Occupancy L"] = SiteTable.AvOcc(occ21, occ22);
                            row["DP Occupancy M"] = SiteTable.AvOcc(occ11, occ23);
                            row["DP Occupancy H"] = SiteTable.AvOcc(occ12, occ13);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// fills data gathered from peakList into given table row for multiplet index i
        /// </summary>
        private static void FillAllPeptideTableRowMulti(int i, DataRow2 row, PeakListLayer peakList, GroupParams param,
            RunLayer run, DependentIdentifications dpi, CombinedData cdata, bool isRecal, IList<AminoAcid> allAas,
            ReQuantResult reQuantResult, bool reQuantify, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            // Same flag as in the isotope-cluster path, selecting raw or normalized ratios for
            // every occupancy input.
            bool useNormRatios = mqpar.useNormRatiosForOccupancy;
            bool hasGene = cdata.HasGeneNames, hasProt = cdata.HasProteinNames;

            // A multiplet carries its own mass, counts, resolution, FWHM and per-label data, so
            // nothing is estimated here. Its first isotope cluster is the light-label cluster and
            // also supplies the PIF value.
            Multiplet multi = peakList.GetMultiplet(i);
            int firstClusterIndex = multi.IsotopeClusterIndices[0];
            double mass = multi.MassUnchecked;
            int charge = peakList.GetMultipletCharge(i);
            double mz = mass / charge + MolUtil.MassProton;

            row["Raw file"] = run.RawFileName;
            row["Type"] = "MULTI";
            row["Mass"] = NumUtils.RoundSignificantDigits(mass, 8);
            row["Number of data points"] = multi.Npoints;
            row["Number of scans"] = multi.Nscans;
            row["Number of isotopic peaks"] = multi.Niso;
            row["Resolution"] = (double)multi.Resolution;
            // PIF is written only when the peak list has intensity fractions; they are indexed by
            // isotope cluster, not by multiplet.
            if (peakList.IntensityFractionMs != null)
                row["PIF"] = peakList.IntensityFractionMs[firstClusterIndex];
            row["Mass deficit"] = MolUtil.GetMassDeficit(mass);
            row["Mass fractional part"] = NumUtil.RoundDecimals(mass - Math.Floor(mass), 6);
            row["m/z"] = NumUtils.RoundSignificantDigits(mz, 8);
            // Mass error is turned into ppm only for recalibrated data, with the same formula as
            // in the isotope path.
            double massError = multi.GetMassError(peakList.MassErrorNormalization);
            if (isRecal)
            {
                row["Mass precision [ppm]"] = NumUtil.RoundDecimals(massError / mass * 1e+06, 6);
            }
            int minIndex = run.RawFileLayer.GetMs1IndexFromRt(multi.RetentionTimeMin);
            int maxIndex = run.RawFileLayer.GetMs1IndexFromRt(multi.RetentionTimeMax);
            int[] ms1ScanNumbers = run.RawFileLayer.Ms1ScanNumbers;
            if (minIndex >= 0 && minIndex < ms1ScanNumbers.Length)
                row["Min scan number"] = ms1ScanNumbers[minIndex];
            if (maxIndex >= 0 && maxIndex < ms1ScanNumbers.Length)
                row["Max scan number"] = ms1ScanNumbers[maxIndex];

            // The highest-peak m/z array may be shorter than the number of columns; the length
            // checks leave missing entries unset instead of throwing.
            double[] highestPeakMzs = multi.HighestPeakMzs;
            switch (cdata.MaxMultiplicity)
            {
                case 1:
                    row["Max intensity m/z 0"] = highestPeakMzs[0];
                    break;
                case 2:
                    row["Max intensity m/z 0"] = highestPeakMzs[0];
                    if (highestPeakMzs.Length > 1) row["Max intensity m/z 1"] = highestPeakMzs[1];
                    break;
                case 3:
                    row["Max intensity m/z 0"] = highestPeakMzs[0];
                    if (highestPeakMzs.Length > 1) row["Max intensity m/z 1"] = highestPeakMzs[1];
                    if (highestPeakMzs.Length > 2) row["Max intensity m/z 2"] = highestPeakMzs[2];
                    break;
            }
            row["Charge"] = charge;
            row["Retention time"] = NumUtil.RoundDecimals(multi.RetentionTime, 3);
            row["B mixture"] = NumUtil.RoundDecimals(multi.MixtureB, 3);
            // Both retention lengths, total and FWHM, are multiplied by 60 and rounded to three
            // decimals.
            row["Retention Length"] = NumUtil.RoundDecimals(multi.RetentionTimeLength * 60f, 3);
            row["Retention Length (FWHM)"] = NumUtil.RoundDecimals(multi.RetentionTimeFwhm * 60f, 3);

            // Amino-acid counts are read by position in allAas, which also supplies the column
            // names; those columns exist only when MaxMultiplicity is above 1.
            if (param.multiplicity != 1)
            {
                int[] aaCounts = multi.AaCounts;
                for (int j = 0; j < allAas.Count; j++)
                    row[allAas[j].Abbreviation + " Count"] = aaCounts[j];
            }
            // Ratio label indices: (1,0) is H/L for doublets; for triplets (1,0), (2,0), (2,1) are
            // M/L, H/L and H/M. Unlabeled groups write no ratios.
            switch (param.multiplicity)
            {
                case 2:
                    TableUtils.SetDouble(row, "Ratio H/L", multi.GetRatio(1, 0), 5);
                    TableUtils.SetDouble(row, "Ratio H/L normalized", multi.GetNormalizedRatio(1, 0), 5);
                    break;
                case 3:
                    TableUtils.SetDouble(row, "Ratio M/L", multi.GetRatio(1, 0), 5);
                    TableUtils.SetDouble(row, "Ratio M/L normalized", multi.GetNormalizedRatio(1, 0), 5);
                    TableUtils.SetDouble(row, "Ratio H/L", multi.GetRatio(2, 0), 5);
                    TableUtils.SetDouble(row, "Ratio H/L normalized", multi.GetNormalizedRatio(2, 0), 5);
                    TableUtils.SetDouble(row, "Ratio H/M", multi.GetRatio(2, 1), 5);
                    TableUtils.SetDouble(row, "Ratio H/M normalized", multi.GetNormalizedRatio(2, 1), 5);
                    break;
            }
            double intensityL, intensityM, intensityH;
            // The multiplet's isotope cluster indices are in label order L, M, H, and the total
            // intensity is the sum of their cluster intensities.
            switch (param.multiplicity)
            {
                case 1:
                    intensityL = peakList.GetIsotopeCluster(multi.IsotopeClusterIndices[0]).Intensity;
                    TableUtils.SetDouble(row, "Intensity", intensityL, 5);
                    break;
                case 2:
                    intensityL = peakList.GetIsotopeCluster(multi.IsotopeClusterIndices[0]).Intensity;
                    intensityH = peakList.GetIsotopeCluster(multi.IsotopeClusterIndices[1]).Intensity;
                    TableUtils.SetDouble(row, "Intensity L", intensityL, 5);
                    TableUtils.SetDouble(row, "Intensity H", intensityH, 5);
                    TableUtils.SetDouble(row, "Intensity", intensityL + intensityH, 5);
                    break;
                case 3:
                    intensityL = peakList.GetIsotopeCluster(multi.IsotopeClusterIndices[0]).Intensity;
                    intensityM = peakList.GetIsotopeCluster(multi.IsotopeClusterIndices[1]).Intensity;
                    intensityH = peakList.GetIsotopeCluster(multi.IsotopeClusterIndices[2]).Intensity;
                    TableUtils.SetDouble(row, "Intensity L", intensityL, 5);
                    TableUtils.SetDouble(row, "Intensity M", intensityM, 5);
                    TableUtils.SetDouble(row, "Intensity H", intensityH, 5);
                    TableUtils.SetDouble(row, "Intensity", intensityL + intensityM + intensityH, 5);
                    break;
            }
            // Profiles follow the same L, M, H order and are joined with ';'. An unlabeled group
            // writes to 'Intensities' only when the whole dataset is unlabeled and to 'Intensities
            // L' otherwise, matching the columns CreateColumns made.
            float[][] profiles = multi.Profiles;
            switch (param.multiplicity)
            {
                case 1:
                    if (cdata.MaxMultiplicity == 1)
                        row["Intensities"] = StringUtils.Concat(";", profiles[0]);
                    else
                        row["Intensities L"] = StringUtils.Concat(";", profiles[0]);
                    break;
                case 2:
                    row["Intensities L"] = StringUtils.Concat(";", profiles[0]);
                    row["Intensities H"] = StringUtils.Concat(";", profiles[1]);
                    break;
                case 3:
                    row["Intensities L"] = StringUtils.Concat(";", profiles[0]);
                    row["Intensities M"] = StringUtils.Concat(";", profiles[1]);
                    row["Intensities H"] = StringUtils.Concat(";", profiles[2]);
                    break;
            }

            // msmsPrecArr runs parallel to msmsArr: entry j is the precursor of MS2 index j, so it
            // must be at least as long.
            int[] msmsArr = peakList.GetMsmsIdsForMultiplet(i);
            byte[] msmsPrecArr = peakList.GetMsmsPrecForMultiplet(i);
            if (msmsArr != null && msmsArr.Length > 0)
            {
                int[] scanNumbers = new int[msmsArr.Length];
                int[] precursors = new int[msmsArr.Length];
                int[] silacStates = new int[msmsArr.Length];
                int[] isotopeIndices = new int[msmsArr.Length];
                for (int j = 0; j < msmsArr.Length; j++)
                {
                    int scanNumber = peakList.GetScanNumberFromMs2Index(msmsArr[j]);
                    int precursor = msmsPrecArr[j];
                    scanNumbers[j] = scanNumber;
                    precursors[j] = precursor;
                    // For a scan and precursor, the multiplet info holds the SILAC state at index
                    // 1 and the isotope index at index 2; GetIntensities reads index 0 as the
                    // multiplet index.
                    int[] info = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber, precursor);
                    silacStates[j] = info[1];
                    isotopeIndices[j] = info[2];
                }
                row["MS/MS Count"] = msmsArr.Length;
                row["MSMS Scan Numbers"] = StringUtils.Concat(";", scanNumbers);
                row["MSMS Precursors"] = StringUtils.Concat(";", precursors);
                // SILAC states are written only for labeled groups, so an unlabeled group in a
                // labeled dataset leaves that column unset.
                if (param.multiplicity != 1)
                    row["MSMS SILAC States"] = StringUtils.Concat(";", silacStates);
                row["MSMS Isotope Indices"] = StringUtils.Concat(";", isotopeIndices);
            }
            else
            {
                row["MS/MS Count"] = 0;
            }

            // Same dependent-peptide block as in the isotope path, but dpi holds the multiplet
            // identifications here and the lookup uses the multiplet index i.
            if (mqpar.dependentPeptides)
            {
                int dpidx = dpi.GetRowBySilIsoIndex(i);
                if (dpidx >= 0)
                {
                    row["DP Mass Difference"] = NumUtil.RoundDecimals(dpi.GetMassDifference(dpidx), 7);
                    row["DP Time Difference"] = NumUtil.RoundDecimals(dpi.GetTimeDifference(dpidx), 4);
                    row["DP Score"] = NumUtils.RoundSignificantDigits(dpi.GetScore(dpidx), 5);
                    row["DP PEP"] = NumUtils.RoundSignificantDigits(dpi.GetPep(dpidx), 5);
                    string dpBaseSequence = dpi.GetBaseSequence(dpidx);
                    double[] profile = dpi.GetProfile(dpidx);
                    row["DP Base Sequence"] = dpBaseSequence;
                    int iPos = dpi.GetPosition(dpidx);
                    int[] poses = dpi.GetPositions(dpidx);
                    // Candidate positions become residue letters plus 'nterm' and 'cterm' markers,
                    // with duplicates dropped by the set.
                    HashSet<string> aas = new HashSet<string>();
                    foreach (int pos in poses)
                    {
                        if (pos == 0) aas.Add("nterm");
                        if (pos == dpBaseSequence.Length - 1) aas.Add("cterm");
                        aas.Add(dpBaseSequence[pos] + "");
                    }

                    row["DP AA"] = StringUtils.Concat(";", ArrayUtils.ToArray(aas));
                    row["DP Positional Probability"] = NumUtils.RoundSignificantDigits(profile[iPos], 7);
                    row["DP Probabilities"] = GetProbabilityString(dpBaseSequence, profile);
                    row["DP Base Scan Number"] = dpi.GetBaseScanNumber(dpidx);
                    row["DP Mod Scan Number"] = dpi.GetModScanNumber(dpidx);
                    row["DP Proteins"] = StringUtils.Concat(";", dpi.GetProteinIds(cdata, dpidx, proteinSet));
                    if (hasGene) row["DP Gene Names"] = StringUtils.Concat(";", dpi.GetGeneNames(cdata, dpidx, proteinSet));
                    if (hasProt) row["DP Protein Names"] = StringUtils.Concat(";", dpi.GetProteinNames(cdata, dpidx, proteinSet));
                    if (dpi.GetDecoy(dpidx))
                        row["DP Decoy"] = "+";
                    row["DP Cluster Index"] = dpi.GetClusterIndex(dpidx);
                    TableUtils.SetDouble(row, "DP Cluster Mass", dpi.GetClusterMass(dpidx), 8);
                    TableUtils.SetDouble(row, "DP Cluster Mass SD", dpi.GetClusterMassError(dpidx), 8);
                    row["DP Cluster Size Total"] = dpi.GetForwardClusterSize(dpidx) + dpi.GetReverseClusterSize(dpidx);
                    row["DP Cluster Size Forward"] = dpi.GetForwardClusterSize(dpidx);
                    row["DP Cluster Size Reverse"] = dpi.GetReverseClusterSize(dpidx);
                    row["DP Modification"] = dpi.GetModName(dpidx);
                    row["DP Peptide Length Difference"] = dpi.GetPepLengthDifference(dpidx);

                    int scanNumberBase = dpi.GetBaseScanNumber(dpidx);
                    int scanNumberMod = dpi.GetModScanNumber(dpidx);
                    // Base and modified intensities come from the same helper as for isotope rows;
                    // which kind of feature each scan maps to does not depend on this row being a
                    // multiplet.
                    float[] ints1 = GetIntensities(scanNumberBase, peakList, param, reQuantify, reQuantResult, run, out float[] ratios1, out float[] normRatios1);
                    float[] ints2 = GetIntensities(scanNumberMod, peakList, param, reQuantify, reQuantResult, run, out float[] ratios2, out float[] normRatios2);
                    // Occupancy mapping matches the isotope path: a doublet's first output goes to
                    // H and its second to L, and each triplet label combines the two pairwise
                    // estimates it takes part in.
                    switch (param.multiplicity)
                    {
                        case 1:
                            row["DP Ratio mod/base"] = ints2[0] / ints1[0];
                            break;
                        case 2:
                            dpi.GetProteinRatio(cdata, out float protR, out float protNormR, 1, 0, dpidx, proteinSet, mqpar);
                            SiteTable.CalcOccupancyDoublets(useNormRatios ? normRatios2[0] : ratios2[0], useNormRatios ? normRatios1[0] : ratios1[0],
                                useNormRatios ? protNormR : protR, out double occ1, out double occ2);
                            row["DP Ratio mod/base"] = (ints2[0] + ints2[1]) / (ints1[0] + ints1[1]);
                            row["DP Base Ratio H/L"] = ratios1[0];
                            row["DP Base Ratio H/L Normalized"] = normRatios1[0];
                            row["DP Occupancy L"] = occ2;
                            row["DP Occupancy H"] = occ1;
                            break;
                        case 3:
                            float[] fRatio = new float[3], fNormRatio = new float[3];
                            dpi.GetProteinRatio(cdata, out fRatio[0], out fNormRatio[0], 1, 0, dpidx, proteinSet, mqpar);
                            dpi.GetProteinRatio(cdata, out fRatio[1], out fNormRatio[1], 2, 0, dpidx, proteinSet, mqpar);
                            dpi.GetProteinRatio(cdata, out fRatio[2], out fNormRatio[2], 2, 1, dpidx, proteinSet, mqpar);
                            SiteTable.CalcOccupancyDoublets(useNormRatios ? normRatios2[0] : ratios2[0], useNormRatios ? normRatios1[0] : ratios1[0],
                                useNormRatios ? fNormRatio[0] : fRatio[0], out double occ11, out double occ21);
                            SiteTable.CalcOccupancyDoublets(useNormRatios ? normRatios2[1] : ratios2[1], useNormRatios ? normRatios1[1] : ratios1[1],
                                useNormRatios ? fNormRatio[1] : fRatio[1], out double occ12, out double occ22);
                            SiteTable.CalcOccupancyDoublets(useNormRatios ? normRatios2[2] : ratios2[2], useNormRatios ? normRatios1[2] : ratios1[2],
                                useNormRatios ? fNormRatio[2] : fRatio[2], out double occ13, out double occ23);
                            row["DP Ratio mod/base"] = (ints2[0] + ints2[1] + ints2[2]) / (ints1[0] + ints1[1] + ints1[2]);
                            row["DP Base Ratio M/L"] = ratios1[0];
                            row["DP Base Ratio M/L Normalized"] = normRatios1[0];
                            row["DP Base Ratio H/L"] = ratios1[1];
                            row["DP Base Ratio H/L Normalized"] = normRatios1[1];
                            row["DP Base Ratio H/M"] = ratios1[2];
                            row["DP Base Ratio H/M Normalized"] = normRatios1[2];
                            row["DP Occupancy L"] = SiteTable.AvOcc(occ21, occ22);
                            row["DP Occupancy M"] = SiteTable.AvOcc(occ11, occ23);
                            row["DP Occupancy H"] = SiteTable.AvOcc(occ12, occ13);
                            break;
                    }
                }
            }
        }

		/// <summary>
        /// returns probability string based on a profile, if the probability is >= 0.01 the probability is appended in parentheses after the character
        /// </summary>
        public static string GetProbabilityString(string sequence, double[] profile)
        {
            // Each residue is copied, and any position with probability at least 0.01 gets its
            // value, rounded to three decimals, in parentheses. For 'PEPK' with profile [0, 0.005,
            // 0.66666, 0.33334] the result is 'PEP(0.667)K(0.333)'; the 0.005 entry is dropped.
            // The profile must have an entry for every residue, and appending a double uses the
            // current culture's number format, which sets the decimal separator.
            StringBuilder sb = new StringBuilder();
            for (int l = 0; l < sequence.Length; l++)
            {
                char c = sequence[l];
                double val = profile[l];
                sb.Append(c);
                if (val >= 0.01)
                {
                    sb.Append("(");
                    sb.Append(Math.Round(val * 1000) / 1000);
                    sb.Append(")");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// utility method to get native or reQuant intensities on demand
        /// </summary>
        private static float[] GetIntensities(int baseScanNumber, PeakListLayer peakList, GroupParams param,
            bool reQuantify, ReQuantResult reQuantResult, RunLayer run,
            out float[] ratios, out float[] normalizedRatios)
        {
            // Returns per-label intensities for the feature behind an MS/MS scan, with ratios and
            // normalized ratios as out values. The scan is looked up with precursor 0, first among
            // multiplets and then among isotope clusters. The single letters are used only when a
            // non-requantified labeled cluster's label has to be derived from the scan.
            char[] single_letters = AminoAcid.GetSingleLetters(param.GetAllAas());
            int[] ii_msnum = peakList.GetMultipletInfoForMsmsScanNumber(baseScanNumber, 0);
            // A multiplet match returns the multiplet's own intensities and ratios directly,
            // whether or not requantification is enabled.
            if (ii_msnum != null)
            {
                Multiplet multi = peakList.GetMultiplet(ii_msnum[0]);
                ratios = multi.Ratios;
                normalizedRatios = multi.NormalizedRatios;
                return multi.Intensities;
            } else
            {
                int isotopeIndex = peakList.GetIsotopeIndexForMsmsScanNumber(baseScanNumber, 0);
                // −1 means the scan matched no isotope cluster either, and control falls through
                // to the all-zero, all-NaN result at the end.
                if (isotopeIndex != -1)
                {
                    byte mult = param.multiplicity;
                    // Unlabeled: one intensity and empty ratio arrays, which the unlabeled caller
                    // branch never indexes.
                    if (mult == 1)
                    {
                        float intensity = peakList.GetIsotopeCluster(isotopeIndex).Intensity;
                        ratios = new float[0];
                        normalizedRatios = new float[0];
                        return new float[] { intensity };
                    }

                    if (mult == 2)
                    {
                        // A requantified cluster supplies full per-label intensities and ratios.
                        if (reQuantify && reQuantResult.ContainsIsotopeIndex(isotopeIndex))
                        {
                            float[] ints = reQuantResult.GetIntensities(isotopeIndex);
                            ratios = reQuantResult.GetRatios(isotopeIndex);
                            normalizedRatios = reQuantResult.GetNormalizedRatios(isotopeIndex);
                            return ints;
                        }
                        else
                        {
                            // Without requantification the cluster is a single label:
                            // GetLabelIndex picks its slot, which receives the cluster intensity
                            // while the other slots stay 0, so a heavy cluster of intensity 5e5
                            // gives [0, 5e5]. A negative label index leaves all intensities 0. The
                            // one NaN ratio stands for the single doublet ratio.
                            int labelIdx = run.GetLabelIndex(baseScanNumber, 0, single_letters, mult, param.labels);
                            float[] ints = new float[mult];
                            if (labelIdx >= 0)
                                ints[labelIdx] = peakList.GetIsotopeCluster(isotopeIndex).Intensity;
                            ratios = new float[] { float.NaN };
                            normalizedRatios = new float[] { float.NaN };
                            return ints;
                        }
                    }

                    if (mult == 3)
                    {
                        if (reQuantify && reQuantResult.ContainsIsotopeIndex(isotopeIndex))
                        {
                            float[] ints = reQuantResult.GetIntensities(isotopeIndex);
                            ratios = reQuantResult.GetRatios(isotopeIndex);
                            normalizedRatios = reQuantResult.GetNormalizedRatios(isotopeIndex);
                            return ints;
                        }
                        else
                        {
                            // Same placement for triplets, with three NaN ratios for M/L, H/L and
                            // H/M.
                            int labelIdx = run.GetLabelIndex(baseScanNumber, 0, single_letters, mult, param.labels);
                            float[] ints = new float[mult];
                            if (labelIdx >= 0)
                                ints[labelIdx] = peakList.GetIsotopeCluster(isotopeIndex).Intensity;
                            ratios = new float[] { float.NaN, float.NaN, float.NaN };
                            normalizedRatios = new float[] { float.NaN, float.NaN, float.NaN };
                            return ints;
                        }
                    }
                }
                // Reached when the scan matches no feature or the multiplicity is outside 1 to 3:
                // zero intensities and NaN ratios, one per label. In the callers a zero base sum
                // then makes mod/base infinite or NaN.
                ratios = new float[param.multiplicity];
                normalizedRatios = new float[param.multiplicity];
                for (int j = 0; j < param.multiplicity; j++) { ratios[j] = float.NaN; normalizedRatios[j] = float.NaN; }
                return new float[param.multiplicity];
            }
        }
    }
}
