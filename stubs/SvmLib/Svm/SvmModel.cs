// Stand-in for SvmLib.Svm.SvmModel of the support vector machine library, which can't be had: a
// trained regression, f(x) = Σ coef_i K(sv_i, x) - rho.
namespace SvmLib.Svm
{
	public class SvmModel
	{
		public SvmParameter Parameter { get; }
		public double[][] SupportVectors { get; }
		public double[] Coefficients { get; }
		public double Rho { get; }

		public SvmModel(SvmParameter parameter, double[][] supportVectors, double[] coefficients, double rho)
		{
			Parameter = parameter;
			SupportVectors = supportVectors;
			Coefficients = coefficients;
			Rho = rho;
		}
	}
}
