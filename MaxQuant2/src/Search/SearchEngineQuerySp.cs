using System.Text.RegularExpressions;
using BasicLib.Util;
using MsLib.Search;

namespace MaxQuant2.Search
{
    /// <summary>
    /// A class representing a query for a spectrum in a search engine search
    /// </summary>
    public class SearchEngineQuerySp
    {
        /// <summary>
        /// Get peptides
        /// </summary>
        /// <returns>The array of peptides</returns>
        public SearchEnginePeptide[] GetPeptides()
        {
            return ArrayUtils.GetValues(peptides);
        }

        /// <summary>
        /// The greedy (.*) runs to the last " Index: " that is followed by digits, so raw file
        /// names may contain spaces.
        /// </summary>
        private readonly Regex regex0 = new Regex("RawFile: (.*) Index: ([0-9]+)");
        private readonly Regex regex1 = new Regex("Silind: (.*)");

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="line">The result line</param>
        /// <param name="fixedMods">The fixed modifications</param>
        public SearchEngineQuerySp(string line, ushort[] fixedMods)
        {
            RawFile = regex0.Match(line).Groups[1].Value;
            // ScanNum is the number after "Index:", while Index is read from the text after
            // "Silind:". If a pattern does not match, the group value is empty and int.Parse
            // throws FormatException.
            ScanNum = int.Parse(regex0.Match(line).Groups[2].Value);
            Index = int.Parse(regex1.Match(line).Groups[1].Value);
            FixedMods = fixedMods;
        }

        public string RawFile { get; set; }

        public ushort[] FixedMods { get; private set; }

        public int ScanNum { get; private set; }

        public int Index { get; private set; }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            FixedMods = null;
            // Each peptide is disposed before the dictionary is cleared, so a second Dispose call
            // finds nothing left to release.
            foreach (var tested in peptides)
                tested.Value.Dispose();
            peptides.Clear();
        }

        private readonly System.Collections.Generic.Dictionary<int, SearchEnginePeptide>
            peptides = new System.Collections.Generic.Dictionary<int, SearchEnginePeptide>();

        /// <summary>
        /// Add a peptide from a result line
        /// </summary>
        /// <param name="count">The result count</param>
        /// <param name="line">The result line</param>
        /// <param name="proteinSet">The protein set</param>
        /// <param name="minLength">The min peptide length</param>
        public void Add(int count, string line, MsLib.Data.ProteinSet proteinSet, int minLength)
        {
            SearchEnginePeptide new_peptide = new SearchEnginePeptide(line, proteinSet);
            // Shorter peptides are dropped. A repeated count makes Dictionary.Add throw
            // ArgumentException.
            if (new_peptide.Sequence.Length >= minLength)
                peptides.Add(count, new_peptide);
        }
    }
}
