/*
 * Reads a tab-separated annotation table, which may be gzipped, and builds one annotation object
 * for each row whose first column names at least one wanted accession. All of that row's wanted
 * accessions share the object. ReadMapping streams the rows and hands each kept row, along with
 * the header, to Parse. Parse reads the fixed columns by position and finds the feature columns by
 * their header prefix. Missing trailing columns read as empty strings, so short rows still parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Utils.Parser;

namespace MaxQuant2.ProteinTasks
{
    /// <summary>
    /// The annotation of one UniProt entry as written to the annotation file (maxquantAnnot.txt):
    /// accessions, gene name, protein names, Pfam domains, PDB ids, modifications, then one column
    /// per UniProt feature type.
    /// </summary>
    public class MiniProteinAnnotation
    {
        public string GeneName { get; private set; }
        public string ProteinName { get; private set; }
        public string[] PfamIds { get; private set; }
        public string[] PfamNames { get; private set; }
        public string[] PfamDescriptions { get; private set; }
        public int[] PfamStart { get; private set; }
        public int[] PfamEnd { get; private set; }
        public string[] Pdbs { get; private set; }
        public Dictionary<FeatureType, List<UniprotFeature>> Features { get; private set; }

        /// <summary>
        /// Reads the annotations of the given accessions from the file, which may be gzipped
        /// (".gz"). An entry is found under each of its accessions.
        /// </summary>
        public static Dictionary<string, MiniProteinAnnotation> ReadMapping(string file, HashSet<string> accessions)
        {
            var result = new Dictionary<string, MiniProteinAnnotation>();
            Stream stream = File.OpenRead(file);
            // Compression is chosen from the file name's extension alone, case-insensitively; the
            // content is not inspected.
            if (file.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
                stream = new GZipStream(stream, CompressionMode.Decompress);
            using (var reader = new StreamReader(stream))
            {
                string header = reader.ReadLine();
                // An empty file gives an empty map; the header is kept because feature columns are
                // recognized by their header text.
                if (header == null) return result;
                string[] columns = header.Split('\t');
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] w = line.Split('\t');
                    // Column 0 holds semicolon-separated accessions, and only those asked for are
                    // kept: "P1;P2;P3" with only P2 wanted gives just P2. Rows with none are
                    // skipped before parsing.
                    string[] accs = w[0].Split(';').Where(accessions.Contains).ToArray();
                    if (accs.Length == 0) continue;
                    MiniProteinAnnotation annot = Parse(w, columns);
                    // The row is parsed once and the same object is shared by all its kept
                    // accessions; an accession already mapped by an earlier row keeps that first
                    // annotation.
                    foreach (string acc in accs)
                        if (!result.ContainsKey(acc)) result.Add(acc, annot);
                }
            }
            return result;
        }

        private static MiniProteinAnnotation Parse(string[] w, string[] columns)
        {
            // Indexes past the row's end read as empty, which Split turns into an empty array.
            Func<int, string> col = i => i < w.Length ? w[i] : "";
            var a = new MiniProteinAnnotation
            {
                GeneName = col(1), ProteinName = col(2), Pdbs = Split(col(4), ';'),
                Features = new Dictionary<FeatureType, List<UniprotFeature>>()
            };
            // Pfam domains are "id,name,description,start,end", separated by semicolons.
            string[][] pfams = Split(col(3), ';').Select(s => s.Split(',')).Where(p => p.Length >= 5).ToArray();
            // Entries with fewer than five comma fields were dropped above, so the five Pfam
            // arrays have equal length and stay aligned by index; a start or end that is not an
            // integer becomes -1.
            a.PfamIds = pfams.Select(p => p[0]).ToArray();
            a.PfamNames = pfams.Select(p => p[1]).ToArray();
            a.PfamDescriptions = pfams.Select(p => p[2]).ToArray();
            a.PfamStart = pfams.Select(p => ParseInt(p[3])).ToArray();
            a.PfamEnd = pfams.Select(p => ParseInt(p[4])).ToArray();
            const string prefix = "UniprotFeature:";
            // Feature columns are searched from index 6 on and recognized by the header prefix;
            // the rest of the header text names the feature type.
            for (int i = 6; i < columns.Length; i++)
            {
                if (!columns[i].StartsWith(prefix)) continue;
                // Entries that UniprotFeature.Parse returns as null are dropped, and a type with
                // no remaining features gets no key in Features.
                var features = Split(col(i), ';').Select(UniprotFeature.Parse).Where(f => f != null).ToList();
                if (features.Count > 0) a.Features[FeatureType.GetFeatureType(columns[i].Substring(prefix.Length))] = features;
            }
            return a;
        }

        private static string[] Split(string s, char separator)
        {
            // Null or empty input gives an empty array rather than the single empty element
            // string.Split would return.
            return string.IsNullOrEmpty(s) ? new string[0] : s.Split(separator);
        }

        private static int ParseInt(string s)
        {
            int x;
            return int.TryParse(s, out x) ? x : -1;
        }
    }
}
