// Stand-in for MsLib.Enums.ModificationPosition (maker's library, not available): where on a
// peptide or protein a modification may sit. Names that mean the same share a value.
namespace MsLib.Enums
{
    public enum ModificationPosition
    {
        Anywhere, AnyNterm, AnyCterm, ProteinNterm, ProteinCterm,
        anywhere = Anywhere, peptideNTerm = AnyNterm, peptideCTerm = AnyCterm, proteinNTerm = ProteinNterm, proteinCTerm = ProteinCterm
    }
}
