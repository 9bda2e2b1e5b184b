using System;

namespace Utils.Num.Test
{
	/// <summary>
	/// Significance of a Spearman rank correlation by the t approximation.
	/// </summary>
	public static class SpearmanCorrelationTest
	{
		/// <summary>
		/// For correlation r of n pairs: the two-sided p-value, the statistic
		/// t = r √((n - 2) / (1 - r²)) and its n - 2 degrees of freedom. Fewer than three pairs
		/// give p = 1.
		/// </summary>
		public static void Test(double r, int n, out double p, out double t, out double df)
		{
			df = n - 2;
			if (n < 3 || double.IsNaN(r))
			{
				t = 0;
				p = 1;
				return;
			}
			double r2 = Math.Min(r * r, 1);
			t = r2 >= 1 ? Math.Sign(r) * double.PositiveInfinity : r * Math.Sqrt(df / (1 - r2));
			p = double.IsInfinity(t) ? 0 : IncompleteBeta(df / 2, 0.5, df / (df + t * t));
		}

		/// <summary>
		/// The regularized incomplete beta function I_x(a, b), by its continued fraction.
		/// </summary>
		private static double IncompleteBeta(double a, double b, double x)
		{
			if (x <= 0) return 0;
			if (x >= 1) return 1;
			double front = Math.Exp(LogGamma(a + b) - LogGamma(a) - LogGamma(b) + a * Math.Log(x) + b * Math.Log(1 - x));
			if (x < (a + 1) / (a + b + 2)) return front * ContinuedFraction(a, b, x) / a;
			return 1 - front * ContinuedFraction(b, a, 1 - x) / b;
		}

		private static double ContinuedFraction(double a, double b, double x)
		{
			const double tiny = 1e-300;
			double c = 1, d = 1 - (a + b) * x / (a + 1);
			d = Math.Abs(d) < tiny ? 1 / tiny : 1 / d;
			double h = d;
			for (int m = 1; m <= 300; m++)
			{
				for (int k = 0; k < 2; k++)
				{
					double num = k == 0
						? m * (b - m) * x / ((a + 2 * m - 1) * (a + 2 * m))
						: -(a + m) * (a + b + m) * x / ((a + 2 * m) * (a + 2 * m + 1));
					d = 1 + num * d;
					d = Math.Abs(d) < tiny ? 1 / tiny : 1 / d;
					c = 1 + num / c;
					if (Math.Abs(c) < tiny) c = tiny;
					h *= d * c;
					if (k == 1 && Math.Abs(d * c - 1) < 1e-14) return h;
				}
			}
			return h;
		}

		private static double LogGamma(double x)
		{
			double[] coef = {76.18009172947146, -86.50532032941677, 24.01409824083091, -1.231739572450155, 0.1208650973866179e-2, -0.5395239384953e-5};
			double y = x, tmp = x + 5.5;
			tmp -= (x + 0.5) * Math.Log(tmp);
			double ser = 1.000000000190015;
			foreach (double c in coef) ser += c / ++y;
			return -tmp + Math.Log(2.5066282746310005 * ser / x);
		}
	}
}
