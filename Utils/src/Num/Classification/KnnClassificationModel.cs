/*
 * Stores the training rows and their group lists; for a test item, each of its k nearest rows adds
 * 1/count to every group it belongs to.
 */
using System;
using System.Linq;

namespace Utils.Num.Classification
{
	[Serializable]
	public class KnnClassificationModel : ClassificationModel
	{
		private readonly double[][] x;
		private readonly int[][] y;
		private readonly int ngroups;
		private readonly int k;

		public KnnClassificationModel(double[][] x, int[][] y, int ngroups, int k)
		{
			this.x = x;
			this.y = y;
			this.ngroups = ngroups;
			this.k = k;
		}

		public override double[] PredictStrength(double[] xTest)
		{
			// Squared distances rank rows the same way Euclidean distances do; with fewer than k
			// rows, all of them are used.
			int[] nearest = Enumerable.Range(0, x.Length).OrderBy(i => Distance(x[i], xTest)).Take(k).ToArray();
			double[] result = new double[ngroups];
			foreach (int i in nearest)
			{
				foreach (int g in y[i])
				{
					// With k = 5 and 3 neighbours in group 2, that group gets 0.6.
					result[g] += 1.0 / nearest.Length;
				}
			}
			return result;
		}

		private static double Distance(double[] a, double[] b)
		{
			double sum = 0;
			for (int i = 0; i < a.Length; i++)
			{
				sum += (a[i] - b[i]) * (a[i] - b[i]);
			}
			return sum;
		}
	}
}
