// Stand-in for BasicLib.Util.StringUtils of the maker's library, which can't be had.
using System.Collections.Generic;

namespace BasicLib.Util
{
	public static class StringUtils
	{
		/// <summary>
		/// The items' texts joined by the separator.
		/// </summary>
		public static string Concat<T>(string separator, IEnumerable<T> items)
		{
			return string.Join(separator, items);
		}

		/// <summary>
		/// The texts of the given values joined by the separator.
		/// </summary>
		public static string Concat(string separator, object first, object second, params object[] rest)
		{
			var items = new List<object> {first, second};
			items.AddRange(rest);
			return string.Join(separator, items);
		}

		/// <summary>
		/// The arrays joined, the elements of each by the first separator and the arrays by the
		/// second, e.g. {{1, 2}, {3}} with "," and ";" gives "1,2;3".
		/// </summary>
		public static string Concat<T>(string separator, string separator2, IEnumerable<T[]> items)
		{
			var parts = new List<string>();
			foreach (T[] item in items) parts.Add(string.Join(separator, item));
			return string.Join(separator2, parts);
		}

		/// <summary>
		/// Reads the text form of Concat with two separators back, e.g. "1,2;3" with ',' and ';'
		/// gives {{1, 2}, {3}}; an empty part gives an empty array.
		/// </summary>
		/// <summary>
		/// The number in superscript digits, with a superscript plus sign after it (or before it)
		/// when asked to.
		/// </summary>
		public static string ToSuperscript(int n, bool withSign, bool signFirst)
		{
			const string digits = "\u2070\u00b9\u00b2\u00b3\u2074\u2075\u2076\u2077\u2078\u2079";
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			foreach (char c in System.Math.Abs(n).ToString(System.Globalization.CultureInfo.InvariantCulture)) sb.Append(digits[c - '0']);
			string sign = n < 0 ? "\u207b" : "\u207a";
			if (!withSign) return n < 0 ? sign + sb : sb.ToString();
			return signFirst ? sign + sb : sb + sign;
		}

		public static int[][] SplitToInt(char separator, char separator2, string s)
		{
			string[] parts = s.Split(separator2);
			var result = new int[parts.Length][];
			for (int i = 0; i < parts.Length; i++)
			{
				result[i] = parts[i].Length == 0 ? new int[0] : System.Array.ConvertAll(parts[i].Split(separator), int.Parse);
			}
			return result;
		}

		/// <summary>Whether the text contains every one of the parts.</summary>
		public static bool ContainsAll(this string s, IEnumerable<string> parts)
		{
			foreach (string part in parts)
			{
				if (!s.Contains(part)) return false;
			}
			return true;
		}

		/// <summary>The positions of every occurrence of the part in the text, overlapping ones included.</summary>
		public static int[] AllIndicesOf(this string s, string part)
		{
			var result = new List<int>();
			for (int i = s.IndexOf(part, System.StringComparison.Ordinal); i >= 0; i = s.IndexOf(part, i + 1, System.StringComparison.Ordinal))
			{
				result.Add(i);
			}
			return result.ToArray();
		}

		/// <summary>
		/// How often the character stands in the text.
		/// </summary>
		public static int OccurenceCount(string s, char c)
		{
			int count = 0;
			foreach (char x in s)
			{
				if (x == c) count++;
			}
			return count;
		}

		/// <summary>
		/// The text cut into pieces of the given length; the last piece holds the rest.
		/// </summary>
		public static string[] Split(string s, int length)
		{
			List<string> pieces = new List<string>();
			for (int i = 0; i < s.Length; i += length)
			{
				pieces.Add(s.Substring(i, System.Math.Min(length, s.Length - i)));
			}
			return pieces.ToArray();
		}
	}
}
