using System;

namespace Utils.Num.OldRegression
{
	/// <summary>
	/// A regression of y on the features of x (Features), fitted by least squares with an intercept.
	/// </summary>
	public abstract class AbstractRegressionModel
	{
		private double[] weights;

		/// <summary>The values the model is fitted on for one observation x.</summary>
		protected abstract double[] Features(double[] x);

		/// <summary>Fits the model to the rows of x and the values y.</summary>
		public void Train(double[,] x, double[] y)
		{
			int n = x.GetLength(0);
			double[][] rows = new double[n][];
			for (int i = 0; i < n; i++) rows[i] = WithIntercept(Row(x, i));
			int p = n == 0 ? 1 : rows[0].Length;
			double[,] a = new double[p, p + 1];
			for (int i = 0; i < n; i++)
			{
				for (int j = 0; j < p; j++)
				{
					for (int k = 0; k < p; k++) a[j, k] += rows[i][j] * rows[i][k];
					a[j, p] += rows[i][j] * y[i];
				}
			}
			// A small ridge keeps the normal equations solvable where features are collinear.
			for (int j = 0; j < p; j++) a[j, j] += 1e-9 * (1 + a[j, j]);
			weights = Solve(a, p);
		}

		/// <summary>The fitted values of the rows of x.</summary>
		public double[] Test(double[,] x)
		{
			double[] result = new double[x.GetLength(0)];
			for (int i = 0; i < result.Length; i++) result[i] = Test(Row(x, i));
			return result;
		}

		/// <summary>The fitted value of the observation x.</summary>
		public double Test(double[] x)
		{
			double[] f = WithIntercept(x);
			double s = 0;
			for (int j = 0; j < f.Length && j < weights.Length; j++) s += f[j] * weights[j];
			return s;
		}

		private double[] WithIntercept(double[] x)
		{
			double[] f = Features(x);
			double[] r = new double[f.Length + 1];
			r[0] = 1;
			Array.Copy(f, 0, r, 1, f.Length);
			return r;
		}

		private static double[] Row(double[,] x, int i)
		{
			double[] r = new double[x.GetLength(1)];
			for (int j = 0; j < r.Length; j++) r[j] = x[i, j];
			return r;
		}

		/// <summary>Gauss-Jordan elimination with partial pivoting of the augmented p x (p + 1) system.</summary>
		private static double[] Solve(double[,] a, int p)
		{
			for (int c = 0; c < p; c++)
			{
				int pivot = c;
				for (int r = c + 1; r < p; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[pivot, c])) pivot = r;
				for (int k = 0; k <= p; k++)
				{
					double t = a[c, k];
					a[c, k] = a[pivot, k];
					a[pivot, k] = t;
				}
				if (a[c, c] == 0) continue;
				for (int r = 0; r < p; r++)
				{
					if (r == c) continue;
					double factor = a[r, c] / a[c, c];
					for (int k = c; k <= p; k++) a[r, k] -= factor * a[c, k];
				}
			}
			double[] w = new double[p];
			for (int j = 0; j < p; j++) w[j] = a[j, j] == 0 ? 0 : a[j, p] / a[j, j];
			return w;
		}
	}
}
