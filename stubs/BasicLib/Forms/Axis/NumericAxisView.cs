// Stand-in for BasicLib.Forms.Axis.NumericAxisView of the maker's library, which can't be had: the
// model of a numeric axis, its total and visible (zoom) range, and its tick positions.
using System;
using System.Collections.Generic;

namespace BasicLib.Forms.Axis
{
	public class NumericAxisView
	{
		private readonly object owner;
		public event ZoomChangeHandler OnZoomChange;
		public AxisZoomType ZoomType { get; set; }
		public double TotalMin { get; private set; }
		public double TotalMax { get; private set; }
		public double ZoomMin { get; private set; }
		public double ZoomMax { get; private set; }
		public bool IsVertical { get; set; }

		public NumericAxisView(object owner)
		{
			this.owner = owner;
			ZoomType = AxisZoomType.User;
			TotalMax = ZoomMax = 1;
		}

		/// <summary>
		/// Sets the total range; the visible range becomes the whole of it when asked to, or
		/// else is kept inside it.
		/// </summary>
		public void UpdateRange(double min, double max, bool fullZoom)
		{
			TotalMin = min;
			TotalMax = max;
			if (fullZoom || ZoomMin < min || ZoomMax > max || ZoomMin >= ZoomMax)
			{
				SetZoom(min, max);
			}
		}

		/// <summary>
		/// Sets the visible range and tells the listeners.
		/// </summary>
		public void SetZoom(double min, double max)
		{
			SetZoomNoFire(min, max);
			OnZoomChange?.Invoke(owner, ZoomMin, ZoomMax);
		}

		public void SetZoomNoFire(double min, double max)
		{
			ZoomMin = min;
			ZoomMax = max;
		}

		/// <summary>
		/// The axis' length in pixels along its direction.
		/// </summary>
		public int GetLength(int width, int height)
		{
			return IsVertical ? height : width;
		}

		/// <summary>
		/// Major ticks at a round step (1, 2 or 5 times a power of ten) that gives about one tick
		/// per 80 pixels, and minor ticks at a fifth of it, inside the visible range.
		/// </summary>
		public double[][] GetTics(int width, int height)
		{
			double range = ZoomMax - ZoomMin;
			if (!(range > 0) || double.IsInfinity(range)) return null;
			int n = Math.Max(1, GetLength(width, height) / 80);
			double raw = range / n;
			double p = Math.Pow(10, Math.Floor(Math.Log10(raw)));
			double step = raw / p < 1.5 ? p : raw / p < 3.5 ? 2 * p : raw / p < 7.5 ? 5 * p : 10 * p;
			return new[] { Ticks(step), Ticks(step / 5) };
		}

		private double[] Ticks(double step)
		{
			List<double> result = new List<double>();
			for (double t = Math.Ceiling(ZoomMin / step) * step; t <= ZoomMax + step * 1e-9; t += step)
			{
				result.Add(Math.Abs(t) < step * 1e-9 ? 0 : t);
			}
			return result.ToArray();
		}
	}
}
