// Stand-in for BasicLib.Forms.Colors.ColorScale of the maker's library, which can't be had: maps
// values from Min to Max (linearly or logarithmically) onto a colour strip, and shows the strip
// with its range.
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace BasicLib.Forms.Colors
{
	public class ColorScale : UserControl
	{
		private bool isLogarithmic;
		private readonly Label rangeLabel;

		public event ColorChangeHandler OnColorChange;

		public ColorScale()
		{
			ColorStrip = new ColorStrip(Color.White, Color.Black) { Dock = DockStyle.Fill };
			rangeLabel = new Label { Dock = DockStyle.Bottom, Height = 20 };
			Controls.Add(ColorStrip);
			Controls.Add(rangeLabel);
			ColorStrip.GetView().OnColorChange += FireColorChange;
			Max = 1;
			UpdateLabel();
		}

		public ColorStrip ColorStrip { get; private set; }
		public double Min { get; set; }
		public double Max { get; set; }

		public bool IsLogarithmic
		{
			get { return isLogarithmic; }
			set
			{
				isLogarithmic = value;
				FireColorChange();
			}
		}

		public void InitColors(Color[] colors, double[] positions)
		{
			ColorStrip.GetView().InitColors(colors, positions);
		}

		/// <summary>
		/// Fits the range to the finite values given (on a log scale, to the positive ones).
		/// </summary>
		public void Adjust(float[,] values)
		{
			if (values == null) return;
			double min = double.MaxValue, max = double.MinValue;
			foreach (float v in values)
			{
				if (float.IsNaN(v) || float.IsInfinity(v) || (isLogarithmic && v <= 0)) continue;
				min = Math.Min(min, v);
				max = Math.Max(max, v);
			}
			if (min > max) return;
			Min = min;
			Max = max;
			if (!InvokeRequired) UpdateLabel();
		}

		/// <summary>
		/// The colour of a value; values outside the range get the end colours.
		/// </summary>
		public Color GetColor(double value)
		{
			double f;
			if (isLogarithmic)
			{
				double lmin = Math.Log(Math.Max(Min, double.Epsilon));
				double lmax = Math.Log(Math.Max(Max, double.Epsilon));
				f = value <= 0 ? 0 : (Math.Log(value) - lmin) / (lmax - lmin);
			}
			else
			{
				f = (value - Min) / (Max - Min);
			}
			if (double.IsNaN(f) || double.IsInfinity(f)) f = value > Min ? 1 : 0;
			return ColorStrip.GetView().GetColorAt(f, ColorStrip.Width, ColorStrip.Height);
		}

		private void UpdateLabel()
		{
			rangeLabel.Text = Min.ToString("G4", CultureInfo.InvariantCulture) + " - " +
				Max.ToString("G4", CultureInfo.InvariantCulture) + (isLogarithmic ? " (log)" : "");
		}

		private void FireColorChange()
		{
			UpdateLabel();
			OnColorChange?.Invoke();
		}
	}
}
