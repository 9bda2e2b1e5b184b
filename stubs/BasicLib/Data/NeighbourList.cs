// Stand-in for BasicLib.Data.NeighbourList of the maker's library, which can't be had: an
// undirected graph of items given by index, built up pair by pair, that is taken apart again
// one connected cluster at a time.
using System.Collections.Generic;

namespace BasicLib.Data
{
	public class NeighbourList
	{
		private readonly Dictionary<int, List<int>> neighbours = new Dictionary<int, List<int>>();

		/// <summary>
		/// Makes i and j neighbours of each other.
		/// </summary>
		public void Add(int i, int j)
		{
			AddOne(i, j);
			AddOne(j, i);
		}

		/// <summary>
		/// Whether i has no neighbours (left).
		/// </summary>
		public bool IsEmptyAt(int i)
		{
			return !neighbours.ContainsKey(i);
		}

		/// <summary>
		/// All items connected to i, i included, in the order they are reached; they are taken
		/// out of the list, so each cluster is handed out once.
		/// </summary>
		public int[] GetClusterAt(int i)
		{
			List<int> cluster = new List<int> { i };
			HashSet<int> seen = new HashSet<int> { i };
			for (int k = 0; k < cluster.Count; k++)
			{
				if (!neighbours.TryGetValue(cluster[k], out List<int> next)) continue;
				neighbours.Remove(cluster[k]);
				foreach (int n in next)
				{
					if (seen.Add(n)) cluster.Add(n);
				}
			}
			return cluster.ToArray();
		}

		private void AddOne(int i, int j)
		{
			if (!neighbours.ContainsKey(i)) neighbours.Add(i, new List<int>());
			neighbours[i].Add(j);
		}
	}
}
