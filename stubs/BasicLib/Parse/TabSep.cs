// Stand-in for BasicLib.Parse.TabSep of the maker's library, which can't be had: reads columns of a
// tab-separated text file whose first line holds the column names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BasicLib.Parse
{
	public static class TabSep
	{
		public static bool HasColumn(string colName, string path)
		{
			return Array.IndexOf(ReadHeader(path), colName) >= 0;
		}

		/// <summary>
		/// The column's cells, one per line after the header; a short line gives "". A missing
		/// column throws.
		/// </summary>
		public static string[] GetColumn(string colName, string path)
		{
			var result = new List<string>();
			using (var reader = new StreamReader(path))
			{
				string[] header = reader.ReadLine()?.Split('\t') ?? new string[0];
				int index = Array.IndexOf(header, colName);
				if (index < 0) throw new ArgumentException("Column '" + colName + "' not found in " + path);
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					string[] w = line.Split('\t');
					result.Add(index < w.Length ? w[index] : "");
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// The column's cells as numbers; an empty or unreadable cell gives NaN.
		/// </summary>
		public static double[] GetDoubleColumn(string colName, string path)
		{
			string[] s = GetColumn(colName, path);
			double[] result = new double[s.Length];
			for (int i = 0; i < s.Length; i++)
				if (!double.TryParse(s[i], NumberStyles.Float, CultureInfo.InvariantCulture, out result[i])) result[i] = double.NaN;
			return result;
		}

		private static string[] ReadHeader(string path)
		{
			using (var reader = new StreamReader(path))
				return reader.ReadLine()?.Split('\t') ?? new string[0];
		}
	}
}
