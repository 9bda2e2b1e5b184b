/*
 * Provides static helpers over arrays and lists: dropping NaN and infinite values, medians,
 * box-plot values, sliding-window means and medians, local-minimum search, nearest-value and
 * binary search, splitting, hashing and a parallel loop. Bootstrap resampling indices come from a
 * buffer that the static constructor fills once from a generator seeded with 0.
 * GetBootstrapIndices walks a shared cursor through that buffer and uses the same generator, under
 * a lock, for longer vectors. Many helpers rely on extension methods from BasicLib.Util such as
 * SubArray, Median, Mean, Order and Quantiles, passing SubArray a start and a one-past-end bound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BasicLib.Util;

namespace Utils.Util {
    public static class ArrayUtil {
        #region Fields

        /// <summary>
        /// Number of precomputed index sets per vector length; the cursor in GetBootstrapIndices
        /// cycles through this many slots.
        /// </summary>
        private const int bootstrapBufferLen = 999;
        /// <summary>
        /// Vector lengths 0 to 98 are served from the buffer; GetBootstrapIndices draws fresh
        /// indices for n of 99 or more.
        /// </summary>
        private const int maxBootstrapVectorLen = 99;
        public const int nBoots = 150;
        /// <summary>
        /// Indexed [slot, length]; the entry at length j holds j indices, each in 0 to j-1.
        /// </summary>
        private static readonly int[,][] bootstrapBuffer;
        /// <summary>
        /// Cursor into the buffer slots, advanced before each read.
        /// </summary>
        private static int count = 0;
        /// <summary>
        /// Shared by the static constructor and the large-n path of GetBootstrapIndices, which
        /// locks on it; being public, other code can draw from it too and shift later results.
        /// </summary>
        public static Random random;

        #endregion
        /// <summary>
        /// Fills the bootstrap buffer once. For each of the 999 slots and each length j below 99,
        /// it stores j random indices drawn from 0 to j-1. Slot row 0 is filled but first reached
        /// only after the cursor wraps. The generator has a fixed seed, so a run on one thread
        /// gives the same result each time.
        /// </summary>
        static ArrayUtil() {
            bootstrapBuffer = new int[bootstrapBufferLen, maxBootstrapVectorLen][];

            random = new Random(0);
            for (int i = 0; i < bootstrapBufferLen; i++) {
                for (int j = 0; j < maxBootstrapVectorLen; j++) {
                    bootstrapBuffer[i, j] = new int[j];
                    for (int k = 0; k < j; k++) {
                        bootstrapBuffer[i, j][k] = random.Next(j);
                    }
                }
            }
        }

        #region Methods
        /// <summary>
        /// Copies every finite value in input order into a new array; empty input gives an empty
        /// array.
        /// </summary>
        public static float[] GetValidValues(IEnumerable<float> data) {
            List<float> list = new List<float>();
            foreach (float val in data) {
                float d = val;
                if (float.IsNaN(d) || float.IsInfinity(d)) {
                    continue;
                }
                list.Add(d);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns lower whisker, first quartile, median, third quartile and upper whisker.
        /// Non-finite values are removed into a new array before sorting, so the caller's array is
        /// not reordered. The fences lie 1.5 interquartile ranges outside the quartiles (quartiles
        /// 2 and 4 give fences -1 and 7), and CeilIndex and FloorIndex pick the data points used as
        /// whiskers.
        /// </summary>
        public static float[] CalcBoxValues(float[] data) {
            data = GetValidValues(data);
            Array.Sort(data);
            float[] quantiles = data.Quantiles(0.25, 0.5, 0.75);
            float dist = quantiles[2] - quantiles[0];
            int x1 = ArrayUtils.CeilIndex(data, quantiles[0] - 1.5f * dist);
            int x2 = ArrayUtils.FloorIndex(data, quantiles[2] + 1.5f * dist);
            return new[] { data[x1], quantiles[0], quantiles[1], quantiles[2], data[x2] };
        }

        /// <summary>
        /// For n below 99, returns one of the precomputed arrays, moving through the 999 slots in
        /// turn. The same array is handed out again later, so callers must not write into it. For
        /// larger n, a fresh array is drawn; threads take turns with the shared generator, which
        /// would otherwise be spoilt and draw only zeros from then on.
        /// </summary>
        public static int[] GetBootstrapIndices(int n) {
            if (n < maxBootstrapVectorLen) {
                count = (count + 1) % bootstrapBufferLen;
                return bootstrapBuffer[count, n];
            } else {
                int[] res = new int[n];
                lock (random) {
                    for (int i = 0; i < n; i++) {
                        res[i] = random.Next(n);
                    }
                }
                return res;
            }
        }

        /// <summary>
        /// Piece i starts at starts[i] and holds lens[i] items; starts and lens must have the same
        /// length, and pieces may overlap or leave gaps.
        /// </summary>
        public static T[][] Split<T>(T[] vec, int[] starts, int[] lens) {
            T[][] res = new T[starts.Length][];
            for (int i = 0; i < res.Length; i++) {
                res[i] = vec.SubArray(starts[i], starts[i] + lens[i]);
            }
            return res;
        }

        /// <summary>
        /// The three enumerable overloads copy into a list and defer to the matching IList
        /// overload.
        /// </summary>
        public static double Median(IEnumerable<double> enumerable, bool filterNaN) {
            return Median(enumerable.ToList(), filterNaN);
        }

        public static double Median(IEnumerable<float> enumerable, bool filterNaN) {
            return Median(enumerable.ToList(), filterNaN);
        }

        public static double Median(IEnumerable<int> enumerable, bool filterNaN) {
            return Median(enumerable.ToList(), filterNaN);
        }

        /// <summary>
        /// With filterNaN set, NaN and infinite values are removed before the median; otherwise
        /// they are passed on to Median.
        /// </summary>
        public static double Median(IList<double> x, bool filterNaN) {
            if (filterNaN) {
                x = x.Where(v => !(double.IsNaN(v) || double.IsInfinity(v))).ToList();
            }
            return x.Median();
        }

        public static double Median(IList<float> x, bool filterNaN) {
            if (filterNaN) {
                x = x.Where(v => !(float.IsNaN(v) || float.IsInfinity(v))).ToList();
            }
            return x.Median();
        }

        /// <summary>
        /// Integers have no NaN, so filterNaN drops int.MaxValue instead, treating it as the
        /// missing-value mark.
        /// </summary>
        public static double Median(IList<int> x, bool filterNaN) {
            if (filterNaN) {
                x = x.Where(v => (v != int.MaxValue)).ToList();
            }
            return x.Median();
        }

        /// <summary>
        /// Euclidean norm, e.g. [3, 4] gives 5; an empty list gives 0.
        /// </summary>
        public static double Length(IList<double> x) {
            int n = x.Count;
            double norm = 0.0;
            for (int i = 0; i < n; i++) {
                double v = x[i];
                norm += v * v;
            }
            return System.Math.Sqrt(norm);
        }

        /// <summary>
        /// Calls Equals on each element in turn, so the elements must not be null.
        /// </summary>
        public static bool Contains<T>(IList<T> array, T value) {
            foreach (T t in array) {
                if (t.Equals(value)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds local minima over a five-point neighbourhood, so the first two and last two
        /// positions are never reported and lists shorter than 5 give an empty result. The found
        /// positions are then reordered by Order applied to their values, not returned in position
        /// order.
        /// </summary>
        public static int[] CalcLocalMinPositions(IList<double> y) {
            List<int> res = new List<int>();
            for (int i = 2; i < y.Count - 2; i++) {
                double x0 = y[i - 2], x1 = y[i - 1], x2 = y[i], x3 = y[i + 1], x4 = y[i + 2];
                if (IsMin(x2, x1, x3, x0, x4)) {
                    res.Add(i);
                }
            }

            int[] array = res.ToArray();
            double[] vals = y.SubArray(array);
            int[] order = vals.Order();
            array = array.SubArray(order);
            return array;
        }

        /// <summary>
        /// Same search as the double overload, on float values.
        /// </summary>
        public static int[] CalcLocalMinPositions(IList<float> y) {
            List<int> res = new List<int>();
            for (int i = 2; i < y.Count - 2; i++) {
                float x0 = y[i - 2], x1 = y[i - 1], x2 = y[i], x3 = y[i + 1], x4 = y[i + 2];
                if (IsMin(x2, x1, x3, x0, x4)) {
                    res.Add(i);
                }
            }

            int[] array = res.ToArray();
            float[] vals = y.SubArray(array);
            int[] order = vals.Order();
            array = array.SubArray(order);
            return array;
        }

        /// <summary>
        /// Cosine similarity over the first x.Count entries, so y must be at least as long. Fewer
        /// than three entries or a zero vector give 0. Example: x = [1, 0, 0], y = [1, 1, 0] gives
        /// 1 / sqrt(2), about 0.707.
        /// </summary>
        public static float Cosine(IList<float> x, IList<float> y) {
            if (x.Count < 3) {
                return 0;
            }
            double dxx = 0, dyy = 0, dxy = 0;
            for (int i = 0; i < x.Count; i++) {
                double vx = x[i], vy = y[i];
                dxx += vx * vx;
                dyy += vy * vy;
                dxy += (vx * vy);
            }
            double dxxdyy = dxx * dyy;
            if (dxxdyy > 0) {
                return (float)(dxy / System.Math.Sqrt(dxxdyy));
            } else {
                return 0;
            }
        }

        /// <summary>
        /// Tests x against neighbours m1, p1 one step away and m2, p2 two steps away, allowing flat
        /// bottoms. In 5, 5, 1, 1, 5, 5 both 1s pass, the left by the third case and the right by
        /// the second; in 5, 5, 1, 1, 1, 5, 5 only the middle 1 passes, by the fourth case.
        /// </summary>
        private static bool IsMin(double x, double m1, double p1, double m2, double p2) {
            if (x < m1 && x < p1) {
                return true;
            } else if (x == m1 && x < m2 && x < p1) {
                return true;
            } else if (x < m1 && x == p1 && x < p2) {
                return true;
            } else if (x < m2 && x == m1 && x == p1 && x < p2) {
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Sum of all array lengths; an empty list gives 0 and a null array inside it throws.
        /// </summary>
        public static int TotalLength<T>(IList<T[]> x) {
            int sum = 0;
            foreach (T[] v in x) {
                sum += v.Length;
            }
            return sum;
        }

        /// <summary>
        /// Copies the items as they are rather than calling ToString on them, so the collection
        /// must hold strings.
        /// </summary>
        public static string[] ToString(ICollection collection) {
            string[] res = new string[collection.Count];
            collection.CopyTo(res, 0);
            return res;
        }

        /// <summary>
        /// An empty list gives 1.
        /// </summary>
        public static double Product(IList<double> x) {
            double p = 1;
            foreach (double v in x) {
                p *= v;
            }
            return p;
        }

        /// <summary>
        /// Flattens row by row: a 2x3 matrix gives m[0,0], m[0,1], m[0,2], m[1,0], m[1,1], m[1,2].
        /// </summary>
        public static T[] To1DArray<T>(T[,] m) {
            T[] res = new T[m.GetLength(0) * m.GetLength(1)];
            int i = 0;
            for (int j = 0; j < m.GetLength(0); j++) {
                for (int k = 0; k < m.GetLength(1); k++) {
                    res[i++] = m[j, k];
                }
            }
            return res;
        }

        /// <summary>
        /// An empty set gives default(T); otherwise the element returned depends on the set's
        /// internal order.
        /// </summary>
        public static T GetAny<T>(HashSet<T> set) {
            return set.Count == 0 ? default(T) : set.ToArray()[0];
        }

        /// <summary>
        /// Each output is the median of positions i - len/2 to i + len/2, clipped to the list, so
        /// windows shrink at the ends. With len 5 at i = 0 the window is 0 to 2; len 4 also gives a
        /// 5-wide window, since both halves use len / 2.
        /// </summary>
        public static double[] WindowMedian(IList<double> x, int len) {
            int h = len / 2;
            int h2 = len / 2;
            double[] res = new double[x.Count];
            for (int i = 0; i < res.Length; i++) {
                int s = Math.Max(0, i - h);
                int e = Math.Min(x.Count - 1, i + h2);
                double[] vals = x.SubArray(s, e + 1);
                res[i] = vals.Median();
            }
            return res;
        }

        /// <summary>
        /// Same windowing as WindowMedian, taking the mean instead.
        /// </summary>
        public static double[] WindowMean(IList<double> x, int len) {
            int h = len / 2;
            int h2 = len / 2;
            double[] res = new double[x.Count];
            for (int i = 0; i < res.Length; i++) {
                int s = Math.Max(0, i - h);
                int e = Math.Min(x.Count - 1, i + h2);
                double[] vals = x.SubArray(s, e + 1);
                res[i] = vals.Mean();
            }
            return res;
        }

        /// <summary>
        /// Float version; each mean is cast back to float.
        /// </summary>
        public static float[] WindowMean(IList<float> x, int len) {
            int h = len / 2;
            int h2 = len / 2;
            float[] res = new float[x.Count];
            for (int i = 0; i < res.Length; i++) {
                int s = Math.Max(0, i - h);
                int e = Math.Min(x.Count - 1, i + h2);
                float[] vals = x.SubArray(s, e + 1);
                res[i] = (float)vals.Mean();
            }
            return res;
        }

        /// <summary>
        /// Finds the index of the value nearest target in the ascending array source. An exact hit
        /// is returned at once. Otherwise -2 - index turns the Array.BinarySearch complement into
        /// the position of the largest value below target (-1 if none), and that position and its
        /// two neighbours are compared, ties going to index - 1, then index + 1. For [1, 3, 5] and
        /// target 4: position 1, distances 3, 1, 1, so 2 is returned. A target below all values
        /// gives 0.
        /// </summary>
        public static int GetClosestIndex(double[] source, double target, bool outOfRangeIsInvalid) {
            int index = Array.BinarySearch(source, target);
            if (index >= 0) {
                return index;
            } else {
                index = -2 - index;
                double d1 = double.MaxValue;
                if (index - 1 > -1 && index < source.Length) {
                    d1 = Math.Abs(source[index - 1] - target);
                }
                double d2 = double.MaxValue;
                if (index > -1 && index < source.Length) {
                    d2 = Math.Abs(source[index] - target);
                }
                double d3 = double.MaxValue;
                if (index + 1 > -1 && index + 1 < source.Length) {
                    d3 = Math.Abs(source[index + 1] - target);
                }
                if (d1 != double.MaxValue && d1 == Math.Min(d1, d2) && d1 == Math.Min(d1, d3)) {
                    return index - 1;
                } else if (d3 != double.MaxValue && d3 == Math.Min(d3, d2) && d3 == Math.Min(d3, d1)) {
                    return index + 1;
                } else {
                    return index;
                }
            }
        }

        /// <summary>
        /// Work item that VectorCalc calls once per index.
        /// </summary>
        public delegate void Atom(int index);

        /// <summary>
        /// Calls atom for each index from start to end - 1. With fewer than two cores or a one-item
        /// range it runs in order on the calling thread; otherwise up to ncores threads each take
        /// every ncores-th index from their own offset, and the method returns only after all have
        /// joined. atom must tolerate concurrent calls.
        /// </summary>
        public static void VectorCalc(Atom atom, int start, int end, int ncores) {
            int n = end - start + 1;
            if (ncores < 2 || n < 2) {
                for (int i = start; i < end; i++) {
                    atom(i);
                }
            } else {
                ncores = Math.Min(ncores, n);
                Thread[] t = new Thread[ncores];
                for (int j = 0; j < ncores; j++) {
                    // Per-thread copy of j; the lambda would otherwise read the shared loop
                    // variable after it has moved on, giving threads wrong offsets.
                    int j1 = j;
                    t[j] = new Thread(delegate() {
                        for (int k = start + j1; k < end; k += ncores) {
                            atom(k);
                        }
                    });
                    t[j].Start();
                }
                for (int i = 0; i < ncores; i++) {
                    t[i].Join();
                }
            }
        }

        /// <summary>
        /// For 10 items and size 4, (10 - 1) / 4 + 1 = 3 chunks: 0-3, 4-7 and 8-9, the last holding
        /// the rest. A list no longer than size, even an empty one, gives a single chunk.
        /// </summary>
        public static T[][] Split<T>(IList<T> array, int size) {
            if (array.Count <= size) {
                return new[] { array.ToArray() };
            } else {
                int lastSize = (array.Count - 1) / size + 1;

                T[][] res = new T[lastSize][];
                for (int i = 0; i < lastSize - 1; i++) {
                    res[i] = array.SubArray(i * size, (i + 1) * size);
                }
                res[lastSize - 1] = array.SubArray((lastSize - 1) * size, array.Count);
                return res;
            }
        }

        /// <summary>
        /// Takes positions 0, n, 2n and so on; n must be positive, since with 0 the index never
        /// advances.
        /// </summary>
        public static T[] EveryNth<T>(T[] array, int n) {
            List<T> list = new List<T>();
            for (int i = 0; i < array.Length; i = i + n) {
                list.Add(array[i]);
            }
            return list.ToArray();
        }

        public static double[] Exp(double[] x) {
            int n = x.Length;
            double[] res = new double[n];
            for (int i = 0; i < n; i++) {
                res[i] = Math.Exp(x[i]);
            }
            return res;
        }

        /// <summary>
        /// Writes into a new array; the input is not changed.
        /// </summary>
        public static int[] Add(IList<int> x, int n) {
            int[] y = new int[x.Count];
            for (int i = 0; i < x.Count; i++) {
                y[i] = x[i] + n;
            }
            return y;
        }

        /// <summary>
        /// Reads Order from its end, so with an ascending order the largest value comes first. With
        /// no more than n values it returns ConsecutiveInts of the count instead, unranked.
        /// </summary>
        public static int[] GetTopN(IList<double> vals, int n) {
            if (vals.Count <= n) {
                return vals.Count.ConsecutiveInts();
            } else {
                int[] order = vals.Order();
                int[] res = new int[n];
                for (int j = 0; j < n; j++) {
                    res[j] = order[vals.Count - 1 - j];
                }
                return res;
            }
        }

        /// <summary>
        /// Result i lists, in ascending position, where vec equals uniqueVec[i]. uniqueVec must be
        /// sorted and contain every value of vec, since a miss gives a negative index. vec [5, 3,
        /// 5] with uniqueVec [3, 5] gives [[1], [0, 2]].
        /// </summary>
        public static int[][] Order(double[] vec, double[] uniqueVec) {
            int n = uniqueVec.Length;
            List<int>[] lists = new List<int>[n];
            for (int i = 0; i < n; i++) {
                lists[i] = new List<int>();
            }

            for (int i = 0; i < vec.Length; i++) {
                double x = vec[i];
                int ind = Array.BinarySearch(uniqueVec, x);
                lists[ind].Add(i);
            }

            int[][] res = new int[n][];
            for (int i = 0; i < n; i++) {
                res[i] = lists[i].ToArray();
            }
            return res;
        }

        /// <summary>
        /// Population variance, dividing by n: [1, 3] gives mean 2 and variance 1. An empty list
        /// gives NaN from 0 / 0.
        /// </summary>
        public static double CalcCovariance(IList<double> data) {
            int n = data.Count;
            double mu = 0;
            for (int i = 0; i < n; i++) {
                mu += data[i];
            }
            mu /= n;
            double var = 0;
            for (int i = 0; i < n; i++) {
                var += (data[i] - mu) * (data[i] - mu);
            }
            var /= n;
            return var;
        }

        /// <summary>
        /// Search over an ascending list. A match returns the index of an equal item; otherwise
        /// -(insertion point + 1), the same value as Array.BinarySearch's complement, e.g. key 4 in
        /// [1, 3, 5] gives -3.
        /// </summary>
        public static int BinarySearch(IList<double> sorted, double key) {
            int low = 0;
            int high = sorted.Count;

            while (low < high) {
                int middle = (low + high) / 2;
                if (key < sorted[middle]) {
                    high = middle;
                } else if (key > sorted[middle]) {
                    low = middle + 1;
                } else {
                    return middle;
                }
            }
            return -(low + 1);
        }

        /// <summary>
        /// Integer version with the same return convention.
        /// </summary>
        public static int BinarySearch(IList<int> sorted, int key) {
            int low = 0;
            int high = sorted.Count;

            while (low < high) {
                int middle = (low + high) / 2;
                if (key < sorted[middle]) {
                    high = middle;
                } else if (key > sorted[middle]) {
                    low = middle + 1;
                } else {
                    return middle;
                }
            }
            return -(low + 1);
        }

        /// <summary>
        /// Changes values in place; a null func leaves the array unchanged.
        /// </summary>
        public static void Apply(double[] values, Func<double, double> func) {
            if (func != null) {
                for (int i = 0; i < values.Length; i++) {
                    values[i] = func(values[i]);
                }
            }
        }

        /// <summary>
        /// Packs the strict lower triangle row by row, row i starting at i(i - 1)/2: with 0 &lt;= j
        /// &lt; i, pairs (1,0), (2,0), (2,1), (3,0) map to 0, 1, 2, 3, and (3,1) gives 4.
        /// </summary>
        public static int ToLinearIndex(int i, int j) {
            int res = (i - 1) * i / 2;
            return res + j;
        }
       
        /// <summary>
        /// Order-sensitive hash mixing each element by multiply-by-397 and XOR; unchecked lets the
        /// product wrap. Null elements are skipped, so [null, a] hashes like [a].
        /// </summary>
        public static int GetArrayHashCode(IList<object> q) {
            unchecked {
                int hashcode = 5;
                foreach (object value in q) {
                    if (value != null) {
                        hashcode = (hashcode * 397) ^ value.GetHashCode();
                    }
                }
                return hashcode;
            }
        }

        /// <summary>
        /// Same mixing for integers.
        /// </summary>
        public static int GetArrayHashCode(IList<int> q) {
            unchecked {
                var hashcode = 5;
                foreach (int value in q) {
                    hashcode = (hashcode * 397) ^ value.GetHashCode();
                }
                return hashcode;
            }
        }

        #endregion
    }
}
