// Stand-in for SvmLib.Svm.SvmKernelType of the support vector machine library, which can't be had:
// the kernel; the radial basis function exp(-gamma |x - y|²).
namespace SvmLib.Svm
{
	public enum SvmKernelType
	{
		RBF
	}
}
