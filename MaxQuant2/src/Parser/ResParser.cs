/*
 * Reads search-engine result files and writes the identifications in them to output files named
 * after each raw file. Each public entry point picks one group of result files by index, parses
 * every query in them, and files the queries under the base name of their raw file and, for
 * standard and AIF results, under their QueryType. It then writes one output per raw file and
 * type, named with a type suffix plus "_" and the group index, and finally disposes every query
 * and clears the maps. The three query kinds share one text format: a skipped first line, a
 * key=value line of comma-separated MS2 intensity values, then blocks that each start with a ">"
 * header followed by peak lines.
 */
using BasicLib.Util;
using MaxQuant2.Data;
using MaxQuant2.Search;
using MsLib.Data;
using MsLib.Enums;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utils.Util;

namespace MaxQuant2.Parser
{
  public static class ResParser
  {
    /// <summary>
    /// Group size handed to Split by all three public entry points.
    /// </summary>
    public const int nsplit = 1;

    /// <summary>
    /// Splits resFiles into groups of nsplit files and parses only the group at index; with nsplit
    /// at 1 each result file is a group of its own, and the index is also appended to every output
    /// file name.
    /// </summary>
    public static void Parse(IList<string> rawFiles, IList<string> resFiles, int minPepLen, ProteinSet proteinSet, int index)
    {
      var resFilesSplit = resFiles.Split<string>(nsplit);
      var resFile = resFilesSplit[index];

      ParseFiles(rawFiles, resFile, minPepLen, proteinSet, index);
    }

    /// <summary>
    /// Same flow as Parse, but for SP queries, which are filed by raw file only, with no QueryType
    /// level.
    /// </summary>
    public static void ParseSp(string[] rawFiles, string[] resFiles, int minPepLen, ProteinSet proteinSet, int index)
    {
      var resFilesSplit = resFiles.Split<string>(nsplit);
      var resFile = resFilesSplit[index];

      ParseFilesSp(rawFiles, resFile, minPepLen, proteinSet, index);
    }

    public static void ParseAif(IList<string> rawFiles, IList<string> resFiles, int minPepLen, ProteinSet proteinSet, int index)
    {
      var resFilesSplit = resFiles.Split<string>(nsplit);
      var resFile = resFilesSplit[index];

      ParseFilesAif(rawFiles, resFile, minPepLen, proteinSet, index);
    }
    
    /// <summary>
    /// Every raw file gets three outputs, one per QueryType, even when its lists are empty; the
    /// queries are disposed only after all writes are done.
    /// </summary>
    private static void ParseFiles(IEnumerable<string> rawFiles, IEnumerable<string> resFile, int minPepLen, ProteinSet proteinSet, int splitIndex)
    {
      var queries = ParseRes(rawFiles, resFile, minPepLen, proteinSet);

      foreach (var rawFile in rawFiles)
      {
        ProcessQueries(queries, QueryType.Silac, rawFile, splitIndex);
        ProcessQueries(queries, QueryType.Tmt, rawFile, splitIndex);
        ProcessQueries(queries, QueryType.Iqp, rawFile, splitIndex);
      }

      foreach (var queriesDict in queries.Keys)
      {
        foreach (var queriesMap in queries[queriesDict].Keys)
        {
          foreach (var query in queries[queriesDict][queriesMap])
          {
            query.Dispose();
          }
          queries[queriesDict][queriesMap].Clear();
        }

        queries[queriesDict].Clear();
      }

      queries.Clear();
    }
    
    /// <summary>
    /// The dictionary indexer throws if rawFile's base name was not registered by ParseRes.
    /// </summary>
    private static void ProcessQueries(IDictionary<QueryType, Dictionary<string,  List<SearchEngineQueryStandard>>> queries, QueryType type, string rawFile, int splitIndex)
    {
      var rawFileBaseName = GetBaseName(rawFile);
      var basePathPos = MsUtil.CalcBasePathPos(rawFile);

      var queryList = queries[type][rawFileBaseName];
      var filename = basePathPos + GetSuffix(type);

      WriteIdentifications(filename + "_" + splitIndex, queryList, type);
    }
    
    private static Dictionary<QueryType, Dictionary<string, List<SearchEngineQueryStandard>>> ParseRes(IEnumerable<string> rawFiles, IEnumerable<string> resFiles, int minPepLen, ProteinSet proteinSet)
    {
      // Lists are created up front for every raw file and all three types, so each raw file always
      // has a list to write, even an empty one.
      var queries = new Dictionary<QueryType, Dictionary<string, List<SearchEngineQueryStandard>>>();
      queries[QueryType.Silac] = new Dictionary<string, List<SearchEngineQueryStandard>>();
      queries[QueryType.Tmt] = new Dictionary<string, List<SearchEngineQueryStandard>>();
      queries[QueryType.Iqp] = new Dictionary<string, List<SearchEngineQueryStandard>>();

      foreach (var rawFile in rawFiles.Select(GetBaseName))
      {
        // Dictionary.Add throws if two raw files share a base name, e.g. "a\\run1.raw" and
        // "b\\run1.raw".
        queries[QueryType.Silac].Add(rawFile, new List<SearchEngineQueryStandard>());
        queries[QueryType.Tmt].Add(rawFile, new List<SearchEngineQueryStandard>());
        queries[QueryType.Iqp].Add(rawFile, new List<SearchEngineQueryStandard>());
      }

      foreach (var queriesList in resFiles.Select(resFile => ParseRes(resFile, minPepLen, proteinSet)))
      {
        foreach (var query in queriesList)
        {
          // No lookup check here: a query whose QueryType or raw file has no list makes the
          // indexer throw. RawFile is cleared once the query has been filed, because the
          // dictionary key already records it.
          queries[query.QueryType][query.RawFile].Add(query);
          query.RawFile = null;
        }
      }

      return queries;
    }

    private static void ParseFilesSp(IEnumerable<string> rawFiles, string[] resFile, int minPepLen, ProteinSet proteinSet, int splitIndex)
    {
      var queries = new Dictionary<string, List<SearchEngineQuerySp>>();

      foreach (var rawFile in rawFiles)
      {
        var rawFileBaseName = GetBaseName(rawFile);

        queries.Add(rawFileBaseName , new List<SearchEngineQuerySp>());
      }

      var queryList = ParseResSp(resFile, minPepLen, proteinSet);

      foreach (var query in queryList)
      {
        var rawFileBaseName = query.RawFile;
        query.RawFile = null;

        // Queries for raw files outside rawFiles are skipped rather than making the indexer throw.
        if (queries.ContainsKey(rawFileBaseName))
        {
          queries[rawFileBaseName].Add(query);
        }
      }

      foreach (var rawFile in rawFiles)
      {
        var rawFileBaseName = GetBaseName(rawFile);
        var basePathPos = MsUtil.CalcBasePathPos(rawFile);
        var filename = basePathPos + GetSuffixSp();

        var queriesArray = queries[rawFileBaseName].ToArray();

        WriteIdentificationsSp(filename + "_" + splitIndex, queriesArray);
      }

      foreach (var queriesMap in queries.Keys)
      {
        foreach (var query in queries[queriesMap])
        {
          query.Dispose();
        }
        queries[queriesMap].Clear();
      }

      queries.Clear();
    }

    /// <summary>
    /// Only Silac and Tmt get lists here, so Iqp queries fail the ContainsKey check below and are
    /// dropped.
    /// </summary>
    private static void ParseFilesAif(IEnumerable<string> rawFiles, string[] resFile, int minPepLen, ProteinSet proteinSet, int splitIndex)
    {
      var queries = new Dictionary<QueryType, Dictionary<string, List<SearchEngineQueryAif>>>();
      queries[QueryType.Silac] = new Dictionary<string, List<SearchEngineQueryAif>>();
      queries[QueryType.Tmt] = new Dictionary<string, List<SearchEngineQueryAif>>();

      foreach (var rawFile in rawFiles.Select(GetBaseName))
      {
        queries[QueryType.Silac].Add(rawFile, new List<SearchEngineQueryAif>());
        queries[QueryType.Tmt].Add(rawFile, new List<SearchEngineQueryAif>());
      }

      var queryList = ParseResAif(resFile, minPepLen, proteinSet);

      foreach (var query in queryList)
      {
        var rawFile = query.RawFile;
        query.RawFile = null;

        if (queries.ContainsKey(query.QueryType) && queries[query.QueryType].ContainsKey(rawFile))
        {
          queries[query.QueryType][rawFile].Add(query);
        }
      }

      // Two outputs per raw file, Silac first, then Tmt.
      foreach (var rawFile in rawFiles)
      {
        var rawFileBaseName = GetBaseName(rawFile);
        var basePathPos = MsUtil.CalcBasePathPos(rawFile);

        var queryType = QueryType.Silac;
        var filename = basePathPos + GetSuffixAif(queryType);

        var queriesArray = queries[queryType][rawFileBaseName].ToArray();

        WriteIdentificationsAif(filename + "_" + splitIndex, queriesArray, queryType);

        queryType = QueryType.Tmt;
        filename = basePathPos + GetSuffixAif(queryType);

        queriesArray = queries[queryType][rawFileBaseName].ToArray();

        WriteIdentificationsAif(filename + "_" + splitIndex, queriesArray, queryType);
      }

      foreach (var queriesDict in queries.Keys)
      {
        foreach (var queriesMap in queries[queriesDict].Keys)
        {
          foreach (var query in queries[queriesDict][queriesMap])
          {
            query.Dispose();
          }
          queries[queriesDict][queriesMap].Clear();
        }

        queries[queriesDict].Clear();
      }

      queries.Clear();
    }
    
    /// <summary>
    /// Returns the text between the last backslash and the last dot, e.g. "C:\\data\\run1.raw"
    /// gives "run1". Forward slashes count as separators too, and a path with no dot, or
    /// whose last dot comes before the last separator, makes Substring throw.
    /// </summary>
    private static string GetBaseName(string filePath)
    {
      var slashPos = filePath.LastIndexOfAny(new[] { '\\', '/' });
      var dotPos = filePath.LastIndexOf(".");

      return filePath.Substring(slashPos + 1, dotPos - slashPos - 1);
    }

    private static void WriteIdentifications(string filePath, IList<SearchEngineQueryStandard> queries, QueryType type)
    {
      var idf = new Identifications(queries, filePath, type);
      idf.Write();
      idf.DeepDispose();
    }

    private static void WriteIdentificationsSp(string filePath, IList<SearchEngineQuerySp> queries)
    {
      var idf = new IdentificationsSp(queries, filePath);
      idf.Write();
      idf.DeepDispose();
    }

    private static void WriteIdentificationsAif(string filePath, IList<SearchEngineQueryAif> queries, QueryType type)
    {
      var idf = new IdentificationsAif(queries, filePath, type);
      idf.Write();
      idf.DeepDispose();
    }

    /// <summary>
    /// Returns null for any QueryType outside the three cases.
    /// </summary>
    internal static string GetSuffix(QueryType type)
    {
      string suffix = null;

      switch (type)
      {
        case QueryType.Silac:
          suffix = ".iden_sil";
          break;
        case QueryType.Tmt:
          suffix = ".iden_iso";
          break;
        case QueryType.Iqp:
          suffix = ".iden_peak";
          break;
      }

      return suffix;
    }

    /// <summary>
    /// Same as GetSuffix but with the "idenfrf" stem used for AIF output.
    /// </summary>
    internal static string GetSuffixAif(QueryType type)
    {
      string suffix = null;

      switch (type)
      {
        case QueryType.Silac:
          suffix = ".idenfrf_sil";
          break;
        case QueryType.Tmt:
          suffix = ".idenfrf_iso";
          break;
        case QueryType.Iqp:
          suffix = ".idenfrf_peak";
          break;
      }

      return suffix;
    }

    internal static string GetSuffixSp()
    {
      return ".idensp";
    }

    /// <summary>
    /// Parses one result file into AIF queries, using the same layout as ParseRes(TextReader).
    /// </summary>
    private static IEnumerable<SearchEngineQueryAif> ParseResAif(string datFile, int minPepLen, ProteinSet proteinSet)
    {
      var queries = new List<SearchEngineQueryAif>();

      var reader = new StreamReader(datFile);
      reader.ReadLine();
      var line = reader.ReadLine();

      // The intensity list is parsed here but not passed to SearchEngineQueryAif, unlike in the SP
      // and standard parsers.
      var ms2intensityIsoString = line.Substring(line.IndexOf('=') + 1).Trim();
      var ms2intensityIsoStringSplit = ms2intensityIsoString.Length > 0 ? ms2intensityIsoString.Split(',') : new string[0];
      var ms2intensityIso = new ushort[ms2intensityIsoStringSplit.Length];
      for (var i = 0; i < ms2intensityIso.Length; i++)
        ms2intensityIso[i] = ms2intensityIsoStringSplit[i].Equals("A") ? ushort.MaxValue : ushort.Parse(ms2intensityIsoStringSplit[i]);

      SearchEngineQueryAif query = null;
      var peakEntryIndex = 0;

      while ((line = reader.ReadLine()) != null)
      {
        line = line.Trim();
        if (line.Length == 0)
          continue;

        if (line.StartsWith(">"))
        {
          if (query != null)
            queries.Add(query);

          query = new SearchEngineQueryAif(line.Substring(1));
          peakEntryIndex = 0;
        }
        else
        {
          // Peak lines are numbered from 0 within each query; here a peak line before the first
          // ">" header reaches a null query.
          query.Add(peakEntryIndex++, line, proteinSet, minPepLen);
        }
      }
      if (query != null)
        queries.Add(query);

      reader.Close();

      return queries.ToArray();
    }

    /// <summary>
    /// Concatenates the queries of all files in the order the files are given.
    /// </summary>
    public static SearchEngineQueryAif[] ParseResAif(string[] resFiles, int minPepLen, ProteinSet proteinSet)
    {
      var results = new List<SearchEngineQueryAif>();
      foreach (var result in resFiles.Select(resFile => ParseResAif(resFile, minPepLen, proteinSet)))
      {
        results.AddRange(result);
      }

      return results.ToArray();
    }

    public static SearchEngineQuerySp[] ParseResSp(string[] resFiles, int minPepLen, ProteinSet proteinSet)
    {
      var results = new List<SearchEngineQuerySp>();

      foreach (var result in resFiles.Select(resFile => ParseResSp(resFile, minPepLen, proteinSet)))
      {
        results.AddRange(result);
      }

      return results.ToArray();
    }

    /// <summary>
    /// Like ParseRes(TextReader) but builds SearchEngineQuerySp objects; the finally block closes
    /// the reader even when parsing throws.
    /// </summary>
    public static SearchEngineQuerySp[] ParseResSp(string resFile, int minPepLen, ProteinSet proteinSet)
    {
      var queries = new List<SearchEngineQuerySp>();

      // FileShare.ReadWrite lets the file be opened while another process still has it open for
      // writing.
      var stream = new FileStream(resFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
      var reader = new StreamReader(stream);

      try
      {
        reader.ReadLine();
        var line = reader.ReadLine();

        var ms2intensityIsoString = line.Substring(line.IndexOf('=') + 1).Trim();
        var ms2intensityIsoStringSplit = ms2intensityIsoString.Length > 0 ? ms2intensityIsoString.Split(',') : new string[0];
        var ms2intensityIso = new ushort[ms2intensityIsoStringSplit.Length];

        for (var i = 0; i < ms2intensityIso.Length; i++) ms2intensityIso[i] = ms2intensityIsoStringSplit[i].Equals("A") ? ushort.MaxValue : ushort.Parse(ms2intensityIsoStringSplit[i]);

        SearchEngineQuerySp query = null;
        var gpfPeakEntryIndex = 0;

        while ((line = reader.ReadLine()) != null)
        {
          line = line.Trim();
          if (line.Length == 0)
            continue;

          if (line.StartsWith(">"))
          {
            if (query != null)
              queries.Add(query);

            query = new SearchEngineQuerySp(line.Substring(1), ms2intensityIso);
            gpfPeakEntryIndex = 0;
          }
          else
          {
            if (query != null)
              query.Add(gpfPeakEntryIndex++, line, proteinSet, minPepLen);
          }
        }

        if (query != null)
          queries.Add(query);
      }
      finally
      {
        reader.Close();
      }

      return queries.ToArray();
    }

    /// <summary>
    /// Opens the file with shared read/write access and hands the reader to the TextReader
    /// overload.
    /// </summary>
    public static SearchEngineQueryStandard[] ParseRes(string resFile, int minPepLen, ProteinSet proteinSet)
    {
      var stream = new FileStream(resFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
      var reader = new StreamReader(stream);

      var queries = ParseRes(reader, minPepLen, proteinSet);

      reader.Close();

      return queries;
    }

    /// <summary>
    /// Expects the first line to be ignorable and the second to hold "key=values", e.g. "x=0,A,3"
    /// gives [0, 65535, 3], since "A" maps to ushort.MaxValue.
    /// </summary>
    public static SearchEngineQueryStandard[] ParseRes(TextReader reader, int minPepLen, ProteinSet proteinSet)
    {
      var queries = new List<SearchEngineQueryStandard>();

      reader.ReadLine();
      var line = reader.ReadLine();

      var ms2intensityIsoString = line.Substring(line.IndexOf('=') + 1).Trim();
      // An empty value gives a zero-length array; without this check Split would yield one empty
      // string and ushort.Parse would throw.
      var ms2intensityIsoStringSplit = ms2intensityIsoString.Length > 0 ? ms2intensityIsoString.Split(',') : new string[0];
      var ms2intensityIso = new ushort[ms2intensityIsoStringSplit.Length];

      for (var i = 0; i < ms2intensityIso.Length; i++) ms2intensityIso[i] = ms2intensityIsoStringSplit[i].Equals("A") ? ushort.MaxValue : ushort.Parse(ms2intensityIsoStringSplit[i]);

      SearchEngineQueryStandard query = null;
      var gpfPeakEntryIndex = 0;

      while ((line = reader.ReadLine()) != null)
      {
        line = line.Trim();
        if (line.Length == 0)
          continue;

        if (line.StartsWith(">"))
        {
          if (query != null)
            queries.Add(query);
          // Every query shares the same intensity array, and the text after ">" is its header; the
          // previous query is stored first so that none is lost.
          query = new SearchEngineQueryStandard(line.Substring(1), ms2intensityIso);
          gpfPeakEntryIndex = 0;
        }
        else
        {
          if (query != null)
            query.Add(gpfPeakEntryIndex++, line, proteinSet, minPepLen);
        }
      }
      // Stores the last query, which no later header line would add.
      if (query != null)
        queries.Add(query);

      return queries.ToArray();
    }
  }
}
