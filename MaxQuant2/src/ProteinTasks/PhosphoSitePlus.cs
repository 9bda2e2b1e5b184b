using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MaxQuant2.ProteinTasks
{
    /// <summary>
    /// Reads the known modification sites of the PhosphoSitePlus site data sets in a folder.
    /// </summary>
    public static class PhosphoSitePlus
    {
        /// <summary>
        /// Maps each UniProt accession (column ACC_ID) to its sites (column MOD_RSD, e.g. "S15-p"),
        /// written "type,position" and separated by semicolons, for example "S-p,15;T-p,18". A
        /// missing folder gives an empty map.
        /// </summary>
        public static Dictionary<string, string> ParsePhosphoSite(string folder)
        {
            var sites = new Dictionary<string, List<string>>();
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder))
                    ReadFile(file, sites);
            }
            return sites.ToDictionary(kv => kv.Key, kv => string.Join(";", kv.Value));
        }

        private static void ReadFile(string file, Dictionary<string, List<string>> sites)
        {
            int accCol = -1, modCol = -1;
            foreach (string line in File.ReadLines(file))
            {
                string[] w = line.Split('\t');
                if (accCol < 0)
                {
                    // Lines before the header row are notes.
                    accCol = System.Array.IndexOf(w, "ACC_ID");
                    modCol = System.Array.IndexOf(w, "MOD_RSD");
                    if (modCol < 0) accCol = -1;
                    continue;
                }
                if (w.Length <= System.Math.Max(accCol, modCol)) continue;
                string rsd = w[modCol].Trim();
                int dash = rsd.IndexOf('-');
                if (rsd.Length < 2 || dash < 2) continue;
                string site = rsd.Substring(0, 1) + rsd.Substring(dash) + "," + rsd.Substring(1, dash - 1);
                string acc = w[accCol].Trim();
                if (!sites.ContainsKey(acc)) sites.Add(acc, new List<string>());
                sites[acc].Add(site);
            }
        }
    }
}
