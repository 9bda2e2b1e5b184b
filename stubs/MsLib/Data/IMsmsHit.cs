// Stand-in for MsLib.Data.IMsmsHit (maker's library, not available): what the acceptance of a
// peptide-spectrum match is judged on.
namespace MsLib.Data
{
    public interface IMsmsHit
    {
        float Score { get; }

        /// <summary>
        /// The score minus that of the best candidate with another sequence.
        /// </summary>
        float DeltaScore { get; }

        /// <summary>
        /// The modifications the search placed, labels left out.
        /// </summary>
        PeptideModificationState TrueModifications { get; }
    }
}
