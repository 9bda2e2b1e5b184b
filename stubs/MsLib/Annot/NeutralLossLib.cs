// Stand-in for MsLib.Annot.NeutralLossLib of the maker's library, which can't be had: a neutral
// molecule that an ion loses, and the residue it is lost from.
using MsLib.Mol;

namespace MsLib.Annot
{
	public class NeutralLossLib
	{
		/// <param name="formula">The formula of the lost molecule, such as "H2O".</param>
		/// <param name="by">The one-letter code of the residue it is lost from.</param>
		public NeutralLossLib(string formula, string by)
		{
			Formula = formula;
			By = by;
			Mass = MolUtil.CalcMonoMass(formula);
			Count = 1;
		}

		/// <summary>
		/// The loss of a whole residue of the amino acid.
		/// </summary>
		public NeutralLossLib(AminoAcid aa) : this(aa.Formula, aa.Letter.ToString())
		{
		}

		public string Formula { get; }
		public string By { get; }
		public double Mass { get; }

		/// <summary>
		/// How often the ion has lost this molecule from this residue.
		/// </summary>
		public int Count { get; set; }
	}
}
