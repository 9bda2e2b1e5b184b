namespace Utils.Num.OldRegression
{
	/// <summary>
	/// Quadratic regression of y on x: the canonical direction over x, the squares of x and the
	/// products of each pair of x.
	/// </summary>
	public class QuadraticCanonicalCorrelation : AbstractRegressionModel
	{
		/// <param name="ncomponents">The number of canonical components; one response has one.</param>
		public QuadraticCanonicalCorrelation(int ncomponents)
		{
			NComponents = ncomponents;
		}

		public int NComponents { get; }

		protected override double[] Features(double[] x)
		{
			int d = x.Length;
			double[] f = new double[d + d * (d + 1) / 2];
			int k = 0;
			for (int i = 0; i < d; i++) f[k++] = x[i];
			for (int i = 0; i < d; i++)
			{
				for (int j = i; j < d; j++) f[k++] = x[i] * x[j];
			}
			return f;
		}
	}
}
