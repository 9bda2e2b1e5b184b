/*
 * Derives sibling file names by swapping the extension, reads progress from a log file, and reads
 * and writes a list of excluded ids with an optional stop index. WriteExcludedIds writes the
 * format that ReadExcludedIds parses.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace Utils.Util
{
    public static class ConverterUtils
    {
        public static string GetOutFilename(string file, bool transform)
        {
            // For "run.raw", a transform gives "run.mrf"; otherwise the output file is the log
            // file "run.log".
            if (transform) return file.Substring(0, file.LastIndexOf('.')) + ".mrf";
            
            return GetLogFilename(file);
        }

        public static string GetTmpFilename(string file, bool transform)
        {
            return GetOutFilename(file, transform) + ".temp";
        }
        public static string GetLogFilename(string file)
        {
            return file.Substring(0, file.LastIndexOf('.')) + ".log";
        }

        public static string GetErrorFilename(string file)
        {
            return file.Substring(0, file.LastIndexOf('.')) + ".error";
        }

        public static string GetExcludeFilename(string file)
        {
            return file.Substring(0, file.LastIndexOf('.')) + ".exclude";
        }

        /// <summary>
        /// Reads the log backwards from its last line and stops at "&lt;end&gt;" (finished), at
        /// "&lt;start&gt;", or once both scan numbers are found. "started" only means the file has
        /// at least one line.
        /// </summary>
        public static void ReadLastScannumbers(string logfile, out int ms1Scan, out int ms2Scan, out bool started, out bool finished)
        {
            
            ms1Scan = -1;
            ms2Scan = -1;
            finished = false;
            started = false;
            var lines = File.ReadAllLines(logfile);
            if (!lines.Any()) return;
            started = true;
            for (var i = lines.Count() - 1; i >= 0; i--)
            {
                if (lines[i].StartsWith("<end>"))
                {
                    // If "<end>" is the last line, both scan numbers stay -1.
                    finished = true;
                    return;
                }
                if (lines[i].StartsWith("<start>")) return;
                if (lines[i].StartsWith("stop") || lines[i].StartsWith("skip")) continue;
                // Data lines are a scan number, a tab, then a type: "full" sets the MS1 scan and
                // any other type sets the MS2 scan. For the lines "10\tfull" and "11\tx", read
                // backwards, ms2Scan is 11, then ms1Scan is 10.
                var split = lines[i].Split(new[] { "\t" }, StringSplitOptions.None);
                if (split[1] == "full")
                    ms1Scan = int.Parse(split[0]);
                else
                    ms2Scan = int.Parse(split[0]);
                if (ms1Scan != -1 && ms2Scan != -1) return;
            }
        }

        /// <summary>
        /// Adds one integer id per line to the set. A line beginning with "end" in any case sets
        /// stopIndex from the text after it, so "end 42" gives 42, and reading stops there. Without
        /// such a line, stopIndex is unchanged.
        /// </summary>
        public static void ReadExcludedIds(HashSet<int> excludedIds, string excludeFile, ref int stopIndex)
        {
            var sr = new StreamReader(excludeFile);
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                if (line.ToLower().StartsWith("end"))
                {
                    line = line.Substring(3);
                    line = line.Trim();
                    stopIndex = int.Parse(line);
                    sr.Close();
                    return;
                }
                var id = int.Parse(line);
                excludedIds.Add(id);
            }
            sr.Close();
        }

        public static void WriteExcludedIds(HashSet<int> excludedIds, string excludeFile, ref int stopIndex)
        {
            var sw = new StreamWriter(excludeFile);

            foreach (var id in excludedIds)
            {
                sw.WriteLine(id);
            }

            // A stopIndex of -1 means no stop index, so no end line is written.
            if (stopIndex != -1) sw.WriteLine("end " + stopIndex);

            sw.Dispose();
        }
    }
}
