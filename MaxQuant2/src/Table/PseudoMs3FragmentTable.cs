/*
 * Builds a table with one row for each entry of FragTypes in each pseudo-MS3 fragment scan, across
 * all file paths in the parameters. CreateColumns has to run first, because Fill addresses row
 * cells by the same header strings. For each file, Fill opens a Run and builds a lookup from (scan
 * number, fragmentation index) to isotope cluster index. It then walks every scan j and
 * fragmentation k, collecting identification results, precursor data and an MS/MS hit. When a pair
 * is found in the lookup, values from its isotope cluster replace the precursor's m/z, mass and
 * charge.
 */
using System;
using System.Collections.Generic;
using BasicLib.Forms.Table;
using BasicLib.Num;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Features;
using MsLib.Data;
using MsLib.Mol;
using Rawfiles;

namespace MaxQuant2.Table
{
    class PseudoMs3FragmentTable
    {
        /// <summary>
        /// Header strings used both to create the columns and as row keys in Fill, so changing one
        /// here keeps both sides in step.
        /// </summary>
        static readonly String COL_RAWFILE = "Raw file";
        static readonly String COL_SCANNUMBER = "Scan number";

        static readonly String COL_SCANINDEX = "Scan index";
        static readonly String COL_RETENTIONTIME = "Retention time";
        static readonly String COL_SID = "Source induced dissociation";
        static readonly String COL_IIT = "Ion injection time";
        static readonly String COL_TIC = "Total ion current";
        static readonly String COL_AGC_FILL = "AGC fill";
        static readonly String COL_IDENTIFIED = "Identified";
        static readonly String COL_SEQUENCE = "Sequence";
        static readonly String COL_MODIFIED_SEQUENCE = "Modified sequence";
        static readonly String COL_SCORE = "Score";
        static readonly String COL_PEP = "Pep";
        static readonly String COL_MODIFICATIONS = "Modifications";
        static readonly String COL_LENGTH = "Length";
        static readonly String COL_FILTERED_PEAKS = "Filtered peaks";
        static readonly String COL_MZ = "m/z";
        static readonly String COL_CHARGE = "Charge";
        static readonly String COL_MASS = "Mass";
        static readonly String COL_TYPE = "Type";
        static readonly String COL_MASSANALYZER = "Mass analyzer";
        static readonly String COL_FRAGMENTATION = "Fragmentation";
        static readonly String COL_NCE = "Normalized collision energy";

        /// <summary>
        /// Every column is added visible at width 120, with an empty fourth argument. Fill writes
        /// values of matching kinds into them; for example, Charge is Integer and receives a byte,
        /// and Identified is Boolean.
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
            table.AddColumn(COL_IDENTIFIED, 120, ColumnType.Boolean, "", Visibility.Visible);
            table.AddColumn(COL_SEQUENCE, 120, ColumnType.Text, "", Visibility.Visible);
            table.AddColumn(COL_MODIFIED_SEQUENCE, 120, ColumnType.Text, "", Visibility.Visible);
            table.AddColumn(COL_SCORE, 120, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn(COL_PEP, 120, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn(COL_MODIFICATIONS, 120, ColumnType.Text, "", Visibility.Visible);
            table.AddColumn(COL_LENGTH, 120, ColumnType.Integer, "", Visibility.Visible);
            table.AddColumn(COL_FILTERED_PEAKS, 120, ColumnType.Integer, "", Visibility.Visible);
            table.AddColumn(COL_MZ, 120, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn(COL_CHARGE, 120, ColumnType.Integer, "", Visibility.Visible);
            table.AddColumn(COL_MASS, 120, ColumnType.Double, "", Visibility.Visible);
            table.AddColumn(COL_TYPE, 120, ColumnType.Text, "", Visibility.Visible);
            table.AddColumn(COL_MASSANALYZER, 120, ColumnType.Text, "", Visibility.Visible);
            table.AddColumn(COL_FRAGMENTATION, 120, ColumnType.Text, "", Visibility.Visible);
            table.AddColumn(COL_NCE, 120, ColumnType.Double, "", Visibility.Visible);
        }

        public static void Fill(IDataTable table, CombinedData combinedData, MaxQuantParams mqpar, ProteinSet proteinSet)
        {
            // Each file path gets its own Run, and no state carries over between iterations.
            for (int i = 0; i < mqpar.FilePaths.Length; i++)
            {
                var run = new Run(mqpar.FilePaths[i]);
                var posLayer = run.GetPosLayer();
                var rawFileLayer = posLayer.RawFileLayer;
                var peakListLayer = posLayer.PeakListLayer;

                // Inverts IsotopeClusterIndexToMsmsScanNumbers so each (scan number, fragmentation
                // index) pair points back to the cluster that lists it. Dictionary.Add throws
                // ArgumentException if two clusters list the same pair.
                var msmsScanNumberToDicIndex = new Dictionary<Tuple<int, byte>, int>();

                foreach (var dicIndex in peakListLayer.pseudoMs3Full.IsotopeClusterIndexToMsmsScanNumbers.Keys)
                {
                    var msmsScanNumbers = peakListLayer.pseudoMs3Full.IsotopeClusterIndexToMsmsScanNumbers[dicIndex];
                    foreach (var msmsScanNumber in msmsScanNumbers)
                        msmsScanNumberToDicIndex.Add(msmsScanNumber, dicIndex);
                }

                var pseudoMs3FragmentTool = new RawFilePseudoMs3Full(rawFileLayer);
                // Passed to MonoIsotopicMz below, together with a cluster, to recompute the m/z.
                var pseudoMs3Full = new PeakListPseudoMs3Full(peakListLayer, rawFileLayer);

                for (int j = 0; j < rawFileLayer.PseudoMs3Fragment.Count; j++)
                {
                    // k is a byte so it matches the byte half of the lookup key and the
                    // fragmentation index argument of IsIdentified, GetPrecursorInfo and
                    // GetMsmsHit.
                    for (byte k = 0; k < rawFileLayer.PseudoMs3Fragment.FragTypes[j].Length; k++)
                    {
                        var row = table.NewRow();

                        var scanNumber = rawFileLayer.PseudoMs3Fragment.ScanNumbers[j];
                        // These defaults stay in the row when the scan is not identified or when
                        // IsIdentified throws.
                        var identified = false;
                        var sequence = "";
                        var modifiedSequence = "";
                        var modifications = "";
                        var score = 0.0;
                        var modifLocalization = new string[] { };

                        // An exception from IsIdentified is caught and ignored, so one failing
                        // scan does not stop the table. The row is still added, with identified
                        // left false.
                        try
                        {
                            identified = posLayer.IsIdentified(scanNumber, k, out sequence, out modifiedSequence, out modifications, out score, proteinSet, out modifLocalization);
                        }
                        catch (Exception)
                        {
                        }

                        byte charge;
                        double mz;
                        byte massAnalyzer;
                        posLayer.GetPrecursorInfo(out charge, out mz, out massAnalyzer, scanNumber, k);
                        // Neutral mass is (m/z − proton mass) × charge. For example, m/z 500.5 at
                        // charge 2 gives (500.5 − 1.00728) × 2 ≈ 998.985. A charge of zero or less
                        // yields NaN instead of a misleading zero mass.
                        var mass = (charge <= 0) ? Double.NaN : (mz - MolUtil.MassProton) * charge;
                        var msmsHit = combinedData.GetMsmsHit(mqpar, posLayer.RawFileName, scanNumber, k);
                        var tuple = new Tuple<int, byte>(scanNumber, k);
                        // When this scan and fragmentation belong to an isotope cluster, the
                        // cluster wins. The m/z becomes its monoisotopic m/z, the mass is derived
                        // from that via ConvertToMass, and the charge is cast to a byte.
                        if (msmsScanNumberToDicIndex.ContainsKey(tuple))
                        {
                            var dicIndex = msmsScanNumberToDicIndex[tuple];
                            var isotopeCluster = peakListLayer.pseudoMs3Full.IsotopeClusters[dicIndex];
                            mz = PseudoMs3LabileCrosslinker.MonoIsotopicMz(pseudoMs3Full, isotopeCluster);
                            mass = MolUtil.ConvertToMass(mz, isotopeCluster.Charge);
                            charge = (byte)isotopeCluster.Charge;
                        }

                        row[COL_RAWFILE] = mqpar.FilePaths[i];
                        row[COL_SCANNUMBER] = scanNumber;
                        // j is the position within this file's PseudoMs3Fragment arrays and
                        // restarts at 0 for each file.
                        row[COL_SCANINDEX] = j;
                        // Scan-level arrays are indexed by j alone and passed to
                        // RoundSignificantDigits with 4; the per-fragmentation values further down
                        // are indexed by [j][k].
                        row[COL_RETENTIONTIME] = NumUtils.RoundSignificantDigits(rawFileLayer.PseudoMs3Fragment.Rt[j], 4);
                        row[COL_SID] = NumUtils.RoundSignificantDigits(rawFileLayer.PseudoMs3Fragment.Sid[j], 4);
                        row[COL_IIT] = NumUtils.RoundSignificantDigits(rawFileLayer.PseudoMs3Fragment.IonInjectionTimes[j], 4);
                        row[COL_TIC] = NumUtils.RoundSignificantDigits(rawFileLayer.PseudoMs3Fragment.Tic[j], 4);
                        row[COL_AGC_FILL] = NumUtils.RoundSignificantDigits(rawFileLayer.PseudoMs3Fragment.AgcFill[j], 4);
                        row[COL_IDENTIFIED] = identified;
                        row[COL_SEQUENCE] = sequence;
                        row[COL_MODIFIED_SEQUENCE] = modifiedSequence;
                        row[COL_MODIFICATIONS] = modifications;
                        row[COL_SCORE] = score;
                        // Pep and Length fall back to 0 when there is no MS/MS hit. Length is
                        // taken from the sequence returned by IsIdentified, not from the hit.
                        row[COL_PEP] = (msmsHit != null) ? msmsHit.Pep : 0d;
                        row[COL_LENGTH] = (msmsHit != null) ? sequence.Length : 0;
                        row[COL_MZ] = mz;
                        row[COL_CHARGE] = charge;
                        row[COL_MASS] = mass;
                        // The mass analyzer belongs to scan j, so every fragmentation row of that
                        // scan shows the same text.
                        row[COL_MASSANALYZER] = rawFileLayer.PseudoMs3Fragment.GetMassAnalyzer(j).ToString();
                        row[COL_FRAGMENTATION] = rawFileLayer.PseudoMs3Fragment.FragmentationTypes[j][k];
                        row[COL_NCE] = NumUtils.RoundSignificantDigits(rawFileLayer.PseudoMs3Fragment.Energies[j][k], 4);
                        table.AddRow(row);
                    }
                }
            }
        }
    }
}
