// Stand-in for MsLib.Data.PeptideModificationCounts (maker's library, not available): how often
// each modification occurs on a peptide, regardless of where.
using System.Collections.Generic;

namespace MsLib.Data
{
	public class PeptideModificationCounts
	{
		private readonly SortedDictionary<ushort, int> counts = new SortedDictionary<ushort, int>();

		public void Add(ushort modification)
		{
			int old;
			counts.TryGetValue(modification, out old);
			counts[modification] = old + 1;
		}

		/// <summary>
		/// The modifications that occur, in ascending order of their index.
		/// </summary>
		public ushort[] ModificationTypes
		{
			get { return new List<ushort>(counts.Keys).ToArray(); }
		}

		public override bool Equals(object obj)
		{
			var other = obj as PeptideModificationCounts;
			if (other == null || other.counts.Count != counts.Count) return false;
			foreach (KeyValuePair<ushort, int> p in counts)
			{
				if (other.GetModificationCount(p.Key) != p.Value) return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			int h = 17;
			foreach (KeyValuePair<ushort, int> p in counts) h = unchecked(h * 31 + p.Key * 7 + p.Value);
			return h;
		}

		public int GetModificationCount(ushort modification)
		{
			int n;
			return counts.TryGetValue(modification, out n) ? n : 0;
		}
	}
}
