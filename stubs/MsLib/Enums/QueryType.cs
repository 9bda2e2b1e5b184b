// Stand-in for the mass-spectrometry library's MsLib.Enums.QueryType: what kind of feature a search query or hit came from.
namespace MsLib.Enums {
	public enum QueryType {
		Unspecified, Normal, Silac, Tmt, Iqp, Nmods, Isotope, Multiplet, Peak, Precursor, Raw, Stage1, Zm1, NonFragZm1,
		Ms, Ms2, Ms3, MSn, Multi, MultiplexedMs, TimsTagMs, Msms,
		MS = Ms, MSMS = Msms, msms = Msms, peaks = Peak, mass = Precursor, LIGHT = Isotope, HEAVY = Peak, TRIPLET = Multiplet
	}
}
