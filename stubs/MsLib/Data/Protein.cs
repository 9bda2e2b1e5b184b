// Stand-in for MsLib.Data.Protein (maker's library, not available): a protein of the sequence
// database, target or decoy, and its digestion into peptides by the enzymes' cleavage rules.
using System;
using System.Collections.Generic;
using MsLib.Enums;
using MsLib.Mol;

namespace MsLib.Data
{
    public class Protein
    {
        public Protein(string accession, string description, string sequence, bool decoy, bool contaminant)
        {
            Accession = accession;
            Description = description;
            Sequence = sequence;
            Decoy = decoy;
            Contaminant = contaminant;
        }

        public string Accession { get; }
        public string Description { get; }
        public string Sequence { get; }
        public bool Decoy { get; }
        public bool Contaminant { get; }

        public int Length
        {
            get { return Sequence.Length; }
        }

        /// <summary>
        /// The monoisotopic mass of the whole chain in Dalton.
        /// </summary>
        public double MolecularWeight
        {
            get
            {
                double m = MolUtil.MassWater;
                foreach (char c in Sequence)
                {
                    if (c < 128) m += AminoAcid.AaMonoMasses[c];
                }
                return m;
            }
        }

        /// <summary>
        /// Hands every peptide of the digestion to action as (sequence, at protein N-terminus, at
        /// protein C-terminus, start index). Specific: both ends at a cleavage site (or the protein's
        /// ends), with at most maxMissed sites inside; SemiSpecific: one end so; SemiN / SemiC: the N-
        /// or C-terminal end so; NoCleavage (Unspecific): every stretch, without a cleavage rule. Only peptides
        /// of minLen to maxLen residues are handed on.
        /// </summary>
        public void Digest(EnzymeMode mode, int minLen, int maxLen, int maxMissed, IList<Enzyme> enzymes,
            Action<string, bool, bool, int> action)
        {
            string seq = Sequence;
            int n = seq.Length;
            var cuts = new List<int> {0};
            for (int i = 1; i < n; i++)
            {
                foreach (Enzyme e in enzymes)
                {
                    if (e.Cleaves(seq, i))
                    {
                        cuts.Add(i);
                        break;
                    }
                }
            }
            cuts.Add(n);
            var isCut = new bool[n + 1];
            foreach (int c in cuts) isCut[c] = true;
            Action<int, int> emit = (start, end) =>
            {
                int len = end - start;
                if (len >= minLen && len <= maxLen) action(seq.Substring(start, len), start == 0, end == n, start);
            };
            switch (mode)
            {
                case EnzymeMode.Full:
                    for (int i = 0; i < cuts.Count - 1; i++)
                    {
                        for (int j = i + 1; j < cuts.Count && j - i - 1 <= maxMissed; j++)
                        {
                            emit(cuts[i], cuts[j]);
                        }
                    }
                    break;
                default:
                    bool needN = mode == EnzymeMode.SemiN, needC = mode == EnzymeMode.SemiC;
                    for (int start = 0; start < n; start++)
                    {
                        for (int end = start + Math.Max(1, minLen); end <= n && end - start <= maxLen; end++)
                        {
                            bool okN = isCut[start], okC = isCut[end];
                            bool ok = needN ? okN : needC ? okC : mode == EnzymeMode.Unspecific || okN || okC;
                            if (ok) emit(start, end);
                        }
                    }
                    break;
            }
        }
    }
}
