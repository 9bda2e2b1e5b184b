// Stand-in for MsLib.Mol.ModificationType (maker's library, not available): whether a
// modification is an ordinary one or a label used for quantification.
namespace MsLib.Mol
{
    public enum ModificationType
    {
        Normal, Label
    }
}
