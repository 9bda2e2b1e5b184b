using System.Globalization;

namespace Utils.Util
{
    public static class StringUtil
    {
        /// <summary>
        /// Reads a number written with a '.' as decimal point, whatever the culture; ',' may
        /// group the thousands ("17,500" gives 17500).
        /// </summary>
        public static float ToSingle(string s)
        {
            return float.Parse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A duration as hours:minutes:seconds, e.g. "1:02:03"; days count as hours.
        /// </summary>
        public static string GetTimeString(System.TimeSpan time)
        {
            return (int) time.TotalHours + time.ToString(@"\:mm\:ss");
        }

        /// <summary>
        /// Characters that break a tab-separated table when it is read into R: quotes, the comment
        /// sign and line and cell breaks.
        /// </summary>
        public static readonly char[] invalidR = { '\'', '"', '#', '\t', '\n', '\r' };

        /// <summary>
        /// The text with each of the given characters replaced by a space.
        /// </summary>
        public static string Replace(string s, char[] chars)
        {
            foreach (char c in chars) s = s.Replace(c, ' ');
            return s;
        }

        /// <summary>
        /// The text with the characters that a Windows file name can't hold (\ / : * ? " < > |)
        /// replaced by '_'.
        /// </summary>
        public static string ReplaceCharactersForFilename(string s)
        {
            return Replace(s, "\\/:*?\"<>|".ToCharArray(), '_');
        }

        private static string Replace(string s, char[] chars, char by)
        {
            foreach (char c in chars) s = s.Replace(c, by);
            return s;
        }

        /// <summary>
        /// A number or a text read as a number with '.' as decimal point; anything else is NaN.
        /// </summary>
        public static double ToDouble(object o)
        {
            if (o is string s)
                return double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double d) ? d : double.NaN;
            try { return o == null ? double.NaN : System.Convert.ToDouble(o, CultureInfo.InvariantCulture); }
            catch (System.Exception) { return double.NaN; }
        }

        /// <summary>
        /// The size of the file in bytes, kB, MB or GB (of 1024), with one decimal, e.g. "3.2 MB".
        /// </summary>
        public static string GetFileSizeString(string path)
        {
            double size = new System.IO.FileInfo(path).Length;
            string[] units = { "B", "kB", "MB", "GB", "TB" };
            int u = 0;
            while (size >= 1024 && u < units.Length - 1)
            {
                size /= 1024;
                u++;
            }
            return size.ToString(u == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + units[u];
        }

        /// <summary>
        /// The numbers of the text separated by the separator; an empty text gives none.
        /// </summary>
        public static int[] ParseInts(string s, char separator)
        {
            if (string.IsNullOrEmpty(s))
            {
                return new int[0];
            }
            return System.Array.ConvertAll(s.Split(separator), int.Parse);
        }

        /// <summary>
        /// The text cut at each separator that is not inside round or square brackets, e.g.
        /// "a;b (x;y);c" with ';' gives "a", "b (x;y)" and "c"; an empty text gives none.
        /// </summary>
        public static string[] SplitWithBrackets(string s, char separator)
        {
            var parts = new System.Collections.Generic.List<string>();
            if (string.IsNullOrEmpty(s))
            {
                return parts.ToArray();
            }
            int depth = 0;
            int start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '(' || c == '[') depth++;
                else if ((c == ')' || c == ']') && depth > 0) depth--;
                else if (c == separator && depth == 0)
                {
                    parts.Add(s.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(s.Substring(start));
            return parts.ToArray();
        }
    }
}
