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
	}
}
