using System;
using System.IO;

namespace Utils.Num
{
	/// <summary>
	/// Cubic spline through the points (x, y), with the first derivatives at both ends given.
	/// CalcSpline computes the second derivatives; before that, or with fewer than three points,
	/// the function is linear between the points, and 0 without points.
	/// </summary>
	public class CubicSpline
	{
		private readonly double[] x;
		private readonly double[] y;
		private readonly double yp1;
		private readonly double ypn;
		private double[] y2;

		/// <summary>A spline of n points at 0; with none it is 0 everywhere.</summary>
		public CubicSpline(int n) : this(new double[n], new double[n], 0, 0)
		{
		}

		public CubicSpline(double[] x, double[] y, double yp1, double ypn)
		{
			this.x = x;
			this.y = y;
			this.yp1 = yp1;
			this.ypn = ypn;
		}

		public CubicSpline(BinaryReader reader)
		{
			int n = reader.ReadInt32();
			x = new double[n];
			y = new double[n];
			for (int i = 0; i < n; i++)
			{
				x[i] = reader.ReadDouble();
				y[i] = reader.ReadDouble();
			}
			yp1 = reader.ReadDouble();
			ypn = reader.ReadDouble();
			if (reader.ReadBoolean())
			{
				CalcSpline();
			}
		}

		public void Write(BinaryWriter writer)
		{
			writer.Write(x.Length);
			for (int i = 0; i < x.Length; i++)
			{
				writer.Write(x[i]);
				writer.Write(y[i]);
			}
			writer.Write(yp1);
			writer.Write(ypn);
			writer.Write(y2 != null);
		}

		/// <summary>The number of points.</summary>
		public int Length
		{
			get { return x.Length; }
		}

		/// <summary>Solves the tridiagonal system for the second derivatives at the points.</summary>
		public void CalcSpline()
		{
			int n = x.Length;
			if (n < 3)
			{
				return;
			}
			y2 = new double[n];
			double[] u = new double[n];
			y2[0] = -0.5;
			u[0] = 3.0 / (x[1] - x[0]) * ((y[1] - y[0]) / (x[1] - x[0]) - yp1);
			for (int i = 1; i < n - 1; i++)
			{
				double sig = (x[i] - x[i - 1]) / (x[i + 1] - x[i - 1]);
				double p = sig * y2[i - 1] + 2.0;
				y2[i] = (sig - 1.0) / p;
				u[i] = (y[i + 1] - y[i]) / (x[i + 1] - x[i]) - (y[i] - y[i - 1]) / (x[i] - x[i - 1]);
				u[i] = (6.0 * u[i] / (x[i + 1] - x[i - 1]) - sig * u[i - 1]) / p;
			}
			double un = 3.0 / (x[n - 1] - x[n - 2]) * (ypn - (y[n - 1] - y[n - 2]) / (x[n - 1] - x[n - 2]));
			y2[n - 1] = (un - 0.5 * u[n - 2]) / (0.5 * y2[n - 2] + 1.0);
			for (int k = n - 2; k >= 0; k--)
			{
				y2[k] = y2[k] * y2[k + 1] + u[k];
			}
		}

		/// <summary>The function value at t; outside the points it stays at the end values.</summary>
		public double Interpolate(double t)
		{
			int n = x.Length;
			if (n == 0)
			{
				return 0;
			}
			if (n == 1 || t <= x[0])
			{
				return y[0];
			}
			if (t >= x[n - 1])
			{
				return y[n - 1];
			}
			int hi = Array.BinarySearch(x, t);
			if (hi >= 0)
			{
				return y[hi];
			}
			hi = ~hi;
			int lo = hi - 1;
			double h = x[hi] - x[lo];
			double a = (x[hi] - t) / h;
			double b = (t - x[lo]) / h;
			double v = a * y[lo] + b * y[hi];
			if (y2 != null)
			{
				v += ((a * a * a - a) * y2[lo] + (b * b * b - b) * y2[hi]) * h * h / 6.0;
			}
			return v;
		}
	}
}
