// Stand-in for SvmLib.Svm.SvmParameter of the support vector machine library, which can't be had:
// the settings of the training: cost c, kernel width gamma, the width p of the tube within which
// errors cost nothing, and the stopping tolerance eps.
namespace SvmLib.Svm
{
	public class SvmParameter
	{
		public SvmType svmType = SvmType.EPSILON_SVR;
		public SvmKernelType kernelType = SvmKernelType.RBF;
		public double c = 1;
		public double gamma = 1;
		public double p = 0.1;
		public double eps = 1e-3;
	}
}
