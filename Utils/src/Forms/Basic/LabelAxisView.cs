using System.Collections.Generic;

namespace Utils.Forms.Basic
{
	/// <summary>
	/// The model of a category axis: one column of equal width per label, in the labels' order.
	/// </summary>
	public class LabelAxisView
	{
		public IList<string> Labels { get; set; } = new List<string>();

		public int Count
		{
			get { return Labels.Count; }
		}

		public float GetColumnWidth(int width, int height)
		{
			return Count == 0 ? 0 : (float)width / Count;
		}

		/// <summary>
		/// The left edge of the label's column.
		/// </summary>
		public float ModelToView(string label, int width, int height)
		{
			return Labels.IndexOf(label) * GetColumnWidth(width, height);
		}

		/// <summary>
		/// The position of a column boundary, 0 being the left edge of the first column.
		/// </summary>
		public float ModelToView(double tic, int width, int height)
		{
			return (float)(tic * GetColumnWidth(width, height));
		}

		/// <summary>
		/// The column boundaries, or null where there are no labels.
		/// </summary>
		public double[] GetTics()
		{
			if (Count == 0) return null;
			double[] tics = new double[Count + 1];
			for (int i = 0; i <= Count; i++) tics[i] = i;
			return tics;
		}
	}
}
