// Stand-in for MsLib.Annot.InternalPeakAnnotation of the maker's library, which can't be had: an
// internal fragment, holding residues from neither end of the peptide.
using MsLib.Data;
using MsLib.Mol;

namespace MsLib.Annot
{
	public class InternalPeakAnnotation : PeakAnnotation
	{
		/// <param name="mods">The modification of each residue, null where it has none.</param>
		/// <param name="mass">The neutral mass of the singly charged fragment.</param>
		public InternalPeakAnnotation(AminoAcid[] aas, Modification[] mods, bool modified, double mass) : base(mass, 1)
		{
			AminoAcids = new char[aas.Length];
			for (int i = 0; i < aas.Length; i++)
			{
				AminoAcids[i] = aas[i].Letter;
			}
			Modifications = mods;
			Modified = modified;
		}

		public char[] AminoAcids { get; }
		public Modification[] Modifications { get; }
		public bool Modified { get; }

		public override string GetSequence(string peptideSequence)
		{
			return new string(AminoAcids);
		}

		public override bool ContainsModification(PeptideHit hit)
		{
			return Modified;
		}

		internal override string Label
		{
			get { return "int(" + SequenceLabel(AminoAcids, Modifications) + ")"; }
		}
	}
}
