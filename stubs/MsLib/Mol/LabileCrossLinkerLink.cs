// Stand-in for MsLib.Mol.LabileCrossLinkerLink of the maker's library, which can't be had: one way
// a cleavable cross-linker falls apart in MS/MS, as the remnant modifications left on the two
// linked peptides.
namespace MsLib.Mol
{
	public class LabileCrossLinkerLink
	{
		public LabileCrossLinkerLink(string name, string modification1, string modification2)
		{
			Name = name;
			Modification1 = modification1;
			Modification2 = modification2;
		}

		public string Name { get; }
		public string Modification1 { get; }
		public string Modification2 { get; }
	}
}
