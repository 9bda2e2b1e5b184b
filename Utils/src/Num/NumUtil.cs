using System;
using System.Collections.Generic;

namespace Utils.Num
{
	/// <summary>
	/// Numeric helpers.
	/// </summary>
	public static class NumUtil
	{
		/// <summary>
		/// The indices of the values that are numbers (neither NaN nor infinite).
		/// </summary>
		/// <summary>
		/// The relative mass correction (in ppm) that the calibration spline of the mass range gives
		/// at mz; 0 where the range has no spline.
		/// </summary>
		public static double RelativeCorrectionSpline(double mz, CubicSpline[] splines, int rangeIndex)
		{
			if (splines == null || rangeIndex < 0 || rangeIndex >= splines.Length || splines[rangeIndex] == null) return 0;
			return splines[rangeIndex].Interpolate(mz);
		}

		public static int[] ValidEntries(IList<double> x)
		{
			List<int> valid = new List<int>();
			for (int i = 0; i < x.Count; i++)
			{
				if (!double.IsNaN(x[i]) && !double.IsInfinity(x[i])) valid.Add(i);
			}
			return valid.ToArray();
		}

		/// <summary>
		/// The value rounded to the given number of decimals, halves away from zero.
		/// </summary>
		public static double RoundDecimals(double x, int decimals)
		{
			if (double.IsNaN(x) || double.IsInfinity(x)) return x;
			return Math.Round(x, Math.Max(0, Math.Min(15, decimals)), MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Fits y = a x, a straight line through the origin, by least squares with the errors sig
		/// of the y values (null for all 1): the slope a, its error siga, the chi-square and the
		/// probability q of a chi-square at least that large by chance (1 when the errors are not
		/// given).
		/// </summary>
		public static void FitOrigin(double[] x, double[] y, double[] sig, out double a, out double siga, out double chi2, out double q)
		{
			double sxx = 0, sxy = 0;
			for (int i = 0; i < x.Length; i++)
			{
				double w = sig == null ? 1 : 1 / (sig[i] * sig[i]);
				sxx += w * x[i] * x[i];
				sxy += w * x[i] * y[i];
			}
			a = sxy / sxx;
			chi2 = 0;
			for (int i = 0; i < x.Length; i++)
			{
				double d = (y[i] - a * x[i]) / (sig == null ? 1 : sig[i]);
				chi2 += d * d;
			}
			siga = Math.Sqrt(1 / sxx);
			if (sig == null)
			{
				siga *= Math.Sqrt(chi2 / Math.Max(1, x.Length - 1));
				q = 1;
			}
			else
			{
				q = ChiSquareTail(chi2, x.Length - 1);
			}
		}

		/// <summary>The probability of a chi-square of at least chi2 with the degrees of freedom.</summary>
		private static double ChiSquareTail(double chi2, int df)
		{
			if (df <= 0) return 1;
			// Series of the regularized lower incomplete gamma function P(df/2, chi2/2).
			double a = df / 2.0, x = chi2 / 2;
			if (x <= 0) return 1;
			double sum = 1 / a, term = 1 / a;
			for (int n = 1; n < 1000 && Math.Abs(term) > 1e-15 * Math.Abs(sum); n++)
			{
				term *= x / (a + n);
				sum += term;
			}
			double lower = sum * Math.Exp(-x + a * Math.Log(x) - LogGamma(a));
			return Math.Max(0, 1 - lower);
		}

		private static double LogGamma(double x)
		{
			double[] c = {76.18009172947146, -86.50532032941677, 24.01409824083091, -1.231739572450155, 0.1208650973866179e-2, -0.5395239384953e-5};
			double y = x, tmp = x + 5.5;
			tmp -= (x + 0.5) * Math.Log(tmp);
			double ser = 1.000000000190015;
			foreach (double ci in c) ser += ci / ++y;
			return -tmp + Math.Log(2.5066282746310005 * ser / x);
		}

		/// <summary>
		/// The x position of the top (or bottom) of the parabola through the points i - 1, i and
		/// i + 1; x[i] at the ends or where the three points lie on a line.
		/// </summary>
		public static double CalcMaxPos(double[] x, double[] y, int i)
		{
			if (i <= 0 || i >= x.Length - 1) return x[i];
			double x0 = x[i - 1], x1 = x[i], x2 = x[i + 1];
			double d = (x0 - x1) * (x0 - x2) * (x1 - x2);
			double a = (x2 * (y[i] - y[i - 1]) + x1 * (y[i - 1] - y[i + 1]) + x0 * (y[i + 1] - y[i])) / d;
			double b = (x2 * x2 * (y[i - 1] - y[i]) + x1 * x1 * (y[i + 1] - y[i - 1]) + x0 * x0 * (y[i] - y[i + 1])) / d;
			return a == 0 ? x1 : -b / (2 * a);
		}

		/// <summary>
		/// Solves a · x = b by Gaussian elimination with partial pivoting. A singular matrix throws.
		/// </summary>
		public static double[] SolveLinearEquation(double[,] a, double[] b)
		{
			int n = b.Length;
			double[,] m = (double[,])a.Clone();
			double[] x = (double[])b.Clone();
			for (int col = 0; col < n; col++)
			{
				int pivot = col;
				for (int row = col + 1; row < n; row++)
					if (Math.Abs(m[row, col]) > Math.Abs(m[pivot, col])) pivot = row;
				if (m[pivot, col] == 0) throw new ArithmeticException("Singular matrix.");
				if (pivot != col)
				{
					for (int k = 0; k < n; k++)
					{
						double t = m[col, k]; m[col, k] = m[pivot, k]; m[pivot, k] = t;
					}
					double tb = x[col]; x[col] = x[pivot]; x[pivot] = tb;
				}
				for (int row = col + 1; row < n; row++)
				{
					double f = m[row, col] / m[col, col];
					if (f == 0) continue;
					for (int k = col; k < n; k++) m[row, k] -= f * m[col, k];
					x[row] -= f * x[col];
				}
			}
			for (int row = n - 1; row >= 0; row--)
			{
				double s = x[row];
				for (int k = row + 1; k < n; k++) s -= m[row, k] * x[k];
				x[row] = s / m[row, row];
			}
			return x;
		}

		/// <summary>
		/// For each x[i], the statistics of the values y[j] whose x[j] lies within halfWindowSize of
		/// x[i]: their mean and median, and a lower and upper bound; with SampleStandardDeviation
		/// the bounds are the mean less and plus the sample standard deviation, otherwise the lower
		/// and upper quartile.
		/// </summary>
		public static void MovingBoxPlot(double[] x, double[] y, double halfWindowSize, out double[] lower,
			out double[] mean, out double[] upper, out double[] median, SignificanceType type)
		{
			int n = x.Length;
			lower = new double[n];
			mean = new double[n];
			upper = new double[n];
			median = new double[n];
			for (int i = 0; i < n; i++)
			{
				System.Collections.Generic.List<double> w = new System.Collections.Generic.List<double>();
				for (int j = 0; j < n; j++)
				{
					if (Math.Abs(x[j] - x[i]) <= halfWindowSize) w.Add(y[j]);
				}
				w.Sort();
				double m = 0;
				foreach (double v in w) m += v;
				m /= w.Count;
				mean[i] = m;
				median[i] = Quantile(w, 0.5);
				if (type == SignificanceType.SampleStandardDeviation)
				{
					double ss = 0;
					foreach (double v in w) ss += (v - m) * (v - m);
					double sd = w.Count > 1 ? Math.Sqrt(ss / (w.Count - 1)) : 0;
					lower[i] = m - sd;
					upper[i] = m + sd;
				}
				else
				{
					lower[i] = Quantile(w, 0.25);
					upper[i] = Quantile(w, 0.75);
				}
			}
		}

		/// <summary>
		/// The quantile q of sorted values, linear between neighbours.
		/// </summary>
		private static double Quantile(System.Collections.Generic.List<double> sorted, double q)
		{
			double pos = q * (sorted.Count - 1);
			int k = (int) Math.Floor(pos);
			return k + 1 < sorted.Count ? sorted[k] + (pos - k) * (sorted[k + 1] - sorted[k]) : sorted[k];
		}

		/// <summary>
		/// Least squares fit of y(x) by the function f(x, a), starting from the parameters in a,
		/// which receive the fit, by the Levenberg-Marquardt method with numeric derivatives. sig
		/// holds the standard deviations of y (null: all 1); lower and upper, where given, bound
		/// the parameters. The fit ends when chi² falls by less than the relative epsilon. It runs
		/// on one thread whatever nthreads says.
		/// </summary>
		public static void FitNonlin(double[] x, double[] y, double[] sig, double[] a, double[] lower, double[] upper,
			out double chisq, Func<double, double[], double> f, double epsilon, int nthreads)
		{
			int n = a.Length;
			Clamp(a, lower, upper);
			chisq = ChiSquare(x, y, sig, a, f);
			double lambda = 0.001;
			for (int iter = 0; iter < 1000 && lambda < 1e12; iter++)
			{
				// Jacobian of the weighted residuals by forward differences.
				double[][] jac = new double[x.Length][];
				double[] res = new double[x.Length];
				for (int i = 0; i < x.Length; i++)
				{
					double s = sig == null ? 1 : sig[i];
					double fi = f(x[i], a);
					res[i] = (y[i] - fi) / s;
					jac[i] = new double[n];
					for (int k = 0; k < n; k++)
					{
						double h = 1e-7 * Math.Max(Math.Abs(a[k]), 1e-3);
						double old = a[k];
						a[k] = old + h;
						jac[i][k] = (f(x[i], a) - fi) / h / s;
						a[k] = old;
					}
				}
				double[,] alpha = new double[n, n];
				double[] beta = new double[n];
				for (int i = 0; i < x.Length; i++)
				{
					for (int k = 0; k < n; k++)
					{
						beta[k] += jac[i][k] * res[i];
						for (int l = 0; l < n; l++) alpha[k, l] += jac[i][k] * jac[i][l];
					}
				}
				while (true)
				{
					double[,] damped = (double[,])alpha.Clone();
					for (int k = 0; k < n; k++) damped[k, k] = alpha[k, k] * (1 + lambda) + (alpha[k, k] == 0 ? lambda : 0);
					double[] step;
					try { step = SolveLinearEquation(damped, beta); }
					catch (ArithmeticException) { lambda *= 10; if (lambda >= 1e12) return; continue; }
					double[] trial = new double[n];
					for (int k = 0; k < n; k++) trial[k] = a[k] + step[k];
					Clamp(trial, lower, upper);
					double trialChisq = ChiSquare(x, y, sig, trial, f);
					if (trialChisq <= chisq)
					{
						bool converged = chisq - trialChisq <= epsilon * Math.Max(chisq, double.Epsilon);
						Array.Copy(trial, a, n);
						chisq = trialChisq;
						lambda /= 10;
						if (converged) return;
						break;
					}
					lambda *= 10;
					if (lambda >= 1e12) return;
				}
			}
		}

		private static double ChiSquare(double[] x, double[] y, double[] sig, double[] a, Func<double, double[], double> f)
		{
			double chisq = 0;
			for (int i = 0; i < x.Length; i++)
			{
				double d = (y[i] - f(x[i], a)) / (sig == null ? 1 : sig[i]);
				chisq += d * d;
			}
			return chisq;
		}

		private static void Clamp(double[] a, double[] lower, double[] upper)
		{
			for (int k = 0; k < a.Length; k++)
			{
				if (lower != null && a[k] < lower[k]) a[k] = lower[k];
				if (upper != null && a[k] > upper[k]) a[k] = upper[k];
			}
		}
	}
}
