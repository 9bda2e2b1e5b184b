/*
 * Trains a linear model from rows x with group lists y: per-group means, a pooled within-group
 * covariance, its inverse by Gauss-Jordan elimination, and then for each group the weights Σ⁻¹μ
 * and an offset. An item listed in several groups contributes to each of those groups' means and
 * covariance.
 */
using BasicLib.Param;

namespace Utils.Num.Classification
{
	/// <summary>
	/// Fisher's linear discriminant analysis: groups share one covariance, and an item's strength
	/// for a group is the linear discriminant of that group's mean.
	/// </summary>
	public class FisherLdaClassification : ClassificationMethod
	{
		public override ClassificationModel Train(double[][] x, int[][] y, int ngroups, Parameters param)
		{
			// The feature count is taken from the first row, so every row must have that length.
			int n = x[0].Length;
			double[][] means = new double[ngroups][];
			int[] counts = new int[ngroups];
			for (int g = 0; g < ngroups; g++) means[g] = new double[n];
			for (int i = 0; i < x.Length; i++)
			{
				foreach (int g in y[i])
				{
					counts[g]++;
					for (int j = 0; j < n; j++) means[g][j] += x[i][j];
				}
			}
			for (int g = 0; g < ngroups; g++)
				for (int j = 0; j < n; j++) means[g][j] /= counts[g];
			// The pooled within-group covariance, with a small ridge so that it can be inverted.
			double[,] cov = new double[n, n];
			int total = 0;
			for (int i = 0; i < x.Length; i++)
			{
				foreach (int g in y[i])
				{
					total++;
					for (int j = 0; j < n; j++)
						for (int l = 0; l < n; l++) cov[j, l] += (x[i][j] - means[g][j]) * (x[i][l] - means[g][l]);
				}
			}
			for (int j = 0; j < n; j++)
			{
				// Divides by the number of item-group pairs less the group count, with a floor of
				// 1; for example, 10 pairs in 3 groups gives 7.
				for (int l = 0; l < n; l++) cov[j, l] /= System.Math.Max(1, total - ngroups);
				cov[j, j] += 1e-9;
			}
			double[,] inv = Invert(cov);
			double[][] w = new double[ngroups][];
			double[] b = new double[ngroups];
			for (int g = 0; g < ngroups; g++)
			{
				w[g] = new double[n];
				for (int j = 0; j < n; j++)
					for (int l = 0; l < n; l++) w[g][j] += inv[j, l] * means[g][l];
				// The offset is -½ w·μ plus the log of the group's share of pairs; for example, 3
				// of 12 pairs gives log 0.25 ≈ -1.39.
				for (int j = 0; j < n; j++) b[g] -= 0.5 * w[g][j] * means[g][j];
				b[g] += System.Math.Log((double)counts[g] / total);
			}
			return new LinearClassificationModel(w, b);
		}

		/// <summary>
		/// Gauss-Jordan elimination with partial pivoting.
		/// </summary>
		private static double[,] Invert(double[,] a)
		{
			int n = a.GetLength(0);
			double[,] m = (double[,])a.Clone();
			double[,] inv = new double[n, n];
			for (int i = 0; i < n; i++) inv[i, i] = 1;
			for (int c = 0; c < n; c++)
			{
				int p = c;
				for (int r = c + 1; r < n; r++)
					if (System.Math.Abs(m[r, c]) > System.Math.Abs(m[p, c])) p = r;
				// Rows are swapped in inv too, so it receives every operation applied to m.
				for (int k = 0; k < n; k++)
				{
					double t = m[c, k]; m[c, k] = m[p, k]; m[p, k] = t;
					t = inv[c, k]; inv[c, k] = inv[p, k]; inv[p, k] = t;
				}
				double d = m[c, c];
				for (int k = 0; k < n; k++)
				{
					m[c, k] /= d;
					inv[c, k] /= d;
				}
				// Clears column c in the rows above as well as below, so m ends as the identity
				// and inv as the inverse.
				for (int r = 0; r < n; r++)
				{
					if (r == c) continue;
					double f = m[r, c];
					for (int k = 0; k < n; k++)
					{
						m[r, k] -= f * m[c, k];
						inv[r, k] -= f * inv[c, k];
					}
				}
			}
			return inv;
		}

		public override Parameters GetParameters()
		{
			return new Parameters();
		}

		public override string GetName()
		{
			return "Fisher LDA";
		}
	}
}
