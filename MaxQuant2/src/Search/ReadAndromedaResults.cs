/*
 * Merges and parses Andromeda search results in three kinds: standard '.res' files,
 * all-ion-fragmentation files (first line 'allionfrag=true') and second-peptide files listed in
 * 'secpepFiles'. The Read*Main entry points delay each worker briefly and may copy the 'ps'
 * protein set folder into the main temp folder for cluster runs. They then either parse the res
 * files assigned to one worker index or give a Work reader a range of cores. The Finish*Main entry
 * points take one raw file by index and merge its numbered '_0', '_1', ... part files into one
 * results file, deleting the parts. ReadResults is a separate pass that writes per-raw-file
 * recalibration text and binary records from the best peptide of each query above a score cutoff.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;

using MsLib.Enums;
using MsLib.Data;
using MsLib.Search;

using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Work;
using MaxQuant2.Data;
using MaxQuant2.Parser;
using Utils.Util;

namespace MaxQuant2.Search {
  /// <summary>
  /// collects and reads Andromeda's results, which resulted from previous runs of its child processes
  /// </summary>
  public static class ReadAndromedaResults {

    #region finish first search

    /// <summary>
    /// Each line of 'secpepFiles' must hold at least two tab-separated fields. The first goes to
    /// aplFiles and the second to parFiles, so the two lists stay parallel with one entry per line.
    /// A line without a tab throws an IndexOutOfRangeException.
    /// </summary>
    internal static void ReadSecpepAplFiles(string combinedFolder, out List<string> aplFiles, out List<string> parFiles) {
      aplFiles = new List<string>();
      parFiles = new List<string>();

      string secpepF = combinedFolder + "\\secpepFiles";
      StreamReader reader = new StreamReader(secpepF);
      string line;
      while ((line = reader.ReadLine()) != null) {
        string[] fields = line.Split('\t');
        aplFiles.Add(fields[0]);
        parFiles.Add(fields[1]);
      }
      reader.Close();
    }

    /// <summary>
    /// Finishes the standard search for the raw file at index. With fewer than two cores it merges
    /// in this process; otherwise it gives a Work reader a range of nc raw files starting at index.
    /// </summary>
    public static void FinishSearchEngineResultsNormalMain(string mqparFile, string combinedFolder, int index, string infoFolder,
      bool runOnCluster, int ncores, int nfiles) {

      // Seeding with the worker index gives each worker its own repeatable delay of 0 to 299 ms.
      Random rand = new Random(index);
      Thread.Sleep(rand.Next(300)); // make sure not all worker begin to read the par file at the same time.
      if (ncores < 2) {
        ReadAndromedaResults.FinishSearchEngineResultsNormal(mqparFile, combinedFolder, index);
      } else {
        int maxIndex = nfiles;
        int nc = ncores;
        // Clamps the range to the file count: with index 8, ncores 4 and nfiles 10, nc becomes 2,
        // so indices 8 and 9 are covered.
        if (index + nc > maxIndex) {
          nc = maxIndex - index;
        }
        Work.ResultsReaderFinish2 w = new Work.ResultsReaderFinish2(mqparFile, index, nc, infoFolder, combinedFolder, runOnCluster);
        w.Start();
      }
    }

    /// <summary>
    /// Same dispatch as the standard variant, but for second-peptide results.
    /// </summary>
    public static void FinishSearchEngineResultsSpMain(string mqparFile, string combinedFolder, int index, string infoFolder,
      bool runOnCluster, int ncores, int nfiles) {

      Random rand = new Random(index);
      Thread.Sleep(rand.Next(300)); // make sure not all worker begin to read the par file at the same time.
      if (ncores < 2) {
        ReadAndromedaResults.FinishSearchEngineResultsSp(mqparFile, combinedFolder, index);
      } else {
        int maxIndex = nfiles;
        int nc = ncores;
        if (index + nc > maxIndex) {
          nc = maxIndex - index;
        }
        Work.ResultsReaderSpFinish2 w = new Work.ResultsReaderSpFinish2(mqparFile, index, nc, infoFolder, combinedFolder, runOnCluster);
        w.Start();
      }
    }

    /// <summary>
    /// Same dispatch, for all-ion-fragmentation results.
    /// </summary>
    public static void FinishSearchEngineResultsAifMain(string mqparFile, string combinedFolder, int index, string infoFolder,
      bool runOnCluster, int ncores, int nfiles) {

      Random rand = new Random(index);
      Thread.Sleep(rand.Next(300)); // make sure not all worker begin to read the par file at the same time.
      if (ncores < 2) {
        ReadAndromedaResults.FinishSearchEngineResultsAif(mqparFile, combinedFolder, index);
      } else {
        int maxIndex = nfiles;
        int nc = ncores;
        if (index + nc > maxIndex) {
          nc = maxIndex - index;
        }
        Work.ResultsReaderAifFinish2 w = new Work.ResultsReaderAifFinish2(mqparFile, index, nc, infoFolder, combinedFolder, runOnCluster);
        w.Start();
      }
    }

    /// <summary>
    /// Sorts res files by their first line, which must read 'allionfrag=&lt;bool&gt;' with the key
    /// in any case. True sends the file to fullRange and false to normal, and each list keeps input
    /// order.
    /// </summary>
    private static void SplitResFiles(IEnumerable<string> inFiles, out IList<string> normal, out IList<string> fullRange) {
      normal = new List<string>();
      fullRange = new List<string>();
      foreach (string f in inFiles) {
        StreamReader reader = new StreamReader(f);
        string line = reader.ReadLine();
        string[] fields = line.Split('=');
        // Any other key throws. bool.Parse also throws when the value is not true or false. An
        // empty file leaves line null, so the Split above throws first.
        if (!fields[0].ToLower().Equals("allionfrag")) throw new Exception("Wrong format.");
        bool allIonFrag =  bool.Parse(fields[1]);
        if (allIonFrag) {
          fullRange.Add(f);
        } else {
          normal.Add(f);
        }
        reader.Close();
      }
    }

    /// <summary>
    /// Merges the all-ion parts of one raw file, for precursor and Zm1 queries only.
    /// </summary>
    public static void FinishSearchEngineResultsAif(string mqparFile, string combinedFolder, int index) {
      MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
      IList<string> normal, fullRange;
      SplitResFiles(SearchEngineAnalysis.GetResFiles(combinedFolder), out normal, out fullRange);
      // The number of part files to merge comes from the all-ion res files split into chunks of
      // one. Index picks the raw file whose parts are merged.
      string[][] splited = fullRange.Split(1); // one to one
      int nfiles = splited.Length; // one to one
      string rawFile = mqpar.FilePaths[index];

      CollectFilesAif(rawFile, QueryType.Precursor, nfiles);
      CollectFilesAif(rawFile, QueryType.Zm1, nfiles);
    }

    /// <summary>
    /// Merges the standard parts of one raw file for precursor, Zm1 and NonFragZm1 queries. The
    /// part count comes from the normal res files.
    /// </summary>
    public static void FinishSearchEngineResultsNormal(string mqparFile, string combinedFolder, int index) {
      MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
      IList<string> normal, fullRange;
      SplitResFiles(SearchEngineAnalysis.GetResFiles(combinedFolder), out normal, out fullRange);
      string[][] splited = normal.Split(1); // one to one
      int nfiles = splited.Length; // one to one
      string rawFile = mqpar.FilePaths[index];
      CollectFiles(rawFile, QueryType.Precursor, nfiles);
      CollectFiles(rawFile, QueryType.Zm1, nfiles);
      CollectFiles(rawFile, QueryType.NonFragZm1, nfiles);
    }

    /// <summary>
    /// Second-peptide variant: the number of parts is the number of lines in 'secpepFiles'.
    /// </summary>
    public static void FinishSearchEngineResultsSp(string mqparFile, string combinedFolder, int index) {
      MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
      List<string> aplFiles, parFiles;
      ReadSecpepAplFiles(combinedFolder, out aplFiles, out parFiles);

      int nfiles = aplFiles.Count;
      string rawFile = mqpar.FilePaths[index];
      CollectFilesSp(rawFile, nfiles);
    }

    /// <summary>
    /// Reads '&lt;suffix&gt;_0' into an initially empty set, then reads and merges
    /// '&lt;suffix&gt;_1' up to '&lt;suffix&gt;_(nfiles-1)' into it, deleting each part after it is
    /// read. With nfiles 3, parts _0, _1 and _2 end up in one file.
    /// </summary>
    private static void CollectFilesSp(string rawFile, int nfiles) {
      string basePath = MsUtil.CalcBasePathPos(rawFile);
      string suffix = basePath + ResParser.GetSuffixSp();
      // first file
      string f = suffix + "_" + 0;
      IdentificationsSp fPrev = new IdentificationsSp(new SearchEngineQuerySp[0], f); // empty where no part was written
      fPrev.Read();
      File.Delete(f);

      for (int i = 1; i < nfiles; i++) {
        f = suffix + "_" + i;
        IdentificationsSp fi = new IdentificationsSp(f);
        fi.Read();
        fPrev.Merge(fi);
        File.Delete(f);
      }
      fPrev.FilePath = suffix; // re-assign this.
      // The merged result is written only after every part was merged and deleted, so a failure
      // before this point leaves no combined file.
      fPrev.Write();
    }

    /// <summary>
    /// Same merge as CollectFilesSp, for standard identifications of one query type. The suffix
    /// depends on the type, so each type has its own series of parts.
    /// </summary>
    private static void CollectFiles(string rawFile, QueryType type, int nfiles) {
      string basePath = MsUtil.CalcBasePathPos(rawFile);
      string suffix = basePath + ResParser.GetSuffix(type);
      // first file
      string f = suffix + "_" + 0;
      Identifications fPrev = new Identifications(new SearchEngineQueryStandard[0], f, type); // empty where no part was written
      fPrev.Read();
      File.Delete(f);

      for (int i = 1; i < nfiles; i++) {
        f = suffix + "_" + i;
        Identifications fi = new Identifications(f);
        fi.Read();
        fPrev.Merge(fi);
        File.Delete(f);
      }

      fPrev.FilePath = suffix; // re-assign this.
      fPrev.Write();
    }


    /// <summary>
    /// All-ion version of the same merge, with a suffix from ResParser.GetSuffixAif.
    /// </summary>
    private static void CollectFilesAif(string rawFile, QueryType type, int nfiles) {
      string basePath = MsUtil.CalcBasePathPos(rawFile);
      string suffix = basePath + ResParser.GetSuffixAif(type);
      // first file
      string f = suffix + "_" + 0;
      IdentificationsAif fPrev = new IdentificationsAif(new SearchEngineQueryAif[0], f, type); // empty where no part was written
      fPrev.Read();
      File.Delete(f);

      for (int i = 1; i < nfiles; i++) {
        f = suffix + "_" + i;
        IdentificationsAif fi = new IdentificationsAif(f);
        fi.Read();
        fPrev.Merge(fi);
        File.Delete(f);
      }

      fPrev.FilePath = suffix; // re-assign this.
      fPrev.Write();
    }

    #endregion

    #region read search engine results

    /// <summary>
    /// Parses standard res files for one worker index. With fewer than two cores it runs in this
    /// process; otherwise a Work reader is given nc slots.
    /// </summary>
    public static void ReadSearchEngineResultsNormalMain(string mqparFile, string combinedFolder, int index,
      string infoFolder, bool runOnCluster, int ncores, int nfiles) {
      Random rand = new Random(index);
      Thread.Sleep(rand.Next(300)); // make sure not all worker begin to read the par file at the same time.

      MaxQuantParams par = MaxQuantParams.Read(mqparFile);
      string mainTmp = par.GetMainTempFolder();
      // On a cluster with a main temp folder, the protein set files under '<combined>\ps' are
      // copied into '<temp>\ps', skipping '.lock' files, so the task can open the copy.
      if (mainTmp != null && runOnCluster) {
        if (!Directory.Exists(mainTmp)) Directory.CreateDirectory(mainTmp);
        string dir = combinedFolder + "\\ps";
        string dest = mainTmp + "\\ps";
        Directory.CreateDirectory(dest);
        foreach (string file in Directory.GetFiles(dir).Where(file => !file.EndsWith(".lock"))) {
          FileUtils.Copy(file, dest);
        }
      }

      if (ncores < 2) {
        ReadAndromedaResults.ReadSearchEngineResultsNormalTask(mqparFile, combinedFolder, index, runOnCluster);
      } else {
        int maxIndex = nfiles;
        int nc = ncores;
        if (index + nc > maxIndex) {
          nc = maxIndex - index;
        }
        Work.ResultsReader2 w = new Work.ResultsReader2(mqparFile, index, nc, infoFolder, combinedFolder, runOnCluster);
        w.Start();
      }

      // Removes the copied protein set folder under the same condition that created it.
      if (mainTmp != null && runOnCluster) {
        FileUtils.Rmdir(mainTmp + "\\ps");
      }
    }

    /// <summary>
    /// Second-peptide variant of the same staging, dispatch and cleanup.
    /// </summary>
    public static void ReadSearchEngineResultsSpMain(string mqparFile, string combinedFolder, int index,
      string infoFolder, bool runOnCluster, int ncores, int nfiles) {

      Random rand = new Random(index);
      Thread.Sleep(rand.Next(300)); // make sure not all worker begin to read the par file at the same time.

      MaxQuantParams par = MaxQuantParams.Read(mqparFile);
      string mainTmp = par.GetMainTempFolder();
      if (mainTmp != null && runOnCluster) {
        if (!Directory.Exists(mainTmp)) Directory.CreateDirectory(mainTmp);
        string dir = combinedFolder + "\\ps";
        string dest = mainTmp + "\\ps";
        Directory.CreateDirectory(dest);
        foreach (string file in Directory.GetFiles(dir).Where(file => !file.EndsWith(".lock"))) {
          FileUtils.Copy(file, dest);
        }
      }

      if (ncores < 2) {
        ReadAndromedaResults.ReadSearchEngineResultsSpTask(mqparFile, combinedFolder, index, runOnCluster);
      } else {
        int maxIndex = nfiles;
        int nc = ncores;
        if (index + nc > maxIndex) {
          nc = maxIndex - index;
        }
        Work.ResultsReaderSp2 w = new Work.ResultsReaderSp2(mqparFile, index, nc, infoFolder, combinedFolder, runOnCluster);
        w.Start();
      }

      if (mainTmp != null && runOnCluster) {
        FileUtils.Rmdir(mainTmp + "\\ps");
      }
    }

    /// <summary>
    /// All-ion variant of the same staging, dispatch and cleanup.
    /// </summary>
    public static void ReadSearchEngineResultsAifMain(string mqparFile, string combinedFolder, int index,
      string infoFolder, bool runOnCluster, int ncores, int nfiles) {
      Random rand = new Random(index);
      Thread.Sleep(rand.Next(300)); // make sure not all worker begin to read the par file at the same time.
      MaxQuantParams par = MaxQuantParams.Read(mqparFile);
      string mainTmp = par.GetMainTempFolder();
      if (mainTmp != null && runOnCluster) {
        if (!Directory.Exists(mainTmp)) Directory.CreateDirectory(mainTmp);
        string dir = combinedFolder + "\\ps";
        string dest = mainTmp + "\\ps";
        Directory.CreateDirectory(dest);
        foreach (string file in Directory.GetFiles(dir).Where(file => !file.EndsWith(".lock"))) {
          FileUtils.Copy(file, dest);
        }
      }

      if (ncores < 2) {
        ReadAndromedaResults.ReadSearchEngineResultsAifTask(mqparFile, combinedFolder, index, runOnCluster);
      } else {
        int maxIndex = nfiles;
        int nc = ncores;
        if (index + nc > maxIndex) {
          nc = maxIndex - index;
        }
        Work.ResultsReaderAif2 w = new Work.ResultsReaderAif2(mqparFile, index, nc, infoFolder, combinedFolder, runOnCluster);
        w.Start();
      }

      if (mainTmp != null && runOnCluster) {
        FileUtils.Rmdir(mainTmp + "\\ps");
      }
    }

    /// <summary>
    /// Parses every standard res file whose position in the normal list is index plus a multiple of
    /// the raw file count.
    /// </summary>
    public static void ReadSearchEngineResultsNormalTask(string mqparFile, string combinedFolder, int index, bool runOnCluster) {
      MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
      IList<string> normal, fullRange;
      SplitResFiles(SearchEngineAnalysis.GetResFiles(combinedFolder), out normal, out fullRange);
      string[][] splited = normal.Split(1);
      int nfiles = splited.Length;
      
      string tmpFoler =  mqpar.GetMainTempFolder();
      ProteinSet protSet;
      // Opens the protein set from the staged copy when on a cluster with a temp folder, and from
      // the parameters otherwise. It is disposed once all assigned files are parsed.
      if (tmpFoler != null && runOnCluster) {
        protSet = new ProteinSet(tmpFoler + "\\ps");
      } else {
        protSet = mqpar.GetProteinSet();
      }

      // Strides by the number of raw files: with 3 raw files, 7 res files and index 1, res files 1
      // and 4 are parsed.
      for (int i = index; i < nfiles; i += mqpar.FilePaths.Length) {
        ReadAndromedaResults.ReadSearchEngineResultsNormal(mqpar, combinedFolder, i, protSet);
      }
      protSet.Dispose();
    }

    /// <summary>
    /// Second-peptide task: res file names are derived from the apl files in 'secpepFiles', then
    /// assigned with the same stride.
    /// </summary>
    public static void ReadSearchEngineResultsSpTask(string mqparFile, string combinedFolder, int index, bool runOnCluster) {
      MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
      List<string> aplFiles, parFiles;
      ReadSecpepAplFiles(combinedFolder, out aplFiles, out parFiles);
      string[] resFiles = SecondPeptide.ToResFiles(aplFiles.ToArray());
      string[][] splited = resFiles.Split(1);
      int nfiles = splited.Length;

      string tmpFoler =  mqpar.GetMainTempFolder();
      ProteinSet protSet;
      if (tmpFoler != null && runOnCluster) {
        protSet = new ProteinSet(tmpFoler + "\\ps");
      } else {
        protSet = mqpar.GetProteinSet();
      }

      for (int i = index; i < nfiles; i += mqpar.FilePaths.Length) {
        ReadAndromedaResults.ReadSearchEngineResultsSp(mqpar, combinedFolder, i, protSet);
      }
      protSet.Dispose();
    }

    /// <summary>
    /// All-ion task over the fullRange res files, with the same stride.
    /// </summary>
    public static void ReadSearchEngineResultsAifTask(string mqparFile, string combinedFolder, int index, bool runOnCluster) {
      MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
      IList<string> normal, fullRange;
      SplitResFiles(SearchEngineAnalysis.GetResFiles(combinedFolder), out normal, out fullRange);
      string[][] splited = fullRange.Split(1);
      int nfiles = splited.Length;

      string tmpFoler =  mqpar.GetMainTempFolder();
      ProteinSet protSet;
      if (tmpFoler != null && runOnCluster) {
        protSet = new ProteinSet(tmpFoler + "\\ps");
      } else {
        protSet = mqpar.GetProteinSet();
      }

      for (int i = index; i < nfiles; i += mqpar.FilePaths.Length) {
        ReadAndromedaResults.ReadSearchEngineResultsAif(mqpar, combinedFolder, i, protSet);
      }
      protSet.Dispose();
    }

    /// <summary>
    /// Re-reads 'secpepFiles' on each call and lets ResParser.ParseSp pick the file at index from
    /// the full list.
    /// </summary>
    private static void ReadSearchEngineResultsSp(MaxQuantParams mqpar, string combinedFolder, int index, ProteinSet proteinSet) {
      List<string> aplFiles, parFiles;
      ReadSecpepAplFiles(combinedFolder, out aplFiles, out parFiles);

      string[] resFiles = SecondPeptide.ToResFiles(aplFiles.ToArray());
      // this method distributes the task by spreading the files. so index is used and offset is not needed.
      // because res files are all grouped by raw file later, this strategy is similar to distributing by raw file.
      ResParser.ParseSp(mqpar.FilePaths, resFiles, mqpar.minPepLen, proteinSet, index);
    }

    /// <summary>
    /// Re-splits the res files on each call, so index refers to the same position in the normal
    /// list that the task counted.
    /// </summary>
    private static void ReadSearchEngineResultsNormal(MaxQuantParams mqpar, string combinedFolder, int index, ProteinSet proteinSet) {
      IList<string> normal, fullRange;
      SplitResFiles(SearchEngineAnalysis.GetResFiles(combinedFolder), out normal, out fullRange);
      // this method distributes the task by spreading the files. so index is used and offset is not needed.
      // because res files are all grouped by raw file later, this strategy is similar to distributing by raw file.
      ResParser.Parse(mqpar.FilePaths, normal, mqpar.minPepLen, proteinSet, index);
    }
    
    /// <summary>
    /// Same as the standard reader, over the fullRange list.
    /// </summary>
    private static void ReadSearchEngineResultsAif(MaxQuantParams mqpar, string combinedFolder, int index, ProteinSet proteinSet) {
      IList<string> normal, fullRange;
      SplitResFiles(SearchEngineAnalysis.GetResFiles(combinedFolder), out normal, out fullRange);
      // this method distributes the task by spreading the files. so index is used and offset is not needed.
      // because res files are all grouped by raw file later, this strategy is similar to distributing by raw file.
      ResParser.ParseAif(mqpar.FilePaths, fullRange, mqpar.minPepLen, proteinSet, index);
    }
    #endregion


    #region read results

    /// <summary>
    /// creates 'recal.txt' and 'recal.iden' files in the 'p0' folder beside each raw/mzml/wiff file.
    /// </summary>
    /// <param name="combined">folder from which the '.res' files are taken</param>
    /// <param name="mqparFile">path to a MaxQuant parameter file with extension '.mqpar'</param>
    public static void ReadResults(string combined, string mqparFile) {
      MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
      string[] rawFiles = mqpar.FilePaths;
      IList<string> normalResFiles, fullRangeResFiles;
      SplitResFiles(SearchEngineAnalysis.GetResFiles(combined), out normalResFiles, out fullRangeResFiles);

      // When a main temp folder is set, the protein set is built in a 'proteins' subfolder of it,
      // which is created here and removed at the end.
      string mainTmp = mqpar.GetMainTempFolder();
      if (mainTmp != null) {
        mainTmp = Path.Combine(mqpar.GetMainTempFolder(), "proteins");
        if (!Directory.Exists(mainTmp)) Directory.CreateDirectory(mainTmp);
      }
      PeptideListController listCtlr = new PeptideListController(mqpar.GetSearchFolder());
      ProteinSet protSet = listCtlr.GetProteinSet(mqpar.FastaFilesFirstSearch, mqpar.GetDecoyStrategy(), mqpar.includeContamiants, mqpar.equalIl, mainTmp, true);

      Dictionary<string, StreamWriter> fnames2Writers = new Dictionary<string, StreamWriter>();
      Dictionary<string, BinaryWriter> fnames2BinWriters = new Dictionary<string, BinaryWriter>();
      IDictionary<string, int> counts = new Dictionary<string, int>();

      // Opens one text writer and one binary writer per raw file, keyed by base name. The 'p0'
      // folder beside each raw file must already exist, and two raw files with the same base name
      // make Add throw.
      foreach (string rawFile in rawFiles) {
        string bname = GetBaseName(rawFile);
        string specDir = rawFile.Substring(0, rawFile.LastIndexOf('.')) + "\\p0";
        StreamWriter w = new StreamWriter(Path.Combine(specDir, "recal.txt"));
        fnames2Writers.Add(bname, w);

        string file =  Path.Combine(specDir, "recal.iden");
        BinaryWriter binWriter = FileUtils.GetBinaryWriter(file);
        // Placeholder record count, overwritten once all res files are parsed.
        binWriter.Write(0);
        fnames2BinWriters.Add(bname, binWriter);
        counts.Add(bname, 0);
      }

      // Standard res files keep peptides scoring at least 70, and all-ion files at least 35. Both
      // append to the same writers and counts.
      Parse(fnames2Writers, fnames2BinWriters, counts, normalResFiles,
       mqpar.minPepLen, protSet, 70.0);
      ParseAif(fnames2Writers, fnames2BinWriters, counts, fullRangeResFiles,
       mqpar.minPepLen, protSet, 35.0);

      foreach (StreamWriter w in fnames2Writers.GetValues()) w.Close();
      fnames2Writers.Clear();
      string[] keys = fnames2BinWriters.GetKeys();
      foreach (string key in keys) {
        BinaryWriter w = fnames2BinWriters[key];
        // Seeks back to the start so the final count replaces the placeholder 0 as the first int
        // of 'recal.iden'.
        w.BaseStream.Seek(0, SeekOrigin.Begin);
        w.Write(counts[key]);// how many records.
        w.Close();
      }
      fnames2BinWriters.Clear();
      // In the temp-folder case only, the protein set is disposed before its folder is removed.
      if (mainTmp != null) {
        protSet.Dispose();
        FileUtils.Rmdir(mainTmp);
      }
    }

    /// <summary>
    /// Takes the text between the last backslash (or slash) and the last dot: "C:\d\run1.raw" gives "run1". A
    /// path without a dot gives a negative length and throws.
    /// </summary>
    private static string GetBaseName(string filePath) {
      int slShashIndex = filePath.LastIndexOfAny(new[] { '\\', '/' });
      int dotIndex = filePath.LastIndexOf(".");
      return filePath.Substring(slShashIndex + 1, dotIndex - slShashIndex - 1);
    }

    /// <summary>
    /// Writes one text line and one binary record for each Precursor or Zm1 query that has peptides
    /// and whose best peptide scores at least minScore. A best score of 69.9 against a cutoff of 70
    /// is skipped.
    /// </summary>
    private static void Parse(IDictionary<string, StreamWriter> fnames2Writers, IDictionary<string, BinaryWriter> fnames2BinWriters,
      IDictionary<string, int> counts, IEnumerable<string> resFiles, int minPepLen, ProteinSet proteinSet, double minScore) {
      // records: MassErrPpm, Mass (for recalibration data), ScanNum, Precursor (for msms file)
      foreach (string f in resFiles) {
        IEnumerable<SearchEngineQuery> queries = ParseRes(f, minPepLen, proteinSet, false);
        foreach (SearchEngineQuery sq in queries) {
          if (sq.Count > 0 && (sq.QueryType == QueryType.Precursor || sq.QueryType == QueryType.Zm1)) {
            SearchEnginePeptide p = sq.GetBestPeptide();
            if (p.Score < minScore) continue;
            SearchEngineQueryStandard sqStd = (SearchEngineQueryStandard) sq;
            // sq.RawFile must match a base-name key made in ReadResults, or the lookup throws.
            StreamWriter w = fnames2Writers[sq.RawFile];
            w.WriteLine(p.MassErrorPpm + "\t" + p.Mass + "\t" + sqStd.ScanNum + "\t" + sqStd.Precursor);

            BinaryWriter binW = fnames2BinWriters[sq.RawFile];
            // Binary record layout: the scan number as an int, then whatever the peptide writes.
            // The count tracks records per raw file.
            binW.Write(sqStd.ScanNum); // integer
            p.Write(binW);
            int c = counts[sq.RawFile];
            counts[sq.RawFile] = c + 1;
          }
        }
      }
    }

    /// <summary>
    /// Like Parse but for all-ion queries, with no query-type filter. The query Index goes where
    /// Parse writes the scan number, and the precursor column is written as 0.
    /// </summary>
    private static void ParseAif(IDictionary<string, StreamWriter> fnames2Writers, IDictionary<string, BinaryWriter> fnames2BinWriters,
      IDictionary<string, int> counts, IEnumerable<string> resFiles, int minPepLen, ProteinSet proteinSet, double minScore) {
      foreach (string f in resFiles) {
        IEnumerable<SearchEngineQuery> queries = ParseRes(f, minPepLen, proteinSet, true);
        // The foreach casts each parsed query to SearchEngineQueryAif, which holds because
        // ParseRes was called with aif set to true.
        foreach (SearchEngineQueryAif sq in queries) {
          if (sq.Count > 0) {
            SearchEnginePeptide p = sq.GetBestPeptide();
            if (p.Score < minScore) continue;
            StreamWriter w = fnames2Writers[sq.RawFile];
            w.WriteLine(p.MassErrorPpm + "\t" + p.Mass + "\t" + sq.Index + "\t" + 0);
            
            BinaryWriter binW = fnames2BinWriters[sq.RawFile];
            binW.Write(sq.Index); // integer
            p.Write(binW);
            int c = counts[sq.RawFile];
            counts[sq.RawFile] = c + 1;
          }
        }
      }
    }

    /// <summary>
    /// Reads a whole res file into a list of queries. Lines starting with '&gt;' open a new query,
    /// and the non-empty lines after it are added to it as peptides numbered from 0.
    /// </summary>
    private static IEnumerable<SearchEngineQuery> ParseRes(string resFile, int minPepLen, ProteinSet proteinSet, bool aif) {
      // FileShare.ReadWrite lets the file be opened while another handle has it open for writing.
      StreamReader reader = new StreamReader(new FileStream(resFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
      List<SearchEngineQuery> queries = new List<SearchEngineQuery>();
      // Skips the 'allionfrag' line already checked by SplitResFiles.
      reader.ReadLine();
      string line = reader.ReadLine();
      // The second line has the form 'name=list'. The comma list after '=' becomes header indices,
      // with 'A' mapped to ushort.MaxValue: '0,A,2' gives 0, 65535, 2, and an empty value gives
      // none.
      string headerValue = line.Substring(line.IndexOf('=') + 1).Trim();
      string[] fields = headerValue.Length > 0 ? headerValue.Split(',') : new string[0];
      ushort[] headerIndices = new ushort[fields.Length];
      for (int i = 0; i < headerIndices.Length; i++) {
        headerIndices[i] = fields[i].Equals("A") ? ushort.MaxValue : ushort.Parse(fields[i]);
      }

      SearchEngineQuery query = null;
      int peptideIndex = 0;
      while ((line = reader.ReadLine()) != null) {
        line = line.Trim();
        if (line.Length == 0) continue;
        // A new header line stores the previous query before replacing it. Lines before the first
        // '>' are ignored.
        if (line.StartsWith(">")) {
          if (query != null) queries.Add(query);
          if (aif) {
            query = new SearchEngineQueryAif(line.Substring(1));
          } else {
            query = new SearchEngineQueryStandard(line.Substring(1), headerIndices);
          }
          peptideIndex = 0;
        } else if (query != null) {
          query.Add(peptideIndex++, line, proteinSet, minPepLen);
        }
      }
      // The last query has no following header line, so it is added here.
      if (query != null) queries.Add(query);
      reader.Close();
      return queries.ToArray();
    }
    #endregion
  }
}
