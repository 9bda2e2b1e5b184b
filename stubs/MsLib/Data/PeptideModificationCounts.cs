// Stand-in for MsLib.Data.PeptideModificationCounts (maker's library, not available): how often
// each modification occurs on a peptide, regardless of where.
using System.Collections.Generic;

namespace MsLib.Data
{
	public class PeptideModificationCounts
	{
		private readonly SortedDictionary<ushort, int> counts = new SortedDictionary<ushort, int>();

		public PeptideModificationCounts()
		{
		}

		/// <summary>Reads counts written by Write.</summary>
		public PeptideModificationCounts(System.IO.BinaryReader reader)
		{
			int n = reader.ReadInt32();
			for (int i = 0; i < n; i++)
			{
				ushort mod = reader.ReadUInt16();
				counts[mod] = reader.ReadInt32();
			}
		}

		public void Write(System.IO.BinaryWriter writer)
		{
			writer.Write(counts.Count);
			foreach (KeyValuePair<ushort, int> p in counts)
			{
				writer.Write(p.Key);
				writer.Write(p.Value);
			}
		}

		/// <summary>The mass the modifications add together.</summary>
		public double DeltaMass
		{
			get
			{
				double mass = 0;
				foreach (KeyValuePair<ushort, int> p in counts) mass += p.Value * MsLib.Mol.Tables.ModificationList[p.Key].DeltaMass;
				return mass;
			}
		}

		public void Dispose()
		{
			counts.Clear();
		}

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

		/// <summary>
		/// The text of the tables' "Modifications" columns: "Unmodified", or the names separated by ","
		/// with the count before a name that occurs more than once ("2 Oxidation (M)").
		/// </summary>
		public override string ToString()
		{
			var parts = new List<string>();
			foreach (KeyValuePair<ushort, int> p in counts) parts.Add((p.Value > 1 ? p.Value + " " : "") + MsLib.Mol.Tables.ModificationList[p.Key].Name);
			return parts.Count == 0 ? "Unmodified" : string.Join(",", parts);
		}

		public int GetModificationCount(ushort modification)
		{
			int n;
			return counts.TryGetValue(modification, out n) ? n : 0;
		}
	}
}
