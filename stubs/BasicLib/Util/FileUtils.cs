// Stand-in for BasicLib.Util.FileUtils of the maker's library, which can't be had.
using System;
using System.Collections.Generic;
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
		/// The folder of the configuration files, "conf" beside the program.
		/// </summary>
		/// <summary>
		/// The name of the file of the path, with or without its extension.
		/// </summary>
		public static string GetFileName(string path, bool withExtension)
		{
			return withExtension ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);
		}

		public static string GetConfigPath()
		{
			return Path.Combine(executablePath, "conf");
		}

		/// <summary>
		/// A writer to a new file (an existing one is overwritten); its stream can seek.
		/// </summary>
		public static BinaryWriter GetBinaryWriter(string filename)
		{
			return new BinaryWriter(new FileStream(filename, FileMode.Create, FileAccess.Write));
		}

		// The arrays and lists below are written as their length followed by the values; the
		// Read methods read them back in the same form.

		public static void Write(this IList<int> x, BinaryWriter writer)
		{
			writer.Write(x.Count);
			foreach (int v in x) writer.Write(v);
		}

		public static void Write(IList<long> x, BinaryWriter writer)
		{
			writer.Write(x.Count);
			foreach (long v in x) writer.Write(v);
		}

		public static void Write(IList<float> x, BinaryWriter writer)
		{
			writer.Write(x.Count);
			foreach (float v in x) writer.Write(v);
		}

		public static void Write(IList<double> x, BinaryWriter writer)
		{
			writer.Write(x.Count);
			foreach (double v in x) writer.Write(v);
		}

		public static void Write(IList<bool> x, BinaryWriter writer)
		{
			writer.Write(x.Count);
			foreach (bool v in x) writer.Write(v);
		}

		public static void Write(IList<float[]> x, BinaryWriter writer)
		{
			writer.Write(x.Count);
			foreach (float[] v in x) Write(v, writer);
		}

		public static void Write(IList<double[]> x, BinaryWriter writer)
		{
			writer.Write(x.Count);
			foreach (double[] v in x) Write(v, writer);
		}

		public static int[] ReadInt32Array(this BinaryReader reader)
		{
			int[] x = new int[reader.ReadInt32()];
			for (int i = 0; i < x.Length; i++) x[i] = reader.ReadInt32();
			return x;
		}

		public static long[] ReadInt64Array(BinaryReader reader)
		{
			long[] x = new long[reader.ReadInt32()];
			for (int i = 0; i < x.Length; i++) x[i] = reader.ReadInt64();
			return x;
		}

		public static float[] ReadSingleArray(BinaryReader reader)
		{
			float[] x = new float[reader.ReadInt32()];
			for (int i = 0; i < x.Length; i++) x[i] = reader.ReadSingle();
			return x;
		}

		public static float[] ReadFloatArray(BinaryReader reader)
		{
			return ReadSingleArray(reader);
		}

		public static double[] ReadDoubleArray(this BinaryReader reader)
		{
			double[] x = new double[reader.ReadInt32()];
			for (int i = 0; i < x.Length; i++) x[i] = reader.ReadDouble();
			return x;
		}

		public static float[][] Read2DFloatArray(BinaryReader reader)
		{
			float[][] x = new float[reader.ReadInt32()][];
			for (int i = 0; i < x.Length; i++) x[i] = ReadSingleArray(reader);
			return x;
		}

		public static double[][] Read2DDoubleArray(BinaryReader reader)
		{
			double[][] x = new double[reader.ReadInt32()][];
			for (int i = 0; i < x.Length; i++) x[i] = ReadDoubleArray(reader);
			return x;
		}

		/// <summary>
		/// A reader of an existing file; its stream can seek.
		/// </summary>
		public static BinaryReader GetBinaryReader(string filename)
		{
			return new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read));
		}

		/// <summary>
		/// A text reader of a file; a file whose name ends in ".gz" is read through gzip.
		/// </summary>
		public static StreamReader GetReader(string filename)
		{
			Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
			if (filename.EndsWith(".gz")) stream = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress);
			return new StreamReader(stream);
		}

		/// <summary>The filter of the file dialogs that pick fasta files.</summary>
		public const string fastaFilter = "Fasta file (*.fasta;*.fas;*.fa)|*.fasta;*.fas;*.fa|All files (*.*)|*.*";

		/// <summary>The fasta file of the common contaminants, in the configuration folder.</summary>
		public static string GetContaminantFilePath()
		{
			return Path.Combine(GetConfigPath(), "contaminants.fasta");
		}

		/// <summary>The rule that takes the identifier from a fasta header of the contaminant file: the first word.</summary>
		public static string GetContaminantParseRule()
		{
			return ">([^ ]*)";
		}

		/// <summary>A text, or null, written with a flag for null first.</summary>
		public static void WriteString(string s, BinaryWriter writer)
		{
			writer.Write(s != null);
			if (s != null) writer.Write(s);
		}

		public static string ReadString(BinaryReader reader)
		{
			return reader.ReadBoolean() ? reader.ReadString() : null;
		}

		public static void Write(IList<string> x, BinaryWriter writer)
		{
			writer.Write(x.Count);
			foreach (string s in x) WriteString(s, writer);
		}

		public static string[] ReadStringArray(BinaryReader reader)
		{
			var x = new string[reader.ReadInt32()];
			for (int i = 0; i < x.Length; i++) x[i] = ReadString(reader);
			return x;
		}

		public static void Write(IList<byte> x, BinaryWriter writer)
		{
			writer.Write(x.Count);
			foreach (byte b in x) writer.Write(b);
		}

		public static byte[] ReadByteArray(BinaryReader reader)
		{
			return reader.ReadBytes(reader.ReadInt32());
		}

		public static void Write(this IList<int[]> x, BinaryWriter writer)
		{
			writer.Write(x.Count);
			foreach (int[] a in x) Write(a, writer);
		}

		public static int[][] Read2DInt32Array(this BinaryReader reader)
		{
			var x = new int[reader.ReadInt32()][];
			for (int i = 0; i < x.Length; i++) x[i] = ReadInt32Array(reader);
			return x;
		}

		/// <summary>Deletes the folder with all it holds, where it exists.</summary>
		public static void Rmdir(string dir)
		{
			if (Directory.Exists(dir)) Directory.Delete(dir, true);
		}

		/// <summary>Copies a file into a folder, or to a file of the given name where target is not a folder.</summary>
		public static void Copy(string file, string target, bool overwrite = false)
		{
			if (Directory.Exists(target)) target = Path.Combine(target, Path.GetFileName(file));
			File.Copy(file, target, overwrite);
		}

		/// <summary>Moves a file into a folder.</summary>
		public static void Move(string file, string folder)
		{
			File.Move(file, Path.Combine(folder, Path.GetFileName(file)));
		}

		/// <summary>Moves a folder into another folder.</summary>
		public static void MoveFolder(string dir, string folder)
		{
			Directory.Move(dir, Path.Combine(folder, Path.GetFileName(dir.TrimEnd('/', '\\'))));
		}

		/// <summary>
		/// Deletes the file where it exists.
		/// </summary>
		public static void DeleteFile(string path)
		{
			if (File.Exists(path)) File.Delete(path);
		}
	
		/// <summary>Moves the folder with all it holds to the new place, which must not exist yet.</summary>
		public static void MoveFolderOld(string from, string to)
		{
			Directory.Move(from, to);
		}
	}
}
