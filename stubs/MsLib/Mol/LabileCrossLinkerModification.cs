// Stand-in for MsLib.Mol.LabileCrossLinkerModification of the maker's library, which can't be had:
// a modification that a cleavable cross-linker leaves on a peptide, by its name in Tables.
namespace MsLib.Mol
{
	public class LabileCrossLinkerModification
	{
		public LabileCrossLinkerModification(string modification)
		{
			Modification = modification;
		}

		public string Modification { get; }
	}
}
