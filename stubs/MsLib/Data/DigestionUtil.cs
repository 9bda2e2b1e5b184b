// Stand-in for MsLib.Data.DigestionUtil (maker's library, not available): cleavage-site counting
// and digestion of plain sequences by the enzymes' rules.
using System.Collections.Generic;
using MsLib.Mol;

namespace MsLib.Data
{
    public static class DigestionUtil
    {
        /// <summary>
        /// Whether the sequence is a peptide of standard amino acids.
        /// </summary>
        public static bool ValidPeptide(string sequence)
        {
            return AminoAcid.ValidSequence(sequence);
        }

        /// <summary>
        /// The number of cleavage sites inside the peptide (missed cleavages); consecutive tells
        /// whether two of them lie next to each other (such as in "KR").
        /// </summary>
        public static int GetNcleave(IList<Enzyme> enzymes, string sequence, ref bool consecutive)
        {
            consecutive = false;
            int count = 0;
            int last = -2;
            for (int i = 1; i < sequence.Length; i++)
            {
                foreach (Enzyme e in enzymes)
                {
                    if (!e.Cleaves(sequence, i)) continue;
                    count++;
                    if (last == i - 1) consecutive = true;
                    last = i;
                    break;
                }
            }
            return count;
        }

        /// <summary>
        /// The peptides of the sequence that span at most maxMissed cleavage sites and have at least
        /// minLen residues, in order of their start; with fullyCleavedOnly only those without missed
        /// sites.
        /// </summary>
        public static string[] Digest(string sequence, int minLen, IList<Enzyme> enzymes, int maxMissed, bool fullyCleavedOnly)
        {
            var result = new List<string>();
            new Protein("", "", sequence, false, false).Digest(MsLib.Enums.EnzymeMode.Specific, minLen, int.MaxValue,
                fullyCleavedOnly ? 0 : maxMissed, enzymes, (s, n, c, start) => result.Add(s));
            return result.ToArray();
        }

        /// <summary>
        /// The number of fully cleaved peptides of the sequence with minLen to maxLen residues.
        /// The fixed modifications don't change which peptides there are.
        /// </summary>
        public static int CountPeptides(string sequence, IList<Enzyme> enzymes, IList<Modification> fixedMods, int minLen, int maxLen)
        {
            int n = 0;
            foreach (string p in Digest(sequence, minLen, enzymes, 0, true))
                if (p.Length <= maxLen) n++;
            return n;
        }
    }
}
