// Stand-in for the mass-spectrometry library's MsLib.Fragment.FragmentationTypeEnum: how precursor ions were fragmented.
namespace MsLib.Fragment {
	public enum FragmentationTypeEnum {
		Unknown, CID, HCD, ETD, PQD, MS, UNKNOWN = Unknown, unknown = Unknown
	}
}
