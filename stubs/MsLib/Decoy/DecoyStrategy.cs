// Stand-in for MsLib.Decoy.DecoyStrategy (maker's library, not available): how decoys are made
// from targets. ProcessPeptide reverses a peptide (Revert, Reward) or shuffles it (Randomized) and
// keeps a final special amino acid (such as K or R) in place, so the decoy has the target's mass
// and cleavage end; ProcessProtein does so to each stretch of a protein that ends at a special
// amino acid, so the decoy protein digests into the decoys of its target's peptides.
using System;

namespace MsLib.Decoy
{
    public class DecoyStrategy
    {
        public DecoyStrategy(DecoyMode mode, string specialAas)
        {
            Mode = mode;
            SpecialAas = specialAas ?? "";
        }

        /// <summary>
        /// Reversed decoys.
        /// </summary>
        public DecoyStrategy(string specialAas) : this(DecoyMode.Revert, specialAas)
        {
        }

        public DecoyMode Mode { get; }
        public string SpecialAas { get; }

        public string ProcessPeptide(string peptide)
        {
            if (Mode == DecoyMode.None || peptide.Length < 2)
            {
                return peptide;
            }
            bool keepLast = SpecialAas.IndexOf(peptide[peptide.Length - 1]) >= 0;
            char[] body = (keepLast ? peptide.Substring(0, peptide.Length - 1) : peptide).ToCharArray();
            if (Mode == DecoyMode.Randomized)
            {
                // Seeded by the peptide so that a peptide always gives the same decoy.
                var random = new Random(StableHash(peptide));
                for (int i = body.Length - 1; i > 0; i--)
                {
                    int j = random.Next(i + 1);
                    char c = body[i];
                    body[i] = body[j];
                    body[j] = c;
                }
            }
            else
            {
                Array.Reverse(body);
            }
            return new string(body) + (keepLast ? peptide.Substring(peptide.Length - 1) : "");
        }

        public string ProcessProtein(string sequence)
        {
            var result = new System.Text.StringBuilder();
            int start = 0;
            for (int i = 0; i < sequence.Length; i++)
            {
                if (SpecialAas.IndexOf(sequence[i]) >= 0 || i == sequence.Length - 1)
                {
                    result.Append(ProcessPeptide(sequence.Substring(start, i + 1 - start)));
                    start = i + 1;
                }
            }
            return result.ToString();
        }

        private static int StableHash(string s)
        {
            int h = 17;
            foreach (char c in s)
            {
                h = unchecked(h * 31 + c);
            }
            return h;
        }
    }
}
