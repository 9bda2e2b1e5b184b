using System;
using System.Collections.Generic;

namespace Utils.Num.Voronoi
{
	/// <summary>
	/// Point densities from the Voronoi diagram of a planar point set: each point's density is one
	/// over the number of points times the area of its Voronoi cell, the cells being cut to the
	/// points' bounding box widened by a tenth on each side. Each cell is built by clipping that box
	/// with the bisectors of the nearer points, which gives the same cells as Fortune's sweep.
	/// </summary>
	public static class FortuneAlg
	{
		/// <summary>At most this many points are used; more are thinned evenly.</summary>
		private const int maxPoints = 3000;

		/// <summary>
		/// The density at each point (x[i], y[i]). Repeated points are left out and large sets thinned,
		/// and x and y are replaced by the points used, so that they stay aligned with the result.
		/// </summary>
		public static double[] GetDensities(ref IList<double> x, ref IList<double> y)
		{
			var seen = new HashSet<Tuple<double, double>>();
			var px = new List<double>();
			var py = new List<double>();
			for (int i = 0; i < x.Count; i++)
			{
				if (!seen.Add(Tuple.Create(x[i], y[i]))) continue;
				px.Add(x[i]);
				py.Add(y[i]);
			}
			if (px.Count > maxPoints)
			{
				var tx = new List<double>();
				var ty = new List<double>();
				for (int i = 0; i < maxPoints; i++)
				{
					int k = (int) ((long) i * px.Count / maxPoints);
					tx.Add(px[k]);
					ty.Add(py[k]);
				}
				px = tx;
				py = ty;
			}
			x = px;
			y = py;
			int n = px.Count;
			var densities = new double[n];
			if (n == 0) return densities;
			double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
			for (int i = 0; i < n; i++)
			{
				x0 = Math.Min(x0, px[i]);
				x1 = Math.Max(x1, px[i]);
				y0 = Math.Min(y0, py[i]);
				y1 = Math.Max(y1, py[i]);
			}
			double padX = Math.Max((x1 - x0) / 10, 1e-6), padY = Math.Max((y1 - y0) / 10, 1e-6);
			x0 -= padX;
			x1 += padX;
			y0 -= padY;
			y1 += padY;
			var order = new int[n];
			var dist = new double[n];
			for (int i = 0; i < n; i++)
			{
				var cell = new List<double[]> { new[] { x0, y0 }, new[] { x1, y0 }, new[] { x1, y1 }, new[] { x0, y1 } };
				for (int j = 0; j < n; j++)
				{
					order[j] = j;
					dist[j] = (px[j] - px[i]) * (px[j] - px[i]) + (py[j] - py[i]) * (py[j] - py[i]);
				}
				Array.Sort((double[]) dist.Clone(), order);
				foreach (int j in order)
				{
					if (j == i) continue;
					double d2 = (px[j] - px[i]) * (px[j] - px[i]) + (py[j] - py[i]) * (py[j] - py[i]);
					double reach = 0;
					foreach (double[] v in cell) reach = Math.Max(reach, (v[0] - px[i]) * (v[0] - px[i]) + (v[1] - py[i]) * (v[1] - py[i]));
					// A point more than twice the cell's reach away cannot cut it, nor can any farther one.
					if (d2 > 4 * reach) break;
					cell = Clip(cell, px[i], py[i], px[j], py[j]);
				}
				densities[i] = 1.0 / (n * Math.Max(Area(cell), 1e-12));
			}
			return densities;
		}

		/// <summary>The part of the polygon nearer to (ax, ay) than to (bx, by).</summary>
		private static List<double[]> Clip(List<double[]> polygon, double ax, double ay, double bx, double by)
		{
			double nx = bx - ax, ny = by - ay;
			double c = (bx * bx + by * by - ax * ax - ay * ay) / 2;
			var result = new List<double[]>();
			for (int k = 0; k < polygon.Count; k++)
			{
				double[] p = polygon[k], q = polygon[(k + 1) % polygon.Count];
				double fp = nx * p[0] + ny * p[1] - c, fq = nx * q[0] + ny * q[1] - c;
				if (fp <= 0) result.Add(p);
				if (fp < 0 && fq > 0 || fp > 0 && fq < 0)
				{
					double t = fp / (fp - fq);
					result.Add(new[] { p[0] + t * (q[0] - p[0]), p[1] + t * (q[1] - p[1]) });
				}
			}
			return result;
		}

		private static double Area(List<double[]> polygon)
		{
			double a = 0;
			for (int k = 0; k < polygon.Count; k++)
			{
				double[] p = polygon[k], q = polygon[(k + 1) % polygon.Count];
				a += p[0] * q[1] - q[0] * p[1];
			}
			return Math.Abs(a) / 2;
		}
	}
}
