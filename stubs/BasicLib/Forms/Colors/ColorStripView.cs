// Stand-in for BasicLib.Forms.Colors.ColorStripView of the maker's library, which can't be had: a
// colour gradient given by colours at positions from 0 to 1, interpolated linearly between them.
using System;
using System.Collections.Generic;
using System.Drawing;
using BasicLib.Forms.Base;
using BasicLib.Graphic;

namespace BasicLib.Forms.Colors
{
	public class ColorStripView : BasicView
	{
		public event ColorChangeHandler OnColorChange;

		public ColorStripView(Color start, Color end)
		{
			Colors = new List<Color>();
			Positions = new List<double>();
			InitColors(new[] { start, end }, new[] { 0.0, 1.0 });
		}

		public List<Color> Colors { get; private set; }
		public List<double> Positions { get; private set; }

		/// <summary>
		/// Replaces the stops, sorted by position, and tells the listeners.
		/// </summary>
		public void InitColors(Color[] colors, double[] positions)
		{
			Colors.Clear();
			Positions.Clear();
			int[] o = new int[positions.Length];
			for (int i = 0; i < o.Length; i++) o[i] = i;
			Array.Sort((double[])positions.Clone(), o);
			foreach (int i in o)
			{
				Colors.Add(colors[i]);
				Positions.Add(positions[i]);
			}
			FireColorChange();
		}

		public void SetColor(int index, Color color)
		{
			Colors[index] = color;
			FireColorChange();
		}

		public void FireColorChange()
		{
			Invalidate();
			OnColorChange?.Invoke();
		}

		/// <summary>
		/// The colour at a fraction of the strip (0 to 1; outside, the end colours); the size of
		/// the strip doesn't change it.
		/// </summary>
		public Color GetColorAt(double fraction, int width, int height)
		{
			if (Colors.Count == 0) return Color.Empty;
			if (double.IsNaN(fraction) || fraction <= Positions[0]) return Colors[0];
			int n = Positions.Count - 1;
			if (fraction >= Positions[n]) return Colors[n];
			int k = 0;
			while (Positions[k + 1] < fraction) k++;
			double f = (fraction - Positions[k]) / (Positions[k + 1] - Positions[k]);
			Color a = Colors[k], b = Colors[k + 1];
			return Color.FromArgb((int)Math.Round(a.A + f * (b.A - a.A)), (int)Math.Round(a.R + f * (b.R - a.R)),
				(int)Math.Round(a.G + f * (b.G - a.G)), (int)Math.Round(a.B + f * (b.B - a.B)));
		}

		/// <summary>
		/// Draws the gradient along the longer side, low values at the left or bottom.
		/// </summary>
		protected override void OnPaint(IGraphics g, int width, int height)
		{
			bool vertical = height > width;
			int len = vertical ? height : width;
			for (int i = 0; i < len; i++)
			{
				using (Pen p = new Pen(GetColorAt(i / (double)Math.Max(1, len - 1), width, height)))
				{
					if (vertical) g.DrawLine(p, 0, height - 1 - i, width, height - 1 - i);
					else g.DrawLine(p, i, 0, i, height);
				}
			}
		}

		/// <summary>
		/// A click lets the user choose a new colour for the nearest stop.
		/// </summary>
		protected override void OnMouseClick(BasicMouseEventArgs e)
		{
			if (Colors.Count == 0) return;
			bool vertical = e.Height > e.Width;
			double f = vertical ? 1 - e.Y / (double)Math.Max(1, e.Height - 1) : e.X / (double)Math.Max(1, e.Width - 1);
			int best = 0;
			for (int i = 1; i < Positions.Count; i++)
			{
				if (Math.Abs(Positions[i] - f) < Math.Abs(Positions[best] - f)) best = i;
			}
			using (System.Windows.Forms.ColorDialog d = new System.Windows.Forms.ColorDialog { Color = Colors[best] })
			{
				if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK) SetColor(best, d.Color);
			}
		}
	}
}
