// Stand-in for the maker's BasicLib.Num.LinearInterpolator: a piecewise linear function through given points,
// written to and read from binary files.
using System;
using System.IO;

namespace BasicLib.Num {
	public class LinearInterpolator {
		private double[] x;
		private double[] y;
		private bool flatEnds;

		public LinearInterpolator(double[] x, double[] y) {
			int[] o = Order(x);
			this.x = new double[o.Length];
			this.y = new double[o.Length];
			for (int i = 0; i < o.Length; i++) {
				this.x[i] = x[o[i]];
				this.y[i] = y[o[i]];
			}
		}

		/// <summary>The constant function with the given value.</summary>
		public LinearInterpolator(double constant) : this(new[] {0.0}, new[] {constant}) { }

		public LinearInterpolator(BinaryReader reader) {
			int n = reader.ReadInt32();
			x = new double[n];
			y = new double[n];
			for (int i = 0; i < n; i++) {
				x[i] = reader.ReadDouble();
				y[i] = reader.ReadDouble();
			}
			flatEnds = reader.ReadBoolean();
		}

		public void Write(BinaryWriter writer) {
			writer.Write(x.Length);
			for (int i = 0; i < x.Length; i++) {
				writer.Write(x[i]);
				writer.Write(y[i]);
			}
			writer.Write(flatEnds);
		}

		/// <summary>Releases the points; the function can't be evaluated afterwards.</summary>
		public void Dispose() {
			x = null;
			y = null;
		}

		/// <summary>Beyond the first and last point the function stays at the end values instead of extrapolating.</summary>
		public void FlattenEnds() {
			flatEnds = true;
		}

		public double Get(double t) {
			int n = x.Length;
			if (n == 0) {
				return double.NaN;
			}
			if (n == 1) {
				return y[0];
			}
			if (flatEnds) {
				if (t <= x[0]) {
					return y[0];
				}
				if (t >= x[n - 1]) {
					return y[n - 1];
				}
			}
			int i = Array.BinarySearch(x, t);
			if (i >= 0) {
				return y[i];
			}
			i = Math.Min(Math.Max(~i, 1), n - 1);
			double dx = x[i] - x[i - 1];
			return dx == 0 ? y[i] : y[i - 1] + (t - x[i - 1]) * (y[i] - y[i - 1]) / dx;
		}

		/// <summary>
		/// The value at t; dyda gets how it changes with each of the y values (the weights of the two
		/// points around t).
		/// </summary>
		public double Get(double t, out double[] dyda) {
			int n = x.Length;
			dyda = new double[n];
			if (n == 0) {
				return double.NaN;
			}
			int i = Array.BinarySearch(x, t);
			if (n == 1 || i >= 0) {
				dyda[Math.Max(i, 0)] = 1;
				return Get(t);
			}
			i = Math.Min(Math.Max(~i, 1), n - 1);
			double dx = x[i] - x[i - 1];
			double w = dx == 0 ? 1 : (t - x[i - 1]) / dx;
			if (flatEnds) {
				w = Math.Min(1, Math.Max(0, w));
			}
			dyda[i - 1] = 1 - w;
			dyda[i] = w;
			return Get(t);
		}

		private static int[] Order(double[] v) {
			int[] o = new int[v.Length];
			for (int i = 0; i < o.Length; i++) {
				o[i] = i;
			}
			Array.Sort((double[]) v.Clone(), o);
			return o;
		}
	}
}
