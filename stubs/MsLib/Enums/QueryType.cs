// Stand-in for the mass-spectrometry library's MsLib.Enums.QueryType: what kind of feature a search query or hit came from.
// There are three kinds, a multiplet ("_multi_", ".iden_sil"), an isotope cluster ("_iso_", ".iden_iso") and a
// single peak ("_peak_", ".iden_peak"); the callers name each kind in several ways.
namespace MsLib.Enums {
	public enum QueryType {
		Multiplet, Isotope, Peak,
		Silac = Multiplet, MultiplexedMs = Multiplet, Multi = Multiplet, TRIPLET = Multiplet, Precursor = Multiplet, Normal = Multiplet,
		Ms = Multiplet, MS = Multiplet, msms = Multiplet,
		Tmt = Isotope, TimsTagMs = Isotope, LIGHT = Isotope, Zm1 = Isotope, Nmods = Isotope, Msms = Isotope, MSMS = Isotope, peaks = Isotope,
		Iqp = Peak, Ms2 = Peak, Raw = Peak, Unspecified = Peak, HEAVY = Peak, NonFragZm1 = Peak, Stage1 = Peak, Ms3 = Peak, MSn = Peak, mass = Peak
	}
}
