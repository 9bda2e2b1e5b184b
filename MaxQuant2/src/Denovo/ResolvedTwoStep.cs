/*
 * Holds the two residue indices and a complementary node index for a single resolved two-residue
 * step.
 */
namespace MaxQuant2.Denovo
{
	public class ResolvedTwoStep
	{
		internal int aaind1;
		internal int aaind2;
		private int complementaryNodeIndex;

		public ResolvedTwoStep(
			int aaind1, 
			int aaind2, 
			int complementaryNodeIndex)
		{
			this.aaind1 = aaind1;
			this.aaind2 = aaind2;
			this.complementaryNodeIndex = complementaryNodeIndex;
		}
	}
}
