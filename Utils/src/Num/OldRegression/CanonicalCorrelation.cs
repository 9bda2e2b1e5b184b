namespace Utils.Num.OldRegression
{
	/// <summary>
	/// Linear regression of y on x: with a single response the first canonical direction is the
	/// least-squares one, and the fitted values are its projection.
	/// </summary>
	public class CanonicalCorrelation : AbstractRegressionModel
	{
		/// <param name="ncomponents">The number of canonical components; one response has one.</param>
		public CanonicalCorrelation(int ncomponents)
		{
			NComponents = ncomponents;
		}

		public int NComponents { get; }

		protected override double[] Features(double[] x)
		{
			return x;
		}
	}
}
