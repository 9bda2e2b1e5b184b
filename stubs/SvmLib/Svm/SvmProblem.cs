// Stand-in for SvmLib.Svm.SvmProblem of the support vector machine library, which can't be had: the
// training samples x with their target values y.
namespace SvmLib.Svm
{
	public class SvmProblem
	{
		public double[][] X { get; }
		public double[] Y { get; }

		public SvmProblem(double[][] x, double[] y)
		{
			X = x;
			Y = y;
		}
	}
}
