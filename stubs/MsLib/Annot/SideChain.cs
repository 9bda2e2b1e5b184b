// Stand-in for MsLib.Annot.SideChain of the maker's library, which can't be had: the side chain of an
// amino acid, known by its formula.
using MsLib.Mol;

namespace MsLib.Annot
{
	public class SideChain
	{
		public SideChain(char letter, string formula)
		{
			Letter = letter;
			Formula = formula;
			Mass = MolUtil.CalcMonoMass(formula);
		}

		/// <summary>
		/// The one-letter code of the amino acid it belongs to.
		/// </summary>
		public char Letter { get; }
		public string Formula { get; }
		public double Mass { get; }
	}
}
