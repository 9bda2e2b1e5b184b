using System;

namespace Utils.Num
{
	/// <summary>
	/// Numeric helpers.
	/// </summary>
	public static class NumUtil
	{
		/// <summary>
		/// The value rounded to the given number of decimals, halves away from zero.
		/// </summary>
		public static double RoundDecimals(double x, int decimals)
		{
			if (double.IsNaN(x) || double.IsInfinity(x)) return x;
			return Math.Round(x, Math.Max(0, Math.Min(15, decimals)), MidpointRounding.AwayFromZero);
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
	}
}
