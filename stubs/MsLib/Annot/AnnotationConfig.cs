// Stand-in for MsLib.Annot.AnnotationConfig of the maker's library, which can't be had: the side
// chains that annotation knows, one for each standard amino acid, each its residue less the backbone.
using System.Collections.Generic;
using System.Text;
using MsLib.Mol;

namespace MsLib.Annot
{
	public static class AnnotationConfig
	{
		private static SideChain[] sideChains;

		public static SideChain[] GetSideChainArray()
		{
			if (sideChains != null) return sideChains;
			List<SideChain> result = new List<SideChain>();
			Dictionary<string, int> backbone = MolUtil.ParseFormula("C2H2NO");
			foreach (char letter in "GASPVTCLINDQKEMHFRYW")
			{
				StringBuilder formula = new StringBuilder();
				foreach (KeyValuePair<string, int> element in MolUtil.ParseFormula(AminoAcid.FromLetter(letter).Formula))
				{
					int n = element.Value - (backbone.ContainsKey(element.Key) ? backbone[element.Key] : 0);
					if (n > 0) formula.Append(element.Key + (n > 1 ? n.ToString() : ""));
				}
				result.Add(new SideChain(letter, formula.ToString()));
			}
			return sideChains = result.ToArray();
		}
	}
}
