/*
 * Writes the result tables for a finished run as tab-separated text files, each with a binary
 * companion, and splits the work into numbered tasks so separate processes or threads can each
 * write one part. WriteTablesMain is the entry point for one task: it may copy the protein data
 * into a temp folder, then either writes that task's tables through WriteTables or hands a block
 * of consecutive task indices to WriteTable2. WriteTablesImpl maps indices 0 to 17 to fixed tables
 * and every higher index to one raw file's piece of four large tables. FinishTables later joins
 * those pieces into single files and shifts their stored offsets. Each writer records the row
 * positions reported by its DataTableWriterSerializer in CombinedData. PrepareTables must run
 * before the tasks, FinishTables after all of them, and the remaining helpers build the PDF column
 * documentation, annotated sequence strings and per-experiment multiplicity queries.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using BasicLib.Forms.Table;
using BasicLib.Num;
using BasicLib.Util;
using Utils.Num;
using Utils.Util;
using iTextSharp.text;
using iTextSharp.text.pdf;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Search;
using MaxQuant2.Work;
using MsLib.Data;
using MsLib.Mol;

namespace MaxQuant2.Table
{
    /// <summary>
    /// A static holder with only constant fields and no mutable state. Every writer re-reads the
    /// parameter file and opens CombinedData itself, so no method relies on state left by an
    /// earlier call.
    /// </summary>
    public static class TableUtils
    {
        /// <summary>
        /// Tag passed to Logger.Debug, so every start and finish message from these writers carries
        /// the same source name.
        /// </summary>
        private const string classname = "TableUtils";

        // constants needed in several tables
        public const int ratioSigDigits = 5;
        public const int maxCellEntryLen = 255;
        public const int idColumnWidth = 45;

        // column names needed in more than 1 column creation function
        public const string retentionTime = "Retention time";
        /// <summary>
        /// Column header strings shared between table builders. Changing one renames the column in
        /// every table that uses the constant, and therefore in the written text headers too.
        /// </summary>
        public const string proteinGroupIds = "Protein group IDs";
        public const string modPeptideIds = "Mod. peptide IDs";
        public const string modPeptideId = "Mod. peptide ID";
        /// <summary>
        /// Starts with a space, so it reads correctly only when appended directly after a preceding
        /// word.
        /// </summary>
        public const string siteIds = " site IDs";
        public const string msmsIds = "MS/MS IDs";
        public const string rawFile = "Raw file";
        public const string ratioHl = "Ratio H/L";
        public const string ratioMl = "Ratio M/L";
        public const string ratioHm = "Ratio H/M";
        public const string ratioHlNormalized = "Ratio H/L normalized";
        public const string ratioMlNormalized = "Ratio M/L normalized";
        public const string ratioHmNormalized = "Ratio H/M normalized";
        public const string ratioHlShift = "Ratio H/L shift";
        public const string ratioMlShift = "Ratio M/L shift";
        public const string ratioHmShift = "Ratio H/M shift";
        public const string ratioHlVariability = "Ratio H/L variability [%]";
        public const string ratioMlVariability = "Ratio M/L variability [%]";
        public const string ratioHmVariability = "Ratio H/M variability [%]";
        public const string ratioHlSequenceCorrelation = "Ratio H/L sequence correlation";
        public const string ratioMlSequenceCorrelation = "Ratio M/L sequence correlation";
        public const string ratioHmSequenceCorrelation = "Ratio H/M sequence correlation";
        public const string ratioHlSliceCorrelation = "Ratio H/L slice correlation";
        public const string ratioMlSliceCorrelation = "Ratio M/L slice correlation";
        public const string ratioHmSliceCorrelation = "Ratio H/M slice correlation";
        public const string ratioHlUnmodPep = "Ratio H/L unmod. pep.";
        public const string ratioMlUnmodPep = "Ratio M/L unmod. pep.";
        public const string ratioHmUnmodPep = "Ratio H/M unmod. pep.";
        public const string ratioHlCount = "Ratio H/L count";
        public const string ratioMlCount = "Ratio M/L count";
        public const string ratioHmCount = "Ratio H/M count";
        public const string ratioHlType = "Ratio H/L type";
        public const string ratioMlType = "Ratio M/L type";
        public const string ratioHmType = "Ratio H/M type";
        public const string ratioHlLocalized = "Ratio H/L localized";
        public const string ratioMlLocalized = "Ratio M/L localized";
        public const string ratioHmLocalized = "Ratio H/M localized";
        public const string ratioHlNmods = "Ratio H/L nmods";
        public const string ratioMlNmods = "Ratio M/L nmods";
        public const string ratioHmNmods = "Ratio H/M nmods";
        public const string ratioHlOutliers = "Ratio H/L outliers";
        public const string ratioMlOutliers = "Ratio M/L outliers";
        public const string ratioHmOutliers = "Ratio H/M outliers";
        public const string occupancyL = "Occupancy L";
        public const string occupancyM = "Occupancy M";
        public const string occupancyH = "Occupancy H";

        // column description
        public const string descIntensity = "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.";
        public const string descIntensities = "The separate intensities of the peaks making up the isotope cluster of the label partner.";
        public const string descIntensityL = "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the light label partner.";
        public const string descIntensityM = "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the medium label partner.";
        public const string descIntensityH = "Summed up eXtracted Ion Current (XIC) of the isotopic cluster linked to the heavy label partner.";
        public const string descRatioHl = "The ratio between two heavy and light label partners.";
        public const string descRatioHlNormalized = "Normalized ratio between two heavy and light label partners. The median of the total ratio population was shifted to 1.";
        public const string descRatioMl = "The ratio between two medium and light label partners.";
        public const string descRatioMlNormalized = "Normalized ratio between two medium and light label partners. The median of the total ratio population was shifted to 1.";
        public const string descRatioHm = "The ratio between two heavy and medium label partners.";
        public const string descRatioHmNormalized = "Normalized ratio between two heavy and medium label partners. The median of the total ratio population was shifted to 1.";
        public const string descRatioSliceCorrelation = "";
        public const string descRatioSequenceCorrelation = "";
        public const string descRatioCount = "Number of redundant peptides used for quantitation.";
        public const string descRatioVariability = "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the naturally logarithmized ratios times 100.";
        public const string descPep = "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.";

        // entry point for table writing
        public static void WriteTablesMain(string combinedFolder, string mqparFile, int index, string infoFolder, int ntables, bool runOnCluster, int ncores)
        {
            // Seeding with the task index gives each task its own repeatable delay of 0 to 299 ms.
            // Tasks launched together therefore do not all read the parameter file and touch the
            // temp folder at the same moment.
            Random rand = new Random(index);
            Thread.Sleep(rand.Next(300));
            // Parsed here only to find the temp folder. WriteTables and the individual writers
            // each read the file again on their own.
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string fastTemp = mqpar.GetMainTempFolder();
            // Staging happens only when a temp folder is configured and the run is on a cluster.
            // This is the same condition every writer uses to choose between new
            // ProteinSet(fastTemp + "\\ps") and mqpar.GetProteinSet().
            if ((fastTemp != null) && runOnCluster)
            {
                if (!Directory.Exists(fastTemp))
                    Directory.CreateDirectory(fastTemp);
                // copy auxiliary files
                string auxSrc = combinedFolder + "\\ps";
                // Directory.CreateDirectory does nothing when the folder already exists, so
                // several tasks that share one temp folder can all run this line.
                string auxTrg = fastTemp + "\\ps";
                Directory.CreateDirectory(auxTrg);
                // Copies every file of the combined "ps" folder except those ending in ".lock";
                // subfolders are not copied.
                foreach (string file in Directory.GetFiles(auxSrc).Where(file => !file.EndsWith(".lock")))
                    FileUtils.Copy(file, auxTrg);
            }
            // With fewer than two cores, the tables for this single index are written
            // synchronously. Otherwise a block of up to ncores consecutive task indices, starting
            // at index, is passed to WriteTable2.
            if (ncores < 2)
                WriteTables(combinedFolder, mqparFile, index, runOnCluster);
            else {
                int nnn = ncores;
                // Clips the block at the end of the task range. Example: with ntables 26, index 24
                // and ncores 4, nnn becomes 2, covering tasks 24 and 25.
                if (index + nnn > ntables)
                    nnn = ntables - index;
                WriteTable2 thread = new WriteTable2(mqparFile, index, nnn, infoFolder, combinedFolder, runOnCluster);
                thread.Start();
            }
            // Uses the same condition as the staging above. The temp "ps" copy is removed after
            // the writing call returns, so any writer that loads its ProteinSet from it must have
            // done so by then.
            if ((fastTemp != null) && runOnCluster) {
                // delete temp because of space limit
                FileUtils.Rmdir(fastTemp + "\\ps");
            }
        }

        /// <summary>
        /// Writes the tables for one task index. Without a temp folder, text files go straight to
        /// combinedFolder\txt and binary files to combinedFolder. With one, both are first written
        /// into per-task staging folders under the temp folder and then moved into those same final
        /// places, replacing files of the same name.
        /// </summary>
        public static void WriteTables(string combinedFolder, string mqparFile, int taskIndex, bool runOnCluster)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string targetFolder = Path.Combine(combinedFolder, "txt");
            string serTarget = combinedFolder;
            // Unlike the ProteinSet choice in the writers, staging here depends only on whether a
            // temp folder is set, not on runOnCluster.
            string fastTemp = mqpar.GetMainTempFolder();
            if (fastTemp != null) {
                // Folder names carry taskIndex, so concurrent tasks using one temp folder never
                // write into the same staging directory. Example: task 5 uses ser5 and txt5.
                string serSource = fastTemp + "\\ser" + taskIndex;
                string tsvSource = fastTemp + "\\txt" + taskIndex;
                Directory.CreateDirectory(serSource);
                // Polls every 50 ms until the new directory is visible, before any writer opens
                // files in it.
                while (!Directory.Exists(serSource))
                    Thread.Sleep(50); // for file system delays
                Directory.CreateDirectory(tsvSource);
                while (!Directory.Exists(tsvSource))
                    Thread.Sleep(50); // for file system delays
                // Text output goes to the txt staging folder and binary output to the ser staging
                // folder; the moves below sort them back out.
                WriteTablesImpl(combinedFolder, tsvSource, serSource, mqparFile, taskIndex, runOnCluster);
                // The listing is taken after WriteTablesImpl returns, so it includes everything
                // the task wrote into txt<index>. Only files are moved, not subfolders.
                string[] allFiles = Directory.GetFiles(tsvSource);
                for (int i = 0; i < allFiles.Length; ++i) {
                    string f = allFiles[i];
                    string t1 = targetFolder + "\\" + Path.GetFileName(f);
                    // An existing target is deleted and then polled until it is gone, because
                    // File.Move throws when the destination file already exists.
                    if (File.Exists(t1))
                        File.Delete(t1); // because I do not lock
                    while (File.Exists(t1))
                        Thread.Sleep(50); // wait until it is deleted, so far it does not seem to matter
                    File.Move(f, t1);
                }
                // The same move for binary files, but into serTarget, which is combinedFolder
                // itself rather than its txt subfolder.
                allFiles = Directory.GetFiles(serSource);
                for (int i = 0; i < allFiles.Length; ++i) {
                    string f = allFiles[i];
                    string t2 = serTarget + "\\" + Path.GetFileName(f);
                    if (File.Exists(t2))
                        File.Delete(t2); // because I do not lock
                    while (File.Exists(t2))
                        Thread.Sleep(50); // wait until it is deleted, so far it does not seem to matter
                    File.Move(f, t2);
                }
                // Both staging folders must be empty before Directory.Delete, which fails on a
                // non-empty directory when called without the recursive flag. These loops wait
                // until the moves show up in the listing.
                while (Directory.GetFiles(serSource).Length > 0)
                    Thread.Sleep(50);
                while (Directory.GetFiles(tsvSource).Length > 0)
                    Thread.Sleep(50);
                Directory.Delete(serSource);
                Directory.Delete(tsvSource);
            } else
                WriteTablesImpl(combinedFolder, targetFolder, serTarget, mqparFile, taskIndex, runOnCluster);
        }

        // ntables = 18 + 4 * filecount
        private static void WriteTablesImpl(string combinedFolder, string txtFolder, string serFolder, string mqparFile, int taskIndex, bool runOnCluster)
        {
            // Task numbering: 0 to 13 and 17 write fixed tables, 14 to 16 write nothing, and every
            // index from 18 up is a per-file piece. Example: two raw files give 18 + 4 * 2 = 26
            // tasks, and indices 18 to 25 reach WriteRemainingTables as 0 to 7.
            switch (taskIndex)
            {
                case 0:
                    WriteTablesProteinGroups(mqparFile, combinedFolder, txtFolder, serFolder, runOnCluster);
                    break;
                case 1:
                    WriteTablesSites(mqparFile, combinedFolder, txtFolder, serFolder, runOnCluster);
                    break;
                case 2:
                    WriteTablesSummary(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 3:
                    WriteTablesParameters(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 4:
                    WriteTablesPeptides(mqparFile, combinedFolder, txtFolder, serFolder, runOnCluster);
                    break;
                case 5:
                    WriteTablesModSpecPeptides(mqparFile, combinedFolder, txtFolder, serFolder, runOnCluster);
                    break;
                case 6:
                    WriteTablesEvidence(mqparFile, combinedFolder, txtFolder, serFolder, runOnCluster);
                    break;
                case 7:
                    WriteTablesMsms(mqparFile, combinedFolder, txtFolder, serFolder, runOnCluster);
                    break;
                case 8:
                    WriteTablesMatchedFeatures(mqparFile, combinedFolder, txtFolder, serFolder, runOnCluster);
                    break;
                case 9:
                    WriteTablesAifMsms(mqparFile, combinedFolder, txtFolder, serFolder, runOnCluster);
                    break;
                case 10:
                    WriteTablesSimPeptides(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 11:
                    WriteTablesSimScans(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 12:
                    WriteDocumentation(mqparFile, combinedFolder, txtFolder);
                    break;
                case 13:
                    WriteTablesMsms3D(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                // These indices do no work but still occupy fixed slots, which keeps per-file work
                // starting at 18.
                case 14:
                    break;
                case 15:
                    break;
                case 16:
                    break;
                case 17:
                    WriteTablesLabileCrosslinkers(mqparFile, combinedFolder, txtFolder, serFolder, runOnCluster);
                    break;
                default:
                    // Subtracting 18 turns the task index into a zero-based piece number, which
                    // WriteRemainingTables splits into a table group and a raw file.
                    WriteRemainingTables(taskIndex - 18, mqparFile, combinedFolder, txtFolder, serFolder, runOnCluster);
                    break;
            }
        }

        /// <summary>
        /// Writes proteinGroups.txt and proteinGroups.ser. Columns are created before Fill, and
        /// positions are read only after Close, then kept on combData and persisted. Most
        /// single-table writers below follow the same order.
        /// </summary>
        internal static void WriteTablesProteinGroups(string mqparFile, string combinedFolder, string txtFolder, string serFolder, bool runOnCluster)
        {
            Logger.Debug(classname, "Start: WriteTablesProteinGroups");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string fastTemp = mqpar.GetMainTempFolder();
            // With a temp folder set and a cluster run, proteins are loaded from the "ps" copy
            // that WriteTablesMain staged there; otherwise they come from the parameters.
            ProteinSet proteins = ((fastTemp != null) && runOnCluster) ? new ProteinSet(fastTemp + "\\ps") : mqpar.GetProteinSet();
            CombinedData combData = new CombinedData(combinedFolder);
            string nameTxt = txtFolder + "\\proteinGroups.txt";
            string nameSer = serFolder + "\\proteinGroups.ser";
            DataTableWriterSerializer table = new DataTableWriterSerializer(nameTxt, nameSer, mqpar.verboseColumnHeaders);
            ProteinGroupTable.CreateColumns(table, combData, mqpar);
            ProteinGroupTable.Fill(table, combData, proteins, mqpar);
            table.Close();
            combData.ProteinTableFilePos = table.GetFilePos();
            // Runs after the table file has been closed, so the stored positions refer to a
            // complete file.
            combData.WriteProteinTableFilePos();
            Logger.Debug(classname, "Finished: WriteTablesProteinGroups");
        }

        /// <summary>
        /// Writes one Sites table pair per modification, in the order GetInternalModifications
        /// returns them. WriteSiteTableFilePos is called once after the loop even if the list is
        /// empty.
        /// </summary>
        internal static void WriteTablesSites(string mqparFile, string combinedFolder, string txtFolder, string serFolder, bool runOnCluster)
        {
            Logger.Debug(classname, "Start: WriteTablesSites");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string fastTemp = mqpar.GetMainTempFolder();
            ProteinSet proteins = ((fastTemp != null) && runOnCluster) ? new ProteinSet(fastTemp + "\\ps") : mqpar.GetProteinSet();
            CombinedData combData = new CombinedData(combinedFolder);
            string[] mods = combData.GetInternalModifications();
            for (int i = 0; i < mods.Length; ++i) {
                // The modification name goes through ReplaceCharactersForFilename before "Sites"
                // is appended; WriteDocumentation names its PDF sections the same way.
                string namet = txtFolder + "\\" + StringUtil.ReplaceCharactersForFilename(mods[i]) + "Sites.txt";
                string names = serFolder + "\\" + StringUtil.ReplaceCharactersForFilename(mods[i]) + "Sites.ser";
                DataTableWriterSerializer table = new DataTableWriterSerializer(namet, names, mqpar.verboseColumnHeaders);
                // IsLfqOccModification is queried separately for CreateColumns and for Fill, and
                // both calls receive the same flag for this modification.
                SiteTable.CreateColumns(table, combData, mods[i], mqpar, mqpar.IsLfqOccModification(mods[i]));
                SiteTable.Fill(table, combData, mods[i], i, proteins, mqpar, mqpar.IsLfqOccModification(mods[i]));
                table.Close();
                // Passes the loop index and the total count, so CombinedData can place this
                // table's positions among all the site tables; all of them are written together
                // after the loop.
                combData.SetSiteTableFilePos(table.GetFilePos(), i, mods.Length);
            }
            combData.WriteSiteTableFilePos();
            Logger.Debug(classname, "Finished: WriteTablesSites");
        }

        /// <summary>
        /// Summary writer. It needs no ProteinSet, and its Fill also receives the combined folder
        /// path.
        /// </summary>
        internal static void WriteTablesSummary(string mqparFile, string combinedFolder, string txtFolder, string serFolder)
        {
            Logger.Debug(classname, "Start: WriteTablesSummary");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            CombinedData combData = new CombinedData(combinedFolder);
            string nameTxt = txtFolder + "\\summary.txt";
            string nameSer = serFolder + "\\summary.ser";
            DataTableWriterSerializer table = new DataTableWriterSerializer(nameTxt, nameSer, mqpar.verboseColumnHeaders);
            SummaryTable.CreateColumns(table, combData, mqpar);
            SummaryTable.Fill(table, combData, mqpar, combinedFolder);
            table.Close();
            combData.SummaryTableFilePos = table.GetFilePos();
            combData.WriteSummaryTableFilePos();
            Logger.Debug(classname, "Finished: WriteTablesSummary");
        }

        /// <summary>
        /// Parameter table: its columns are created without any input, and Fill gets the
        /// modification list from CombinedData together with the parameters.
        /// </summary>
        internal static void WriteTablesParameters(string mqparFile, string combinedFolder, string txtFolder, string serFolder)
        {
            Logger.Debug(classname, "Start: WriteTablesParameters");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            CombinedData combData = new CombinedData(combinedFolder);
            string nameTxt = txtFolder + "\\parameters.txt";
            string nameSer = serFolder + "\\parameters.ser";
            DataTableWriterSerializer table = new DataTableWriterSerializer(nameTxt, nameSer, mqpar.verboseColumnHeaders);
            ParameterTable.CreateColumns(table);
            ParameterTable.Fill(table, combData.GetInternalModifications(), mqpar);
            table.Close();
            combData.ParametersTableFilePos = table.GetFilePos();
            combData.WriteParametersTableFilePos();
            Logger.Debug(classname, "Finished: WriteTablesParameters");
        }
        

        /// <summary>
        /// Same sequence as the protein group writer, for peptides.txt and its binary file, with
        /// positions kept through PeptideTableFilePos.
        /// </summary>
        internal static void WriteTablesPeptides(string mqparFile, string combinedFolder, string txtFolder, string serFolder, bool runOnCluster)
        {
            Logger.Debug(classname, "Start: WriteTablesPeptides");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string fastTemp = mqpar.GetMainTempFolder();
            ProteinSet proteins = ((fastTemp != null) && runOnCluster) ? new ProteinSet(fastTemp + "\\ps") : mqpar.GetProteinSet();
            CombinedData combData = new CombinedData(combinedFolder);
            string nameTxt = txtFolder + "\\peptides.txt";
            string nameSer = serFolder + "\\peptides.ser";
            DataTableWriterSerializer table = new DataTableWriterSerializer(nameTxt, nameSer, mqpar.verboseColumnHeaders);
            PeptideTable.CreateColumns(table, combData, mqpar);
            PeptideTable.Fill(table, combData, proteins, mqpar);
            table.Close();
            combData.PeptideTableFilePos = table.GetFilePos();
            combData.WritePeptideTableFilePos();
            Logger.Debug(classname, "Finished: WriteTablesPeptides");
        }

        /// <summary>
        /// Same sequence for modificationSpecificPeptides, with positions stored through
        /// ModifiedPeptideTableFilePos.
        /// </summary>
        internal static void WriteTablesModSpecPeptides(string mqparFile, string combinedFolder, string txtFolder, string serFolder, bool runOnCluster)
        {
            Logger.Debug(classname, "Start: WriteTablesModSpecPeptides");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string fastTemp = mqpar.GetMainTempFolder();
            ProteinSet proteins = ((fastTemp != null) && runOnCluster) ? new ProteinSet(fastTemp + "\\ps") : mqpar.GetProteinSet();
            CombinedData combData = new CombinedData(combinedFolder);
            string nameTxt = txtFolder + "\\modificationSpecificPeptides.txt";
            string nameSer = serFolder + "\\modificationSpecificPeptides.ser";
            DataTableWriterSerializer table = new DataTableWriterSerializer(nameTxt, nameSer, mqpar.verboseColumnHeaders);
            ModificationSpecificPeptideTable.CreateColumns(table, combData, mqpar);
            ModificationSpecificPeptideTable.Fill(table, combData, proteins, mqpar);
            table.Close();
            combData.ModifiedPeptideTableFilePos = table.GetFilePos();
            combData.WriteModifiedPeptideTableFilePos();
            Logger.Debug(classname, "Finished: WriteTablesModSpecPeptides");
        }

        /// <summary>
        /// Same sequence for evidence.txt and evidence.ser, with positions stored through
        /// EvidenceTableFilePos.
        /// </summary>
        internal static void WriteTablesEvidence(string mqparFile, string combinedFolder, string txtFolder, string serFolder, bool runOnCluster)
        {
            Logger.Debug(classname, "Start: WriteTablesEvidence");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            CombinedData combData = new CombinedData(combinedFolder);
            string fastTemp = mqpar.GetMainTempFolder();
            ProteinSet proteins = ((fastTemp != null) && runOnCluster) ? new ProteinSet(fastTemp + "\\ps") : mqpar.GetProteinSet();
            string nameTxt = txtFolder + "\\evidence.txt";
            string nameSer = serFolder + "\\evidence.ser";
            DataTableWriterSerializer table = new DataTableWriterSerializer(nameTxt, nameSer, mqpar.verboseColumnHeaders);
            EvidenceTable.CreateColumns(table, combData, mqpar);
            EvidenceTable.Fill(table, combData, proteins, mqpar);
            table.Close();
            combData.EvidenceTableFilePos = table.GetFilePos();
            combData.WriteEvidenceTableFilePos();
            Logger.Debug(classname, "Finished: WriteTablesEvidence");
        }

        /// <summary>
        /// MS/MS writer. Its CreateColumns takes only the table and CombinedData, while Fill also
        /// receives the proteins and the parameters.
        /// </summary>
        internal static void WriteTablesMsms(string mqparFile, string combinedFolder, string txtFolder, string serFolder, bool runOnCluster)
        {
            Logger.Debug(classname, "Start: WriteTablesMsms");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string fastTemp = mqpar.GetMainTempFolder();
            ProteinSet proteins = ((fastTemp != null) && runOnCluster) ? new ProteinSet(fastTemp + "\\ps") : mqpar.GetProteinSet();
            CombinedData combData = new CombinedData(combinedFolder);
            string nameTxt = txtFolder + "\\msms.txt";
            string nameSer = serFolder + "\\msms.ser";
            DataTableWriterSerializer table = new DataTableWriterSerializer(nameTxt, nameSer, mqpar.verboseColumnHeaders);
            // Column creation gets no parameters object here, unlike the peptide and evidence
            // tables.
            MsmsTable.CreateColumns(table, combData);
            MsmsTable.Fill(table, combData, proteins, mqpar);
            table.Close();
            combData.MsmsTableFilePos = table.GetFilePos();
            combData.WriteMsmsTableFilePos();
            Logger.Debug(classname, "Finished: WriteTablesMsms");
        }
        
        /// <summary>
        /// Same sequence for matchedFeatures, including the temp-folder choice of ProteinSet.
        /// </summary>
        internal static void WriteTablesMatchedFeatures(string mqparFile, string combinedFolder, string txtFolder, string serFolder, bool runOnCluster)
        {
            Logger.Debug(classname, "Start: WriteTablesMatchedFeatures");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string fastTemp = mqpar.GetMainTempFolder();
            ProteinSet proteins = ((fastTemp != null) && runOnCluster) ? new ProteinSet(fastTemp + "\\ps") : mqpar.GetProteinSet();
            CombinedData combData = new CombinedData(combinedFolder);
            string nameTxt = txtFolder + "\\matchedFeatures.txt";
            string nameSer = serFolder + "\\matchedFeatures.ser";
            DataTableWriterSerializer table = new DataTableWriterSerializer(nameTxt, nameSer, mqpar.verboseColumnHeaders);
            MatchedFeatureTable.CreateColumns(table, combData, mqpar);
            MatchedFeatureTable.Fill(table, combData, proteins, mqpar);
            table.Close();
            combData.MatchedFeaturesTableFilePos = table.GetFilePos();
            combData.WriteMatchedFeaturesTableFilePos();
            Logger.Debug(classname, "Finished: WriteTablesMatchedFeatures");
        }

        /// <summary>
        /// AIF MS/MS writer, built like the MS/MS writer above, with positions kept through
        /// AifMsmsTableFilePos.
        /// </summary>
        internal static void WriteTablesAifMsms(string mqparFile, string combinedFolder, string txtFolder, string serFolder, bool runOnCluster)
        {
            Logger.Debug(classname, "Start: WriteTablesAifMsms");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string fastTemp = mqpar.GetMainTempFolder();
            ProteinSet proteins = ((fastTemp != null) && runOnCluster) ? new ProteinSet(fastTemp + "\\ps") : mqpar.GetProteinSet();
            CombinedData combData = new CombinedData(combinedFolder);
            string nameTxt = txtFolder + "\\aifMsms.txt";
            string nameSer = serFolder + "\\aifMsms.ser";
            DataTableWriterSerializer table = new DataTableWriterSerializer(nameTxt, nameSer, mqpar.verboseColumnHeaders);
            AifMsmsTable.CreateColumns(table, combData);
            AifMsmsTable.Fill(table, combData, proteins, mqpar);
            table.Close();
            combData.AifMsmsTableFilePos = table.GetFilePos();
            combData.WriteAifMsmsTableFilePos();
            Logger.Debug(classname, "Finished: WriteTablesAifMsms");
        }

        /// <summary>
        /// SIM peptides writer. It needs no ProteinSet and no cluster flag.
        /// </summary>
        internal static void WriteTablesSimPeptides(string mqparFile, string combinedFolder, string txtFolder, string serFolder)
        {
            Logger.Debug(classname, "Start: WriteTablesSimPeptides");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            CombinedData combData = new CombinedData(combinedFolder);
            string nameTxt = txtFolder + "\\simPeptides.txt";
            string nameSer = serFolder + "\\simPeptides.ser";
            DataTableWriterSerializer table = new DataTableWriterSerializer(nameTxt, nameSer, mqpar.verboseColumnHeaders);
            SimPeptidesTable.CreateColumns(table, combData);
            SimPeptidesTable.Fill(table, combData, mqpar);
            table.Close();
            combData.SimPeptidesTableFilePos = table.GetFilePos();
            combData.WriteSimPeptidesTableFilePos();
            Logger.Debug(classname, "Finished: WriteTablesSimPeptides");
        }

        /// <summary>
        /// SIM scans writer. CombinedData is used only for column creation and for storing
        /// positions.
        /// </summary>
        internal static void WriteTablesSimScans(string mqparFile, string combinedFolder, string txtFolder, string serFolder)
        {
            Logger.Debug(classname, "Start: WriteTablesSimScans");
            CombinedData combData = new CombinedData(combinedFolder);
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string nameTxt = txtFolder + "\\simScans.txt";
            string nameSer = serFolder + "\\simScans.ser";
            DataTableWriterSerializer table = new DataTableWriterSerializer(nameTxt, nameSer, mqpar.verboseColumnHeaders);
            SimScansTable.CreateColumns(table, combData, mqpar);
            // Fill receives the raw file path list from the parameters instead of CombinedData.
            SimScansTable.Fill(table, mqpar.FilePaths, mqpar);
            table.Close();
            combData.SimScansTableFilePos = table.GetFilePos();
            combData.WriteSimScansTableFilePos();
            Logger.Debug(classname, "Finished: WriteTablesSimScans");
        }

        /// <summary>
        /// Renders one table's column documentation into the PDF. It writes a 20-point heading and
        /// the table description, each followed by a one-space paragraph as vertical spacing, then
        /// a three-column grid with one row per column of the model.
        /// </summary>
        private static void WriteTable(ITableModel table, iTextSharp.text.IElementListener document)
        {
            // IndentationLeft of 36 points shifts the heading and the description right by half an
            // inch, at 72 PDF points per inch.
            Paragraph tableName = new Paragraph(table.Name);
            tableName.IndentationLeft = 36;
            tableName.Alignment = Element.ALIGN_LEFT;
            tableName.Font.Size = 20;
            document.Add(tableName);
            document.Add(new Paragraph(" "));

            Paragraph tableDesc = new Paragraph(table.Description);
            tableDesc.Alignment = Element.ALIGN_JUSTIFIED;
            tableDesc.IndentationLeft = 36;
            tableDesc.Font.Size = 10;
            document.Add(tableDesc);
            document.Add(new Paragraph(" "));

            // Helvetica 8 for body cells and its bold variant for the header row.
            Font font = new Font(Font.HELVETICA, 8);
            Font boldFont = new Font(Font.HELVETICA, 8, Font.BOLD);
            PdfPTable columns = new PdfPTable(3);
            columns.TotalWidth = 250f;
            // Relative widths 1.75 : 0.75 : 3 out of 5.5 give the Name, Separator and Description
            // columns about 32%, 14% and 55% of the table width.
            columns.SetWidths(new float[] { 1.75f, 0.75f, 3 });
            columns.AddCell(new PdfPCell(new Phrase("Name", boldFont)));
            columns.AddCell(new PdfPCell(new Phrase("Separator", boldFont)));
            columns.AddCell(new PdfPCell(new Phrase("Description", boldFont)));
            for (int i = 0; i < table.ColumnCount; ++i)
            {
                columns.AddCell(new PdfPCell(new Phrase(table.GetColumnName(i), font)));
                string description = table.GetColumnDescription(i);
                // The Separator cell is always written empty, but a cell is still added so that
                // each row keeps exactly three cells and the grid does not shift.
                columns.AddCell(new PdfPCell(new Phrase("", font)));
                columns.AddCell(new PdfPCell(new Phrase(description, font)));
            }
            document.Add(columns);
        }

        /// <summary>
        /// Builds tables.pdf in the txt folder from column definitions only. Each section gets a
        /// DataTable2 that receives its columns from the same CreateColumns calls the writers use,
        /// but no rows, and each section is followed by a new page.
        /// </summary>
        public static void WriteDocumentation(string mqparFile, string combinedFolder, string txtFolder)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            CombinedData combData = new CombinedData(combinedFolder);

            Document document = new Document(iTextSharp.text.PageSize.A4);
            document.AddAuthor("BrimeTec Institute of Biochemistry, Department of Proteomics and Signal Transduction");
            document.AddSubject("MaxQuant table documentation.");

            // FileMode.Create replaces an existing tables.pdf. The writer is attached before
            // document.Open, and content is added only after Open.
            PdfWriter writer = iTextSharp.text.pdf.PdfWriter.GetInstance(document, new FileStream(txtFolder + "\\tables.pdf", FileMode.Create));
            document.Open();

            ITableModel table;

            table = new DataTable2("Summary", "");
            SummaryTable.CreateColumns(table, combData, mqpar);
            WriteTable(table, document);
            document.NewPage();

            table = new DataTable2("Evidence", "");
            EvidenceTable.CreateColumns(table, combData, mqpar);
            WriteTable(table, document);
            document.NewPage();

            table = new DataTable2("Peptides", "");
            PeptideTable.CreateColumns(table, combData, mqpar);
            WriteTable(table, document);
            document.NewPage();

            table = new DataTable2("Modification-specific peptides", "");
            ModificationSpecificPeptideTable.CreateColumns(table, combData, mqpar);
            WriteTable(table, document);
            document.NewPage();

            // One section per internal modification, named the same way as the Sites files.
            string[] mods = combData.GetInternalModifications();
            foreach (string mod in mods)
            {
                table = new DataTable2(StringUtil.ReplaceCharactersForFilename(mod) + "Sites", "");
                SiteTable.CreateColumns(table, combData, mod, mqpar, mqpar.IsLfqOccModification(mod));
                WriteTable(table, document);
                document.NewPage();
            }

            table = new DataTable2("Protein groups", "");
            ProteinGroupTable.CreateColumns(table, combData, mqpar);
            WriteTable(table, document);
            document.NewPage();

            table = new DataTable2("All peptides", "");
            // All peptides columns depend on the amino acid letters stored in the combined data,
            // converted by AminoAcid.FromLetters, as in FillAllPeptidesTable.
            AllPeptidesTable.CreateColumns(table, combData, AminoAcid.FromLetters(combData.AllAas), mqpar);
            WriteTable(table, document);
            document.NewPage();

            table = new DataTable2("MS scans", "");
            MsScansTable.CreateColumns(table, combData, mqpar);
            WriteTable(table, document);
            document.NewPage();

            table = new DataTable2("MZ range", "");
            MzRangeTable.CreateColumns(table, combData);
            WriteTable(table, document);
            document.NewPage();

            table = new DataTable2("MS/MS scans", "");
            MsmsScansTable.CreateColumns(table, combData, mqpar);
            WriteTable(table, document);
            document.NewPage();

            table = new DataTable2("MS/MS", "");
            MsmsTable.CreateColumns(table, combData);
            WriteTable(table, document);
            document.NewPage();

            table = new DataTable2("AIF MS/MS", "");
            AifMsmsTable.CreateColumns(table, combData);
            WriteTable(table, document);
            document.NewPage();

            table = new DataTable2("SIM scans", "");
            SimScansTable.CreateColumns(table, combData, mqpar);
            WriteTable(table, document);
            document.NewPage();

            table = new DataTable2("SIM peptides", "");
            SimPeptidesTable.CreateColumns(table, combData);
            WriteTable(table, document);
            document.NewPage();

            // Closing the document finishes the PDF output started by the writer above.
            document.Close();
        }
        
        /// <summary>
        /// Writes one per-file piece of a large table. The index encodes both the table group
        /// (index / nfiles) and the raw file (index % nfiles). Groups 0 to 3 are msmsScans,
        /// allPeptides, msScans and mzRange, and any larger group throws.
        /// </summary>
        public static void WriteRemainingTables(int index, string mqparFile, string combinedFolder, string txtFolder, string serFolder, bool runOnCluster)
        {
            Logger.Debug(classname, "Start: WriteRemainingTables");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            int nfiles = mqpar.FilePaths.Length;
            // Example with 3 raw files: index 5 gives fileIndex 2 and groupIndex 1, so the
            // allPeptides piece for the third file is written.
            int fileIndex = index % nfiles;
            int groupIndex = index / nfiles;
            switch (groupIndex)
            {
                case 0:
                    // Each piece carries a _<fileIndex> suffix, for example msmsScans.txt_0, and
                    // any file left under that name is deleted first. CollapseFiles later joins
                    // the pieces in file order.
                    string msmsScanstxt = txtFolder + "\\msmsScans.txt_" + fileIndex;
                    if (File.Exists(msmsScanstxt))
                        File.Delete(msmsScanstxt);
                    string msmsScansser = serFolder + "\\msmsScans.ser_" + fileIndex;
                    if (File.Exists(msmsScansser))
                        File.Delete(msmsScansser);
                    Logger.Debug(classname, string.Format("Start: RemainingTable({0}): {1}", groupIndex, msmsScanstxt));
                    // The position list ends up beside the text piece as
                    // msmsScans.txt_<fileIndex>Pos, which CollapseFiles reads and deletes.
                    FillMsmsScansTable(msmsScanstxt, msmsScansser, mqpar, fileIndex, combinedFolder, runOnCluster);
                    Logger.Debug(classname, string.Format("Finished: RemainingTable({0}): {1}", groupIndex, msmsScanstxt));
                    break;
                case 1:
                    string allPeptidestxt = txtFolder + "\\allPeptides.txt_" + fileIndex;
                    if (File.Exists(allPeptidestxt))
                        File.Delete(allPeptidestxt);
                    string allPeptidesser = serFolder + "\\allPeptides.ser_" + fileIndex;
                    if (File.Exists(allPeptidesser))
                        File.Delete(allPeptidesser);
                    Logger.Debug(classname, string.Format("Start: RemainingTable({0}): {1}", groupIndex, allPeptidestxt));
                    FillAllPeptidesTable(allPeptidestxt, allPeptidesser, fileIndex, combinedFolder, mqpar, runOnCluster);
                    Logger.Debug(classname, string.Format("Finished: RemainingTable({0}): {1}", groupIndex, allPeptidestxt));
                    break;
                case 2:
                    string msScanstxt = txtFolder + "\\msScans.txt_" + fileIndex;
                    if (File.Exists(msScanstxt))
                        File.Delete(msScanstxt);
                    string msScansser = serFolder + "\\msScans.ser_" + fileIndex;
                    if (File.Exists(msScansser))
                        File.Delete(msScansser);
                    Logger.Debug(classname, string.Format("Start: RemainingTable({0}): {1}", groupIndex, msScanstxt));
                    FillMsScansTable(msScanstxt, msScansser, mqpar, fileIndex, combinedFolder);
                    Logger.Debug(classname, string.Format("Finished: RemainingTable({0}): {1}", groupIndex, msScanstxt));
                    break;
                case 3:
                    string mzRangetxt = txtFolder + "\\mzRange.txt_" + fileIndex;
                    if (File.Exists(mzRangetxt))
                        File.Delete(mzRangetxt);
                    string mzRangeser = serFolder + "\\mzRange.ser_" + fileIndex;
                    if (File.Exists(mzRangeser))
                        File.Delete(mzRangeser);
                    Logger.Debug(classname, string.Format("Start: RemainingTable({0}): {1}", groupIndex, mzRangetxt));
                    FillMzRangeTable(mzRangetxt, mzRangeser, mqpar, fileIndex, combinedFolder);
                    Logger.Debug(classname, string.Format("Finished: RemainingTable({0}): {1}", groupIndex, mzRangetxt));
                    break;
                default:
                    // Reached only when index is 4 * nfiles or more, that is, when there are more
                    // task indices than 18 + 4 * nfiles.
                    throw new Exception("Never get here.");
            }
            Logger.Debug(classname, "Finished: WriteRemainingTables");
        }

        /// <summary>
        /// Saves a list of 64-bit positions to a binary file through FileUtils; ReadFilePos reads
        /// it back with ReadInt64Array.
        /// </summary>
        private static void WriteFilePos(IList<long> filePos, string name)
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(name);
            FileUtils.Write(filePos, writer);
            writer.Close();
        }

        /// <summary>
        /// Per-file allPeptides writer. The group parameters for this raw file are looked up once
        /// and passed to FillTable, together with the file's path and the reQuantify setting.
        /// </summary>
        public static void FillAllPeptidesTable(string filenameTxt, string filenameSer, int fileIndex, string combinedFolder, MaxQuantParams mqpar, bool runOnCluster)
        {
            CombinedData combData = new CombinedData(combinedFolder);
            string fastTemp = mqpar.GetMainTempFolder();
            ProteinSet proteins = ((fastTemp != null) && runOnCluster) ? new ProteinSet(fastTemp + "\\ps") : mqpar.GetProteinSet();
            GroupParams gpar = mqpar.GetGroupParamsForFile(fileIndex);
            // The third argument is fileIndex > 0, so only the first file's piece is opened with
            // false; every per-file writer below uses the same pattern.
            DataTableWriterSerializer writer = new DataTableWriterSerializer(filenameTxt, filenameSer, fileIndex > 0, true, mqpar.verboseColumnHeaders);
            AllPeptidesTable.CreateColumns(writer, combData, AminoAcid.FromLetters(combData.AllAas), mqpar);
            AllPeptidesTable.FillTable(writer, mqpar.FilePaths[fileIndex], mqpar.reQuantify, combData, proteins, mqpar, gpar);
            // Positions are taken before Close and saved under the text file name plus "Pos",
            // where CollapseFiles expects them.
            WriteFilePos(writer.GetFilePos(), filenameTxt + "Pos");
            writer.Close();
        }

        /// <summary>
        /// Per-file MS/MS scans writer, following the same steps as FillAllPeptidesTable, including
        /// the temp-folder choice of ProteinSet.
        /// </summary>
        public static void FillMsmsScansTable(string filenameTxt, string filenameSer, MaxQuantParams mqpar, int index, string combinedFolder, bool runOnCluster)
        {
            CombinedData combData = new CombinedData(combinedFolder);
            DataTableWriterSerializer writer = new DataTableWriterSerializer(filenameTxt, filenameSer, index > 0, true, mqpar.verboseColumnHeaders);
            string fastTemp = mqpar.GetMainTempFolder();
            ProteinSet proteins = ((fastTemp != null) && runOnCluster) ? new ProteinSet(fastTemp + "\\ps") : mqpar.GetProteinSet();
            MsmsScansTable.CreateColumns(writer, combData, mqpar);
            MsmsScansTable.FillTable(writer, mqpar.FilePaths[index], index, combData, proteins, mqpar);
            WriteFilePos(writer.GetFilePos(), filenameTxt + "Pos");
            writer.Close();
        }

        /// <summary>
        /// Per-file MS scans writer. It needs no ProteinSet, but FillTable receives the group
        /// parameters of this raw file.
        /// </summary>
        public static void FillMsScansTable(string filenameTxt, string filenameSer, MaxQuantParams mqpar, int index, string combinedFolder)
        {
            CombinedData combData = new CombinedData(combinedFolder);
            DataTableWriterSerializer writer = new DataTableWriterSerializer(filenameTxt, filenameSer, index > 0, true, mqpar.verboseColumnHeaders);
            MsScansTable.CreateColumns(writer, combData, mqpar);
            MsScansTable.FillTable(writer, mqpar.FilePaths[index], index, mqpar.GetGroupParamsForFile(index), mqpar);
            WriteFilePos(writer.GetFilePos(), filenameTxt + "Pos");
            writer.Close();
        }

        /// <summary>
        /// Per-file m/z range writer, using the same steps and the group parameters of this raw
        /// file.
        /// </summary>
        public static void FillMzRangeTable(string filenameTxt, string filenameSer, MaxQuantParams mqpar, int index, string combinedFolder)
        {
            CombinedData combData = new CombinedData(combinedFolder);
            DataTableWriterSerializer writer = new DataTableWriterSerializer(filenameTxt, filenameSer, index > 0, true, mqpar.verboseColumnHeaders);
            MzRangeTable.CreateColumns(writer, combData);
            MzRangeTable.FillTable(writer, mqpar.FilePaths[index], index, combData, mqpar.GetGroupParamsForFile(index));
            WriteFilePos(writer.GetFilePos(), filenameTxt + "Pos");
            writer.Close();
        }

        /// <summary>
        /// Writes msms3d.txt and msms3d.ser. Unlike the writers above, it stores no file positions
        /// in CombinedData.
        /// </summary>
        internal static void WriteTablesMsms3D(string mqparFile, string combinedFolder, string txtFolder, string serFolder)
        {
            Logger.Debug(classname, "Start: WriteTablesMsms3D");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            CombinedData combData = new CombinedData(combinedFolder);
            string nameTxt = txtFolder + "\\msms3d.txt";
            string nameSer = serFolder + "\\msms3d.ser";
            DataTableWriterSerializer table = new DataTableWriterSerializer(nameTxt, nameSer, mqpar.verboseColumnHeaders);
            Msms3DTable.CreateColumns(table, combData, mqpar);
            Msms3DTable.Fill(table, combData, mqpar);
            table.Close();
            Logger.Debug(classname, "Finished: WriteTablesMsms3D");
        }

        /// <summary>
        /// Writes pseudoMs3Full.txt and its binary file; no positions are recorded.
        /// </summary>
        public static void WriteTablesPseudoMs3Full(string mqparFile, string combinedFolder, string txtFolder, string serFolder)
        {
            Logger.Debug(classname, "Start: WriteTablesPseudoMs3Full");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            CombinedData combData = new CombinedData(combinedFolder);
            string nameTxt = txtFolder + "\\pseudoMs3Full.txt";
            string nameSer = serFolder + "\\pseudoMs3Full.ser";
            DataTableWriterSerializer table = new DataTableWriterSerializer(nameTxt, nameSer, mqpar.verboseColumnHeaders);
            PseudoMs3FullTable.CreateColumns(table, combData, mqpar);
            PseudoMs3FullTable.Fill(table, combData, mqpar);
            table.Close();
            Logger.Debug(classname, "Finished: WriteTablesPseudoMs3Full");
        }

        /// <summary>
        /// Writes pseudoMs3Fragment.txt and its binary file with the temp-folder choice of
        /// ProteinSet; no positions are recorded.
        /// </summary>
        public static void WriteTablesPseudoMs3Fragment(string mqparFile, string combinedFolder, string txtFolder, string serFolder, bool runOnCluster)
        {
            Logger.Debug(classname, "Start: WriteTablesPseudoMs3Fragment");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            CombinedData combData = new CombinedData(combinedFolder);
            string nameTxt = txtFolder + "\\pseudoMs3Fragment.txt";
            string nameSer = serFolder + "\\pseudoMs3Fragment.ser";
            DataTableWriterSerializer table = new DataTableWriterSerializer(nameTxt, nameSer, mqpar.verboseColumnHeaders);
            string fastTemp = mqpar.GetMainTempFolder();
            ProteinSet proteins = ((fastTemp != null) && runOnCluster) ? new ProteinSet(fastTemp + "\\ps") : mqpar.GetProteinSet();
            PseudoMs3FragmentTable.CreateColumns(table, combData, mqpar);
            PseudoMs3FragmentTable.Fill(table, combData, mqpar, proteins);
            table.Close();
            Logger.Debug(classname, "Finished: WriteTablesPseudoMs3Fragment");
        }

        // crosslink
        public static void WriteTablesLabileCrosslinkers(string mqparFile, string combinedFolder, string txtFolder, string serFolder, bool runOnCluster)
        {
            // Writes two table pairs in sequence, labileCrossLinks and then crosslinks, using the
            // same CombinedData and ProteinSet for both.
            Logger.Debug(classname, "Start: WriteTablesLabileCrosslinkers");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            CombinedData combData = new CombinedData(combinedFolder);
            string nameTxt = txtFolder + "\\labileCrossLinks.txt";
            string nameSer = serFolder + "\\labileCrossLinks.ser";
            DataTableWriterSerializer table = new DataTableWriterSerializer(nameTxt, nameSer, mqpar.verboseColumnHeaders);
            string fastTemp = mqpar.GetMainTempFolder();
            ProteinSet proteins = ((fastTemp != null) && runOnCluster) ? new ProteinSet(fastTemp + "\\ps") : mqpar.GetProteinSet();
            PseudoMs3LabileCrossLinkerTable.CreateColumns(table, combData, mqpar);
            PseudoMs3LabileCrossLinkerTable.Fill(table, combData, mqpar, proteins);
            table.Close();
            Logger.Debug(classname, "Finished: WriteTablesCrosslinkers");

            Logger.Debug(classname, "Start: WriteTablesCrosslinkers");
            nameTxt = txtFolder + "\\crosslinks.txt";
            nameSer = serFolder + "\\crosslinks.ser";
            // A new writer for the second pair, after the first one was closed above.
            table = new DataTableWriterSerializer(nameTxt, nameSer, mqpar.verboseColumnHeaders);
            CrosslinksTable.CreateColumns(table, combData, mqpar);
            // Filled through FillLabileCrosslinks. Neither crosslink table records file positions.
            CrosslinksTable.FillLabileCrosslinks(table, combData, mqpar, proteins);
            table.Close();
            Logger.Debug(classname, "Finished: WriteTablesCrosslinkers");
        }

        /// <summary>
        /// Stores the value in the named cell after NumUtils.RoundSignificantDigits with the given
        /// digit count.
        /// </summary>
        public static void SetDouble(DataRow2 row, string name, double value, int digits)
        {
            row[name] = NumUtils.RoundSignificantDigits(value, digits);
        }

        /// <summary>
        /// Builds a sequence string where each residue is followed, in parentheses, by its
        /// positional probability for modification mod, rounded to three decimals. Positions that
        /// round to zero or below are left bare, and null is returned when no position is
        /// annotated. Example: probabilities 0, 0.0004 and 0.9996 for PEP give "PEP(1)".
        /// </summary>
        public static string GetProbabilitySequence(string sequence, MsmsHit msmsHit, ushort mod)
        {
            StringBuilder sb = new StringBuilder();
            int count = 0;
            for (int i = 0; i < sequence.Length; ++i) {
                sb.Append(sequence[i]);
                double prob = msmsHit.GetPositionalProbability(mod, i);
                // Multiplying by 1000, rounding to a whole number and dividing back keeps three
                // decimals; Math.Round without a mode rounds exact midpoints to even.
                prob = Math.Round(prob * 1000.0) / 1000.0;
                if (prob <= 0) {
                    continue;
                }
                // String concatenation formats the number with the current culture, so the decimal
                // separator follows the thread culture.
                sb.Append("(" + prob + ")");
                ++count;
            }
            return count == 0 ? null : sb.ToString();
        }

        /// <summary>
        /// Same as the overload above, for MsmsHitAif hits.
        /// </summary>
        public static string GetProbabilitySequence(string sequence, MsmsHitAif msmsHit, ushort mod)
        {
            StringBuilder sb = new StringBuilder();
            int count = 0;
            for (int i = 0; i < sequence.Length; ++i) {
                sb.Append(sequence[i]);
                double prob = msmsHit.GetPositionalProbability(mod, i);
                prob = Math.Round(prob * 1000d) / 1000d;
                if (prob <= 0) {
                    continue;
                }
                sb.Append("(" + prob + ")");
                ++count;
            }
            return count == 0 ? null : sb.ToString();
        }

        /// <summary>
        /// Same layout as GetProbabilitySequence, but uses score differences passed through
        /// NumUtil.RoundDecimals with 2. Only NaN positions are skipped, so zero and negative
        /// differences are shown. Example: differences NaN, 12.3 and -3 for ABC give
        /// "AB(12.3)C(-3)".
        /// </summary>
        public static string GetScoreDiffSequence(string sequence, MsmsHit msmsHit, ushort mod)
        {
            StringBuilder sb = new StringBuilder();
            int count = 0;
            for (int i = 0; i < sequence.Length; ++i) {
                sb.Append(sequence[i]);
                double prob = msmsHit.GetScoreDiff(mod, i);
                if (double.IsNaN(prob)) {
                    continue;
                }
                prob = NumUtil.RoundDecimals(prob, 2);
                sb.Append("(" + prob + ")");
                ++count;
            }
            return count == 0 ? null : sb.ToString();
        }

        /// <summary>
        /// Same as the overload above, for MsmsHitAif hits.
        /// </summary>
        public static string GetScoreDiffSequence(string sequence, MsmsHitAif msmsHit, ushort mod)
        {
            StringBuilder sb = new StringBuilder();
            int count = 0;
            for (int i = 0; i < sequence.Length; ++i) {
                sb.Append(sequence[i]);
                double prob = msmsHit.GetScoreDiff(mod, i);
                if (double.IsNaN(prob)) {
                    continue;
                }
                prob = NumUtil.RoundDecimals(prob, 2);
                sb.Append("(" + prob + ")");
                ++count;
            }
            return count == 0 ? null : sb.ToString();
        }

        /// <summary>
        /// Returns the reporter ion multiplicity shared by the files of experiment exp, or by all
        /// files when exp is null. The result is -1 if any considered file is not a reporter ion
        /// run, if two considered files disagree, or if no file is considered.
        /// </summary>
        public static int GetReporterMultiplicity(MaxQuantParams mqpar, string exp)
        {
            HashSet<int> expIndices = null;
            if (exp != null)
                expIndices = mqpar.GetFileIndices(exp);
            int result = -1;
            for (int i = 0; i < mqpar.FileCount; ++i) {
                if ((expIndices != null) && !expIndices.Contains(i))
                    continue;
                GroupParams gp = mqpar.GetGroupParamsForFile(i);
                if (gp.lcmsRunType != LcmsRunType.ReporterIon)
                    return -1;
                // Example: multiplicities 6, 6, 10 return -1 at the third file, while 6, 6, 6
                // return 6.
                if (result == -1)
                    result = gp.ReporterMultiplicity;
                else if (result != gp.ReporterMultiplicity)
                    return -1;
            }
            return result;
        }

        /// <summary>
        /// Returns the multiplicity of the first file, in file order, that belongs to exp (any file
        /// when exp is null); later files are not checked. The result is -1 when no file matches.
        /// </summary>
        public static int GetMultiplicity(MaxQuantParams mqpar, string exp)
        {
            HashSet<int> expIndices = null;
            if (exp != null)
                expIndices = mqpar.GetFileIndices(exp);
            for (int i = 0; i < mqpar.FileCount; ++i) {
                if ((expIndices != null) && !expIndices.Contains(i))
                    continue;
                GroupParams gp = mqpar.GetGroupParamsForFile(i);
                return gp.multiplicity;
            }
            return -1;
        }

        /// <summary>
        /// Returns true only if the first matching file's LFQ mode is Hybrid, and false when no
        /// file matches; later files are not checked.
        /// </summary>
        public static bool GetIsHybrid(MaxQuantParams mqpar, string exp)
        {
            HashSet<int> expIndices = null;
            if (exp != null)
                expIndices = mqpar.GetFileIndices(exp);
            for (int i = 0; i < mqpar.FileCount; ++i) {
                if ((expIndices != null) && !expIndices.Contains(i))
                    continue;
                GroupParams gp = mqpar.GetGroupParamsForFile(i);
                return gp.lfqMode == MaxQuant2.Lfq.LfqMode.Hybrid;
            }
            return false;
        }

        /// <summary>
        /// Runs before the table tasks. It makes sure combinedFolder\txt exists, deletes the stored
        /// index data of the four per-file tables, and then waits one second before returning.
        /// </summary>
        public static void PrepareTables(string combinedFolder)
        {
            string txt = combinedFolder + "\\txt";
            if (!Directory.Exists(txt))
                Directory.CreateDirectory(txt);
            CombinedData data = new CombinedData(combinedFolder);
            data.DeleteAllPeptidesTableIndices();
            data.DeleteMsmsScansTableIndices();
            data.DeleteMsScansTableIndices();
            data.DeleteMzRangeTableIndices();
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Runs after all tasks. For each of the four large tables it joins the per-file pieces
        /// into one text file in txt and one binary file in combinedFolder, then stores the joined
        /// positions through the matching Set call.
        /// </summary>
        public static void FinishTables(string combinedFolder, string mqparFile)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string path = Path.Combine(combinedFolder, "txt");
            CombinedData combData = new CombinedData(combinedFolder);
            int nfiles = mqpar.FilePaths.Length;
            List<long> allFilePos;
            // Each table gets a new list, because CollapseFiles appends to whatever list it is
            // given.
            allFilePos = new List<long>();
            CollapseFiles(allFilePos, path, combinedFolder, nfiles, "msmsScans.txt", "msmsScans.ser");
            combData.SetMsmsScansTableFilePos(allFilePos.ToArray());
            allFilePos = new List<long>();
            CollapseFiles(allFilePos, path, combinedFolder, nfiles, "msScans.txt", "msScans.ser");
            combData.SetMsScansTableFilePos(allFilePos.ToArray());
            allFilePos = new List<long>();
            CollapseFiles(allFilePos, path, combinedFolder, nfiles, "allPeptides.txt", "allPeptides.ser");
            combData.SetAllPeptidesTableFilePos(allFilePos.ToArray());
            allFilePos = new List<long>();
            CollapseFiles(allFilePos, path, combinedFolder, nfiles, "mzRange.txt", "mzRange.ser");
            combData.SetMzRangeTableFilePos(allFilePos.ToArray());
        }

        /// <summary>
        /// Joins pieces _0 to _&lt;nfiles-1&gt;. Piece 0 is renamed to the final names, and each
        /// later piece is appended in order while its positions are shifted by the binary length
        /// gathered so far. Any existing final files are deleted first, and every piece and its Pos
        /// file must exist.
        /// </summary>
        private static void CollapseFiles(List<long> allFilePos, string baseFolder, string combinedFolder, int nfiles, string txtFile, string serFile)
        {
            string bigTxt = baseFolder + "\\" + txtFile;
            // The text file goes to baseFolder (the txt folder), while the binary file goes to
            // combinedFolder, which is where WriteTables places .ser files.
            string bigSer = combinedFolder + "\\" + serFile;
            if (File.Exists(bigTxt))
                File.Delete(bigTxt);
            if (File.Exists(bigSer))
                File.Delete(bigSer);
            File.Move(bigTxt + "_0", bigTxt);
            // Length of piece 0's binary file, read before the rename; it becomes the offset for
            // piece 1.
            long bigSerLength = new FileInfo(bigSer + "_0").Length;
            File.Move(bigSer + "_0", bigSer);
            string smallTxt = bigTxt + "_0";
            // Piece 0's positions are used unchanged, because its binary data starts at offset 0
            // of the joined file.
            long[] allVals = ReadFilePos(smallTxt + "Pos");
            allFilePos.AddRange(allVals);
            // Worked example: if ser_0 is 1000 bytes and ser_1 is 500 bytes, positions 0 and 40
            // from piece 1 become 1000 and 1040, and piece 2 is offset by 1500.
            for (int i = 1; i < nfiles; ++i) {
                smallTxt = bigTxt + "_" + i;
                allVals = ReadFilePos(smallTxt + "Pos");
                // each file position on its own has been started with 0
                // so they have to be shifted
                for (int j = 0; j < allVals.Length; ++j)
                    allVals[j] += bigSerLength;
                allFilePos.AddRange(allVals);
                Append(bigTxt, smallTxt);
                // AppendBin returns the byte length of the appended piece, which moves the offset
                // forward for the next piece.
                bigSerLength += AppendBin(bigSer, bigSer + "_" + i);
            }
        }

        /// <summary>
        /// Reads the position array and then deletes its file, so each Pos file can be consumed
        /// only once.
        /// </summary>
        private static long[] ReadFilePos(string filename)
        {
            BinaryReader reader = FileUtils.GetBinaryReader(filename);
            long[] result = FileUtils.ReadInt64Array(reader);
            reader.Close();
            File.Delete(filename);
            return result;
        }

        /// <summary>
        /// Appends the small text file line by line and then deletes it. Every copied line ends
        /// with the writer's newline, including a last line that had none.
        /// </summary>
        private static void Append(string bigFile, string smallFile)
        {
            StreamWriter writer = new StreamWriter(bigFile, true);
            StreamReader reader = new StreamReader(smallFile);
            string line;
            while ((line = reader.ReadLine()) != null)
                writer.WriteLine(line);
            reader.Close();
            writer.Close();
            File.Delete(smallFile);
        }

        /// <summary>
        /// Appends the small binary file to the big one in 32 KiB chunks (32 &lt;&lt; 10 = 32768
        /// bytes), deletes the small file, and returns its length as read before copying.
        /// </summary>
        private static long AppendBin(string bigFile, string smallFile)
        {
            Stream writer = new FileStream(bigFile, FileMode.Append);
            Stream reader = new FileStream(smallFile, FileMode.Open, FileAccess.Read);
            var oldLen = reader.Length;
            byte[] buffer = new byte[32 << 10];
            int blen;
            while ((blen = reader.Read(buffer, 0, buffer.Length)) > 0)
                writer.Write(buffer, 0, blen);
            writer.Close();
            reader.Close();
            File.Delete(smallFile);
            return oldLen;
        }
    }
}
