// Stand-in for MsLib.Enums.ModificationSiteType of the maker's library, which can't be had: whether
// a modification sits on an amino acid or on a terminus.
namespace MsLib.Enums
{
	public enum ModificationSiteType
	{
		aa, nTerm, cTerm
	}
}
