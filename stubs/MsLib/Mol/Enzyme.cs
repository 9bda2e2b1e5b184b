// Stand-in for MsLib.Mol.Enzyme (maker's library, not available): a protease and its cleavage
// rule: it cuts after (C-terminal to) the residues of CtermSites and before (N-terminal to) those
// of NtermSites, except where the neighbour across the cut is one of Restrictions.
namespace MsLib.Mol
{
    public class Enzyme
    {
        public Enzyme(string name, string ctermSites, string ntermSites, string restrictions)
        {
            Name = name;
            CtermSites = ctermSites;
            NtermSites = ntermSites;
            Restrictions = restrictions;
        }

        public string Name { get; }
        public string CtermSites { get; }
        public string NtermSites { get; }
        public string Restrictions { get; }

        /// <summary>
        /// Whether the enzyme may cut after the residue, whatever follows.
        /// </summary>
        public bool CleavesAnyCterm(char aa)
        {
            return CtermSites.IndexOf(aa) >= 0;
        }

        /// <summary>
        /// Whether the enzyme may cut before the residue, whatever precedes.
        /// </summary>
        public bool CleavesAnyNterm(char aa)
        {
            return NtermSites.IndexOf(aa) >= 0;
        }

        /// <summary>
        /// Whether the enzyme cuts the sequence between position pos - 1 and pos.
        /// </summary>
        public bool Cleaves(string sequence, int pos)
        {
            if (pos <= 0 || pos >= sequence.Length)
            {
                return false;
            }
            char before = sequence[pos - 1];
            char after = sequence[pos];
            return CleavesAnyCterm(before) && Restrictions.IndexOf(after) < 0 ||
                   CleavesAnyNterm(after) && Restrictions.IndexOf(before) < 0;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
