/*
 * Declares a contract exposing one MsmsHitAif through the read-only AifHit property.
 */
using MaxQuant2.Search;

namespace MaxQuant2.Evidence
{
    public interface IAifEvidence
    {
        MsmsHitAif AifHit { get; }
    }
}
