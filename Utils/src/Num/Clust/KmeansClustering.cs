using System;

namespace Utils.Num.Clust
{
	/// <summary>
	/// k-means clustering of the rows of a matrix.
	/// </summary>
	public static class KmeansClustering
	{
		/// <summary>
		/// Sorts the rows of data into k clusters, so that each row is closest to the centre of its
		/// own. The clustering is started nrestarts times from different rows as centres and the
		/// one with the smallest sum of squared distances is kept. centers receives the k centres
		/// (one a row) and classes the cluster of each row. With k of 0 or no rows, every row gets
		/// class 0 and there are no centres.
		/// </summary>
		public static void GenerateClusters(float[,] data, int k, int nrestarts, ref float[,] centers, ref int[] classes)
		{
			int n = data.GetLength(0);
			int dim = data.GetLength(1);
			k = Math.Min(k, n);
			classes = new int[n];
			centers = new float[Math.Max(k, 0), dim];
			if (k <= 0)
			{
				return;
			}
			var random = new Random(7);
			double bestCost = double.MaxValue;
			for (int restart = 0; restart < Math.Max(1, nrestarts); restart++)
			{
				var c = new float[k, dim];
				var cls = new int[n];
				int[] start = new int[k];
				for (int i = 0; i < k; i++)
				{
					// The first start uses the first k rows; later ones pick rows at random.
					start[i] = restart == 0 ? i : random.Next(n);
					for (int d = 0; d < dim; d++) c[i, d] = data[start[i], d];
				}
				double cost = 0;
				for (int iter = 0; iter < 100; iter++)
				{
					bool changed = false;
					cost = 0;
					for (int r = 0; r < n; r++)
					{
						int best = 0;
						double bestDist = double.MaxValue;
						for (int i = 0; i < k; i++)
						{
							double dist = 0;
							for (int d = 0; d < dim; d++) dist += (data[r, d] - c[i, d]) * (data[r, d] - c[i, d]);
							if (dist < bestDist)
							{
								bestDist = dist;
								best = i;
							}
						}
						cost += bestDist;
						if (cls[r] != best || iter == 0)
						{
							changed |= cls[r] != best;
							cls[r] = best;
						}
					}
					var sums = new double[k, dim];
					var counts = new int[k];
					for (int r = 0; r < n; r++)
					{
						counts[cls[r]]++;
						for (int d = 0; d < dim; d++) sums[cls[r], d] += data[r, d];
					}
					for (int i = 0; i < k; i++)
					{
						if (counts[i] == 0) continue;
						for (int d = 0; d < dim; d++) c[i, d] = (float)(sums[i, d] / counts[i]);
					}
					if (!changed && iter > 0) break;
				}
				if (cost < bestCost)
				{
					bestCost = cost;
					centers = c;
					classes = cls;
				}
			}
		}
	}
}
