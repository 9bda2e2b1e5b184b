namespace Utils.Num.Test
{
	/// <summary>
	/// Significance of a Pearson correlation by the t test, which is the same as for a rank
	/// correlation.
	/// </summary>
	public static class PearsonCorrelationTest
	{
		/// <summary>
		/// For correlation corr of n pairs: the correlation, the statistic
		/// t = r √((n - 2) / (1 - r²)) and the two-sided p-value.
		/// </summary>
		public static void Test(double corr, int n, out double r, out double t, out double p)
		{
			r = corr;
			SpearmanCorrelationTest.Test(corr, n, out p, out t, out double df);
		}
	}
}
