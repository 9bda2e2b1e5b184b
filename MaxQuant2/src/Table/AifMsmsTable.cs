/*
 * Defines the columns of a per-evidence fragment-spectrum table and fills one row for each AIF
 * evidence from the combined search results. CreateColumns must run on the target table before
 * Fill. Fill addresses cells by column name, and it builds the dynamic names (site IDs, per-enzyme
 * missed cleavages, per-modification probabilities, score diffs and counts) in the same way. Fill
 * first scans all modified peptides and all AIF evidences to collect modification indices. It then
 * follows each evidence to its modified peptide and on to its peptide to assemble the row.
 * GetRowData instead serves rows lazily by index for the virtual view.
 */
using System.Collections.Generic;
using BasicLib.Data;
using BasicLib.Forms.Table;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Evidence;
using MaxQuant2.Search;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Mol;
using Utils.Num;

namespace MaxQuant2.Table {
    /// <summary>
    /// Virtual table whose row count is combinedData.AifEvidenceCount; each row's values come from
    /// combinedData only when requested.
    /// </summary>
    public class AifMsmsTable : VirtualDataTable {
        private readonly CombinedData combinedData;

        public AifMsmsTable(CombinedData combinedData)
            : base("FRF MS/MS", "", combinedData.AifEvidenceCount) {
            this.combinedData = combinedData;
        }

        public override object[] GetRowData(int row) {
            return combinedData.GetAifMsmsTableRow(row);
        }

        /// <summary>
        /// Declares every column, in display order, that Fill later writes by name; a name built
        /// here that Fill spells differently would leave that column empty or fail on lookup.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedData combinedData) {
            table.Description = "";

            // mods are the internal modification names used for site-ID columns. selMods are the
            // indices of all variable modifications, used for count columns. internalVarModInds is
            // the subset of those that gets probability and score-diff columns.
            string[] mods = combinedData.GetInternalModifications();
            ushort[] selMods = Modification.FromStringsToInds(combinedData.AllVarMods);
            ushort[] internalVarModInds = Modification.GetInternalModifications(selMods);

            // colWidth only sets the display width of the columns added after it; it is reassigned
            // before each group.
            int colWidth = 45;
            table.AddColumn("id", colWidth, ColumnType.Int, new ColumnDescription("A unique (consecutive) identifier for each row in the AIF MS/MS table, which is used to cross-link the " +
                "information in this file with the information stored in the other files."));
            colWidth = 100;
            table.AddColumn("Protein group IDs", colWidth, ColumnType.StringArray, new ColumnDescription(";", "", "The identifier of the protein group this " +
                "redundant peptide sequence is associated with, which can be used to look up the extended protein information in the file 'proteinGroups.txt'.\n" +
                "As a single peptide can be linked to multiple proteins (e.g. in the case of razor-proteins), multiple id's can be stored here separated by a semicolon.\n" +
                "As a protein can be identified by multiple peptides, the same id can be found in different rows."));
            colWidth = 45;
            table.AddColumn("Peptide ID", colWidth, ColumnType.Int, new ColumnDescription("The identifier of the non-redundant peptide sequence."));
            table.AddColumn("Mod. peptide ID", colWidth, ColumnType.Int, new ColumnDescription("Identifier of the associated modification summary stored in the file " +
                "'modificationSpecificPeptides.txt'."));
            table.AddColumn("Evidence ID", colWidth, ColumnType.Int, new ColumnDescription("Identifier for analyzed peptide evidence associated with the protein group referenced against the evidences table."));
            // One site-ID column per internal modification name; Fill builds the same name with "
            // site IDs" appended.
            foreach (string mod in mods) {
                table.AddColumn(mod + " site IDs", colWidth, ColumnType.StringArray, "");
            }
            colWidth = 120;
            table.AddColumn("Raw file", colWidth, ColumnType.String, new ColumnDescription("Name of the RAW file the spectral data was extracted from, which led to the identification " +
                "of this peptide."));
            colWidth = 200;
            table.AddColumn("Sequence", colWidth, ColumnType.StringArray, new ColumnDescription("The identified AA sequence of the peptide."));
            colWidth = 80;
            table.AddColumn("Length", colWidth, ColumnType.Int, new ColumnDescription("The length of the sequence stored in the column \"Sequence\"."));
            // With more than one enzyme group, each group gets its own missed-cleavage column
            // whose header lists its enzyme names joined by commas, e.g. a group {X, Y} gives
            // "Missed Cleavages (X,Y)"; with a single group there is one plain column.
            if (combinedData.AllEnzymes.Length > 1) {
                colWidth = 45;
                EquatableArray<string>[] allEnzymes = combinedData.AllEnzymes;
                foreach (var enzyme in allEnzymes) {
                    string enzymesls = StringUtils.Concat(",", enzyme.Array);
                    table.AddColumn("Missed Cleavages (" + enzymesls + ")", colWidth, ColumnType.Int, new ColumnDescription("Number of missed enzymatic cleavages."));
                }
            } else {
                colWidth = 45;
                table.AddColumn("Missed Cleavages", colWidth, ColumnType.Int, new ColumnDescription("Number of missed enzymatic cleavages."));
            }
            colWidth = 120;
            table.AddColumn("Modifications", colWidth, ColumnType.StringArray, new ColumnDescription("Post-translational modifications contained within the sequence. When no modifications exist, this is set " +
                "to 'unmodified'. Note: This column only set when this MS/MS spectrum has been identified."));
            colWidth = 200;
            table.AddColumn("Modified Sequence", colWidth, ColumnType.StringArray, new ColumnDescription("Sequence representation of the peptide including location(s) of modified AAs.\n" +
                "Note: This column only set when this MS/MS spectrum has been identified."));
            // Probability and score-diff columns are titled from Tables.ModificationList by
            // modification index, matching the titles Fill uses.
            foreach (ushort modIndex in internalVarModInds) {
                table.AddColumn(Tables.ModificationList[modIndex].Title + " Probabilities", colWidth, ColumnType.StringArray, "");
            }
            foreach (ushort modIndex in internalVarModInds) {
                table.AddColumn(Tables.ModificationList[modIndex].Title + " Score Diffs", colWidth, ColumnType.StringArray, "");
            }
            // Count columns carry only the modification title, with no suffix.
            foreach (ushort modIndex in selMods) {
                colWidth = 45;
                table.AddColumn(Tables.ModificationList[modIndex].Title, colWidth, ColumnType.Int, "");
            }
            colWidth = 100;
            table.AddColumn("Proteins", colWidth, ColumnType.StringArray, new ColumnDescription(";", "", "The IPI identifiers of the proteins the identified peptide is associated with."));
            colWidth = 70;
            table.AddColumn("Charge", colWidth, ColumnType.Int, "The charge of the precursor ion.");
            table.AddColumn("m/z", colWidth, ColumnType.Double, "The mass-over-charge of the precursor ion.");
            table.AddColumn("Mass", colWidth, ColumnType.Double, "The charge corrected mass of the precursor ion.");
            table.AddColumn("Retention time", colWidth, ColumnType.Double, new ColumnDescription("The uncalibrated retention time in minutes in the elution profile of the precursor ion."));
            table.AddColumn("B mixture", colWidth, ColumnType.Double, new ColumnDescription("B mixture [%] in the elution profile of the precursor ion."));
            table.AddColumn("Precursor intensity", colWidth, ColumnType.Double, "The intensity of the precursor ion.");
            table.AddColumn("PEP", colWidth, ColumnType.Float, "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.");
            table.AddColumn("Score", colWidth, ColumnType.Double, "Andromeda identification score for the MS/MS spectrum.");
            table.AddColumn("Delta score", colWidth, ColumnType.Double, "Score difference to the second best identified peptide.");
            table.AddColumn("Combinatorics", colWidth, ColumnType.Int, new ColumnDescription("Number of possible distributions of the modifications over the peptide sequence."));
            colWidth = 200;
            table.AddColumn("Matches", colWidth, ColumnType.StringArray, "");
            table.AddColumn("Intensities", colWidth, ColumnType.StringArray, new ColumnDescription("The intensities of the peaks in the fragmentation spectrum after top-N filtering."));
            table.AddColumn("Mass Deviations", colWidth, ColumnType.StringArray, new ColumnDescription("The search engine allowed mass deviations of the peaks in the fragmentation spectrum."));
            table.AddColumn("Masses", colWidth, ColumnType.StringArray, new ColumnDescription("The masses-over-charge of the peaks in the fragmentation spectrum."));
            table.AddColumn("Charges", colWidth, ColumnType.StringArray, "");
            table.AddColumn("Correlations", colWidth, ColumnType.StringArray, "");
            colWidth = 70;
            table.AddColumn("Number of Matches", colWidth, ColumnType.Int, "");
            colWidth = 50;
            table.AddColumn("Reverse", colWidth, ColumnType.String, new ColumnDescription("When marked with '+', this particular peptide was found to be part of a protein derived from the reversed " +
                "part of the decoy database. These should be removed for further data analysis."));
        }

        /// <summary>
        /// Writes one row per AIF evidence; the table must already have the columns from
        /// CreateColumns.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData combinedData, ProteinSet proteinSet, MaxQuantParams mqpar) {
            table.Clear();

            // Collects every modification type occurring in any modified peptide; these indices
            // select the count columns filled per row.
            HashSet<ushort> allModInds = new HashSet<ushort>();
            for (int i = 0; i < combinedData.ModifiedPeptideCount; i++) {
                ModificationSpecificPeptide modifiedPeptide = combinedData.GetModifiedPeptideAt(i);
                allModInds.UnionWith(modifiedPeptide.Counts.ModificationTypes);
            }

            // Only evidences implementing IAifEvidence contribute; the union of their hits' true
            // internal modifications selects the probability and score-diff columns filled per
            // row.
            HashSet<ushort> allVarModInds = new HashSet<ushort>();
            for (int Index = 0; Index < combinedData.EvidenceCount; Index++) {
                AbstractEvidence evidence = combinedData.GetEvidenceAt(Index);

                if (!(evidence is IAifEvidence)) {
                    continue;
                }
                MsmsHitAif sh = ((IAifEvidence) evidence).AifHit;
                ushort[] varInds = sh.GetAllTrueInternalModifications();
                allVarModInds.UnionWith(varInds);
            }

            ushort[] allModIndsArray = ArrayUtils.ToArray(allModInds);
            ushort[] allVarModIndsArray = ArrayUtils.ToArray(allVarModInds);
            string[] internalModNames = combinedData.GetInternalModifications();

            // internalModInds is parallel to internalModNames by position, so index j pairs a
            // site-ID column name with its modification id.
            ushort[] internalModInds = Tables.ToModificationIds(internalModNames);
            for (int i = 0; i < combinedData.AifEvidenceCount; i++) {
                DataRow2 dataRow = table.NewRow();

                // The cast throws InvalidCastException unless each AIF evidence is a
                // MultipletEvidence that also implements IAifEvidence.
                var multiEvidence = (MultipletEvidence) combinedData.GetAifEvidenceAt(i);
                MsmsHitAif sh = ((IAifEvidence) multiEvidence).AifHit;
                // Lookup chain: evidence → ModifiedPeptideId → modified peptide → PeptideId →
                // peptide, whose protein group ids fill the cross-link columns.
                ModificationSpecificPeptide modifiedPeptide = combinedData.GetModifiedPeptideAt(multiEvidence.ModifiedPeptideId);
                IdentifiedPeptide peptide = combinedData.GetPeptideAt(modifiedPeptide.PeptideId);

                int[] ipis = peptide.ProteinGroupIds;

                // id is the row index i, so ids run consecutively from 0 to AifEvidenceCount - 1.
                dataRow["id"] = i;
                dataRow["Protein group IDs"] = StringUtils.Concat(";", ipis);
                dataRow["Peptide ID"] = peptide.Id;
                dataRow["Mod. peptide ID"] = multiEvidence.ModifiedPeptideId;
                dataRow["Evidence ID"] = multiEvidence.Id;
                for (int j = 0; j < internalModNames.Length; j++) {
                    dataRow[internalModNames[j] + " site IDs"] = StringUtils.Concat(";", modifiedPeptide.GetSiteIds(j, internalModInds[j], combinedData));
                }
                dataRow["Evidence ID"] = multiEvidence.Id;
                dataRow["Raw file"] = mqpar.GetFileName(multiEvidence.RawFileIndex);
                dataRow["Sequence"] = peptide.Sequence;
                dataRow["Length"] = peptide.Sequence.Length;
                // Mirrors the branch in CreateColumns. A negative missed-cleavage count for an
                // enzyme group is skipped, leaving that cell as NewRow initialised it.
                if (combinedData.AllEnzymes.Length > 1) {
                    EquatableArray<string>[] allEnzymes = combinedData.AllEnzymes;
                    foreach (var enzyme in allEnzymes) {
                        string enzymesls = StringUtils.Concat(",", enzyme.Array);
                        int missedCleavages = peptide.GetMissedCleavages(enzyme);
                        if (missedCleavages < 0) {
                            continue;
                        } else {
                            dataRow["Missed Cleavages (" + enzymesls + ")"] = missedCleavages;
                        }
                    }
                } else {
                    dataRow["Missed Cleavages"] = peptide.GetMissedCleavages(combinedData.AllEnzymes[0]);
                }
                dataRow["Modifications"] = modifiedPeptide.Counts.ToString();
                // The modified sequence comes from the hit's TrueModifications, while the
                // Modifications column above comes from the modified peptide's counts.
                dataRow["Modified Sequence"] = MsUtil.GetModifiedSequence(peptide.Sequence, sh.TrueModifications);

                // Each collected modification gets its occurrence count in this peptide, including
                // zero.
                foreach (ushort modInd in allModIndsArray) {
                    dataRow[Tables.ModificationList[modInd].Title] = modifiedPeptide.Counts.GetModificationCount(modInd);
                }
                foreach (ushort modInd in allVarModIndsArray) {
                    dataRow[Tables.ModificationList[modInd].Title + " Probabilities"] = TableUtils.GetProbabilitySequence(peptide.Sequence, sh, modInd);
                    dataRow[Tables.ModificationList[modInd].Title + " Score Diffs"] = TableUtils.GetScoreDiffSequence(peptide.Sequence, sh, modInd);
                }

                dataRow["Proteins"] = StringUtils.Concat(";", peptide.GetProteinIds(combinedData, proteinSet));

                int charge = sh.Charge;
                dataRow["Charge"] = charge;
                double mass = modifiedPeptide.Mass;
                dataRow["Mass"] = mass.RoundSignificantDigits(8);
                // Precursor m/z is derived from the neutral mass by dividing by the charge and
                // adding MolUtil.MassProton. For example, mass 1000 and charge 2 give 500 plus
                // MolUtil.MassProton, rounded to 8 significant digits.
                double mz = mass / (double) charge + MolUtil.MassProton;
                dataRow["m/z"] = mz.RoundSignificantDigits(8);
                // Retention time, mixture and intensity are cast to double before rounding to 5
                // significant digits.
                dataRow["Retention time"] = ((double) multiEvidence.RetentionTime).RoundSignificantDigits(5);
                dataRow["B mixture"] = ((double) multiEvidence.MixtureB).RoundSignificantDigits(5);
                dataRow["Precursor intensity"] = ((double) multiEvidence.GetIntensitySum()).RoundSignificantDigits(5);
                dataRow["PEP"] = (sh.Pep).RoundSignificantDigits(5);
                TableUtils.SetDouble(dataRow, "Score", sh.Score, 5);
                TableUtils.SetDouble(dataRow, "Delta score", sh.DeltaScore, 5);
                TableUtils.SetDouble(dataRow, "Combinatorics", sh.Combinatorics, 5);
                // Each annotation becomes one match string; their count also fills "Number of
                // Matches".
                string[] matches = PeakAnnotation.ToStrings(sh.Annotation);
                dataRow["Matches"] = StringUtils.Concat(";", matches);
                // The clone keeps rounding from altering the hit's own array; each intensity is
                // rounded to one decimal, e.g. 1234.56 becomes 1234.6.
                float[] intensities = (float[]) sh.Intensities.Clone();
                for (int j = 0; j < intensities.Length; j++) {
                    intensities[j] = (float) NumUtil.RoundDecimals(intensities[j], 1);
                }
                dataRow["Intensities"] = StringUtils.Concat(";", intensities);
                dataRow["Mass Deviations"] = StringUtils.Concat(";", sh.MassDiffs);
                dataRow["Masses"] = StringUtils.Concat(";", sh.Masses);
                dataRow["Correlations"] = StringUtils.Concat(";", sh.Correlations);
                dataRow["Number of Matches"] = matches.Length;
                // Only peptides flagged Reverse get "+"; all others keep the cell value NewRow
                // set.
                if (peptide.Reverse) {
                    dataRow["Reverse"] = "+";
                }

                table.AddRow(dataRow);
            }
        }
    }
}
