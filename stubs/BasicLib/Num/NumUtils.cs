// Stand-in for BasicLib.Num.NumUtils of the maker's library, which can't be had: rounding, linear
// least squares and Gauss-Jordan elimination.
using System;

namespace BasicLib.Num
{
	public static class NumUtils
	{
		/// <summary>
		/// Places a theoretical pattern on measured values: the shift s for which measured[i]
		/// best matches pattern[i + s], by the cosine of the two over the union of their positions
		/// (a position that one of them lacks counts as 0). Shifts from -2 up to the last position
		/// of the pattern are tried; corr receives the cosine of the best.
		/// </summary>
		public static int Fit(double[] pattern, double[] measured, out double corr)
		{
			int best = 0;
			corr = double.NegativeInfinity;
			for (int s = -2; s < pattern.Length; s++)
			{
				double pm = 0, mm = 0, pp = 0;
				for (int i = 0; i < measured.Length; i++)
				{
					double p = i + s >= 0 && i + s < pattern.Length ? pattern[i + s] : 0;
					pm += p * measured[i];
					mm += measured[i] * measured[i];
				}
				foreach (double p in pattern)
				{
					pp += p * p;
				}
				double c = pm / Math.Sqrt(mm * pp);
				if (c > corr)
				{
					corr = c;
					best = s;
				}
			}
			if (double.IsNegativeInfinity(corr)) corr = double.NaN;
			return best;
		}

		/// <summary>
		/// The value rounded to the given number of significant digits, e.g. 1234.5 to 3 digits
		/// gives 1230.
		/// </summary>
		public static double RoundSignificantDigits(this double x, int digits)
		{
			if (x == 0 || double.IsNaN(x) || double.IsInfinity(x)) return x;
			int shift = digits - 1 - (int)Math.Floor(Math.Log10(Math.Abs(x)));
			if (shift >= 0 && shift <= 15) return Math.Round(x, shift, MidpointRounding.AwayFromZero);
			double scale = Math.Pow(10, shift);
			return Math.Round(x * scale, MidpointRounding.AwayFromZero) / scale;
		}

		/// <summary>
		/// Like RoundSignificantDigits, but a value of at least max in size is only rounded to a
		/// whole number, so that no digit before the point is lost.
		/// </summary>
		public static double RoundSignificantDigits2(double x, int digits, double max)
		{
			return Math.Abs(x) >= max ? Math.Round(x, MidpointRounding.AwayFromZero) : RoundSignificantDigits(x, digits);
		}

		/// <summary>
		/// Least squares fit of y by a linear combination of basis functions: funcs(x, f) fills the
		/// basis values f at x, and a receives the coefficients.
		/// </summary>
		public static void LinFit2(double[] x, double[] y, double[] a, Action<double, double[]> funcs)
		{
			int n = a.Length;
			double[,] ata = new double[n, n];
			double[,] aty = new double[n, 1];
			double[] f = new double[n];
			for (int i = 0; i < x.Length; i++)
			{
				funcs(x[i], f);
				for (int j = 0; j < n; j++)
				{
					aty[j, 0] += f[j] * y[i];
					for (int k = 0; k < n; k++) ata[j, k] += f[j] * f[k];
				}
			}
			Gaussj(ata, n, aty, 1);
			for (int j = 0; j < n; j++) a[j] = aty[j, 0];
		}

		/// <summary>
		/// Gauss-Jordan elimination with full pivoting: solves a · x = b for the m columns of b,
		/// leaving the solutions in b and the inverse of a in a. A singular matrix throws.
		/// </summary>
		public static void Gaussj(double[,] a, int n, double[,] b, int m)
		{
			int[] indxc = new int[n], indxr = new int[n], ipiv = new int[n];
			for (int i = 0; i < n; i++)
			{
				double big = 0;
				int irow = 0, icol = 0;
				for (int j = 0; j < n; j++)
				{
					if (ipiv[j] == 1) continue;
					for (int k = 0; k < n; k++)
					{
						if (ipiv[k] == 0 && Math.Abs(a[j, k]) >= big)
						{
							big = Math.Abs(a[j, k]);
							irow = j;
							icol = k;
						}
					}
				}
				ipiv[icol]++;
				if (irow != icol)
				{
					for (int l = 0; l < n; l++) Swap(a, irow, l, icol, l);
					for (int l = 0; l < m; l++) Swap(b, irow, l, icol, l);
				}
				indxr[i] = irow;
				indxc[i] = icol;
				if (a[icol, icol] == 0) throw new ArithmeticException("Singular matrix.");
				double pivinv = 1 / a[icol, icol];
				a[icol, icol] = 1;
				for (int l = 0; l < n; l++) a[icol, l] *= pivinv;
				for (int l = 0; l < m; l++) b[icol, l] *= pivinv;
				for (int ll = 0; ll < n; ll++)
				{
					if (ll == icol) continue;
					double dum = a[ll, icol];
					a[ll, icol] = 0;
					for (int l = 0; l < n; l++) a[ll, l] -= a[icol, l] * dum;
					for (int l = 0; l < m; l++) b[ll, l] -= b[icol, l] * dum;
				}
			}
			for (int l = n - 1; l >= 0; l--)
			{
				if (indxr[l] == indxc[l]) continue;
				for (int k = 0; k < n; k++) Swap(a, k, indxr[l], k, indxc[l]);
			}
		}

		/// <summary>
		/// Puts the covariance matrix of the fitted parameters into parameter order. With every
		/// parameter fitted, as here, the fitted block is the whole matrix; it is made exactly
		/// symmetric from its upper triangle.
		/// </summary>
		public static void Covsrt(double[,] covar)
		{
			int n = covar.GetLength(0);
			for (int i = 0; i < n; i++)
				for (int j = 0; j < i; j++) covar[i, j] = covar[j, i];
		}

		private static void Swap(double[,] x, int i1, int j1, int i2, int j2)
		{
			double t = x[i1, j1];
			x[i1, j1] = x[i2, j2];
			x[i2, j2] = t;
		}
	
		/// <summary>The natural logarithm of 10, to turn powers of 10 into powers of e.</summary>
		public const double log10 = 2.302585092994046;

		/// <summary>
		/// Hands each way of splitting n into k non-negative parts (as counts, in order) to action;
		/// where prune is given, a partial split (its first j parts filled) for which it returns true
		/// is not completed.
		/// </summary>
		public static void GetPartitions(int n, int k, Func<int[], int, bool> prune, Action<int[]> action)
		{
			Partition(new int[k], 0, n, prune, action);
		}

		private static void Partition(int[] parts, int j, int left, Func<int[], int, bool> prune, Action<int[]> action)
		{
			if (j == parts.Length - 1)
			{
				parts[j] = left;
				action((int[]) parts.Clone());
				return;
			}
			for (int c = 0; c <= left; c++)
			{
				parts[j] = c;
				if (prune != null && prune(parts, j + 1)) continue;
				Partition(parts, j + 1, left - c, prune, action);
			}
			parts[j] = 0;
		}

		/// <summary>The covariance matrix of the columns of the data (rows are observations).</summary>
		public static double[,] CalcCovariance(double[,] data)
		{
			int n = data.GetLength(0), m = data.GetLength(1);
			double[] mean = new double[m];
			for (int i = 0; i < n; i++) for (int j = 0; j < m; j++) mean[j] += data[i, j] / n;
			double[,] cov = new double[m, m];
			for (int i = 0; i < n; i++)
				for (int a = 0; a < m; a++)
					for (int b = 0; b < m; b++) cov[a, b] += (data[i, a] - mean[a]) * (data[i, b] - mean[b]) / Math.Max(1, n - 1);
			return cov;
		}

		/// <summary>The solution x of a x = b (Gauss-Jordan with partial pivoting; 0 where a column has no pivot).</summary>
		public static double[] SolveLinearEquation(this double[,] a, double[] b)
		{
			int n = b.Length;
			double[,] m = new double[n, n + 1];
			for (int i = 0; i < n; i++)
			{
				for (int j = 0; j < n; j++) m[i, j] = a[i, j];
				m[i, n] = b[i];
			}
			for (int c = 0; c < n; c++)
			{
				int p = c;
				for (int r = c + 1; r < n; r++) if (Math.Abs(m[r, c]) > Math.Abs(m[p, c])) p = r;
				for (int k = 0; k <= n; k++) { double t = m[c, k]; m[c, k] = m[p, k]; m[p, k] = t; }
				if (m[c, c] == 0) continue;
				for (int r = 0; r < n; r++)
				{
					if (r == c) continue;
					double f = m[r, c] / m[c, c];
					for (int k = c; k <= n; k++) m[r, k] -= f * m[c, k];
				}
			}
			double[] x = new double[n];
			for (int i = 0; i < n; i++) x[i] = m[i, i] == 0 ? 0 : m[i, n] / m[i, i];
			return x;
		}
	}
}
