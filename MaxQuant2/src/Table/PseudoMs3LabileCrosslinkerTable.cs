/*
 * Builds a results table of cross-linked peptide identifications from pseudo-MS3 hits, one row per
 * identification. CreateColumns must run first, because Fill and its helpers write cells under the
 * same column names, and the peptide columns are named from templates for the letters A and B.
 * Fill walks the input files in order. For each file it links profiles, reads the stored hits,
 * updates them with a counter carried from file to file, and writes them back. It then emits one
 * row per two-piece fragment set and one row per single fragment. FillPrecursor writes the shared
 * precursor columns from the full-scan isotope cluster, and FillFragment writes one peptide's
 * columns from its AIF cluster.
 */
using System;
using System.Linq;
using MaxQuant2.Data;
using BasicLib.Forms.Table;
using MaxQuant2.Features;
using MsLib.Enums;
using BasicLib.Util;
using MsLib.Data;
using MaxQuant2.Basic;
using MsLib.Mol;
using BasicLib.Data;
using Rawfiles;

namespace MaxQuant2.Table
{
    /// <summary>
    /// All members are static. The column name constants are the only shared state, and they tie
    /// CreateColumns to the methods that write rows.
    /// </summary>
    class PseudoMs3LabileCrossLinkerTable
    {
        /// <summary>
        /// Each row write uses one of these names as its key, so a name must be added in
        /// CreateColumns before Fill writes to it.
        /// </summary>
        private static string COL_RAWFILE = "Raw file";

        /// <summary>
        /// Columns prefixed xAB describe the precursor cluster in the full scan that holds both
        /// linked peptides. FillPrecursor writes them.
        /// </summary>
        private static string COL_AB_LINKINDEX = "Link index";
        private static string COL_AB_LINKTYPE = "Link type";
        private static string COL_AB_MODIFICATIONTYPE = "Link modification type";
        private static string COL_AB_MZ = "xAB m/z";
        private static string COL_AB_CHARGE = "xAB charge";
        private static string COL_AB_MASS = "xAB mass";
        private static string COL_AB_RT = "xAB retention time [min]";
        private static string COL_AB_RT_MIN = "xAB retention time min [min]";
        private static string COL_AB_RT_MAX = "xAB retention time max [min]";
        private static string COL_AB_RT_LENGTH = "xAB retention time length [min]";
        private static string COL_AB_INTENSITY_FULL = "xAB intensity full";
        private static string COL_AB_INTENSITY_AIF = "xAB intensity aif";
        private static string COL_AB_FRAG_EFFICIENCY = "xAB fragmentation efficiency [%]";
        private static string COL_AB_INTENSITY_L = "xAB Intensity L";
        private static string COL_AB_INTENSITY_M = "xAB Intensity M";
        private static string COL_AB_INTENSITY_H = "xAB Intensity H";
        private static string COL_AB_RATIO_HL = "xAB Ratio H/L";
        private static string COL_AB_RATIO_ML = "xAB Ratio M/L";
        private static string COL_AB_RATIO_HM = "xAB Ratio H/M";
        private static string COL_AB_SCORE = "xAB score";
        private static string COL_AB_REVERSE = "xAB reverse";
        private static string COL_AB_CONTAMINANT = "xAB contaminant";

        /// <summary>
        /// Peptide templates: {0} is replaced by 'A' or 'B', giving for example "Peptide A m/z".
        /// FillFragment writes them for one letter at a time.
        /// </summary>
        private static string COL_MZ = "Peptide {0} m/z";
        private static string COL_CHARGE = "Peptide {0} charge";
        private static string COL_MASS = "Peptide {0} mass";
        private static string COL_MASS_ERROR_PPM = "Peptide {0} mass error [ppm]";
        private static string COL_INTENSITY_FULL = "Peptide {0} intensity full";
        private static string COL_INTENSITY_AIF = "Peptide {0} intensity aif";
        private static string COL_FRAG_EFFICIENCY = "Peptide {0} fragmentation efficiency";
        private static string COL_INTENSITY_L = "Peptide {0} Intensity L";
        private static string COL_INTENSITY_M = "Peptide {0} Intensity M";
        private static string COL_INTENSITY_H = "Peptide {0} Intensity H";
        private static string COL_RATIO_HL = "Peptide {0} Ratio H/L";
        private static string COL_RATIO_ML = "Peptide {0} Ratio M/L";
        private static string COL_RATIO_HM = "Peptide {0} Ratio H/M";
        private static string COL_SEQUENCE = "Peptide {0} sequence";
        private static string COL_MODIFIED_SEQUENCE = "Peptide {0} modified sequence";
        private static string COL_LENGTH = "Peptide {0} length";
        private static string COL_NUMBER_MODIFICATIONS = "Peptide {0} number of modifications";
        private static string COL_MODIFICATIONS = "Peptide {0} modifications";
        private static string COL_LINK_MODIFICATIONS = "Peptide {0} link modifications";
        private static string COL_LINKPOS_PEPTIDE = "Peptide {0} link position peptide";
        private static string COL_LINKPOS_PROTEIN = "Peptide {0} link position protein";
        private static string COL_PROTEINGROUPIDS = "Peptide {0} protein group ids";
        private static string COL_UNIPROT = "Peptide {0} uniprot";
        private static string COL_GENENAMES = "Peptide {0} gene names";
        private static string COL_PROTEINNAMES = "Peptide {0} protein names";
        private static string COL_CORRELATION = "Peptide {0} correlation";
        private static string COL_SCORE = "Peptide {0} score";
        private static string COL_PEP = "Peptide {0} pep";
        private static string COL_LOCALISATION_SCORE = "Peptide {0} localisation score";
        private static string COL_REVERSE = "Peptide {0} reverse";
        private static string COL_CONTAMINANT = "Peptide {0} contaminant";
        private static string COL_MSMS_SCANNUMBERS = "Peptide {0} ms/ms scannumbers";

        /// <summary>
        /// Adds the columns in display order: raw file, then the precursor columns, then Valid,
        /// then the whole peptide block for A followed by the one for B. Every column gets width
        /// 120.
        /// </summary>
        public static void CreateColumns(IDataTable table, CombinedData combinedData, MaxQuantParams mqpar)
        {
            table.AddColumn(COL_RAWFILE, 120, ColumnType.String);

            table.AddColumn(COL_AB_LINKINDEX, 120, ColumnType.Int);
            table.AddColumn(COL_AB_LINKTYPE, 120, ColumnType.String);
            table.AddColumn(COL_AB_MODIFICATIONTYPE, 120, ColumnType.String);
            table.AddColumn(COL_AB_MZ, 120, ColumnType.Double);
            table.AddColumn(COL_AB_CHARGE, 120, ColumnType.Int);
            table.AddColumn(COL_AB_MASS, 120, ColumnType.Double);
            table.AddColumn(COL_AB_RT, 120, ColumnType.Double);
            table.AddColumn(COL_AB_RT_MIN, 120, ColumnType.Double);
            table.AddColumn(COL_AB_RT_MAX, 120, ColumnType.Double);
            table.AddColumn(COL_AB_RT_LENGTH, 120, ColumnType.Double);
            table.AddColumn(COL_AB_INTENSITY_FULL, 120, ColumnType.Double);
            table.AddColumn(COL_AB_INTENSITY_AIF, 120, ColumnType.Double);
            table.AddColumn(COL_AB_FRAG_EFFICIENCY, 120, ColumnType.Double);
            // The light and heavy intensity columns and the H/L ratio column are added only when
            // MaxMultiplicity equals 2, both here and in the peptide block below.
            if (combinedData.MaxMultiplicity == 2)
            {
                table.AddColumn(COL_AB_INTENSITY_L, 120, ColumnType.Double);
                table.AddColumn(COL_AB_INTENSITY_H, 120, ColumnType.Double);
                table.AddColumn(COL_AB_RATIO_HL, 120, ColumnType.Double);
            }

            table.AddColumn(COL_AB_SCORE, 120, ColumnType.Double);
            table.AddColumn(COL_AB_REVERSE, 120, ColumnType.Boolean);
            table.AddColumn(COL_AB_CONTAMINANT, 120, ColumnType.Boolean);

            // Valid has no constant; Fill writes it under the same literal, and only for
            // crosslinked rows.
            table.AddColumn("Valid", 120, ColumnType.Boolean);

            // The loop runs once per letter, so each template yields two columns, e.g. "Peptide A
            // sequence" and "Peptide B sequence".
            foreach (char c in new char[] { 'A', 'B' })
            {
                table.AddColumn(string.Format(COL_MZ, c), 120, ColumnType.Double);
                table.AddColumn(string.Format(COL_CHARGE, c), 120, ColumnType.Int);
                table.AddColumn(string.Format(COL_MASS, c), 120, ColumnType.Double);
                table.AddColumn(string.Format(COL_MASS_ERROR_PPM, c), 120, ColumnType.Double);
                table.AddColumn(string.Format(COL_INTENSITY_FULL, c), 120, ColumnType.Double);
                table.AddColumn(string.Format(COL_INTENSITY_AIF, c), 120, ColumnType.Double);
                table.AddColumn(string.Format(COL_FRAG_EFFICIENCY, c), 120, ColumnType.Double);
                if (combinedData.MaxMultiplicity == 2)
                {
                    table.AddColumn(string.Format(COL_INTENSITY_L, c), 120, ColumnType.Double);
                    table.AddColumn(string.Format(COL_INTENSITY_H, c), 120, ColumnType.Double);
                    table.AddColumn(string.Format(COL_RATIO_HL, c), 120, ColumnType.Double);
                }

                table.AddColumn(string.Format(COL_SEQUENCE, c), 120, ColumnType.String);
                table.AddColumn(string.Format(COL_MODIFIED_SEQUENCE, c), 120, ColumnType.String);
                table.AddColumn(string.Format(COL_MODIFICATIONS, c), 120, ColumnType.String);
                table.AddColumn(string.Format(COL_LENGTH, c), 120, ColumnType.Int);
                table.AddColumn(string.Format(COL_NUMBER_MODIFICATIONS, c), 120, ColumnType.Int);
                table.AddColumn(string.Format(COL_LINK_MODIFICATIONS, c), 120, ColumnType.String);
                table.AddColumn(string.Format(COL_LINKPOS_PEPTIDE, c), 120, ColumnType.String);
                table.AddColumn(string.Format(COL_LINKPOS_PROTEIN, c), 120, ColumnType.String);
                table.AddColumn(string.Format(COL_PROTEINGROUPIDS, c), 120, ColumnType.String);
                table.AddColumn(string.Format(COL_UNIPROT, c), 120, ColumnType.String);
                table.AddColumn(string.Format(COL_GENENAMES, c), 120, ColumnType.String);
                table.AddColumn(string.Format(COL_PROTEINNAMES, c), 120, ColumnType.String);
                table.AddColumn(string.Format(COL_CORRELATION, c), 120, ColumnType.Double);
                table.AddColumn(string.Format(COL_SCORE, c), 120, ColumnType.Double);
                table.AddColumn(string.Format(COL_PEP, c), 120, ColumnType.Double);
                table.AddColumn(string.Format(COL_LOCALISATION_SCORE, c), 120, ColumnType.Double);
                table.AddColumn(string.Format(COL_REVERSE, c), 120, ColumnType.Boolean);
                table.AddColumn(string.Format(COL_CONTAMINANT, c), 120, ColumnType.Boolean);
                table.AddColumn(string.Format(COL_MSMS_SCANNUMBERS, c), 120, ColumnType.String);
            }
        }

        /// <summary>
        /// Processes mqParams.FilePaths in order and appends rows to a table whose columns must
        /// already exist. Within a file, the hits are read, updated and written back before they
        /// are turned into rows, so the rows reflect the updated hits.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData combinedData, MaxQuantParams mqParams, ProteinSet proteinSet)
        {
            // Running counter handed to UpdateHits and replaced by its return value, so the value
            // reached after one file is the starting value for the next rather than 0.
            int ipseudo = 0;
            for (int i = 0; i < mqParams.FilePaths.Length; i++)
            {
                // Opens the run for this file path. The layer returned by GetPosLayer supplies the
                // raw file and peak list layers used for the rest of the file.
                Run run = new Run(mqParams.FilePaths[i]);
                RunLayer layer = run.GetPosLayer();
                RawFileLayer rawFileLayer = layer.RawFileLayer;
                PeakListLayer peakListLayer = layer.PeakListLayer;

                // Profile linking runs before the hits file is read, on the same peak list and raw
                // file layers.
                PseudoMs3LabileCrosslinker.LinkProfiles(mqParams, peakListLayer, rawFileLayer);

                // The hits file path comes from the peak list layer. This reader is closed before
                // a writer reopens the same path below.
                System.IO.BinaryReader reader = FileUtils.GetBinaryReader(PseudoMs3LabileCrosslinker.GetPseudoMs3HitsFile(peakListLayer));
                PseudoMs3Hit[] pseudoMs3Hits = PseudoMs3Hit.ReadArray(reader);
                reader.Close();

                // The same array is written back after this call, so any changes UpdateHits makes
                // to the hits are saved to the file.
                ipseudo = PseudoMs3LabileCrosslinker.UpdateHits(ipseudo, pseudoMs3Hits, layer, combinedData, mqParams, proteinSet);

                System.IO.BinaryWriter writer = FileUtils.GetBinaryWriter(PseudoMs3LabileCrosslinker.GetPseudoMs3HitsFile(peakListLayer));
                PseudoMs3Hit.Write(pseudoMs3Hits, writer);
                writer.Close();

                // Two peak lists are used: the full scans supply the precursor clusters and the
                // pseudo-MS3 (AIF) scans supply the peptide clusters. Both are indexed by the
                // isotope indices stored in each hit.
                PeakListFullScan full = new PeakListFullScan(peakListLayer, rawFileLayer);
                PeakListPseudoMs3Full aif = new PeakListPseudoMs3Full(peakListLayer, rawFileLayer);

                for (int j = 0; j < pseudoMs3Hits.Length; j++)
                {
                    PseudoMs3Hit hit = pseudoMs3Hits[j];

                    // FullIsotopeIndex is used without a check, so every hit must point at a
                    // full-scan cluster. The mass is derived from that cluster's monoisotopic m/z
                    // and its charge.
                    IsotopeCluster isotopeFull = full.IsotopeClusters[hit.FullIsotopeIndex];
                    double mzFull = PseudoMs3LabileCrosslinker.MonoIsotopicMz(full, isotopeFull);
                    double massFull = MolUtil.ConvertToMass(mzFull, isotopeFull.Charge);
                    // -1 marks a hit with no AIF cluster. Null is passed on, and FillPrecursor
                    // then writes an AIF intensity of 0 and an efficiency of 100.
                    IsotopeCluster isotopeAif = hit.AifIsotopeIndex == -1 ? null : aif.IsotopeClusters[hit.AifIsotopeIndex];

                    // Each fragment set becomes one row with both peptides filled: A from
                    // fragments[0] and B from fragments[1].
                    foreach (PseudoMs3FragmentSet fragmentSet in hit.fragmentSets)
                    {
                        // Precondition: a set holds exactly two fragments. Any other count, such
                        // as one or three, stops the whole fill with an exception.
                        if (!(fragmentSet.fragments.Length == 2)) { throw new Exception("Two crosslinked peptides do not break up into more than two pieces..."); }

                        DataRow2 row = table.NewRow();

                        // The precursor's reverse and contaminant flags are true when either
                        // peptide has them, e.g. A reverse and B forward gives reverse true.
                        FillPrecursor(mqParams.FilePaths[i], row, hit.LinkIndex, isotopeFull, isotopeAif, mzFull, massFull, fragmentSet.fragments[0].Reverse || fragmentSet.fragments[1].Reverse, fragmentSet.fragments[0].Contaminant || fragmentSet.fragments[1].Contaminant);

                        // Link type stays Unassigned if either peptide has no UniProt id.
                        // Otherwise only the first id of each peptide is compared: equal ids give
                        // IntraProtein and different ids give InterProtein.
                        PseudoMs3LabileCrosslinker.LinkerType linkType = PseudoMs3LabileCrosslinker.LinkerType.Unassigned;
                        if (fragmentSet.fragments[0].UniprotIds.Length > 0 && fragmentSet.fragments[1].UniprotIds.Length > 0)
                        {
                            linkType = fragmentSet.fragments[0].UniprotIds[0].CompareTo(fragmentSet.fragments[1].UniprotIds[0]) == 0 ?
                                PseudoMs3LabileCrosslinker.LinkerType.IntraProtein : PseudoMs3LabileCrosslinker.LinkerType.InterProtein;
                        }
                        row[COL_AB_LINKTYPE] = linkType;
                        row[COL_AB_MODIFICATIONTYPE] = fragmentSet.relationType;
                        row["Valid"] = fragmentSet.valid;

                        FillFragment(row, 'A', fragmentSet.fragments[0], full, aif);
                        FillFragment(row, 'B', fragmentSet.fragments[1], full, aif);

                        table.AddRow(row);
                    }

                    // Each single fragment in hit.fragments gets its own row with only the A
                    // columns filled. The B columns and Valid are not written for these rows.
                    foreach (PseudoMs3Fragment fragment in hit.fragments)
                    {
                        DataRow2 row = table.NewRow();

                        // This passes hit.LinkIndex as the link index, as crosslinked rows do.
                        FillPrecursor(mqParams.FilePaths[i], row, hit.LinkIndex, isotopeFull, isotopeAif, mzFull, massFull, fragment.Reverse, fragment.Contaminant);
                        // These rows are labelled Mono with modification type "None", whereas
                        // crosslinked rows take the set's relationType.
                        row[COL_AB_LINKTYPE] = PseudoMs3LabileCrosslinker.LinkerType.Mono;
                        row[COL_AB_MODIFICATIONTYPE] = "None";

                        FillFragment(row, 'A', fragment, full, aif);

                        table.AddRow(row);
                    }
                }
            }
        }

        /// <summary>
        /// Fills precursor part of row
        /// </summary>
        private static void FillPrecursor(string rawFile, DataRow2 row, int linkIndex, IsotopeCluster isotopeFull, IsotopeCluster isotopeAif, double mzFull, double massFull, bool reverse, bool contaminant)
        {
            row[COL_RAWFILE] = rawFile;
            row[COL_AB_LINKINDEX] = linkIndex;
            row[COL_AB_MZ] = mzFull;
            row[COL_AB_CHARGE] = isotopeFull.Charge;
            row[COL_AB_MASS] = massFull;
            row[COL_AB_RT] = isotopeFull.RetentionTime;
            row[COL_AB_RT_MIN] = isotopeFull.RetentionTimeMin;
            row[COL_AB_RT_MAX] = isotopeFull.RetentionTimeMax;
            row[COL_AB_RT_LENGTH] = isotopeFull.RetentionTimeLength;
            row[COL_AB_INTENSITY_FULL] = isotopeFull.Intensity;
            row[COL_AB_INTENSITY_AIF] = isotopeAif == null ? 0 : isotopeAif.Intensity;
            // Efficiency is the AIF intensity as a percentage of the full-scan intensity, e.g.
            // full 2e6 and AIF 5e5 give 25. With no AIF cluster it is set to 100.
            row[COL_AB_FRAG_EFFICIENCY] = isotopeAif == null ? 100.0 : (100.0 * isotopeAif.Intensity / isotopeFull.Intensity);
            // The precursor score column is always NaN; no score is computed for it here.
            row[COL_AB_SCORE] = double.NaN;
            row[COL_AB_REVERSE] = reverse;
            row[COL_AB_CONTAMINANT] = contaminant;
        }

        /// <summary>
        /// Fills peptide fragment part of row 
        /// </summary>
        private static void FillFragment(DataRow2 row, char peptide, PseudoMs3Fragment fragment, PeakListFullScan peakListFull, PeakListPseudoMs3Full peakListAif)
        {
            IsotopeCluster isotopeAif = peakListAif.IsotopeClusters[fragment.AifIsotopeIndex];
            // The m/z, charge and mass all come from the AIF cluster, so the peptide is described
            // by its pseudo-MS3 measurement rather than by the full scan.
            double mzAif = PseudoMs3LabileCrosslinker.MonoIsotopicMz(peakListAif, isotopeAif);
            double massAif = MolUtil.ConvertToMass(mzAif, isotopeAif.Charge);
            IsotopeCluster isotopeFull = fragment.FullIsotopeIndex == -1 ? null : peakListFull.IsotopeClusters[fragment.FullIsotopeIndex];

            row[string.Format(COL_MZ, peptide)] = mzAif;
            row[string.Format(COL_CHARGE, peptide)] = isotopeAif.Charge;
            row[string.Format(COL_MASS, peptide)] = massAif;
            row[string.Format(COL_MASS_ERROR_PPM, peptide)] = fragment.MassErrorPpm;

            row[string.Format(COL_INTENSITY_AIF, peptide)] = isotopeAif.Intensity;
            row[string.Format(COL_INTENSITY_FULL, peptide)] = isotopeFull == null ? 0 : isotopeFull.Intensity;
            // Here the percentage is full-scan intensity over AIF intensity, e.g. AIF 4e5 and full
            // 1e5 give 25. Without a full-scan cluster the value is 100 and the full intensity is
            // 0.
            row[string.Format(COL_FRAG_EFFICIENCY, peptide)] = isotopeFull == null ? 100.0 : (100.0 * isotopeFull.Intensity / isotopeAif.Intensity);

            row[string.Format(COL_SEQUENCE, peptide)] = fragment.Sequence;
            row[string.Format(COL_MODIFIED_SEQUENCE, peptide)] = fragment.ModifiedSequence;
            row[string.Format(COL_MODIFICATIONS, peptide)] = fragment.Modifications;
            // Length counts the characters of the plain sequence, not the modified one.
            row[string.Format(COL_LENGTH, peptide)] = fragment.Sequence.Length;
            // Counts the entries between ';' separators, e.g. two entries joined by one ';' give
            // 2.
            row[string.Format(COL_NUMBER_MODIFICATIONS, peptide)] = fragment.Modifications.Split(new char[] { ';' }).Length;
            row[string.Format(COL_LINK_MODIFICATIONS, peptide)] = fragment.LinkModifications;
            // List values are joined with ';' into one string, which matches the String type these
            // columns were created with.
            row[string.Format(COL_LINKPOS_PEPTIDE, peptide)] = StringUtils.Concat(";", fragment.LinkPositionsPeptide);
            row[string.Format(COL_LINKPOS_PROTEIN, peptide)] = StringUtils.Concat(";", fragment.LinkPositionsProtein);
            row[string.Format(COL_PROTEINGROUPIDS, peptide)] = StringUtils.Concat(";", fragment.ProteinGroupIds);
            row[string.Format(COL_UNIPROT, peptide)] = StringUtils.Concat(";", fragment.UniprotIds);
            row[string.Format(COL_PROTEINNAMES, peptide)] = StringUtils.Concat(";", fragment.ProteinNames);
            row[string.Format(COL_GENENAMES, peptide)] = StringUtils.Concat(";", fragment.GeneNames);
            row[string.Format(COL_CORRELATION, peptide)] = fragment.CorrelationToParent;
            row[string.Format(COL_SCORE, peptide)] = fragment.Score;
            row[string.Format(COL_PEP, peptide)] = fragment.PosteriorErrorProbability;
            row[string.Format(COL_LOCALISATION_SCORE, peptide)] = fragment.LocalisationScore;
            row[string.Format(COL_REVERSE, peptide)] = fragment.Reverse;
            row[string.Format(COL_CONTAMINANT, peptide)] = fragment.Contaminant;
            // The joined scan numbers are a string, and this column was created as String.
            row[string.Format(COL_MSMS_SCANNUMBERS, peptide)] = StringUtils.Concat(";", fragment.MsmsScanNumbers);
        }
    }
}
