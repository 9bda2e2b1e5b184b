/*
 * Builds and fills the SIM peptides table, in which each row describes one multiplet found in the
 * SIM scans of a raw file. Rows can be read lazily from combined data through GetRowData, or
 * written directly. In the direct path, Fill opens each raw file in turn and hands its positive
 * layer to FillTable, which asks FillSimPeptideEvidenceTableRowSilac to fill each SIM multiplet's
 * row and accept or reject it. CreateColumns must run before filling, since cells are written by
 * column name. Which labeled columns a row fills follows its group's multiplicity, while the
 * column set follows the largest multiplicity in the combined data. One running id counter is
 * shared across all files through a ref parameter.
 */
#region

using System;
using System.Linq;
using BasicLib.Forms.Table;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Features;
using MsLib.Data;
using MsLib.Mol;
using Utils.Num;

#endregion

namespace MaxQuant2.Table
{
    /// <summary>
    /// Virtual table of SIM peptide features; rows are fetched on demand from the combined data,
    /// and the row count is fixed at construction from the SIM peptide count.
    /// </summary>
    public class SimPeptidesTable : VirtualDataTable
    {
        /// <summary>
        /// Source of both the row count and the row contents; kept for GetRowData.
        /// </summary>
        private readonly CombinedData combinedData;

        /// <summary>
        /// The row count is read once here from the SIM peptide count and passed to the base table
        /// with an empty description.
        /// </summary>
        public SimPeptidesTable(string name, CombinedData combinedData)
            : base(name, "", combinedData.GetSimPeptideCount())
        {
            this.combinedData = combinedData;
        }


        public override object[] GetRowData(int row)
        {
            // Rows are not stored here; each request is forwarded by index to the combined data.
            return combinedData.GetSimPeptideTableRow(row);
        }

        /// <summary>
        /// Column order here is the layout of the table, and the labeled columns depend on the
        /// combined MaxMultiplicity: with 2 the ratio block adds only the three H/L columns, with 1
        /// it adds none.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData combinedData)
        {
            table.AddColumn("id", 70, ColumnType.Integer, "A unique (consecutive) identifier for each row in the SIM peptides table, which is used to cross-link the information in this file with the information stored in the other files.");
            
            table.AddColumn("SimScan IDs", 70, ColumnType.IntegerArray, "The identifier of the SIM scans this sim-peptide information was retrieved from. The appropriate information can be found in the file 'simScans.txt'.");
            
            table.AddColumn("Raw file", 120, ColumnType.String, "Name of the RAW file the spectral SIM data was extracted from.");
            // This column carries no description text.
            table.AddColumn("Region", 70, ColumnType.Float);

            table.AddColumn("m/z", 70, ColumnType.Float, "The mass-over-charge.");

            table.AddColumn("Charge", 70, ColumnType.Integer, "The charge-state.");

            table.AddColumn("Mass", 70, ColumnType.Float, "The actual mass (corrected for charge-state).");

            table.AddColumn("Retention time", 70, ColumnType.Float, "The retention time.");
            table.AddColumn("Retention Time Length", 70, ColumnType.Float, "The length of the chromatogram.");
            table.AddColumn("Retention Time Min", 70, ColumnType.Float, "The start time of the chromatogram.");
            table.AddColumn("Retention Time Max", 70, ColumnType.Float, "The end time of the chromatogram.");

            table.AddColumn("Number of Scans", 70, ColumnType.Integer, "The total number of scans taken of the chromatogram.");

            table.AddColumn("PIF", 70, ColumnType.Float, "Peptide Ion Fraction.");

            // Ratios need at least two label partners, so multiplicity 1 falls through with no
            // ratio columns; values other than 2 or 3 likewise add none.
            switch (combinedData.MaxMultiplicity)
            {
                case 2:
                    table.AddColumn("Ratio H/L", 70, ColumnType.FloatWithInfinity, "The ratio between two heavy and light label partners.");
                    table.AddColumn("Ratio H/L normalized", 70, ColumnType.DoubleArrayWithNaNAndInfinity, "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.");
                    table.AddColumn("Ratio H/L apex", 70, ColumnType.Float);
                    break;
                case 3:
                    table.AddColumn("Ratio M/L", 70, ColumnType.FloatWithInfinity, "The ratio between two medium and light label partners.");
                    table.AddColumn("Ratio M/L normalized", 70, ColumnType.DoubleArrayWithNaNAndInfinity, "Normalized ratio between two heavy and light label partners. The median of the total ratio population was shifted to 1.");
                    table.AddColumn("Ratio H/L", 70, ColumnType.FloatWithInfinity, "The ratio between two heavy and light label partners.");
                    table.AddColumn("Ratio H/L normalized", 70, ColumnType.DoubleArrayWithNaNAndInfinity, "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.");
                    table.AddColumn("Ratio H/M", 70, ColumnType.FloatWithInfinity, "The ratio between two heavy and medium label partners.");
                    table.AddColumn("Ratio H/M normalized", 70, ColumnType.DoubleArrayWithNaNAndInfinity, "Normalized ratio between two heavy and medium label partners. The median of the total ratio population was shifted to 1.");
                    break;
            }

            // The summed "Intensity" column is added for each of the multiplicities 1 to 3. It is
            // followed by one intensity column per label and, for labeled data, one m/z column per
            // label.
            switch (combinedData.MaxMultiplicity)
            {
                case 1:
                    table.AddColumn("Intensity", 70, ColumnType.FloatWithInfinity, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 2:
                    table.AddColumn("Intensity", 70, ColumnType.FloatWithInfinity, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Intensity L", 70, ColumnType.FloatWithInfinity, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
                    table.AddColumn("Intensity H", 70, ColumnType.FloatWithInfinity, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
                    table.AddColumn("m/z L", 70, ColumnType.FloatWithInfinity);
                    table.AddColumn("m/z H", 70, ColumnType.FloatWithInfinity);
                    break;
                case 3:
                    table.AddColumn("Intensity", 70, ColumnType.FloatWithInfinity, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Intensity L", 70, ColumnType.FloatWithInfinity, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.");
                    table.AddColumn("Intensity M", 70, ColumnType.FloatWithInfinity, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the medium label partner.");
                    table.AddColumn("Intensity H", 70, ColumnType.FloatWithInfinity, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.");
                    table.AddColumn("m/z L", 70, ColumnType.FloatWithInfinity);
                    table.AddColumn("m/z M", 70, ColumnType.FloatWithInfinity);
                    table.AddColumn("m/z H", 70, ColumnType.FloatWithInfinity);
                    break;
            }

            // Without labels the profile column is the plain "Intensities"; with labels there is
            // one per label and no plain column, which the fill relies on when it writes an
            // unlabeled group.
            switch (combinedData.MaxMultiplicity)
            {
                case 1:
                    // The ";" separator given here matches the separator the fill uses to join
                    // profile values.
                    table.AddColumn("Intensities", 70, ColumnType.IntegerArray, new ColumnDescription(";", "The separate intensities of the peaks making up the isotope cluster of the label partner.", ""));
                    break;
                case 2:
                    table.AddColumn("Intensities L", 70, ColumnType.IntegerArray, new ColumnDescription(";", "The separate intensities of the peaks making up the isotope cluster of the label partner.", ""));
                    table.AddColumn("Intensities H", 70, ColumnType.IntegerArray, new ColumnDescription(";", "The separate intensities of the peaks making up the isotope cluster of the label partner.", ""));
                    break;
                case 3:
                    table.AddColumn("Intensities L", 70, ColumnType.IntegerArray, new ColumnDescription(";", "The separate intensities of the peaks making up the isotope cluster of the label partner.", ""));
                    table.AddColumn("Intensities M", 70, ColumnType.IntegerArray, new ColumnDescription(";", "The separate intensities of the peaks making up the isotope cluster of the label partner.", ""));
                    table.AddColumn("Intensities H", 70, ColumnType.IntegerArray, new ColumnDescription(";", "The separate intensities of the peaks making up the isotope cluster of the label partner.", ""));
                    break;
            }

            table.AddColumn("MS/MS Count", 50, ColumnType.Integer,
                "The number of MS/MS scans made for this particular peptide.");

            // Unlike the profile columns, these list columns are described with "," as separator.
            table.AddColumn("MSMS Scan Numbers", 70, ColumnType.IntegerArray,
                new ColumnDescription(",",
                    "The scan numbers of the MS/MS scans made for this particular peptide.\nNote: This value is not set when no appropriate SILAC cluster is found.", (string) null));


            // The per-scan SILAC state column is only added when at least one group in the
            // combined data has labels.
            if (combinedData.MaxMultiplicity > 1)
            {
                table.AddColumn("MSMS SILAC States", 70, ColumnType.IntegerArray,
                    new ColumnDescription(",",
                        "The SILAC state of the precursor for each of the MS/MS scans made for this particular peptide.\nNote: This value is not set when no appropriate SILAC cluster is found.", (string) null));
            }

            table.AddColumn("MSMS Isotope Indices", 70, ColumnType.IntegerArray);
        }

        /// <summary>
        /// Fills the table from raw files in the order of the parameter file paths; each file's
        /// group parameters decide which label columns its rows fill.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData combinedData, MaxQuantParams mqpar)
        {
            // One counter for all files, so ids keep counting up from one file to the next instead
            // of restarting at zero.
            int id = 0;

            // Offset of the current file's first SIM scan within all files, e.g. with 40 SIM scans
            // in the first file the second file starts at 40.
            int firstSimScanId = 0;
            for (int i = 0; i < mqpar.FilePaths.Length; i++)
            {
                Basic.GroupParams param = mqpar.GetGroupParamsForFile(i);
                string path = mqpar.FilePaths[i];
                Run run = new Run(path);
                // Only the positive layer of the run is read.
                RunLayer runLayer = run.GetPosLayer();

                FillTable(table, runLayer, ref id, firstSimScanId, param, combinedData.MaxMultiplicity);

                // Runs after FillTable, so the current file is filled with its own start offset
                // before the offset moves past its SIM scans.
                firstSimScanId = firstSimScanId + runLayer.RawFileLayer.SimCount;

                // Each run is released before the next one is opened, so only one raw file is held
                // at a time.
                run.DeepDispose();
            }
        }

        /// <summary>
        /// Adds one row per SIM multiplet of the run that passes the precursor check; id is passed
        /// by reference so the caller continues from the last id used here.
        /// </summary>
        public static void FillTable(IDataTable table, RunLayer run, ref int id, int firstSimScanId, GroupParams param, byte maxMultiplicity)
        {
            PeakListLayer peakListLayer = run.PeakListLayer;
            // Number of multiplets in the SIM part of the peak list; zero gives no rows.
            int n = peakListLayer.MultipletCountSim;

            for (int i = 0; i < n; i++)
            {
                DataRow2 row = table.NewRow();

                // The id is taken before the check, so a rejected multiplet still uses up its id
                // and kept rows can show gaps, e.g. 0, 1, 3 when the multiplet given id 2 is
                // rejected.
                row["id"] = id++;

                // Only rows the helper accepts are added; a rejected row is dropped.
                if (FillSimPeptideEvidenceTableRowSilac(i, row, peakListLayer, param, run, firstSimScanId, maxMultiplicity))
                    table.AddRow(row);
            }
        }

        /// <summary>
        /// Fills one row from SIM multiplet i and returns whether it should be kept. False comes
        /// only from the precursor check, before any cell other than id has been written.
        /// </summary>
        private static bool FillSimPeptideEvidenceTableRowSilac(int i, DataRow2 row, PeakListLayer peakList,
                                                             Basic.GroupParams param, RunLayer run, int firstSimScanId, byte maxMultiplicity)
        {
            // Tolerance built from 20; its Delta at the precursor m/z gives the largest allowed
            // distance of a peak center from that m/z.
            Tolerance tol = new Tolerance(20);
            RawFileSim rawFileSim = new RawFileSim(run.RawFileLayer);
            Multiplet multiplet = peakList.GetMultipletSim(i);
            // The first peak of the first isotope cluster stands for the whole multiplet when
            // finding its scan, so a multiplet needs at least one cluster with at least one peak.
            IsotopeCluster isotopeCluster = peakList.GetIsotopeClusterSim(multiplet.IsotopeClusterIndices[0]);
            Peak peak = peakList.GetPeakSim(isotopeCluster.Members[0]);

            // Region, precursor m/z and precursor charge are all looked up by the first scan index
            // of that peak.
            int region = rawFileSim.GetRegionIndex(peak.ScanIndex[0]);
            double massOverChargePrecursor = run.RawFileLayer.SimMz[peak.ScanIndex[0]];
            int charge = run.RawFileLayer.SimCharge[peak.ScanIndex[0]];

            // The precursor check is skipped entirely when SimNone is set, and every multiplet is
            // then accepted.
            if (!MaxQuantConstants.SimNone)
            {

                bool found = false;

                // maxintensityPeak corresponds to the peak with the max intensity per isotopecluster
                Peak[] maxIntensityPeak = new Peak[multiplet.IsotopeClusterIndices.Length];

                // Visits every peak of every isotope cluster; one peak whose center lies within
                // tolerance of the precursor m/z is enough to accept the multiplet.
                for (int j = 0; j < multiplet.IsotopeClusterIndices.Length; j++)
                {
                    int index = multiplet.IsotopeClusterIndices[j];
                    IsotopeCluster isotope = peakList.GetIsotopeClusterSim(index);
                    foreach (int memberIndex in isotope.Members)
                    {
                        Peak p = peakList.GetPeakSim(memberIndex);

                        // determine which peak has the maximum intensity per isotope cluster
                        if (maxIntensityPeak[j] == null || maxIntensityPeak[j].Intensity < p.Intensity)
                            maxIntensityPeak[j] = p;

                        // check whether the MS precursor mz is within the tolerance
                        if (Math.Abs(p.CenterMass - massOverChargePrecursor) < tol.Delta(massOverChargePrecursor))
                            found = true;
                    }
                }

                // No peak within tolerance rejects the multiplet, and the caller then drops the
                // row.
                if (!found)
                    return false;
            }

            double mass = multiplet.Mass;
            // The multiplet charge from the peak list, reported in the "Charge" column and used
            // for all m/z values below.
            int multiplicity = peakList.GetMultipletChargeSim(i);
            // Converts the neutral mass to the m/z of the protonated ion: mass 1000 at charge 2
            // gives 500 plus one proton mass, about 501.0073.
            double massOverCharge = mass / multiplicity + MolUtil.MassProton;

            row["Raw file"] = run.RawFileName;
            row["Region"] = region;
            // Masses and m/z values keep 8 significant digits; retention times below keep 3
            // decimals.
            row["m/z"] = NumUtils.RoundSignificantDigits(massOverCharge, 8);
            row["Charge"] = multiplicity;
            row["Mass"] = NumUtils.RoundSignificantDigits(mass, 8);
            row["Retention time"] = NumUtil.RoundDecimals((double) multiplet.RetentionTime, 3);
            row["Retention Time Min"] = NumUtil.RoundDecimals((double) multiplet.RetentionTimeMin, 3);
            row["Retention Time Max"] = NumUtil.RoundDecimals((double) multiplet.RetentionTimeMax, 3);
            // Unlike the other retention time columns, the length is multiplied by 60 before
            // rounding, e.g. 0.25 becomes 15.
            row["Retention Time Length"] = NumUtil.RoundDecimals((double) (multiplet.RetentionTimeLength * 60), 3);

            // Chosen by this group's multiplicity, so a group with fewer labels than the combined
            // maximum leaves the extra ratio columns unset, and an unlabeled group writes no
            // ratios.
            switch (param.multiplicity)
            {
                case 2: // L, H
                    // For pairs, label index 1 is H, so GetRatio(1, 0) is H over L.
                    TableUtils.SetDouble(row, "Ratio H/L", multiplet.GetRatio(1, 0), 5);
                    TableUtils.SetDouble(row, "Ratio H/L normalized", multiplet.GetNormalizedRatio(1, 0), 5);
                    break;
                case 3: // L, M, H
                    // For triples index 1 is M and 2 is H, so the same call GetRatio(1, 0) here
                    // gives M/L.
                    TableUtils.SetDouble(row, "Ratio M/L", multiplet.GetRatio(1, 0), 5);
                    TableUtils.SetDouble(row, "Ratio M/L normalized", multiplet.GetNormalizedRatio(1, 0), 5);
                    TableUtils.SetDouble(row, "Ratio H/L", multiplet.GetRatio(2, 0), 5);
                    TableUtils.SetDouble(row, "Ratio H/L normalized", multiplet.GetNormalizedRatio(2, 0), 5);
                    TableUtils.SetDouble(row, "Ratio H/M", multiplet.GetRatio(2, 1), 5);
                    TableUtils.SetDouble(row, "Ratio H/M normalized", multiplet.GetNormalizedRatio(2, 1), 5);
                    break;
            }

            double intensity;
            // Cluster intensities are read in label order from the multiplet's cluster indices,
            // and the total "Intensity" is their sum, e.g. L 2e6 and H 1e6 give 3e6.
            switch (param.multiplicity)
            {
                case 1: // L
                    intensity = peakList.GetIsotopeClusterSim(multiplet.IsotopeClusterIndices[0]).Intensity;
                    TableUtils.SetDouble(row, "Intensity", intensity, 5);
                    break;
                case 2: // L, H
                    {
                        intensity = peakList.GetIsotopeClusterSim(multiplet.IsotopeClusterIndices[0]).Intensity;
                        double intensityH = peakList.GetIsotopeClusterSim(multiplet.IsotopeClusterIndices[1]).Intensity;
                        // Each label's m/z uses that cluster's own mass estimate with the shared
                        // multiplet charge, by the same formula as the "m/z" column.
                        double massOverChargeL = peakList.GetMassEstimateSim(multiplet.IsotopeClusterIndices[0]) / multiplicity + MolUtil.MassProton;
                        double massOverChargeH = peakList.GetMassEstimateSim(multiplet.IsotopeClusterIndices[1]) / multiplicity + MolUtil.MassProton;

                        IsotopeCluster ic1 = peakList.GetIsotopeClusterSim(multiplet.IsotopeClusterIndices[0]);
                        Peak[] peaks1 = new Peak[ic1.Members.Length];
                        for (int j = 0; j < ic1.Members.Length; j++)
                            peaks1[j] = peakList.GetPeakSim(ic1.Members[j]);
                        IsotopeCluster ic2 = peakList.GetIsotopeClusterSim(multiplet.IsotopeClusterIndices[1]);
                        Peak[] peaks2 = new Peak[ic2.Members.Length];
                        for (int j = 0; j < ic2.Members.Length; j++)
                            peaks2[j] = peakList.GetPeakSim(ic2.Members[j]);

                        TableUtils.SetDouble(row, "Intensity L", intensity, 5);
                        TableUtils.SetDouble(row, "Intensity H", intensityH, 5);
                        TableUtils.SetDouble(row, "Intensity", (intensity + intensityH), 5);
                        TableUtils.SetDouble(row, "m/z L", massOverChargeL, 8);
                        TableUtils.SetDouble(row, "m/z H", massOverChargeH, 8);
                        break;
                    }
                case 3: // L, M, H
                    {
                        intensity = peakList.GetIsotopeClusterSim(multiplet.IsotopeClusterIndices[0]).Intensity;
                        double intensityM = peakList.GetIsotopeClusterSim(multiplet.IsotopeClusterIndices[1]).Intensity;
                        double intensityH = peakList.GetIsotopeClusterSim(multiplet.IsotopeClusterIndices[2]).Intensity;
                        double massOverChargeL = peakList.GetMassEstimateSim(multiplet.IsotopeClusterIndices[0]) / multiplicity + MolUtil.MassProton;
                        double massOverChargeM = peakList.GetMassEstimateSim(multiplet.IsotopeClusterIndices[1]) / multiplicity + MolUtil.MassProton;
                        double massOverChargeH = peakList.GetMassEstimateSim(multiplet.IsotopeClusterIndices[2]) / multiplicity + MolUtil.MassProton;
                        TableUtils.SetDouble(row, "Intensity L", intensity, 5);
                        TableUtils.SetDouble(row, "Intensity M", intensityM, 5);
                        TableUtils.SetDouble(row, "Intensity H", intensityH, 5);
                        TableUtils.SetDouble(row, "Intensity", (intensity + intensityM + intensityH), 5);
                        TableUtils.SetDouble(row, "m/z L", massOverChargeL, 8);
                        TableUtils.SetDouble(row, "m/z M", massOverChargeM, 8);
                        TableUtils.SetDouble(row, "m/z H", massOverChargeH, 8);
                        break;
                    }
            }

            // Profiles are indexed by label in the same L, M, H order, one array per label. Each
            // array is written out as a list separated by ";". In a combined set of higher
            // multiplicity no plain "Intensities" column exists, so an unlabeled group writes its
            // profile under "Intensities L".
            float[][] profiles = multiplet.Profiles;
            switch (param.multiplicity)
            {
                case 1: // L
                    if (maxMultiplicity == 1)
                        row["Intensities"] = StringUtils.Concat(";", profiles[0]);
                    else
                        row["Intensities L"] = StringUtils.Concat(";", profiles[0]);
                    break;
                case 2: // L, H
                    row["Intensities L"] = StringUtils.Concat(";", profiles[0]);
                    row["Intensities H"] = StringUtils.Concat(";", profiles[1]);
                    break;
                case 3: // L, M, H
                    row["Intensities L"] = StringUtils.Concat(";", profiles[0]);
                    row["Intensities M"] = StringUtils.Concat(";", profiles[1]);
                    row["Intensities H"] = StringUtils.Concat(";", profiles[2]);
                    break;
            }
           



            // Reaching this point means the row is kept, whether or not the precursor check ran.
            return true;
        }
    }

}
