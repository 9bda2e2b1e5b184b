// Stand-in for MsLib.Annot.ScramblePeakAnnotation of the maker's library, which can't be had: a
// fragment of a rotated (scrambled) sequence, as formed when a b ion cyclises and reopens elsewhere.
using System;
using MsLib.Data;
using MsLib.Mol;

namespace MsLib.Annot
{
	public class ScramblePeakAnnotation : PeakAnnotation
	{
		/// <param name="mods">The modification of each residue, null where it has none.</param>
		/// <param name="mass">The neutral mass of the singly charged fragment.</param>
		public ScramblePeakAnnotation(AminoAcid[] aas, Modification[] mods, double mass) : base(mass, 1)
		{
			AA = new char[aas.Length];
			for (int i = 0; i < aas.Length; i++)
			{
				AA[i] = aas[i].Letter;
			}
			Modifications = mods;
		}

		/// <summary>
		/// The one-letter codes of the residues, in the rotated order.
		/// </summary>
		public char[] AA { get; }
		public Modification[] Modifications { get; }

		public override string GetSequence(string peptideSequence)
		{
			return new string(AA);
		}

		public override bool ContainsModification(PeptideHit hit)
		{
			return Array.Exists(Modifications, m => m != null);
		}

		internal override string Label
		{
			get { return "scr(" + SequenceLabel(AA, Modifications) + ")"; }
		}
	}
}
