// Stand-in for BasicLib.Util.FileUtils of the maker's library, which can't be had.
using System;
using System.IO;

namespace BasicLib.Util
{
	public static class FileUtils
	{
		/// <summary>
		/// The folder the program runs from.
		/// </summary>
		public static readonly string executablePath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');

		/// <summary>
		/// Deletes the file where it exists.
		/// </summary>
		public static void DeleteFile(string path)
		{
			if (File.Exists(path)) File.Delete(path);
		}
	}
}
