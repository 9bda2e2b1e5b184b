// Stand-in for SvmLib.Svm.SvmNode of the support vector machine library, which can't be had: one
// feature of a sample, by its index (from 1) and value.
namespace SvmLib.Svm
{
	public class SvmNode
	{
		public int Index { get; }
		public double Value { get; }

		public SvmNode(int index, double value)
		{
			Index = index;
			Value = value;
		}

		/// <summary>
		/// The features of a dense vector, numbered from 1.
		/// </summary>
		public static SvmNode[] Convert(double[] x)
		{
			SvmNode[] result = new SvmNode[x.Length];
			for (int i = 0; i < x.Length; i++) result[i] = new SvmNode(i + 1, x[i]);
			return result;
		}
	}
}
