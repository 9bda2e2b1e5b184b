/*
 * Presents the MS/MS identification hits as a virtual table and fills a data table with one row
 * per hit. CreateColumns builds the schema. Several column sets vary with the combined data: one
 * set per enzyme list, per variable modification, per internal modification, and per
 * diagnostic-peak site, plus the optional name and labeling-state columns. Fill writes each cell
 * by a column name rebuilt the same way, so the two methods must stay in step whenever a name
 * changes. For each hit, Fill looks up the parameter group of its raw file and uses that group's
 * modifications and labels. It also derives charge, precursor m/z, isotope index and ppm errors
 * from the peptide mass.
 */
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Evidence;
using MsLib;
using BasicLib.Data;
using BasicLib.Forms;
using BasicLib.Forms.Table;
using BasicLib.Num;
using BasicLib.Util;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Mol;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils.Num;
using Utils.Util;

namespace MaxQuant2.Table
{
    /// <summary>
    /// Corresponds to maxquant msms.txt file
    /// </summary>
    public class MsmsTable : VirtualDataTable
    {
        /// <summary>
        /// Source of every row; the row count is taken from MsmsHitCount once, at construction, and
        /// is not refreshed afterwards.
        /// </summary>
        readonly CombinedData combinedData;

        /// <summary>
        /// Passes the title "MS/MS", an empty second argument and the current hit count to the base
        /// virtual table.
        /// </summary>
        public MsmsTable(CombinedData combinedData)
            : base("MS/MS", "", combinedData.MsmsHitCount)
        {
            this.combinedData = combinedData;
        }

        /// <summary>
        /// Rows are not stored here; each request passes the index straight through to the combined
        /// data, which builds the row values.
        /// </summary>
        public override object[] GetRowData(int row)
        {
            return combinedData.GetMsmsTableRow(row);
        }

        public static void CreateColumns(ITable table, CombinedData combinedData)
        {
            bool hasProteinNames = combinedData.HasProteinNames;
            bool hasGeneNames = combinedData.HasGeneNames;

            // Internal modification names drive the trailing "site IDs" columns; Fill names the
            // same columns from Modification objects, so their string form must equal these
            // strings.
            string[] internalModList = combinedData.GetInternalModifications();
            // Built from the variable modifications of all groups, so the columns cover every
            // group even though Fill fills only the current row's group subset and leaves the rest
            // empty.
            ushort[] types = Modification.FromStringsToInds(combinedData.AllVarMods);

            char[] diagAa;
            // Returns one entry per modification site that has a diagnostic peak, with the amino
            // acid in the parallel diagAa array at the same index.
            ushort[] diagTypes = GetDiagTypes(types, out diagAa);

            ushort[] itypes = Modification.GetInternalModifications(types);

            table.AddColumn("Raw file", 120, ColumnType.Text, "The name of the RAW file the mass spectral data was read from.", Visibility.Default);
            table.AddColumn("Scan type", 80, ColumnType.Text, "The Scan Type can be Ms2 or Msx.", Visibility.Default);
            table.AddColumn("Scan number", 80, ColumnType.IntArray, "The RAW-file derived scan number of the MS/MS spectrum.", Visibility.Default);
            table.AddColumn("Scan index", 80, ColumnType.IntArray, "The consecutive index of the MS/MS spectrum.", Visibility.Default);
            table.AddColumn("Precursor", 80, ColumnType.IntArray, "The index of the precursor taken for the MS/MS spectrum.", Visibility.Default);
            table.AddColumn("Sequence", 200, ColumnType.TextArray, "The identified AA sequence of the peptide.", Visibility.Default);
            table.AddColumn("Length", 80, ColumnType.IntArray, "The length of the sequence stored in the column \"Sequence\".", Visibility.Default);
            // With several enzyme lists, each list gets its own column whose name carries the
            // comma-joined enzymes, e.g. lists ["A"] and ["B","C"] give "Missed cleavages (A)" and
            // "Missed cleavages (B,C)".
            if (combinedData.AllEnzymes.Length > 1)
            {
                foreach (EquatableArray<string> enzyme in combinedData.AllEnzymes)
                {
                    string enzymeStr = StringUtils.Concat(",", enzyme.Array);
                    table.AddColumn("Missed cleavages (" + enzymeStr + ")", 45, ColumnType.IntArray, "Number of missed enzymatic cleavages.", Visibility.Default);
                }
            }
            else
            {
                // A single unsuffixed column is added even when there are no enzyme lists at all;
                // Fill then leaves it empty.
                table.AddColumn("Missed cleavages", 45, ColumnType.IntArray, "Number of missed enzymatic cleavages.", Visibility.Default);
            }
            table.AddColumn("Modifications", 120, ColumnType.TextArray, new ColumnDescription(null, "Post-translational modifications contained within the identified peptide sequence.", "Unmodified – No modification was found."), Visibility.Default);
            table.AddColumn("Modified sequence", 200, ColumnType.TextArray, new ColumnDescription(null, null, "Sequence representation including the post-translational modifications (abbreviation of the modification in brackets before the modified AA). The sequence is always surrounded by underscore characters ('_')."), Visibility.Default);
            // All "Probabilities" columns come before all "Score Diffs" columns because the
            // internal modifications are walked twice rather than once.
            foreach (string s in itypes.Select(t => Tables.ModificationList[t].Title))
            {
                table.AddColumn(s + " Probabilities", 200, ColumnType.TextArray, "Sequence representation of the peptide including PTM positioning probabilities ([0..1], where 1 is best match) for '" + s + "'.", Visibility.Default);
            }
            foreach (string s in itypes.Select(t => Tables.ModificationList[t].Title))
            {
                table.AddColumn(s + " Score Diffs", 200, ColumnType.TextArray, "", Visibility.Default);
            }
            // One count column per variable modification, named by the bare modification title;
            // Fill writes the per-peptide count of that modification here.
            foreach (ushort t in types)
            {
                table.AddColumn(Tables.ModificationList[t].Title, 45, ColumnType.IntArray, "", Visibility.Default);
            }
            table.AddColumn("Proteins", 100, ColumnType.TextArray, "The identifiers of the proteins the identified peptide is associated with.", Visibility.Default);
            // Gene and protein name columns exist only when the combined data carries such names;
            // Fill checks the same flags before writing.
            if (hasGeneNames)
            {
                table.AddColumn("Gene Names", 80, ColumnType.TextArray, "Names of genes the identified peptide is associated with.", Visibility.Default);
            }
            if (hasProteinNames)
            {
                table.AddColumn("Protein Names", 80, ColumnType.TextArray, "Descriptions of the proteins the identified peptide is associated with.", Visibility.Default);
            }
            table.AddColumn("Charge", 70, ColumnType.IntArray, "The charge state of the precursor ion.", Visibility.Default);
            table.AddColumn("Fragmentation", 70, ColumnType.Text, new ColumnDescription(null, "The type of fragmentation used to create the MS/MS spectrum.", "CID – Collision Induced Dissociation.\nHCD – High energy Collision induced Dissociation.\nETD – Electron Transfer Dissociation."), Visibility.Default);
            table.AddColumn("Mass analyzer", 70, ColumnType.Text, new ColumnDescription(null, "The mass analyzer used to record the MS/MS spectrum.", "ITMS – Ion trap.\nFTMS – Fourier transform ICR or orbitrap cell.\nTOF – Time of flight."), Visibility.Default);
            table.AddColumn("Type", 80, ColumnType.Text, new ColumnDescription(null, "The type of precursor ion as identified by MaxQuant.", "ISO – isotopic cluster.\nPEAK – single peak.\nMULTI – labeling cluster."), Visibility.Default);
            table.AddColumn("Scan event number", 80, ColumnType.IntArray, "", Visibility.Default);
            table.AddColumn("Isotope index", 70, ColumnType.IntArray, "", Visibility.Default);
            table.AddColumn("m/z", 70, ColumnType.DoubleArray, "The mass-over-charge of the precursor ion.", Visibility.Default);
            table.AddColumn("Mass", 70, ColumnType.DoubleArray, "The charge corrected mass of the precursor ion.", Visibility.Default);
            table.AddColumn("Mass Error [ppm]", 70, ColumnType.DoubleArray, "Mass error of the recalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence.", Visibility.Default);
            table.AddColumn("Simple Mass Error [ppm]", 70, ColumnType.DoubleArray, "", Visibility.Default);
            table.AddColumn("Retention time", 70, ColumnType.DoubleArray, "The uncalibrated retention time in minutes where the MS/MS spectrum has been acquired.", Visibility.Default);
            table.AddColumn("PEP", 70, ColumnType.FloatArray, "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is better.", Visibility.Default);
            table.AddColumn("Score", 70, ColumnType.DoubleArray, "Andromeda score for the best associated MS/MS spectrum.", Visibility.Default);
            table.AddColumn("Delta score", 70, ColumnType.DoubleArray, "Score difference to the second best identified peptide with a different amino acid sequence.", Visibility.Default);
            table.AddColumn("Score diff", 70, ColumnType.DoubleArray, "Score difference to the second best positioning of modifications identified peptide with the same amino acid sequence.", Visibility.Default);
            table.AddColumn("Localization prob", 70, ColumnType.DoubleArray, "", Visibility.Default);
            table.AddColumn("Combinatorics", 70, ColumnType.IntArray, "Number of possible distributions of the modifications over the peptide sequence.", Visibility.Default);
            // The labeling state column exists only for multiplexed labeling (multiplicity above
            // 1); Fill checks the same condition.
            if (combinedData.MaxMultiplicity > 1)
            {
                table.AddColumn("Labeling State", 70, ColumnType.Text, "Labeling state of the precursor isotope pattern used to identify the peptide.", Visibility.Default);
            }
            table.AddColumn("PIF", 70, ColumnType.DoubleArray, "Short for Parent Ion Fraction; indicates the fraction the target peak makes up of the total intensity in the inclusion window.", Visibility.Default);
            table.AddColumn("Fraction of total spectrum", 70, ColumnType.DoubleArray, "The percentage the parent ion intensity makes up of the total intensity of the whole spectrum.", Visibility.Default);
            table.AddColumn("Base peak fraction", 70, ColumnType.DoubleArray, "The percentage the parent ion intensity in comparison to the highest peak in he MS spectrum.", Visibility.Default);
            table.AddColumn("Precursor Full ScanNumber", 70, ColumnType.IntArray, "The full scannumber where the precursor ion was selected for fragmentation.", Visibility.Default);
            table.AddColumn("Precursor Intensity", 70, ColumnType.DoubleArray, "The intensity of the precursor ion at the scannumber it was selected.", Visibility.Default);
            table.AddColumn("Precursor Apex Fraction", 70, ColumnType.DoubleArray, "The fraction the intensity of the precursor ion makes up of the peak (apex) intensity.", Visibility.Default);
            table.AddColumn("Precursor Apex Offset", 70, ColumnType.IntArray, "How many full scans the precursor ion is offset from the peak (apex) position.", Visibility.Default);
            table.AddColumn("Precursor Apex Offset Time", 70, ColumnType.DoubleArray, "How much time the precursor ion is offset from the peak (apex) position.", Visibility.Default);
            // Names combine title and residue, e.g. a modification titled "X" with a diagnostic
            // site on 'K' yields "Diagnostic peak X K".
            for (int i = 0; i < diagTypes.Length; i++)
            {
                string title = Tables.ModificationList[diagTypes[i]].Title;
                table.AddColumn("Diagnostic peak " + title + " " + diagAa[i], 70, ColumnType.TextArray, "", Visibility.Default);
            }

            table.AddColumn("Matches", 200, ColumnType.TextArray, new ColumnDescription("The species of the peaks in the fragmentation spectrum after TopN filtering."), Visibility.Default);
            table.AddColumn("Intensities", 200, ColumnType.FloatArrayAbs, new ColumnDescription(null, ";", "The intensities of the peaks in the fragmentation spectrum after TopN filtering."), Visibility.Default);
            table.AddColumn("Mass Deviations [Da]", 200, ColumnType.DoubleArrayAbs, new ColumnDescription(null, ";", "The mass deviation of each peak in the fragmentation spectrum in absolute mass units."), Visibility.Default);
            table.AddColumn("Mass Deviations [ppm]", 200, ColumnType.DoubleArrayAbs, new ColumnDescription(null, ";", "The mass deviation of each peak in the fragmentation spectrum in parts per million."), Visibility.Default);
            table.AddColumn("Masses", 200, ColumnType.DoubleArrayAbs, new ColumnDescription(null, ";", "The masses-over-charge of the peaks in the fragmentation spectrum."), Visibility.Default);
            table.AddColumn("Number of Matches", 70, ColumnType.IntArray, "The number of peaks matching to the predicted fragmentation spectrum.", Visibility.Default);
            table.AddColumn("Intensity coverage", 70, ColumnType.DoubleArray, "The fraction of intensity in the MS/MS spectrum that is annotated.", Visibility.Default);
            table.AddColumn("Peak coverage", 70, ColumnType.DoubleArray, "The fraction of peaks in the MS/MS spectrum that are annotated.", Visibility.Default);
            table.AddColumn("Neutral loss level", 70, ColumnType.Text, "How many neutral losses were applied to each fragment in the Andromeda scoring.", Visibility.Default);
            table.AddColumn("Reverse", 50, ColumnType.Text, "When marked with '+', this particular peptide was found to be part of a protein derived from the reversed part of the decoy database. These should be removed for further data analysis.", Visibility.Default);
            table.AddColumn("All scores", 200, ColumnType.TextArray, "", Visibility.Default);
            table.AddColumn("All sequences", 200, ColumnType.TextArray, "", Visibility.Default);
            table.AddColumn("All modified sequences", 200, ColumnType.TextArray, "", Visibility.Default);

            // The identifier columns at the end link each row to the other output tables; "id" is
            // the row index itself.
            table.AddColumn("id", 45, ColumnType.IntArray, "A unique (consecutive) identifier for each row in the msms table, which is used to cross-link the information in this file with the information stored in the other files.", Visibility.Default);
            table.AddColumn("Protein group IDs", 100, ColumnType.TextArray, "The identifier of the protein-group this redundant peptide sequence is associated with, which can be used to look up the extended protein information in the file 'proteinGroups.txt'.\nAs a single peptide can be linked to multiple proteins (e.g. in the case of razor-proteins), multiple id’s can be stored here separated by a semicolon.\nAs a protein can be identified by multiple peptides, the same id can be found in different rows.", Visibility.Default);
            table.AddColumn("Peptide ID", 45, ColumnType.IntArray, "The identifier of the non-redundant peptide sequence.", Visibility.Default);
            table.AddColumn("Mod. peptide ID", 45, ColumnType.IntArray, "Identifier of the associated modification summary stored in the file 'modificationSpecificPeptides.txt'.", Visibility.Default);
            table.AddColumn("Evidence ID", 45, ColumnType.IntArray, "Identifier of the associated evidence stored in the file 'evidence.txt'.", Visibility.Default);
            // One site-ID column per internal modification, named from the same strings Fill must
            // reproduce.
            foreach (string s in internalModList)
            {
                table.AddColumn(s + " site IDs", 45, ColumnType.TextArray, "Identifier of the " + s + " summary stored in the file '" + s + "Sites.txt'.", Visibility.Default);
            }
        }

        /// <summary>
        /// Rebuilds every row from the current hits; CreateColumns must already have added the
        /// matching columns to the table.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData combinedData, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
              // Clearing first keeps repeated fills from appending duplicate rows.
              table.Clear();
            bool hasGeneNames = combinedData.HasGeneNames;
            bool hasProteinNames = combinedData.HasProteinNames;

            // Row index doubles as the "id" value, so ids are consecutive from zero.
            for (int row = 0; row < combinedData.MsmsHitCount; row++)
            {
                DataRow2 dataRow = table.NewRow();

                AbstractEvidence evidence;
                ModificationSpecificPeptide modifiedPeptide;
                IdentifiedPeptide identifiedPeptide;
                // Besides the hit, the lookup hands back its evidence, modification-specific
                // peptide and identified peptide through out parameters; all four are used below.
                MsmsHit msms = combinedData.GetMsmsHitAt(row, out evidence, out modifiedPeptide, out identifiedPeptide);


                // Modification and label settings depend on the parameter group of the hit's raw
                // file, so these values are recomputed for each row rather than once per fill.
                GroupParams groupParams = mqpar.GetGroupParamsForFile(msms.RawFileIndex);
                ushort[] types = Modification.FromStringsToInds(groupParams.variableModifications);

                char[] diagAa;
                ushort[] diagTypes = GetDiagTypes(types, out diagAa);

                ushort[] itypes = Modification.GetInternalModifications(types);

                // One dictionary per label state, indexed in the order of the group's labels; the
                // multiplet index below selects one.
                Dictionary<char, double>[] labelModLowerList = PrecalcLabelMasses(groupParams.labels);

                Modification[] internalMods = groupParams.GetInternalModifications();
                // Ids parallel the internal modifications, so index i refers to the same
                // modification in both arrays.
                ushort[] internalModInds = Tables.ToModificationIds(internalMods);

                int[] proteinGroupIds = identifiedPeptide.ProteinGroupIds;

                dataRow["id"] = row;
                dataRow["Protein group IDs"] = StringUtils.Concat(";", proteinGroupIds);
                dataRow["Peptide ID"] = identifiedPeptide.Id;
                dataRow["Mod. peptide ID"] = evidence.ModifiedPeptideId;
                // The index i is passed together with its modification id to collect that
                // modification's site identifiers, written as a semicolon-joined list.
                for (int i = 0; i < internalMods.Length; i++)
                {
                    dataRow[internalMods[i] + " site IDs"] = StringUtils.Concat(";", modifiedPeptide.GetSiteIds(i, internalModInds[i], combinedData));
                }
                dataRow["Evidence ID"] = msms.EvidenceId;
                dataRow["Raw file"] = mqpar.GetFileName(evidence.RawFileIndex);
                // Writes "Multiplex" or "Single precursor" into the scan type column.
                dataRow["Scan type"] = msms.Multiplex ? "Multiplex" : "Single precursor";
                dataRow["Scan number"] = msms.ScanNumber;
                dataRow["Scan index"] = msms.ScanIndex;
                dataRow["Precursor"] = msms.PrecursorIndex;
                dataRow["Sequence"] = identifiedPeptide.Sequence;
                dataRow["Length"] = identifiedPeptide.Sequence.Length;
                // With several enzyme lists, a negative missed-cleavage count leaves that cell
                // empty; with exactly one list the value is written whatever it is.
                if (combinedData.AllEnzymes.Length > 1)
                {
                    foreach (EquatableArray<string> enzyme in combinedData.AllEnzymes)
                    {
                        string enzymeStr = StringUtils.Concat(",", enzyme.Array);
                        int missedCleavages = identifiedPeptide.GetMissedCleavages(enzyme);
                        if (missedCleavages >= 0)
                        {
                            dataRow["Missed cleavages (" + enzymeStr + ")"] = missedCleavages;
                        }
                    }
                }
                else if (combinedData.AllEnzymes.Length > 0)
                {
                    dataRow["Missed cleavages"] = identifiedPeptide.GetMissedCleavages(combinedData.AllEnzymes[0]);
                }
                dataRow["Modifications"] = modifiedPeptide.Counts.ToString();
                // Uses the hit's own modification placement, not the modification-specific
                // peptide, to build the bracketed sequence.
                dataRow["Modified sequence"] = MsUtil.GetModifiedSequence(identifiedPeptide.Sequence, msms.TrueModifications);
                // Only the current group's variable modifications are written; columns of other
                // groups' modifications stay empty for this row.
                foreach (ushort s in types)
                {
                    dataRow[Tables.ModificationList[s].Title] = modifiedPeptide.Counts.GetModificationCount(s);
                }
                foreach (ushort s in itypes)
                {
                    dataRow[Tables.ModificationList[s].Title + " Probabilities"] = TableUtils.GetProbabilitySequence(identifiedPeptide.Sequence, msms, s);
                    dataRow[Tables.ModificationList[s].Title + " Score Diffs"] = TableUtils.GetScoreDiffSequence(identifiedPeptide.Sequence, msms, s);
                }
                dataRow["Proteins"] = StringUtils.Concat(";", identifiedPeptide.GetProteinIds(combinedData, proteinSet));
                if (hasGeneNames)
                {
                    // Joined names pass through a replacement with StringUtil.invalidR before
                    // storage.
                    dataRow["Gene Names"] = StringUtil.Replace(StringUtils.Concat(";", identifiedPeptide.GetGeneNames(combinedData, proteinSet)), StringUtil.invalidR);
                }
                if (hasProteinNames)
                {
                    dataRow["Protein Names"] = StringUtil.Replace(StringUtils.Concat(";", identifiedPeptide.GetProteinNames(combinedData, proteinSet)), StringUtil.invalidR);
                }
                // A monoisotopic m/z of exactly zero is treated as missing, and the recorded
                // precursor m/z is used instead.
                double mz = msms.MonoisotopicMz;
                if (mz == 0.0)
                {
                    mz = msms.Mz;
                }
                // The peptide mass is shifted by the label masses of the first multiplet state; a
                // negative index means no label state and leaves the mass unlabeled.
                double dmass = modifiedPeptide.Mass;
                int multipletIndex = msms.MultipletIndexArray[0];
                if (multipletIndex >= 0)
                {
                    dmass += CalcLabelDiff(labelModLowerList[multipletIndex], identifiedPeptide.Sequence);
                }
                // Charge is the rounded ratio of neutral mass to m/z, e.g. dmass 2000 and mz
                // 1001.007 give 1.998, which rounds to 2; the proton in m/z keeps the ratio just
                // below the true charge.
                int charge = (int)Math.Round(dmass / mz);

                dataRow["Charge"] = charge;
                dataRow["Fragmentation"] = msms.GetFragmentationType().Name;
                dataRow["Mass analyzer"] = msms.GetMassAnalyzer().Name;

                // The unlabeled theoretical m/z feeds the multiplet mass error; the labeled one is
                // what the "m/z" column shows, e.g. 2000 / 2 + 1.00728 = 1001.00728.
                double mycalcPrecursorMz = modifiedPeptide.Mass / charge + MolUtil.MassProton;
                double myPrecursorMz = dmass / charge + MolUtil.MassProton;

                dataRow["m/z"] = NumUtils.RoundSignificantDigits(myPrecursorMz, 8);
                dataRow["Mass"] = NumUtils.RoundSignificantDigits(dmass, 8);

                // Both lines turn an m/z back into a neutral mass: the first from the recorded
                // m/z, the second from the possibly monoisotopic one used for the simple error.
                double mycalcIsotopeMz = (msms.Mz - MolUtil.MassProton) * charge;
                double myisotopeMz = (mz - MolUtil.MassProton) * charge;

                // mass diff of precursor measured and precursor theoretical,then divided by theoretical
                double massdiff = (myisotopeMz - dmass) / dmass * 1e6;

                // Isotope index counts roughly one-dalton steps between the recorded precursor and
                // the theoretical mass, e.g. Mz 1001.509 at charge 2 gives 2001.003, minus 2000 is
                // 1.003, which rounds to 1.
                int isoIndexCalc = (int)Math.Round(mycalcIsotopeMz - dmass);

                dataRow["Isotope index"] = isoIndexCalc;
                // Example: mz 1001.01 at charge 2 gives 2000.0054, which is 0.0054 / 2000 · 1e6 ≈
                // 2.7 ppm above a mass of 2000.
                dataRow["Simple Mass Error [ppm]"] = NumUtils.RoundSignificantDigits(massdiff, 8);

                // For multiplet evidence, the calibrated mass is converted to m/z at this charge
                // and compared with the unlabeled theoretical m/z; isotope evidence supplies its
                // own ppm error; any other evidence type gets NaN.
                if (evidence is MultipletEvidence)
                {
                    MultipletEvidence multipletEvidence = (MultipletEvidence)evidence;
                    double mz1 = multipletEvidence.CalibratedMass;
                    double myCalibratedPrecursorMz = mz1 / charge + MolUtil.MassProton;
                    dataRow["Mass Error [ppm]"] = NumUtils.RoundSignificantDigits((myCalibratedPrecursorMz - mycalcPrecursorMz) / mycalcPrecursorMz * 1e6, 5);
                }
                else if (evidence is IsotopeEvidence)
                {
                    dataRow["Mass Error [ppm]"] = NumUtils.RoundSignificantDigits(evidence.GetMassErrorPpm(), 5);
                }
                else
                {
                    dataRow["Mass Error [ppm]"] = double.NaN;
                }
                // Retention time is cast to double before rounding to five significant digits.
                dataRow["Retention time"] = NumUtils.RoundSignificantDigits((double)msms.RetentionTime, 5);
                dataRow["Type"] = evidence.Type;
                dataRow["PEP"] = NumUtils.RoundSignificantDigits(msms.Pep, 5);
                TableUtils.SetDouble(dataRow, "Score", msms.Score, 5);
                TableUtils.SetDouble(dataRow, "Delta score", msms.DeltaScore, 5);
                TableUtils.SetDouble(dataRow, "Score diff", msms.ScoreDiff, 5);
                TableUtils.SetDouble(dataRow, "Localization prob", msms.LocalizationProb, 5);
                TableUtils.SetDouble(dataRow, "Combinatorics", msms.Combinatorics, 5);

                // The labeling state is written only when one exists and the column was created,
                // which happens only for multiplicity above 1.
                string multipletStateString = msms.GetMultipletStateString();

                if (multipletStateString != null && combinedData.MaxMultiplicity > 1)
                {
                    dataRow["Labeling State"] = multipletStateString;
                }
                dataRow["PIF"] = msms.IntensityFractionWindow;
                dataRow["Fraction of total spectrum"] = msms.IntensityFractionTotal;
                dataRow["Base peak fraction"] = msms.BasePeakFraction;
                dataRow["Precursor Full ScanNumber"] = msms.PrecursorFullScanNumber;
                dataRow["Precursor Intensity"] = msms.PrecursorIntensity;
                dataRow["Precursor Apex Fraction"] = msms.PrecursorApexFraction;
                dataRow["Precursor Apex Offset"] = msms.PrecursorApexOffset;
                dataRow["Precursor Apex Offset Time"] = msms.PrecursorApexOffsetTime;
                // Only a present diagnostic peak is marked with "+"; an absent one leaves the cell
                // empty.
                for (int i = 0; i < diagTypes.Length; i++)
                {
                    string title = Tables.ModificationList[diagTypes[i]].Title;
                    if (msms.HasDiagnosticPeak(diagTypes[i], diagAa[i]))
                    {
                        dataRow["Diagnostic peak " + title + " " + diagAa[i]] = "+";
                    }
                }
                dataRow["Scan event number"] = msms.ScanEventIndex;
                // One annotation string per matched peak; its count becomes "Number of Matches".
                string[] strings = PeakAnnotation.ToStrings(msms.Annotation);
                dataRow["Matches"] = StringUtils.Concat(";", strings);
                // The clone keeps the one-decimal rounding from altering the hit's stored
                // intensities.
                float[] intensities = (float[])msms.Intensities.Clone();
                for (int i = 0; i < intensities.Length; i++)
                {
                    intensities[i] = (float)NumUtil.RoundDecimals(intensities[i], 1);
                }
                dataRow["Intensities"] = StringUtils.Concat(";", intensities);
                dataRow["Mass Deviations [Da]"] = StringUtils.Concat(";", msms.MassDiffs);
                // MassDiffs and Masses are read in parallel, one entry per annotated peak.
                dataRow["Mass Deviations [ppm]"] = StringUtils.Concat(";", MakePpm(msms.MassDiffs, msms.Masses));
                dataRow["Masses"] = StringUtils.Concat(";", msms.Masses);
                dataRow["Number of Matches"] = strings.Length;
                dataRow["Intensity coverage"] = msms.IntensityCoverage;
                dataRow["Peak coverage"] = msms.PeakCoverage;
                dataRow["Neutral loss level"] = GetNeutralLossLevelString(msms.Nloss);
                if (identifiedPeptide.Reverse)
                {
                    dataRow["Reverse"] = "+";
                }
                dataRow["All scores"] = StringUtils.Concat(";", msms.scoresArray);
                dataRow["All sequences"] = StringUtils.Concat(";", msms.sequencesArray);
                // Each candidate sequence is paired with the modification placement at the same
                // index, so TrueModificationArray must have at least as many entries as
                // sequencesArray.
                string[] modSeqArr = new string[msms.sequencesArray.Length];
                for (int i = 0; i < modSeqArr.Length; i++)
                {
                    modSeqArr[i] = MsUtil.GetModifiedSequence(msms.sequencesArray[i], msms.TrueModificationArray[i]);
                }
                dataRow["All modified sequences"] = StringUtils.Concat(";", modSeqArr);

                table.AddRow(dataRow);
            }
        }

        /// <summary>
        /// Converts per-peak deviations to ppm, e.g. 0.01 Da at 500 gives 0.01 / 500 · 1e6 = 20.
        /// The output length follows massDiffs, and masses must be at least as long. A zero mass
        /// yields an infinite or NaN value by floating-point rules.
        /// </summary>
        private static float[] MakePpm(IList<float> massDiffs, IList<double> masses)
        {
            float[] result = new float[massDiffs.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (float)(massDiffs[i] / masses[i] * 1e6);
            }
            return result;
        }
        /// <summary>
        /// Maps 2 to "Once" and 3 to "Twice"; every other value, including 0, 1 and anything above
        /// 3, reports "None".
        /// </summary>
        private static object GetNeutralLossLevelString(int nloss)
        {
            if (nloss == 2)
            {
                return "Once";
            }
            if (nloss == 3)
            {
                return "Twice";
            }
            return "None";
        }

        /// <summary>
        /// Sums label shifts: the '-' entry is added once, then each residue adds its own shift,
        /// e.g. {'K': 8, 'R': 10} over "PEPKR" gives 18.
        /// </summary>
        private static double CalcLabelDiff(IDictionary<char, double> d, IEnumerable<char> sequence)
        {
            double aLabelDiff = 0;
            if (d.ContainsKey('-'))
            {
                aLabelDiff += d['-'];
            }
            foreach (char a in sequence)
            {
                if (d.ContainsKey(a))
                {
                    aLabelDiff += d[a];
                }
            }
            return aLabelDiff;
        }
        /// <summary>
        /// Builds one residue-to-shift dictionary per label state, in the same order as the labels,
        /// so a multiplet index selects the matching state.
        /// </summary>
        private static Dictionary<char, double>[] PrecalcLabelMasses(IList<string[]> lmods)
        {
            var labelModLowerList = new Dictionary<char, double>[lmods.Count];
            for (int i = 0; i < labelModLowerList.Length; i++)
            {
                labelModLowerList[i] = PrecalcLabelMasses(lmods[i]);
            }
            return labelModLowerList;
        }
        /// <summary>
        /// Each site of each label modification maps its amino acid to the modification's delta
        /// mass; Dictionary.Add throws if two labels in one state share an amino acid.
        /// </summary>
        private static Dictionary<char, double> PrecalcLabelMasses(IEnumerable<string> lmods)
        {
            var d = new Dictionary<char, double>();
            foreach (string s in lmods)
            {
                Modification mod = Tables.Modifications[s];
                foreach (ModificationSite msb in mod.Sites)
                {
                    d.Add(msb.Aa, mod.DeltaMass);
                }
            }
            return d;
        }

        /// <summary>
        /// Flattens modifications into parallel (type, residue) pairs for sites with diagnostic
        /// peaks; a modification with two such sites appears twice, and one with none contributes
        /// nothing.
        /// </summary>
        private static ushort[] GetDiagTypes(IEnumerable<ushort> types, out char[] diagAa)
        {
            var diagTypes = new List<ushort>();
            var diagAas = new List<char>();
            foreach (ushort type in types)
            {
                Modification mod = Tables.ModificationList[type];
                foreach (ModificationSite probSpecificMod in mod.Sites.Where(site => site.HasDiagnosticPeak))
                {
                    diagTypes.Add(type);
                    diagAas.Add(probSpecificMod.Aa);
                }
            }
            diagAa = diagAas.ToArray();
            return diagTypes.ToArray();
        }

    }
}
