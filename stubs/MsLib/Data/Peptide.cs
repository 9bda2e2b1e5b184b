// Stand-in for MsLib.Data.Peptide (maker's library, not available): a peptide sequence with the
// proteins it occurs in and its fixed modifications, and its monoisotopic mass.
using System.Collections.Generic;
using MsLib.Mol;

namespace MsLib.Data
{
    public class Peptide
    {
        private readonly List<int> proteins = new List<int>();

        public Peptide(string sequence)
        {
            Sequence = sequence;
            FixedModifications = new PeptideModificationState(sequence.Length);
        }

        public string Sequence { get; }

        /// <summary>
        /// The fixed modification on each residue and terminus.
        /// </summary>
        public PeptideModificationState FixedModifications { get; private set; }

        /// <summary>
        /// The proteins the peptide occurs in, by index.
        /// </summary>
        public int[] ProteinIndices
        {
            get { return proteins.ToArray(); }
        }

        /// <summary>
        /// Records an occurrence in the protein; whether it stands at the protein's N- or C-terminus
        /// is kept only as the protein.
        /// </summary>
        public void AddProtein(int proteinIndex, bool proteinNterm, bool proteinCterm)
        {
            if (!proteins.Contains(proteinIndex)) proteins.Add(proteinIndex);
        }

        /// <summary>
        /// Puts each fixed modification on every residue it sits on, and a terminal one on its
        /// terminus.
        /// </summary>
        public void ApplyFixedModifications(IList<Modification> mods)
        {
            PeptideModificationState state = PeptideModificationState.FillFixedModifications(Sequence, Modification.ToDictionary(mods));
            foreach (Modification mod in mods)
            {
                if (mod.AaCount > 0) continue;
                if (mod.IsNterminal) state.NTermModification = mod.Index;
                else if (mod.IsCterminal) state.CTermModification = mod.Index;
            }
            FixedModifications = state;
        }

        /// <summary>
        /// The residues, water and the fixed modifications.
        /// </summary>
        public double MonoIsotopicMass
        {
            get
            {
                double mass = MolUtil.MassWater;
                foreach (char c in Sequence)
                {
                    mass += AminoAcid.AaMonoMasses[c];
                }
                return mass + FixedModifications.GetDeltaMass();
            }
        }

        /// <summary>
        /// The peptide with the variable modifications on top of the fixed ones.
        /// </summary>
        public ModifiedPeptide SetVariableModifications(PeptideModificationState varMods, long id)
        {
            return new ModifiedPeptide(MonoIsotopicMass + varMods.GetDeltaMass(), id, Sequence.Length) {modifications = varMods};
        }
    }
}
