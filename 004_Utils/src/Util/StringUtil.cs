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
    }
}
