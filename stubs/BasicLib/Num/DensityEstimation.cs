// Stand-in for BasicLib.Num.DensityEstimation (maker's library, not available): two-dimensional
// kernel density estimates of point clouds on regular grids.
using System;
using System.Collections.Generic;

namespace BasicLib.Num
{
	public static class DensityEstimation
	{
		/// <summary>
		/// The ranges of the points, each widened by a tenth of its width on both sides (by 1 where
		/// all values are equal).
		/// </summary>
		public static void CalcRanges(IList<float> x, IList<float> y, out double xmin, out double xmax, out double ymin, out double ymax)
		{
			Range(x, out xmin, out xmax);
			Range(y, out ymin, out ymax);
		}

		private static void Range(IList<float> v, out double min, out double max)
		{
			min = double.MaxValue;
			max = double.MinValue;
			foreach (float f in v)
			{
				if (float.IsNaN(f) || float.IsInfinity(f)) continue;
				min = Math.Min(min, f);
				max = Math.Max(max, f);
			}
			if (min > max)
			{
				min = 0;
				max = 1;
			}
			double pad = max > min ? (max - min) / 10 : 1;
			min -= pad;
			max += pad;
		}

		/// <summary>
		/// The density of the points (x[i], y[i]) at the centres of the nx by ny grid cells from
		/// (xmin, ymin) on: the points are counted per cell and smoothed with a Gaussian kernel whose
		/// widths follow Scott's rule; the values sum to 1.
		/// </summary>
		public static float[,] GetValuesOnGrid(IList<float> x, double xmin, double xStep, int nx, IList<float> y, double ymin, double yStep, int ny)
		{
			double[,] counts = new double[nx, ny];
			int n = 0;
			for (int i = 0; i < x.Count; i++)
			{
				int a = (int) Math.Floor((x[i] - xmin) / xStep), b = (int) Math.Floor((y[i] - ymin) / yStep);
				if (a < 0 || a >= nx || b < 0 || b >= ny) continue;
				counts[a, b]++;
				n++;
			}
			double factor = Math.Pow(Math.Max(1, n), -1.0 / 6);
			double sx = Math.Max(1, StdDev(x) * factor / xStep), sy = Math.Max(1, StdDev(y) * factor / yStep);
			double[,] smooth = Smooth(counts, nx, ny, sx, true);
			smooth = Smooth(smooth, nx, ny, sy, false);
			float[,] result = new float[nx, ny];
			double total = 0;
			foreach (double d in smooth) total += d;
			for (int a = 0; a < nx; a++)
			{
				for (int b = 0; b < ny; b++) result[a, b] = total > 0 ? (float) (smooth[a, b] / total) : 0;
			}
			return result;
		}

		private static double StdDev(IList<float> v)
		{
			double mean = 0, sq = 0;
			int n = 0;
			foreach (float f in v)
			{
				if (float.IsNaN(f)) continue;
				mean += f;
				n++;
			}
			mean /= Math.Max(1, n);
			foreach (float f in v)
			{
				if (!float.IsNaN(f)) sq += (f - mean) * (f - mean);
			}
			return Math.Sqrt(sq / Math.Max(1, n - 1));
		}

		/// <summary>
		/// Convolves the grid along one axis with a Gaussian of the width (in cells), cut at 3 widths.
		/// </summary>
		private static double[,] Smooth(double[,] grid, int nx, int ny, double width, bool alongX)
		{
			int r = (int) Math.Ceiling(3 * width);
			double[] kernel = new double[2 * r + 1];
			for (int k = -r; k <= r; k++) kernel[k + r] = Math.Exp(-0.5 * k * k / (width * width));
			double[,] result = new double[nx, ny];
			for (int a = 0; a < nx; a++)
			{
				for (int b = 0; b < ny; b++)
				{
					double v = grid[a, b];
					if (v == 0) continue;
					for (int k = -r; k <= r; k++)
					{
						int a2 = alongX ? a + k : a, b2 = alongX ? b : b + k;
						if (a2 < 0 || a2 >= nx || b2 < 0 || b2 >= ny) continue;
						result[a2, b2] += v * kernel[k + r];
					}
				}
			}
			return result;
		}
	}
}
