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

		public static void Write(IList<int> x, BinaryWriter writer)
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

		public static int[] ReadInt32Array(BinaryReader reader)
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

		public static double[] ReadDoubleArray(BinaryReader reader)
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
		/// Deletes the file where it exists.
		/// </summary>
		public static void DeleteFile(string path)
		{
			if (File.Exists(path)) File.Delete(path);
		}
	}
}
