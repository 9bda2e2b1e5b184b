// Stand-in for MsLib.Mol.ModificationType (maker's library, not available): whether a
// modification is an ordinary one, a label used for quantification or an isobaric label.
namespace MsLib.Mol
{
    public enum ModificationType
    {
        Normal, Label, IsobaricLabel
    }
}
