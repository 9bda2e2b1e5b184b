// Stand-in for the mass-spectrometry library's MsLib.Enums.EnzymeMode: how strictly peptide termini follow the enzyme.
namespace MsLib.Enums {
	public enum EnzymeMode {
		Specific, Semi, SemiN, SemiC, NoCleavage, Full, Unspecific,
		Standard = Specific, Normal = Specific, specific = Specific, SemiSpecific = Semi
	}
}
