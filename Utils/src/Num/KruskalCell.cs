/*
 * Declares a mutable struct of counters and a group-count array; copies of it share that array.
 */
namespace Utils.Num
{
	public struct KruskalCell
	{
		public int count;
		public int bval;
		public int eval;
		public double aval;
		public int[] groupcount;
	}
}
