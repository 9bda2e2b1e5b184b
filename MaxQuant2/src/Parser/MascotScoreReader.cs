/*
 * Builds a lookup from raw file name, then scan number, to the best Mascot peptide across a set of
 * .dat result files. ParseDats passes each file to ParseDat1, which calls ParseDat and keeps the
 * highest-scoring peptide per raw file and scan. ParseDat reads each file twice. The first pass
 * creates one query per query section from its encoded title, and the second attaches peptide hits
 * from the peptides section by query number, so it depends on the first. Parse errors show a
 * message box and are rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BasicLib.Util;
using MsLib.Data;
using MsLib.Enums;

namespace MaxQuant2.Parser
{
    public static class MascotScoreReader
    {
        /// <summary>
        /// Results from all files are merged into one dictionary; a later file replaces an entry
        /// only with a strictly higher score, so on a tie the first peptide seen is kept.
        /// </summary>
        public static Dictionary<string, Dictionary<int, Pepinfo>> ParseDats(string[] datFiles)
        {
            var dict = new Dictionary<string, Dictionary<int, Pepinfo>>();
            foreach (var datFile in datFiles)
            {
                ParseDat1(datFile, dict);
            }
            return dict;
        }

        private static void ParseDat1(string datFile,
            IDictionary<string, Dictionary<int, Pepinfo>> dict)
        {
            var queries = ParseDat(datFile);
            foreach (var query in queries)
            {
                var rawFile = query.RawFile;
                var scanNum = query.ScanNum;
                // Queries whose best peptide is null contribute nothing, so a raw file with no
                // hits gets no inner dictionary.
                var pep = query.GetBestPeptide();
                if (pep != null)
                {
                    var score = pep.Score;
                    var seq = pep.Sequence;
                    var ppmDev = (float) pep.MassErrorPpm;
                    var val = new Pepinfo {score = score, sequence = seq, ppmDev = ppmDev};
                    if (!dict.ContainsKey(rawFile))
                    {
                        dict.Add(rawFile, new Dictionary<int, Pepinfo>());
                    }
                    if (!dict[rawFile].ContainsKey(scanNum))
                    {
                        dict[rawFile].Add(scanNum, val);
                    }
                    else
                    {
                        if (score > dict[rawFile][scanNum].score)
                        {
                            dict[rawFile][scanNum] = val;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads a Mascot .DAT results file.
        /// 
        /// Returns the queries found in this file together with their peptides.
        /// </summary>
        private static IEnumerable<SearchEngineQuery2> ParseDat(string datFile)
        {
            // Keyed by the Mascot query number taken from the section header.
            var queryLines = new Dictionary<int, SearchEngineQuery2>();

            var sr = new StreamReader(datFile);

            DatFileSection fileSection = DatFileSection.Undefined;
            int queryID = -1;
            string line = null;
            int linenum = 0;

            try
            {
                while ((line = sr.ReadLine()) != null)
                {
                    linenum++;
                    // A section header ends in a quoted name, e.g. name="query12": the text after
                    // the first quote is taken and the last character is dropped, giving "query12"
                    // and queryID 12.
                    if (line.StartsWith("Content-Type: application/x-Mascot"))
                    {
                        line = line.Substring(line.IndexOf("\"") + 1);
                        line = line.Substring(0, line.Length-1);
                        if (line.StartsWith("query"))
                        {
                            fileSection = DatFileSection.Query;
                            queryID = int.Parse(line.Substring("query".Length));
                        }
                        else fileSection = line.StartsWith("parameters") ? DatFileSection.Parameters : DatFileSection.Undefined;
                        continue;
                    }
                    switch (fileSection)
                    {
                        case DatFileSection.Query:
                            try
                            {
                                int sepInd = line.IndexOf('=');
                                // Lines without '=' carry no key/value pair and are skipped.
                                if (sepInd < 0)
                                    continue;

                                string name = line.Substring(0, sepInd); //key
                                string val = line.Substring(sepInd + 1); //value

                                // The title value is percent-encoded. For
                                // "RawFile%3a%20run%2d1%2eraw%20Index%3a%20512%20_multi_" the scan
                                // number is the text between "Index%3a%20" and the next "%20_"
                                // (512), and the raw file is the text between "RawFile%3a%20" and
                                // the last "%2eraw", decoded to "run-1".
                                if (name.StartsWith("title"))
                                {
                                    int fileInd = val.IndexOf("Index%3a%20");
                                    string scannr = val.Substring(fileInd + "Index%3a%20".Length);

                                    scannr = scannr.Substring(0, scannr.IndexOf("%20_"));
                                    int scanNum = int.Parse(scannr);

                                    int start = val.IndexOf("RawFile%3a%20") + "RawFile%3a%20".Length;
                                    int last = val.LastIndexOf("%2eraw");
                                    string rawFile = val.Substring(start, last-start);
                                    rawFile = DeHtmlify(rawFile);

                                    QueryType dat;
                                    // The markers are tested in this order, so a title containing
                                    // both "_multi_" and "_iso_" is TRIPLET.
                                    if (val.IndexOf("_multi_") != -1) dat = QueryType.TRIPLET;
                                    else if (val.IndexOf("_iso_") != -1) dat = QueryType.LIGHT;
                                    else if (val.IndexOf("_peak_") != -1) dat = QueryType.HEAVY;
                                    else
                                    {
                                        // Caught by the catch below, which reports the line and
                                        // rethrows.
                                        throw new Exception("Invalid title: " + val);
                                    }

                                    // Only the first title line seen for a query ID creates its
                                    // query.
                                    if (!queryLines.ContainsKey(queryID))
                                    {
                                        queryLines.Add(queryID, new SearchEngineQuery2(scanNum, new string(rawFile.ToCharArray()), dat));
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // After this message the exception also reaches the outer catch,
                                // so the user sees a second message before the exception leaves
                                // ParseDat.
                                System.Windows.Forms.MessageBox.Show("The query at line " + linenum + ": " + line +
                                                 " does not adhere to the MaxQuant standard format. Are you sure that "
                                                 + "the .dat files were generated using the .msm files written by "
                                                 + "Quant.exe into the 'combined' folder?");
                                throw;
                            }
                            break;
                        // Parameter lines are scanned but no value is kept; both branches just
                        // break.
                        case DatFileSection.Parameters:
                            var equalsIndex = line.IndexOf('=');
                            if (equalsIndex < 0) //not a key=value pair
                            {
                                break;
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions whose message starts with "Protein" are shown as they are instead of
                // with the line context.
                if (e.Message.StartsWith("Protein"))
                {
                    System.Windows.Forms.MessageBox.Show(e.Message);
                    throw;
                }
                System.Windows.Forms.MessageBox.Show("Problems parsing line " + linenum + " of dat file " + datFile +
                                 ": " + line);
                throw;
            }

            sr.Close();

            // Second pass over the same file; every hit must refer to a query created in the first
            // pass, or queryLines[querynum] throws and ends up in the catch below.
            sr = new StreamReader(datFile);

            bool isPeptides = false;
            line = null;
            linenum = 0;

            try
            {
                while ((line = sr.ReadLine()) != null)
                {
                    linenum++;
                    if (line.StartsWith("Content-Type: application/x-Mascot"))
                    {
                        line = line.Substring(line.IndexOf("\"") + 1);
                        line = line.Substring(0, line.Length - 1);
                        // Only lines in the "peptides" section are examined; every other section
                        // switches this off.
                        isPeptides = line.StartsWith("peptides");
                        continue;
                    }
                    if (isPeptides)
                    {
                        // Hit lines look like "q12_p3=...": the digits between 'q' and the first
                        // '_' give query 12, and the rest "p3" is the key.
                        if (!line.StartsWith("q"))
                            continue;
                        int under = line.IndexOf("_");
                        int querynum = int.Parse(line.Substring(1, under - 1));

                        line = line.Substring(under + 1);

                        int sepInd = line.IndexOf('=');
                        string name = line.Substring(0, sepInd); //key

                        string val = line.Substring(sepInd + 1); //value

                        // A value starting with "-1" marks an empty hit slot and is skipped.
                        if (val.StartsWith("-1"))
                            continue;
                        // Keys with a further underscore, such as "p3_terms", describe extra
                        // fields of a hit, not the hit itself, and are skipped.
                        if (name.Contains("_"))
                            continue;

                        // Hit rank within the query, e.g. 3 for "p3".
                        int x = int.Parse(name.Substring(1));

                        if (val.StartsWith("-1"))
                            continue;

                        // The value splits at the first ';' into comma fields for the hit and a
                        // tail whose top-level commas are counted.
                        int ind = val.IndexOf(';');
                        string main = val.Substring(0, ind); //key

                        string unimodStr = val.Substring(ind + 1); //value

                        var mainSplit = main.Split(',');
                        var allInds = AllIndicesOfComma(unimodStr);

                        // One entry per field of the tail after ';', each set to -1.
                        int[] nms = new int[allInds.Length - 1];
                        for (int i = 0; i < allInds.Length - 1; i++)
                        {
                            nms[i] = -1;
                        }

                        // The fifth comma field is the peptide sequence; only sequences accepted
                        // by DigestionUtil.ValidPeptide are added.
                        string pep = mainSplit[4];
                        if (DigestionUtil.ValidPeptide(pep))
                        {
                            queryLines[querynum].AddPeptide(x, new SearchEnginePeptide2(mainSplit, nms));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (e.Message.StartsWith("Protein"))
                {
                    System.Windows.Forms.MessageBox.Show(e.Message);
                    throw;
                }
                System.Windows.Forms.MessageBox.Show("Problems parsing line " + linenum + " of dat file " + datFile +
                                 ": " + line);
                throw;
            }

            sr.Close();

            // Returns the queries from the first pass, including those that received no peptides.
            return ArrayUtils.GetValues<int, SearchEngineQuery2>(queryLines);
        }

        private enum DatFileSection
        {
            Undefined,
            Query,
            Parameters
        }

        /// <summary>
        /// Replaces lowercase percent escapes only, so "%2E" stays unchanged. "%25" is decoded
        /// after most of the others, so "%252e" becomes "%2e" rather than ".".
        /// </summary>
        public static string DeHtmlify(string s)
        {
            s = s.Replace("%2e", ".");
            s = s.Replace("%2d", "-");
            s = s.Replace("%2c", ",");
            s = s.Replace("%2b", "+");
            s = s.Replace("%24", "$");
            s = s.Replace("%26", "&");
            s = s.Replace("%2f", "/");
            s = s.Replace("%3a", ":");
            s = s.Replace("%3b", ";");
            s = s.Replace("%3d", "=");
            s = s.Replace("%3f", "?");
            s = s.Replace("%40", "@");
            s = s.Replace("%20", " ");
            s = s.Replace("%3c", "<");
            s = s.Replace("%3e", ">");
            s = s.Replace("%28", "(");
            s = s.Replace("%29", ")");
            s = s.Replace("%23", "#");
            s = s.Replace("%25", "%");
            s = s.Replace("%7b", "{");
            s = s.Replace("%7d", "}");
            s = s.Replace("%7c", "|");
            s = s.Replace("%5c", "\\");
            s = s.Replace("%5e", "^");
            s = s.Replace("%7e", "~");
            s = s.Replace("%5b", "[");
            s = s.Replace("%5d", "]");
            s = s.Replace("%60", "`");
            return s;
        }

        /// <summary>
        /// Returns -1, then the index of each comma outside double quotes, then str.Length, so the
        /// result has one more element than the number of fields. For a,"b,c",d the comma at index
        /// 4 lies inside quotes, giving [-1,1,7,9], i.e. three fields. str must be non-empty
        /// because str[0] is read.
        /// </summary>
        private static int[] AllIndicesOfComma(String str)
        {
            var inQuotes = new int[str.Length];
            // Running count of quote characters up to and including each position; an odd count
            // means the position is inside quotes.
            inQuotes[0] = str[0] == '"' ? 1 : 0;
            for (int i = 1; i < inQuotes.Length; i++)
            {
                inQuotes[i] = inQuotes[i - 1];
                if (str[i] == '"') inQuotes[i]++;
            }

            List<int> prelim = new List<int>() { -1 };
            var index = str.IndexOf(',');
            while (index != -1)
            {
                if (inQuotes[index] % 2 == 0)
                {
                    prelim.Add(index);
                }
                index = str.IndexOf(',', index + 1);
            }
            prelim.Add(str.Length);
            return prelim.ToArray();
        }

        /// <summary>
        /// Best hit per scan: its score, its mass error in ppm (narrowed to float) and its
        /// sequence.
        /// </summary>
        public struct Pepinfo
        {
            public float score;
            public float ppmDev;
            public string sequence;
        }
    }
}
