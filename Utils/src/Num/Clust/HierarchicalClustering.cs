using System;
using System.Collections.Generic;

namespace Utils.Num.Clust
{
	/// <summary>
	/// Agglomerative clustering of n items from their distance matrix: n - 1 merges, each joining
	/// the two closest clusters, with cluster distances by the linkage.
	/// </summary>
	public class HierarchicalClustering
	{
		/// <param name="dist">The symmetric distances of the items.</param>
		/// <param name="keepOrder">Whether only neighbouring clusters (in item order) may be joined.</param>
		/// <param name="periodic">With keepOrder, whether the first and last cluster are neighbours.</param>
		/// <param name="nthreads">Not used: the merges are found one after another.</param>
		public ClusterNode[] TreeCluster(float[,] dist, Linkage linkage, bool keepOrder, bool periodic, int nthreads)
		{
			int n = dist.GetLength(0);
			var clusters = new List<List<int>>();
			var ids = new List<int>();
			for (int i = 0; i < n; i++)
			{
				clusters.Add(new List<int> { i });
				ids.Add(i);
			}
			var nodes = new ClusterNode[Math.Max(0, n - 1)];
			for (int step = 0; step < n - 1; step++)
			{
				int bestA = -1, bestB = -1;
				float best = float.MaxValue;
				for (int a = 0; a < clusters.Count; a++)
				{
					for (int b = a + 1; b < clusters.Count; b++)
					{
						bool neighbours = b == a + 1 || periodic && a == 0 && b == clusters.Count - 1;
						if (keepOrder && !neighbours) continue;
						float d = Distance(dist, clusters[a], clusters[b], linkage);
						if (bestA < 0 || d < best)
						{
							best = d;
							bestA = a;
							bestB = b;
						}
					}
				}
				nodes[step] = new ClusterNode(ids[bestA], ids[bestB], best);
				clusters[bestA].AddRange(clusters[bestB]);
				ids[bestA] = -step - 1;
				clusters.RemoveAt(bestB);
				ids.RemoveAt(bestB);
			}
			return nodes;
		}

		private static float Distance(float[,] dist, List<int> a, List<int> b, Linkage linkage)
		{
			float min = float.MaxValue, max = float.MinValue;
			double sum = 0;
			foreach (int i in a)
			{
				foreach (int j in b)
				{
					float d = dist[i, j];
					min = Math.Min(min, d);
					max = Math.Max(max, d);
					sum += d;
				}
			}
			switch (linkage)
			{
				case Linkage.Single:
					return min;
				case Linkage.Maximum:
					return max;
				default:
					return (float) (sum / (a.Count * b.Count));
			}
		}
	}
}
