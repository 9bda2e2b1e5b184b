/*
 * Two query classes each parse one header line with a regular expression into a raw file name, a
 * scan index and a type tag, and the Standard class also reads a precursor number. The tag is
 * mapped to a QueryType. Add then collects peptides parsed from later lines, keyed by the caller's
 * count and dropping those shorter than minLength. GetBestPeptide picks the highest-scoring
 * peptide, and Dispose disposes every peptide and empties the dictionary.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BasicLib.Util;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Search;

namespace MaxQuant2.Search
{
    public class SearchEngineQueryStandard : SearchEngineQuery
    {
        public ushort[] FixedMods { get; private set; }

        public int ScanNum { get; private set; }

        public byte Precursor { get; private set; }

        /// <summary>
        /// The bracket group is a character class, so it accepts any run of those letters or '|'
        /// between underscores, and the switch decides which tags are valid.
        /// </summary>
        private static readonly Regex regex0 = new Regex("RawFile: (.*) Index: ([0-9]+) Precursor: ([0-9]+) (_[peak|iso|multi]+_)");

        private readonly Dictionary<int, SearchEnginePeptide> peptides = new Dictionary<int, SearchEnginePeptide>();

        /// <summary>
        /// For "RawFile: a Index: 12 Precursor: 3 _peak_" this gives RawFile "a", ScanNum 12,
        /// Precursor 3 and QueryType Ms2. If the line does not match, the empty groups make
        /// int.Parse throw, and a precursor above 255 makes byte.Parse overflow.
        /// </summary>
        public SearchEngineQueryStandard(string line, ushort[] fixedMods)
        {
            RawFile = regex0.Match(line).Groups[1].Value;
            ScanNum = int.Parse(regex0.Match(line).Groups[2].Value);
            Precursor = byte.Parse(regex0.Match(line).Groups[3].Value);
            var type = regex0.Match(line).Groups[4].Value;

            switch (type)
            {
                case "_multi_":
                    QueryType = QueryType.MultiplexedMs;
                    break;
                case "_iso_":
                    QueryType = QueryType.TimsTagMs;
                    break;
                case "_peak_":
                    QueryType = QueryType.Ms2;
                    break;
                default:
                    // A tag that passes the regex but is not one of the three exact strings stops
                    // construction here.
                    throw new System.Exception("Unknown type: " + type);
            }

            FixedMods = fixedMods;
        }

        public override int Count => peptides.Count;

        public sealed override QueryType QueryType { get; set; }

        public sealed override string RawFile { get; set; }

        public override SearchEnginePeptide[] GetPeptides()
        {
            return ArrayUtils.GetValues(peptides);
        }

        public override void Dispose()
        {
            // Dispose also drops the fixed modification array, so FixedMods is null afterwards.
            FixedMods = null;
            foreach (var pair in peptides)
            {
                pair.Value.Dispose();
            }
            peptides.Clear();
        }

        /// <summary>
        /// Dictionary.Add throws if the same count is added twice, while a peptide that is too
        /// short is silently skipped and never uses its key.
        /// </summary>
        public override void Add(int count, string line, ProteinSet proteinSet, int minLength)
        {
            var peptide = new SearchEnginePeptide(line, proteinSet);
            
            if (peptide.Sequence.Length < minLength)
            {
                return;
            }
            
            peptides.Add(count, peptide);
        }

        /// <summary>
        /// The comparison is strict, so when scores tie the first peptide that GetValues returns
        /// wins.
        /// </summary>
        public override SearchEnginePeptide GetBestPeptide()
        {
            if (peptides.Count == 0)
            {
                return null;
            }
            SearchEnginePeptide candidate = null;
            var best = double.MinValue;
            foreach (var currentPeptide in ArrayUtils.GetValues(peptides))
            {
                if (currentPeptide.Score > best)
                {
                    candidate = currentPeptide;
                    best = currentPeptide.Score;
                }
            }

            return candidate;
        }
    }

    /// <summary>
    /// Uses the same header format as the Standard class, but without the precursor field and
    /// without fixed modifications.
    /// </summary>
    public class SearchEngineQueryAif : SearchEngineQuery
    {
        public sealed override string RawFile { get; set; }

        public int Index { get; private set; }

        /// <summary>
        /// This pattern is compiled per instance rather than shared statically.
        /// </summary>
        private readonly Regex regex0 = new Regex("RawFile: (.*) Index: ([0-9]+) (_[peak|iso|multi]+_)");

        private readonly Dictionary<int, SearchEnginePeptide> peptides = new Dictionary<int, SearchEnginePeptide>();

        private QueryType queryType;

        public SearchEngineQueryAif(string line)
        {
            RawFile = regex0.Match(line).Groups[1].Value;
            Index = int.Parse(regex0.Match(line).Groups[2].Value);

            var type = regex0.Match(line).Groups[3].Value;
            // There is no default branch, so an unrecognised tag leaves queryType at the enum's
            // default value instead of throwing.
            switch (type)
            {
                case "_multi_":
                    queryType = QueryType.MultiplexedMs;
                    break;
                case "_iso_":
                    queryType = QueryType.TimsTagMs;
                    break;
                case "_peak_":
                    queryType = QueryType.Ms2;
                    break;
            }
        }

        /// <summary>
        /// Works the same way as the Standard version: it returns null when there are no peptides,
        /// and on a tie the first highest score is kept.
        /// </summary>
        public override SearchEnginePeptide GetBestPeptide()
        {
            if (peptides.Count == 0)
            {
                return null;
            }
            SearchEnginePeptide candidate = null;
            var best = double.MinValue;
            foreach (var currentPeptide in ArrayUtils.GetValues(peptides))
            {
                if (currentPeptide.Score > best)
                {
                    candidate = currentPeptide;
                    best = currentPeptide.Score;
                }
            }

            return candidate;
        }

        public override int Count => peptides.Count;

        public override QueryType QueryType
        {
            get { return queryType; }
            set { queryType = value; }
        }

        public override SearchEnginePeptide[] GetPeptides()
        {
            return ArrayUtils.GetValues(peptides);
        }

        public override void Dispose()
        {
            foreach (var pair in peptides)
            {
                pair.Value.Dispose();
            }
            peptides.Clear();
        }

        /// <summary>
        /// Short peptides are dropped before they are stored, so Count and GetPeptides only ever
        /// see peptides of at least minLength.
        /// </summary>
        public override void Add(int count, string line, ProteinSet proteinSet, int minLength)
        {
            var peptide = new SearchEnginePeptide(line, proteinSet);

            if (peptide.Sequence.Length < minLength)
            {
                return;
            }

            peptides.Add(count, peptide);
        }
    }
}
