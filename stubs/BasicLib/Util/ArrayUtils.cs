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
		/// The number of true values.
		/// </summary>
		public static int Sum(this IList<bool> x)
		{
			int n = 0;
			foreach (bool b in x) if (b) n++;
			return n;
		}

		public static T[] Remove<T>(IList<T> x, T value)
		{
			return x.Where(v => !EqualityComparer<T>.Default.Equals(v, value)).ToArray();
		}

		/// <summary>Reverses the order of the elements in place.</summary>
		public static void Revert<T>(this IList<T> x)
		{
			for (int i = 0, j = x.Count - 1; i < j; i++, j--)
			{
				T t = x[i];
				x[i] = x[j];
				x[j] = t;
			}
		}

		/// <summary>Whether both are null, or hold equally many arrays with equal elements.</summary>
		public static bool EqualArraysOfArrays<T>(IList<T[]> a, IList<T[]> b)
		{
			if (a == null || b == null) return a == b;
			if (a.Count != b.Count) return false;
			for (int i = 0; i < a.Count; i++)
			{
				if (a[i] == null || b[i] == null)
				{
					if (a[i] != b[i]) return false;
				}
				else if (!EqualArrays(a[i], b[i])) return false;
			}
			return true;
		}

		/// <summary>The index of the first largest element, or -1 for none.</summary>
		public static int MaxInd(this IList<float> x)
		{
			int best = -1;
			for (int i = 0; i < x.Count; i++)
			{
				if (best < 0 || x[i] > x[best]) best = i;
			}
			return best;
		}

		/// <summary>The values rounded to whole numbers.</summary>
		public static int[] ToInts(IList<float> x)
		{
			return x.Select(v => (int)Math.Round(v)).ToArray();
		}

		/// <summary>The cosine of the angle between the two vectors; NaN where one is zero.</summary>
		public static double Cosine(IList<double> a, IList<double> b)
		{
			double ab = 0, aa = 0, bb = 0;
			for (int i = 0; i < a.Count; i++)
			{
				ab += a[i] * b[i];
				aa += a[i] * a[i];
				bb += b[i] * b[i];
			}
			return ab / Math.Sqrt(aa * bb);
		}

		/// <summary>Each value replaced by the mean of the values up to width places around it.</summary>
		public static double[] SmoothMean(this IList<double> x, int width)
		{
			return Smooth(x, width, w => w.Average());
		}

		/// <summary>Each value replaced by the median of the values up to width places around it.</summary>
		public static double[] SmoothMedian(this IList<double> x, int width)
		{
			return Smooth(x, width, w => Median(w));
		}

		public static float[] SmoothMean(this IList<float> x, int width)
		{
			return Smooth(x.Select(v => (double)v).ToArray(), width, w => w.Average()).Select(v => (float)v).ToArray();
		}

		public static float[] SmoothMedian(this IList<float> x, int width)
		{
			return Smooth(x.Select(v => (double)v).ToArray(), width, w => Median(w)).Select(v => (float)v).ToArray();
		}

		private static double[] Smooth(IList<double> x, int width, Func<double[], double> f)
		{
			var result = new double[x.Count];
			for (int i = 0; i < result.Length; i++)
			{
				int from = Math.Max(0, i - width);
				int to = Math.Min(x.Count - 1, i + width);
				result[i] = f(SubArray(x, from, to + 1));
			}
			return result;
		}

		/// <summary>
		/// Counts the values in equally wide bins from the smallest to the largest value, about
		/// the square root of their number of bins. The bins are given by their centres, or their
		/// lower edges, and the counts as numbers, or as fractions of all values.
		/// </summary>
		public static void Histogram(IList<double> x, out double[] bins, out double[] counts, bool centers, bool fractions)
		{
			int n = Math.Max(1, (int)Math.Round(Math.Sqrt(x.Count)));
			double min = x.Min();
			double width = (x.Max() - min) / n;
			bins = new double[n];
			counts = new double[n];
			for (int i = 0; i < n; i++) bins[i] = min + (i + (centers ? 0.5 : 0)) * width;
			foreach (double v in x)
			{
				int i = width > 0 ? Math.Min(n - 1, (int)((v - min) / width)) : 0;
				counts[i] += fractions ? 1.0 / x.Count : 1;
			}
		}

		public static int Min(this IList<int> x)
		{
			return x.Count == 0 ? int.MaxValue : Enumerable.Min(x);
		}

		public static float Min(this IList<float> x)
		{
			return x.Count == 0 ? float.NaN : Enumerable.Min(x);
		}

		public static float Max(this IList<float> x)
		{
			return x.Count == 0 ? float.NaN : Enumerable.Max(x);
		}

		public static byte Max(this IList<byte> x)
		{
			return x.Count == 0 ? byte.MinValue : Enumerable.Max(x);
		}

		/// <summary>The index of the element closest to the value, or -1 for none.</summary>
		public static int ClosestIndex(this IList<double> array, double value)
		{
			int best = -1;
			for (int i = 0; i < array.Count; i++)
			{
				if (best < 0 || Math.Abs(array[i] - value) < Math.Abs(array[best] - value)) best = i;
			}
			return best;
		}

		/// <summary>The elements followed by the further ones.</summary>
		public static T[] Concat<T>(this IList<T> x, T[] more)
		{
			var result = new T[x.Count + more.Length];
			x.CopyTo(result, 0);
			more.CopyTo(result, x.Count);
			return result;
		}

		/// <summary>The elements followed by one more.</summary>
		public static T[] Concat<T>(this IList<T> x, T item)
		{
			return Concat(x, new[] { item });
		}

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
		/// The first length elements.
		/// </summary>
		public static T[] SubArray<T>(this IList<T> array, int length)
		{
			return SubArray(array, 0, length);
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
		/// The distinct values, in ascending order where they can be compared (callers binary
		/// search the result), else in the order they are first seen.
		/// </summary>
		public static T[] UniqueValues<T>(this IList<T> x)
		{
			T[] result = x.Distinct().ToArray();
			if (typeof(IComparable<T>).IsAssignableFrom(typeof(T)) || typeof(IComparable).IsAssignableFrom(typeof(T)))
				Array.Sort(result);
			return result;
		}

		/// <summary>
		/// The distinct values in ascending order.
		/// </summary>
		public static T[] UniqueValuesSorted<T>(this IList<T> x)
		{
			T[] result = x.Distinct().ToArray();
			Array.Sort(result);
			return result;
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

		public static float Median(this IList<float> x)
		{
			return (float)x.Select(v => (double)v).ToList().Median();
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

		public static float Sum(this IList<float> x)
		{
			double sum = 0;
			foreach (float v in x) sum += v;
			return (float)sum;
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
		/// In an ascending array, the index of the first value not below the given one, or -1.
		/// </summary>
		public static int CeilIndex<T>(this T[] array, T value) where T : IComparable<T>
		{
			int lo = 0, hi = array.Length;
			while (lo < hi)
			{
				int mid = (lo + hi) / 2;
				if (array[mid].CompareTo(value) < 0) lo = mid + 1;
				else hi = mid;
			}
			return lo < array.Length ? lo : -1;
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

		/// <summary>
		/// The items of the list at the given indices, in their order.
		/// </summary>
		public static List<T> SubList<T>(this IList<T> x, IList<int> indices)
		{
			List<T> result = new List<T>(indices.Count);
			foreach (int i in indices) result.Add(x[i]);
			return result;
		}

		/// <summary>
		/// The items of a and then those of b.
		/// </summary>
		public static T[] Concat<T>(IList<T> a, IList<T> b)
		{
			T[] result = new T[a.Count + b.Count];
			a.CopyTo(result, 0);
			b.CopyTo(result, a.Count);
			return result;
		}

		public static double Sum(IList<double> x)
		{
			double s = 0;
			foreach (double v in x) s += v;
			return s;
		}

		public static double Product(this IList<double> x)
		{
			double p = 1;
			foreach (double v in x) p *= v;
			return p;
		}

		/// <summary>
		/// The sample variance (divided by n - 1); NaN for fewer than two values.
		/// </summary>
		public static double Variance(IList<double> x)
		{
			if (x.Count < 2) return double.NaN;
			double mean = Mean(x), s = 0;
			foreach (double v in x) s += (v - mean) * (v - mean);
			return s / (x.Count - 1);
		}

		/// <summary>
		/// The ranks of the values from 0 on; tied values share the mean of their ranks.
		/// </summary>
		public static double[] Rank(IList<double> x)
		{
			int[] o = Order(x);
			double[] rank = new double[x.Count];
			for (int i = 0; i < o.Length;)
			{
				int j = i;
				while (j + 1 < o.Length && x[o[j + 1]].CompareTo(x[o[i]]) == 0) j++;
				for (int k = i; k <= j; k++) rank[o[k]] = (i + j) / 2.0;
				i = j + 1;
			}
			return rank;
		}

		/// <summary>
		/// The Pearson correlation of the paired values.
		/// </summary>
		public static double Correlation(IList<double> x, IList<double> y)
		{
			double mx = Mean(x), my = Mean(y), sxy = 0, sxx = 0, syy = 0;
			for (int i = 0; i < x.Count; i++)
			{
				sxy += (x[i] - mx) * (y[i] - my);
				sxx += (x[i] - mx) * (x[i] - mx);
				syy += (y[i] - my) * (y[i] - my);
			}
			return sxy / Math.Sqrt(sxx * syy);
		}

		public static void MinMax(IList<float> x, out double min, out double max)
		{
			min = double.MaxValue;
			max = double.MinValue;
			foreach (float v in x)
			{
				if (v < min) min = v;
				if (v > max) max = v;
			}
		}

		public static int MinInd(this IList<double> x)
		{
			int ind = -1;
			for (int i = 0; i < x.Count; i++)
				if (ind < 0 || x[i] < x[ind]) ind = i;
			return ind;
		}

		/// <summary>
		/// The array cut into consecutive pieces of n items; the last piece may be shorter.
		/// </summary>
		public static T[][] Cut<T>(this T[] x, int n)
		{
			T[][] result = new T[(x.Length + n - 1) / n][];
			for (int i = 0; i < result.Length; i++) result[i] = SubArray(x, i * n, Math.Min(x.Length, (i + 1) * n));
			return result;
		}

		/// <summary>
		/// Some item of the non-empty set.
		/// </summary>
		public static T GetAny<T>(this HashSet<T> x)
		{
			foreach (T t in x) return t;
			throw new InvalidOperationException("The set is empty.");
		}

		public static float[] ToFloats(this IList<double> x)
		{
			float[] result = new float[x.Count];
			for (int i = 0; i < result.Length; i++) result[i] = (float)x[i];
			return result;
		}

		public static int Sum(this IList<int> x)
		{
			int sum = 0;
			foreach (int v in x) sum += v;
			return sum;
		}

		/// <summary>
		/// The indices from 0 to n - 1 that are not among the given ones, ascending.
		/// </summary>
		public static int[] Complement(IList<int> indices, int n)
		{
			HashSet<int> taken = new HashSet<int>(indices);
			List<int> result = new List<int>();
			for (int i = 0; i < n; i++)
			{
				if (!taken.Contains(i)) result.Add(i);
			}
			return result.ToArray();
		}

		/// <summary>
		/// In an ascending list, the index of the first value not below the given one, or -1.
		/// </summary>
		public static int CeilIndex(this IList<double> list, double value)
		{
			int lo = 0, hi = list.Count;
			while (lo < hi)
			{
				int mid = (lo + hi) / 2;
				if (list[mid] < value) lo = mid + 1;
				else hi = mid;
			}
			return lo < list.Count ? lo : -1;
		}

		/// <summary>
		/// In an ascending list, the index of the last value not above the given one, or -1.
		/// </summary>
		public static int FloorIndex(this IList<double> list, double value)
		{
			int lo = 0, hi = list.Count;
			while (lo < hi)
			{
				int mid = (lo + hi) / 2;
				if (list[mid] <= value) lo = mid + 1;
				else hi = mid;
			}
			return lo - 1;
		}
			/// <summary>The q-quantile of the values (linear between neighbours of the sorted values).</summary>
		public static float Quantile(this IList<float> x, float q)
		{
			return Quantiles(x, q)[0];
		}


		/// <summary>The quantiles of the values at the fractions (linear between neighbours of the sorted values).</summary>
		public static double[] Quantiles(this IList<double> x, params double[] fractions)
		{
			double[] sorted = new List<double>(x).ToArray();
			Array.Sort(sorted);
			double[] result = new double[fractions.Length];
			for (int i = 0; i < fractions.Length; i++)
			{
				if (sorted.Length == 0) { result[i] = double.NaN; continue; }
				double pos = fractions[i] * (sorted.Length - 1);
				int lo = (int) Math.Floor(pos), hi = Math.Min(lo + 1, sorted.Length - 1);
				result[i] = sorted[lo] + (pos - lo) * (sorted[hi] - sorted[lo]);
			}
			return result;
		}


		/// <summary>The mean of the values; stddev gets their standard deviation.</summary>
		public static double MeanAndStddev(IList<double> x, ref double stddev)
		{
			double mean = 0;
			foreach (double v in x) mean += v;
			mean /= Math.Max(1, x.Count);
			double sq = 0;
			foreach (double v in x) sq += (v - mean) * (v - mean);
			stddev = Math.Sqrt(sq / Math.Max(1, x.Count - 1));
			return mean;
		}


		public static double[] ToDoubles(this IList<float> x)
		{
			double[] result = new double[x.Count];
			for (int i = 0; i < result.Length; i++) result[i] = x[i];
			return result;
		}


		public static double[] ToDoubles(this IList<int> x)
		{
			double[] result = new double[x.Count];
			for (int i = 0; i < result.Length; i++) result[i] = x[i];
			return result;
		}


		/// <summary>The values without those at the positions.</summary>
		public static T[] Remove<T>(this IList<T> x, IList<int> positions)
		{
			HashSet<int> drop = new HashSet<int>(positions);
			List<T> result = new List<T>();
			for (int i = 0; i < x.Count; i++) if (!drop.Contains(i)) result.Add(x[i]);
			return result.ToArray();
		}


		/// <summary>The values in consecutive pieces of the size (the last may be shorter).</summary>
		public static T[][] Split<T>(this IList<T> x, int size)
		{
			List<T[]> result = new List<T[]>();
			for (int i = 0; i < x.Count; i += size) result.Add(SubArray(x, i, Math.Min(i + size, x.Count)));
			return result.ToArray();
		}


		public static T[] ToArray<T>(this HashSet<T> x)
		{
			T[] result = new T[x.Count];
			x.CopyTo(result);
			return result;
		}


		public static int MaxInd(this IList<int> x)
		{
			int best = -1;
			for (int i = 0; i < x.Count; i++) if (best < 0 || x[i] > x[best]) best = i;
			return best;
		}


		public static void MinMax(IList<double> x, out double min, out double max)
		{
			min = double.MaxValue;
			max = double.MinValue;
			foreach (double v in x)
			{
				min = Math.Min(min, v);
				max = Math.Max(max, v);
			}
		}


		/// <summary>Widens min and max so that they enclose the values.</summary>
		public static void MinMax(float[] x, ref double min, ref double max)
		{
			foreach (float v in x)
			{
				min = Math.Min(min, v);
				max = Math.Max(max, v);
			}
		}
	}
}
