// Stand-in for BasicLib.Forms.Axis.NumericAxisView of the maker's library, which can't be had: the
// model of a numeric axis, its total and visible (zoom) range, and its tick positions.
using System;
using System.Collections.Generic;

namespace BasicLib.Forms.Axis
{
	public class NumericAxisView
	{
		private readonly object owner;
		private bool hasRange;
		public event ZoomChangeHandler OnZoomChange;
		public AxisZoomType ZoomType { get; set; }
		public double TotalMin { get; set; }
		public double TotalMax { get; set; }
		public double ZoomMin { get; set; }
		public double ZoomMax { get; set; }
		public bool IsVertical { get; set; }
		public float LineWidth { get; set; } = 1;
		public int MajorTickLength { get; set; } = 6;
		public int MinorTickLength { get; set; } = 3;
		public float MajorTickLineWidth { get; set; } = 1;
		public float MinorTickLineWidth { get; set; } = 1;
		public AxisFont numbersFont = new AxisFont(8.25f);
		public AxisFont labelFont = new AxisFont(8.25f);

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
			hasRange = true;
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
		/// Widens the total range to include min to max; the visible range becomes all of it when
		/// asked to, or when no range was set before.
		/// </summary>
		public void WidenRange(double min, double max, bool fullZoom)
		{
			if (!hasRange) UpdateRange(min, max, true);
			else UpdateRange(Math.Min(min, TotalMin), Math.Max(max, TotalMax), fullZoom);
		}

		public void FullZoom()
		{
			SetZoom(TotalMin, TotalMax);
		}

		/// <summary>
		/// Halves the visible range around its centre (an intensity axis keeps its lower end).
		/// </summary>
		public void ZoomIn(int length)
		{
			double w = (ZoomMax - ZoomMin) / 4;
			if (ZoomType == AxisZoomType.Intensity) SetZoom(ZoomMin, ZoomMax - 2 * w);
			else SetZoom(ZoomMin + w, ZoomMax - w);
		}

		/// <summary>
		/// Doubles the visible range around its centre, inside the total range.
		/// </summary>
		public void ZoomOut(int length)
		{
			double w = (ZoomMax - ZoomMin) / 2;
			double min = ZoomType == AxisZoomType.Intensity ? ZoomMin : Math.Max(TotalMin, ZoomMin - w);
			SetZoom(min, Math.Min(TotalMax, ZoomMax + w));
		}

		/// <summary>
		/// Shifts the visible range up by a tenth of it, or less at the end of the total range.
		/// </summary>
		public void MoveUp(int length)
		{
			double d = Math.Min((ZoomMax - ZoomMin) / 10, Math.Max(0, TotalMax - ZoomMax));
			SetZoom(ZoomMin + d, ZoomMax + d);
		}

		public void MoveDown(int length)
		{
			double d = Math.Min((ZoomMax - ZoomMin) / 10, Math.Max(0, ZoomMin - TotalMin));
			SetZoom(ZoomMin - d, ZoomMax - d);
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
