/*
 * Draws a highlighted range rectangle, then gray grid lines at positions supplied by callbacks,
 * then the data points on top, each placed through its own ModelToView. Points of one group are
 * joined by lines in list order, drawn as symbols, or both, depending on ScatterPlotStyle.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BasicLib.Forms.Base;
using BasicLib.Graphic;
using BasicLib.Symbol;

namespace Utils.Forms.Scatter
{
	/// <summary>
	/// The drawing area of a scatter plot: the highlighted range, the grid lines and the points,
	/// placed by each point's own mapping.
	/// </summary>
	public class ScatterPlotPanel : BasicUserControl
	{
		public GridNeededEvent gridEventX;
		public GridNeededEvent gridEventY;
		/// <summary>
		/// A null callback, or an empty rectangle from it, leaves the background unhighlighted.
		/// </summary>
		public RangeNeededEvent rangeEvent;
		private IList<DataPoint> data = new List<DataPoint>();

		public ScatterPlotPanel()
		{
			// Grid lines span the full Width and Height, so the panel must repaint when it is
			// resized.
			ResizeRedraw = true;
		}

		public ScatterPlotStyle ScatterPlotStyle { get; set; }

		public void SetData(IList<DataPoint> data)
		{
			this.data = data;
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			DoPaint(new CGraphics(e.Graphics));
		}

		public override void DoPaint(IGraphics g)
		{
			if (rangeEvent != null)
			{
				Rectangle r = rangeEvent();
				if (!r.IsEmpty) g.FillRectangle(Brushes.LightYellow, r);
			}
			Pen gridPen = new Pen(Color.LightGray);
			IList<double> tics = gridEventX?.Invoke();
			if (tics != null)
				foreach (double x in tics) g.DrawLine(gridPen, (float)x, 0, (float)x, Height);
			tics = gridEventY?.Invoke();
			if (tics != null)
				foreach (double y in tics) g.DrawLine(gridPen, 0, (float)y, Width, (float)y);
			bool points = ScatterPlotStyle != ScatterPlotStyle.Lines;
			bool lines = ScatterPlotStyle != ScatterPlotStyle.Points;
			// Holds the last drawn position of each group; a line goes from it to that group's
			// next point.
			Dictionary<int, Point> last = new Dictionary<int, Point>();
			foreach (DataPoint dp in data)
			{
				// Skipped points do not update last, so the group's line joins across them.
				if (dp.ModelToView == null) continue;
				Point p = dp.ModelToView(dp.X, dp.Y);
				SymbolProperties s = dp.Symbol ?? new SymbolProperties(FormUtil.GetPredefinedColor(dp.Group), 5, 0);
				Pen pen = new Pen(s.Color);
				if (lines && last.ContainsKey(dp.Group)) g.DrawLine(pen, last[dp.Group].X, last[dp.Group].Y, p.X, p.Y);
				last[dp.Group] = p;
				if (points) FormUtil.GetPredefinedSymbol(s.Type).Draw(s.Size, p.X, p.Y, g, pen, new SolidBrush(s.Color));
			}
		}
	}
}
