/*
 * A scatter-plot control that arranges a plotting panel, a main x and y axis, a secondary x and y
 * axis, a title label and an optional legend in a 4-column, 6-row table. SetData reads a
 * ScatterPlotData, pads each axis range and builds DataPoints. Each point carries a delegate that
 * maps model values to pixels through either the main y axis or the secondary y axis. SetData also
 * hooks grid and range callbacks into the panel. When the user zooms a main axis, ZoomChanged
 * shows the matching secondary axis with the full range and the zoom window, or hides it once the
 * zoom covers the full range again. ScatterPlotData holds parallel x, y and group-label lists and
 * derives group indices and symbols from them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using BasicLib.Forms.Axis;
using BasicLib.Forms.Base;
using BasicLib.Graphic;
using BasicLib.Symbol;
using BasicLib.Util;
using Utils.Forms.Basic;

namespace Utils.Forms.Scatter {
	public class ScatterPlot : BasicUserControl {

		private const float titleFontSize=25f;
		private bool showGrid;
		private Legend legend;
		/// <summary>
		/// Ranges in model units, set through SetRanges; GetRanges turns them into a pixel
		/// rectangle for the panel's range callback.
		/// </summary>
		private Tuple<double, double> xRange, yRange;
		private TableLayoutPanel tableLayoutPanel1;
		private NumericAxis xAxis;
		private NumericAxis yAxis;
		private NumericAxis zoomXAxis;
		private NumericAxis zoomYAxis;
		private Label titleTextBox;
		private ScatterPlotPanel scatterPlotPanel;
		private IContainer components=null;

		public ScatterPlot() {
			InitializeComponent();
			titleTextBox.Text=null;
			// Only the main axes are watched; the secondary axes are driven from ZoomChanged.
			xAxis.GetView().OnZoomChange+=ZoomChanged;
			yAxis.GetView().OnZoomChange+=ZoomChanged;
		}

		public LegendPositioning LegendPositioning {
			// The legend is null until SetLegend first runs, so setting this earlier has no effect
			// and the getter reports Top.
			get { return (legend!=null ? legend.Positioning : LegendPositioning.Top); }
			set { if(legend!=null) legend.Positioning=value; }
		}

		public ScatterPlotStyle ScatterPlotStyle {
			set {
				scatterPlotPanel.ScatterPlotStyle=value;
				if(legend!=null) legend.ScatterPlotStyle=value;
			}
		}

		public String XLabel {
			get { return xAxis.Text; }
			set { xAxis.Text=value; }
		}

		public String YLabel {
			get { return yAxis.Text; }
			set { yAxis.Text=value; }
		}

		public String Title {
			get { return titleTextBox.Text; }
			set {
				titleTextBox.Text=value;
				titleTextBox.Visible=!String.IsNullOrEmpty(value);
			}
		}

		public Font TitleFont {
			get { return titleTextBox.Font; }
			set { titleTextBox.Font=value; }
		}

		public Color TitleForeColor {
			get { return titleTextBox.ForeColor; }
			set { titleTextBox.ForeColor=value; }
		}

		public Color TitleBackColor {
			get { return titleTextBox.BackColor; }
			set { titleTextBox.BackColor=value; }
		}

		public ContentAlignment TitleAlignment {
			get { return titleTextBox.TextAlign; }
			set { titleTextBox.TextAlign=value; }
		}

		public bool ShowGrid {
			get { return showGrid; }
			set { showGrid=value; }
		}

		protected override void OnPaint(PaintEventArgs e) {
			DoPaint(new CGraphics(e.Graphics));
		}

		public override void DoPaint(IGraphics g) {
			// The table is passed so every child control is drawn into g, offset by this control's
			// and its parent's locations.
			ExportGraphics.DoPaint(g, tableLayoutPanel1, Parent.Location.X+Location.X, Parent.Location.Y+Location.Y);
		}

		private void ZoomChanged(object source, double min, double max) {
			NumericAxis sourceaxis=source as NumericAxis;
			if(sourceaxis==null) return;
			// Secondary axes are switched to AutoRange below, so only user zooms on a main axis
			// reach the rest of this method.
			if(sourceaxis.GetView().ZoomType!=AxisZoomType.User) return;
			NumericAxis zoomaxis=null;
			if(sourceaxis.Equals(xAxis)) zoomaxis=zoomXAxis;
			else if(sourceaxis.Equals(yAxis)) zoomaxis=zoomYAxis;
			if(zoomaxis!=null) {
				// This uses exact double equality: once the zoom equals the full range, the
				// secondary axis is hidden again.
				if(sourceaxis.GetView().ZoomMin==sourceaxis.GetView().TotalMin
					&& sourceaxis.GetView().ZoomMax==sourceaxis.GetView().TotalMax) {
					zoomaxis.GetView().ZoomType=AxisZoomType.None;
					zoomaxis.Visible=false;
				} else {
					zoomaxis.GetView().ZoomType=AxisZoomType.AutoRange;
					zoomaxis.Visible=true;
					zoomaxis.Text=sourceaxis.Text+" (zoom)";
					// The secondary axis gets the source axis's whole range first, and then the
					// current zoom window min..max.
					zoomaxis.GetView().UpdateRange(sourceaxis.GetView().TotalMin, sourceaxis.GetView()
						.TotalMax, true);
					zoomaxis.GetView().SetZoomNoFire(min, max);
				}
			}
			// Points are mapped through ZoomMin/ZoomMax when they are painted, so a repaint is
			// enough to redraw them at the new zoom.
			scatterPlotPanel.Invalidate();
		}

		public void SetData(ScatterPlotData data, bool secondAxis, double xDelta, double yDelta) {
			IList<string> groups; IList<SymbolProperties> groupSymbols;
			IList<int> groupIndices=data.GetProperties(out groups, out groupSymbols);
			// adjust x-axis to data range
			double min=ArrayUtils.Min(data.XValues), max=ArrayUtils.Max(data.XValues);
			// For example, x values from 2 to 12 with xDelta 0.05 give deltaX 0.5 and an axis
			// range of 1.5..12.5.
			double deltaX=Math.Abs(max-min)*xDelta;
			xAxis.GetView().ZoomType=AxisZoomType.User;
			xAxis.GetView().UpdateRange(min-deltaX, max+deltaX, true);
			xAxis.Text=data.Xproperty;
			double[] d;
			// In two-axis mode, points labelled groups[0] are scaled on yAxis and points labelled
			// groups[1] on zoomYAxis, and y zoom is turned off.
			if(data.Yproperties.Count==2&&secondAxis) {
				yAxis.GetView().ZoomType=AxisZoomType.None;
				d=ArrayUtils.SubArray(data.YValues, ArrayUtils.IndicesOf(data.ZValues, groups[0]));
				min=ArrayUtils.Min(d); 
				max=ArrayUtils.Max(d);
				double dyl=Math.Abs(max-min)*yDelta;
				// A flat group is padded by 1% of its value, so all values at 4 give 3.96..4.04;
				// all values at 0 give a 0..0 range, which ModelToViewY maps to 0.
				if(min==max)
					dyl=min*0.01;
				// A minimum of exactly 0 keeps the lower bound at 0 instead of padding below it.
				yAxis.GetView().UpdateRange(min==0? 0: min-dyl, max+dyl, true);
				yAxis.Text=data.Yproperties[0];
				yAxis.ForeColor=groupSymbols[0].Color;
                d=ArrayUtils.SubArray(data.YValues, ArrayUtils.IndicesOf(data.ZValues, groups[1]));
				min=ArrayUtils.Min(d); 
				max=ArrayUtils.Max(d);
				// The second y axis always pads by 10%, whatever yDelta is.
				dyl = Math.Abs(max-min)*0.1;
				if(min==max)
					dyl=min*0.01;
				zoomYAxis.GetView().UpdateRange(min==0? 0: min-dyl, max+dyl, true);
				zoomYAxis.Text=data.Yproperties[1];
				zoomYAxis.ForeColor=groupSymbols[1].Color;
				zoomYAxis.Visible=true;
			} else {
				yAxis.GetView().ZoomType=AxisZoomType.User;
				zoomYAxis.Visible=false;
				min=ArrayUtils.Min(data.YValues); 
				max=ArrayUtils.Max(data.YValues);
				double deltaY=Math.Abs(max-min)*yDelta;
                yAxis.GetView().UpdateRange(min==0? 0: min-deltaY, max+deltaY, true);
				yAxis.Text=data.Yproperties.First();
			}
			IList<DataPoint> plotdata=new List<DataPoint>();
			plotdata.Clear();
			// The loop stops at the shorter of the x and y lists.
			for(int i=0; i<data.XValues.Count&&i<data.YValues.Count; i++) {
				// The third argument is the index in the unsorted label order, while the symbol is
				// looked up by label in the groups list, which may have been reordered.
				DataPoint dp=(groupIndices==null? new DataPoint(data.XValues[i], data.YValues[i], 0):
					new DataPoint(data.XValues[i], data.YValues[i], groupIndices[i], groupSymbols[groups.IndexOf(data.ZValues[i])]));
				// zoomYAxis is visible here only in two-axis mode, because the other branch hides
				// it, so this picks the y mapping for each point.
				if(zoomYAxis.Visible&&data.ZValues!=null) {
					if(data.ZValues[i]==groups[0]) dp.ModelToView+=ModelToView;
					else dp.ModelToView+=ModelToView2;
				} else
					dp.ModelToView+=ModelToView;
				plotdata.Add(dp);
			}
			scatterPlotPanel.SetData(plotdata);
			scatterPlotPanel.gridEventX+=GetGridX;
			scatterPlotPanel.rangeEvent+=GetRanges;
			if(zoomYAxis.Visible) {
				// With two y scales, horizontal grid lines are turned off, because they could
				// follow only one of the two axes.
				scatterPlotPanel.gridEventY=null;
			} else {
				scatterPlotPanel.gridEventY+=GetGridY;
			}
			// The legend is added only when there is more than one group.
			if(groups!=null&&groups.Count>1) {
				SetLegend(data.GroupProperty, groupSymbols, groups);
			}
		}

		/// <summary>
		/// If only one range is set, the other dimension spans the full axis length, starting at 0.
		/// </summary>
		private Rectangle GetRanges() {
			if(xRange==null&&yRange==null)
				return Rectangle.Empty;
			int rx=0, ry=0;
			int rw=xAxis.GetView().GetLength(xAxis.Width, xAxis.Height);
			int rh=yAxis.GetView().GetLength(yAxis.Width, yAxis.Height);
			if(xRange!=null) {
				int x1=(int)ModelToViewX(xRange.Item1, xAxis);
				int x2=(int)ModelToViewX(xRange.Item2, xAxis);
				rx=x1;
				rw=Math.Abs(x2-x1);
			}
			if(yRange!=null) {
				int y1=(int)ModelToViewY(yRange.Item1, yAxis);
				int y2=(int)ModelToViewY(yRange.Item2, yAxis);
				// The view y axis is inverted, so the smaller pixel value is the top of the
				// rectangle.
				ry=Math.Min(y1, y2);
				rh=Math.Abs(y2-y1);
			}
			return new Rectangle(rx, ry, rw, rh);
		}

		/// <summary>
		/// The same legend instance is reused and placed in row 1 (Top), row 5 (Bottom) or column 3
		/// (Right) of the table.
		/// </summary>
		private void SetLegend(String title, IList<SymbolProperties> symbols, IList<string> labels) {
			if(legend==null) {
				legend=new Legend() { Dock=DockStyle.Fill };
			}
			legend.Positioning=this.LegendPositioning;
			legend.SetData(title, symbols, labels);
			switch(LegendPositioning) {
				case LegendPositioning.Top:
					tableLayoutPanel1.Controls.Add(legend, 1, 1);
					break;
				case LegendPositioning.Bottom:
					tableLayoutPanel1.Controls.Add(legend, 1, 5);
					break;
				case LegendPositioning.Right:
					tableLayoutPanel1.Controls.Add(legend, 3, 3);
					break;
			}
		}

		/// <summary>
		/// The title starts at 25pt and shrinks by 1% per step until it fits the label's width,
		/// then its height. Each size is measured before the shrink, so the font that is kept is
		/// one step below the last one measured. Unlike Title, this does not change Visible.
		/// </summary>
		public void SetTitle(String title) {
			titleTextBox.Text=title;
			if(String.IsNullOrEmpty(title)) return;
			Font f=titleTextBox.Font;
			f=new Font(f.FontFamily, titleFontSize, f.Style, f.Unit);
			Size s=TextRenderer.MeasureText(title, f);
			while(s.Width>titleTextBox.Width) {
				s=TextRenderer.MeasureText(title, f);
				f=new Font(f.FontFamily, f.Size*0.99f, f.Style, f.Unit);
			}
			while(s.Height>titleTextBox.Height) {
				s=TextRenderer.MeasureText(title, f);
				f=new Font(f.FontFamily, f.Size*0.99f, f.Style, f.Unit);
			}
			titleTextBox.Font=f;
		}

		/// <summary>
		/// A null argument keeps the earlier range, so a range cannot be cleared here; nothing is
		/// repainted.
		/// </summary>
		public void SetRanges(Tuple<double, double> xrange, Tuple<double, double> yrange) {
			if(xrange!=null) xRange=xrange;
			if(yrange!=null) yRange=yrange;
		}

		private Point ModelToView(double x, double y) {
			return new Point((int)ModelToViewX(x, xAxis), (int)ModelToViewY(y, yAxis));
		}

		/// <summary>
		/// This matches ModelToView, except that y is scaled on the secondary y axis.
		/// </summary>
		private Point ModelToView2(double x, double y) {
			return new Point((int)ModelToViewX(x, xAxis), (int)ModelToViewY(y, zoomYAxis));
		}

		/// <summary>
		/// Returns pixel x positions of all tics, or null when the grid is off or the axis has no
		/// tics.
		/// </summary>
		private IList<double> GetGridX() {
			if(!ShowGrid) return null;
			double[][] tics=xAxis.GetView().GetTics(xAxis.Width, xAxis.Height);
			if(tics==null) return null;
			IList<double> d=new List<double>();
			foreach(double[] arr in tics)
				foreach(double v in arr)
					d.Add(ModelToViewX(v, xAxis));
			return d;
		}

		private IList<double> GetGridY() {
			if(!ShowGrid) return null;
			double[][] tics=yAxis.GetView().GetTics(yAxis.Width, yAxis.Height);
			if(tics==null) return null;
			IList<double> d=new List<double>();
			foreach(double[] arr in tics)
				foreach(double v in arr)
					d.Add(ModelToViewY(v, yAxis));
			return d;
		}

		/// <summary>
		/// This is a linear map of the zoom window onto the axis width: ZoomMin 0, ZoomMax 10,
		/// width 500 and val 2.5 give 125. An empty window returns 0.
		/// </summary>
		private float ModelToViewX(double val, NumericAxis axis) {
			if(axis.GetView().ZoomMin==axis.GetView().ZoomMax) {
				Console.WriteLine("ModelToViewX can not divide by 0. xmin="+axis.GetView().ZoomMin+", xmax="+axis.GetView().ZoomMax);
				return 0f;
			}
			return (float)((val-axis.GetView().ZoomMin)/(axis.GetView().ZoomMax-axis.GetView().ZoomMin)*axis.Width);
		}

		private float ModelToViewY(double val, NumericAxis axis) {
			if(axis.GetView().ZoomMin==axis.GetView().ZoomMax) {
				Console.WriteLine("ModelToViewY can not divide by 0. ymin="+axis.GetView().ZoomMin+", ymax="+axis.GetView().ZoomMax);
				return 0f;
			}
			// The result is flipped because pixel y grows downward: with the same window, height
			// 400 and val 2.5, this gives 400-100=300.
			return axis.Height-(float)((val-axis.GetView().ZoomMin)/(axis.GetView().ZoomMax-axis.GetView().ZoomMin)*axis.Height);
		}

		protected override void Dispose(bool disposing) {
			if(disposing&&components!=null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			tableLayoutPanel1=new TableLayoutPanel();
			titleTextBox=new Label();
			scatterPlotPanel=new ScatterPlotPanel();
			xAxis=new NumericAxis();
			yAxis=new NumericAxis();
			zoomXAxis=new NumericAxis();
			zoomYAxis=new NumericAxis();
			tableLayoutPanel1.SuspendLayout();
			SuspendLayout();
			// tableLayoutPanel1
			tableLayoutPanel1.ColumnCount=4;
			tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
			tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
			tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
			tableLayoutPanel1.Controls.Add(titleTextBox, 0, 0);
			tableLayoutPanel1.Controls.Add(scatterPlotPanel, 1, 3);
			tableLayoutPanel1.Controls.Add(xAxis, 1, 4);
			tableLayoutPanel1.Controls.Add(yAxis, 0, 3);
			tableLayoutPanel1.Controls.Add(zoomXAxis, 1, 2);
			tableLayoutPanel1.Controls.Add(zoomYAxis, 2, 3);
			tableLayoutPanel1.Dock=DockStyle.Fill;
			tableLayoutPanel1.Location=new Point(0, 0);
			tableLayoutPanel1.Margin=new Padding(0);
			tableLayoutPanel1.Name="tableLayoutPanel1";
			tableLayoutPanel1.RowCount=6;
			tableLayoutPanel1.RowStyles.Add(new RowStyle());
			tableLayoutPanel1.RowStyles.Add(new RowStyle());
			tableLayoutPanel1.RowStyles.Add(new RowStyle());
			tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
			tableLayoutPanel1.RowStyles.Add(new RowStyle());
			tableLayoutPanel1.RowStyles.Add(new RowStyle());
			tableLayoutPanel1.Size=new Size(665, 592);
			tableLayoutPanel1.TabIndex=0;
			// titleTextBox
			titleTextBox.Anchor=AnchorStyles.Left|AnchorStyles.Right;
			titleTextBox.AutoSize=true;
			tableLayoutPanel1.SetColumnSpan(titleTextBox, 3);
			titleTextBox.Font=new Font("Microsoft Sans Serif", 15.75f, FontStyle.Bold, GraphicsUnit.Point, 0);
			titleTextBox.Location=new Point(0, 3);
			titleTextBox.Margin=new Padding(0, 3, 0, 3);
			titleTextBox.Name="titleTextBox";
			titleTextBox.Size=new Size(665, 25);
			titleTextBox.TabIndex=5;
			titleTextBox.Text="Title";
			titleTextBox.TextAlign=ContentAlignment.MiddleCenter;
			// scatterPlotPanel
			scatterPlotPanel.BackColor=Color.White;
			scatterPlotPanel.Dock=DockStyle.Fill;
			scatterPlotPanel.Location=new Point(40, 71);
			scatterPlotPanel.Margin=new Padding(0);
			scatterPlotPanel.Name="scatterPlotPanel";
			scatterPlotPanel.Size=new Size(585, 481);
			scatterPlotPanel.TabIndex=0;
			// xAxis
			xAxis.BackColor=Color.White;
			xAxis.Dock=DockStyle.Fill;
			xAxis.ForeColor=Color.Black;
			xAxis.Location=new Point(40, 552);
			xAxis.Margin=new Padding(0);
			xAxis.MinimumSize=new Size(40, 40);
			xAxis.Name="xAxis";
			xAxis.Size=new Size(585, 40);
			xAxis.TabIndex=1;
			// yAxis
			yAxis.Dock=DockStyle.Fill;
			yAxis.ForeColor=Color.Black;
			yAxis.Location=new Point(0, 71);
			yAxis.Margin=new Padding(0);
			yAxis.MinimumSize=new Size(40, 40);
			yAxis.Name="yAxis";
			yAxis.Size=new Size(40, 481);
			yAxis.TabIndex=2;
			// zoomXAxis
			zoomXAxis.Dock=DockStyle.Fill;
			zoomXAxis.ForeColor=Color.Black;
			zoomXAxis.Location=new Point(40, 31);
			zoomXAxis.Margin=new Padding(0);
			zoomXAxis.MinimumSize=new Size(40, 40);
			zoomXAxis.Name="zoomXAxis";
			zoomXAxis.Size=new Size(585, 40);
			zoomXAxis.TabIndex=3;
			zoomXAxis.Visible=false;
			// zoomYAxis
			zoomYAxis.Dock=DockStyle.Fill;
			zoomYAxis.ForeColor=Color.Black;
			zoomYAxis.Location=new Point(625, 71);
			zoomYAxis.Margin=new Padding(0);
			zoomYAxis.MinimumSize=new Size(40, 40);
			zoomYAxis.Name="zoomYAxis";
			zoomYAxis.Size=new Size(40, 481);
			zoomYAxis.TabIndex=4;
			zoomYAxis.Visible=false;
			// ScatterPlot
			AutoScaleDimensions=new SizeF(6f, 13f);
			AutoScaleMode=AutoScaleMode.Font;
			BackColor=Color.White;
			Controls.Add(tableLayoutPanel1);
			Name="ScatterPlot";
			Size=new Size(665, 592);
			tableLayoutPanel1.ResumeLayout(false);
			tableLayoutPanel1.PerformLayout();
			ResumeLayout(false);
		}

	}


	public class ScatterPlotData {

		private readonly string xproperty;
		private readonly IList<string> yproperties;
		private readonly string groupproperty;
		/// <summary>
		/// The three lists are parallel, and index i in each describes one point.
		/// </summary>
		private List<double> xvalues=new List<double>();
		private List<double> yvalues=new List<double>();
		private List<string> zvalues=new List<string>();

		public ScatterPlotData(string xproperty, string yproperty, string groupproperty) {
			this.xproperty=xproperty;
			this.yproperties=new List<string> { yproperty };
			this.groupproperty=groupproperty;
		}

		public ScatterPlotData(string xproperty, IList<string> yproperties, string groupproperty) {
			this.xproperty=xproperty;
			this.yproperties=yproperties;
			this.groupproperty=groupproperty;
		}

		public IList<string> Yproperties {
			get { return yproperties; }
		}

		public string Xproperty {
			get { return xproperty; }
		}

		public string GroupProperty {
			get { return groupproperty; }
		}

		public List<double> XValues {
			get { return xvalues; }
		}

		public List<double> YValues {
			get { return yvalues; }
		}

		public List<string> ZValues {
			get { return zvalues; }
		}

		/// <summary>
		/// Returns, for each point, its index in the unique-label list. If every label parses as a
		/// number, groups and groupSymbols are reordered by that value, but the returned indices
		/// and the colour given to each label keep the unsorted order.
		/// </summary>
		public IList<int> GetProperties(out IList<string> groups, out IList<SymbolProperties> groupSymbols) {
			if(zvalues==null) {
				groups=null;
				groupSymbols=null;
				return null;
			}
			groups=ArrayUtils.UniqueValues(zvalues);
			groupSymbols=new SymbolProperties[groups.Count];
			double[] groupsd=new double[groups.Count];
			for(int i=0; i<groups.Count; i++) {
				double valueg;
				if(Double.TryParse(groups[i], out valueg)) {
					if(groupsd!=null) groupsd[i]=valueg;
				} else {
					// A single non-numeric label turns off the numeric ordering.
					groupsd=null;
				}
				groupSymbols[i]=new SymbolProperties(FormUtil.GetPredefinedColor(i), 5, 0);
			}
			int[] properties=new int[zvalues.Count];
			for(int i=0; i<zvalues.Count; i++)
				properties[i]=groups.IndexOf(zvalues[i]);
			if(groupsd!=null) {
				int[] order=ArrayUtils.Order(groupsd);
				groups=ArrayUtils.SubArray(groups, order);
				groupSymbols=ArrayUtils.SubArray(groupSymbols, order);
			}
			return properties;
		}

		public void AddPoint(double xvalue, double yvalue, object zvalue) {
			xvalues.Add(xvalue);
			yvalues.Add(yvalue);
			// A null group becomes an empty label.
			zvalues.Add(zvalue!=null? zvalue.ToString(): "");
		}

		/// <summary>
		/// All three lists are reordered by x in the same way. The lists are replaced, so lists
		/// fetched earlier through the properties are not updated.
		/// </summary>
		public void Sort() {
			int[] order=ArrayUtils.Order(xvalues);
			xvalues=ArrayUtils.SubArray(xvalues, order).ToList();
			yvalues=ArrayUtils.SubArray(yvalues, order).ToList();
			zvalues=ArrayUtils.SubArray(zvalues, order).ToList();
		}

	}

}
