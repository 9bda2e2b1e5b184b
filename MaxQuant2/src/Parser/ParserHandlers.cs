/*
 * Declares callbacks that each receive one parsed EmblEntry or UnimodEntry, and
 * UnimodSpecificityClassification, whose fourteen categories run from postTranslational to
 * aaSubstitution.
 */
using BasicLib.Util;
using MaxQuant2.Search;
using Utils;

namespace MaxQuant2.Parser
{
    public delegate void HandleEmblEntry(EmblEntry entry);
    public delegate void HandleUnimodEntry(UnimodEntry entry);

    public enum UnimodSpecificityClassification
    {
        postTranslational,
        multiple,
        artefact,
        chemicalDerivative,
        isotopicLabel,
        otherGlycosylation,
        nLinkedGlycosylation,
        other,
        preTranslational,
        nonStandardResidue,
        coTranslational,
        oLinkedGlycosylation,
        synthPepProtectGp,
        aaSubstitution
    }
}
