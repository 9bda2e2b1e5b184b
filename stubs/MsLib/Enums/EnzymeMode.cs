// Stand-in for the mass-spectrometry library's MsLib.Enums.EnzymeMode: how strictly peptide termini follow the enzyme.
// Full is specific digestion at both termini and NoCleavage digestion without a cleavage rule;
// the other names for them are kept for their callers.
namespace MsLib.Enums {
	public enum EnzymeMode {
		Full, Semi, SemiN, SemiC, NoCleavage,
		Specific = Full, Standard = Full, Normal = Full, specific = Full, SemiSpecific = Semi, Unspecific = NoCleavage
	}
}
