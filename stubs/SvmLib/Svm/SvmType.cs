// Stand-in for SvmLib.Svm.SvmType of the support vector machine library, which can't be had: the
// kind of problem solved; epsilon-insensitive support vector regression.
namespace SvmLib.Svm
{
	public enum SvmType
	{
		EPSILON_SVR
	}
}
