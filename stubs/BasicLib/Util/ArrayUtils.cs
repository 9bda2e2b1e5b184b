// Stand-in for BasicLib.Util.ArrayUtils of the maker's library, which can't be had: array and
// list helpers (sub-arrays, extremes, order, unique values, searches in sorted arrays).
using System;
using System.Collections.Generic;
using System.Linq;

namespace BasicLib.Util
{
	public static class ArrayUtils
	{
		/// <summary>
		/// The elements at the given indices, in the order of the indices.
		/// </summary>
		/// <summary>An array of n elements, element i being f(i).</summary>
		public static T[] FillArray<T>(Func<int, T> f, int n)
		{
			var result = new T[n];
			for (int i = 0; i < n; i++) result[i] = f(i);
			return result;
		}

		/// <summary>An array of n elements, all equal to value.</summary>
		public static T[] FillArray<T>(T value, int n)
		{
			var result = new T[n];
			for (int i = 0; i < n; i++) result[i] = value;
			return result;
		}

		public static T[] SubArray<T>(this IList<T> array, IList<int> indices)
		{
			T[] result = new T[indices.Count];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = array[indices[i]];
			}
			return result;
		}

		/// <summary>
		/// The elements from start up to, but not including, end.
		/// </summary>
		public static T[] SubArray<T>(this IList<T> array, int start, int end)
		{
			T[] result = new T[end - start];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = array[start + i];
			}
			return result;
		}

		public static double Min(this IList<double> x)
		{
			return x.Count == 0 ? double.NaN : Enumerable.Min(x);
		}

		public static double Max(this IList<double> x)
		{
			return x.Count == 0 ? double.NaN : Enumerable.Max(x);
		}

		/// <summary>
		/// The index of the largest value (the first one where several are equal), or -1 for none.
		/// </summary>
		public static int MaxInd(this IList<double> x)
		{
			int result = -1;
			for (int i = 0; i < x.Count; i++)
			{
				if (result == -1 || x[i] > x[result]) result = i;
			}
			return result;
		}

		/// <summary>
		/// The indices that put the values in ascending order; equal values keep their order.
		/// </summary>
		public static int[] Order<T>(this IList<T> x) where T : IComparable<T>
		{
			return Enumerable.Range(0, x.Count).OrderBy(i => x[i], Comparer<T>.Default).ToArray();
		}

		/// <summary>
		/// The distinct values in the order they are first seen.
		/// </summary>
		public static T[] UniqueValues<T>(this IList<T> x)
		{
			return x.Distinct().ToArray();
		}

		/// <summary>
		/// The items of a collection as an array, in the order it gives them.
		/// </summary>
		public static T[] ToArray<T>(IEnumerable<T> x)
		{
			return new List<T>(x).ToArray();
		}

		/// <summary>
		/// The indices at which the value stands.
		/// </summary>
		public static int[] IndicesOf<T>(this IList<T> x, T value)
		{
			List<int> result = new List<int>();
			for (int i = 0; i < x.Count; i++)
			{
				if (Equals(x[i], value)) result.Add(i);
			}
			return result.ToArray();
		}

		/// <summary>
		/// All arrays one after the other.
		/// </summary>
		public static T[] Concat<T>(this IEnumerable<IList<T>> x)
		{
			return x.SelectMany(a => a).ToArray();
		}

		/// <summary>
		/// In an ascending array, the index of the first value not below the given one, or -1.
		/// </summary>
		public static int CeilIndex(this float[] array, float value)
		{
			int i = LowerBound(array, value);
			return i < array.Length ? i : -1;
		}

		/// <summary>
		/// In an ascending array, the index of the last value not above the given one, or -1.
		/// </summary>
		public static int FloorIndex(this float[] array, float value)
		{
			int lo = 0, hi = array.Length;
			while (lo < hi)
			{
				int mid = (lo + hi) / 2;
				if (array[mid] <= value) lo = mid + 1;
				else hi = mid;
			}
			return lo - 1;
		}

		public static int[] ConsecutiveInts(this int n)
		{
			return Enumerable.Range(0, n).ToArray();
		}

		/// <summary>
		/// Whether both hold equal elements in the same order.
		/// </summary>
		public static bool EqualArrays<T>(this IList<T> a, IList<T> b)
		{
			return a.Count == b.Count && a.SequenceEqual(b);
		}

		public static double Mean(this IList<double> x)
		{
			return x.Count == 0 ? double.NaN : x.Average();
		}

		public static double Mean(this IList<float> x)
		{
			return x.Count == 0 ? double.NaN : x.Average();
		}

		/// <summary>
		/// The middle value, or the mean of the two middle values for an even count; NaN for none.
		/// </summary>
		public static double Median(this IList<double> x)
		{
			if (x.Count == 0) return double.NaN;
			double[] s = x.OrderBy(v => v).ToArray();
			int n = s.Length;
			return n % 2 == 1 ? s[n / 2] : (s[n / 2 - 1] + s[n / 2]) / 2;
		}

		public static double Median(this IList<float> x)
		{
			return x.Select(v => (double)v).ToList().Median();
		}

		public static double Median(this IList<int> x)
		{
			return x.Select(v => (double)v).ToList().Median();
		}

		/// <summary>
		/// The quantiles at the given fractions, interpolated linearly between the sorted values.
		/// </summary>
		public static float[] Quantiles(this IList<float> x, params double[] fractions)
		{
			float[] s = x.OrderBy(v => v).ToArray();
			float[] result = new float[fractions.Length];
			for (int i = 0; i < fractions.Length; i++)
			{
				if (s.Length == 0)
				{
					result[i] = float.NaN;
					continue;
				}
				double pos = fractions[i] * (s.Length - 1);
				int lo = (int)Math.Floor(pos);
				int hi = Math.Min(lo + 1, s.Length - 1);
				result[i] = (float)(s[lo] + (pos - lo) * (s[hi] - s[lo]));
			}
			return result;
		}

		/// <summary>
		/// The elements from start to the end.
		/// </summary>
		public static T[] SubArrayFrom<T>(this IList<T> array, int start)
		{
			return SubArray(array, start, array.Count);
		}

		/// <summary>
		/// The largest value; int.MinValue for none.
		/// </summary>
		public static int Max(this IList<int> x)
		{
			return x.Count == 0 ? int.MinValue : Enumerable.Max(x);
		}

		public static double Sum(IList<float> x)
		{
			double sum = 0;
			foreach (float v in x) sum += v;
			return sum;
		}

		/// <summary>
		/// The index of the first element equal to the value, or -1.
		/// </summary>
		public static int IndexOf<T>(this IList<T> x, T value)
		{
			for (int i = 0; i < x.Count; i++)
			{
				if (Equals(x[i], value)) return i;
			}
			return -1;
		}

		public static K[] GetKeys<K, V>(this IDictionary<K, V> dictionary)
		{
			return dictionary.Keys.ToArray();
		}

		public static V[] GetValues<K, V>(this IDictionary<K, V> dictionary)
		{
			return dictionary.Values.ToArray();
		}

		/// <summary>
		/// In an ascending array, the index of the last value not above the given one, or -1.
		/// </summary>
		public static int FloorIndex<T>(this T[] array, T value) where T : IComparable<T>
		{
			int lo = 0, hi = array.Length;
			while (lo < hi)
			{
				int mid = (lo + hi) / 2;
				if (array[mid].CompareTo(value) <= 0) lo = mid + 1;
				else hi = mid;
			}
			return lo - 1;
		}

		/// <summary>
		/// In an ascending array, the index of the value nearest to the given one, or -1 for an
		/// empty array.
		/// </summary>
		public static int ClosestIndex(this float[] array, float value)
		{
			if (array.Length == 0) return -1;
			int i = LowerBound(array, value);
			if (i == array.Length) return i - 1;
			if (i > 0 && value - array[i - 1] < array[i] - value) return i - 1;
			return i;
		}

		private static int LowerBound(float[] array, float value)
		{
			int lo = 0, hi = array.Length;
			while (lo < hi)
			{
				int mid = (lo + hi) / 2;
				if (array[mid] < value) lo = mid + 1;
				else hi = mid;
			}
			return lo;
		}
	}
}
