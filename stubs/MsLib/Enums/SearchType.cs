// Stand-in for the mass-spectrometry library's MsLib.Enums.SearchType: the stage of a database search.
namespace MsLib.Enums {
	public enum SearchType {
		FirstSearch, MainSearch, MultiModificationSearch, MSMSAIF, First = FirstSearch
	}
}
