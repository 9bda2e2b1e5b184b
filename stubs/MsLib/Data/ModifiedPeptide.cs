// Stand-in for MsLib.Data.ModifiedPeptide (maker's library, not available): one modified form of a
// peptide, with its variable modifications and monoisotopic mass.
namespace MsLib.Data
{
    public class ModifiedPeptide
    {
        public double mass;
        public long peptideIndex;
        public PeptideModificationState modifications;

        public ModifiedPeptide(double mass, long peptideIndex, int length)
        {
            this.mass = mass;
            this.peptideIndex = peptideIndex;
            modifications = new PeptideModificationState(length);
        }
    }
}
