// Stand-in for MsLib.Data.DatabaseModifiedPeptide (maker's library, not available): a peptide of
// a peptide set with a number of each variable modification, and the mass that gives.
namespace MsLib.Data
{
    public class DatabaseModifiedPeptide
    {
        public DatabaseModifiedPeptide(long peptideIndex, double mass, ushort[] modificationTypes, int[] modificationCounts)
        {
            PeptideIndex = peptideIndex;
            Mass = mass;
            ModificationTypes = modificationTypes;
            ModificationCounts = modificationCounts;
        }

        public long PeptideIndex { get; }

        /// <summary>
        /// The monoisotopic mass with the fixed and the variable modifications.
        /// </summary>
        public double Mass { get; }

        public ushort[] ModificationTypes { get; }
        public int[] ModificationCounts { get; }
    }
}
