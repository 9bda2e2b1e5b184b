// Stand-in for BasicLib.Util.Logger of the maker's library, which can't be had: writes messages,
// with their time, source and level, to the standard error stream.
using System;

namespace BasicLib.Util
{
	public static class Logger
	{
		public static void Debug(string source, string message)
		{
			Write("DEBUG", source, message);
		}

		public static void Info(string source, string message)
		{
			Write("INFO", source, message);
		}

		public static void Warn(string source, string message)
		{
			Write("WARN", source, message);
		}

		public static void Warn(string source, Exception e)
		{
			Write("WARN", source, e.ToString());
		}

		public static void Error(string source, string message)
		{
			Write("ERROR", source, message);
		}

		public static void Error(string source, Exception e)
		{
			Write("ERROR", source, e.ToString());
		}

		private static void Write(string level, string source, string message)
		{
			Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}: {3}", DateTime.Now, level, source, message);
		}
	}
}
