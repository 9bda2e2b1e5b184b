// Stand-in for BasicLib.Forms.Scatter.PlanePropertiesForm of the maker's library, which can't be
// had: a dialog where the user edits how a plot looks (grid, zero lines, colours, axes, ticks and
// fonts). The values given are shown; after OK (Ok is true) the properties hold the edited ones.
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BasicLib.Forms.Scatter
{
	public class PlanePropertiesForm : Form
	{
		private const string plot = "Plot";

		public PlanePropertiesForm(Color horizontalGridColor, Color verticalGridColor, GridType horizontalGrid,
			GridType verticalGrid, int horizontalGridWidth, int verticalGridWidth, Color fillColor, Color backgroundColor,
			Color lineColor, int majorTickLength, float majorTickLineWidth, int minorTickLength, float minorTickLineWidth,
			bool topAxesVisible, bool rightAxesVisible, float lineWidth, int numbersFontSize, bool numbersFontBold,
			int titleFontSize, bool titleFontBold, Color horizontalZeroColor, Color verticalZeroColor,
			int horizontalZeroWidth, int verticalZeroWidth, bool horizontalZeroVisible, bool verticalZeroVisible)
		{
			HorizontalGridColor = horizontalGridColor;
			VerticalGridColor = verticalGridColor;
			HorizontalGrid = horizontalGrid;
			VerticalGrid = verticalGrid;
			HorizontalGridWidth = horizontalGridWidth;
			VerticalGridWidth = verticalGridWidth;
			FillColor = fillColor;
			BackgroundColor = backgroundColor;
			LineColor = lineColor;
			MajorTickLength = majorTickLength;
			MajorTickLineWidth = majorTickLineWidth;
			MinorTickLength = minorTickLength;
			MinorTickLineWidth = minorTickLineWidth;
			TopAxesVisible = topAxesVisible;
			RightAxesVisible = rightAxesVisible;
			LineWidth = lineWidth;
			NumbersFontSize = numbersFontSize;
			NumbersFontBold = numbersFontBold;
			TitleFontSize = titleFontSize;
			TitleFontBold = titleFontBold;
			HorizontalZeroColor = horizontalZeroColor;
			VerticalZeroColor = verticalZeroColor;
			HorizontalZeroWidth = horizontalZeroWidth;
			VerticalZeroWidth = verticalZeroWidth;
			HorizontalZeroVisible = horizontalZeroVisible;
			VerticalZeroVisible = verticalZeroVisible;
			Text = "Plot properties";
			ClientSize = new Size(360, 480);
			PropertyGrid grid = new PropertyGrid
			{
				Dock = DockStyle.Fill,
				BrowsableAttributes = new AttributeCollection(new CategoryAttribute(plot)),
				SelectedObject = this
			};
			Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
			buttons.Controls.Add(cancel);
			buttons.Controls.Add(ok);
			Controls.Add(grid);
			Controls.Add(buttons);
			AcceptButton = ok;
			CancelButton = cancel;
		}

		public bool Ok
		{
			get { return DialogResult == DialogResult.OK; }
		}

		[Category(plot)] public GridType HorizontalGrid { get; set; }
		[Category(plot)] public GridType VerticalGrid { get; set; }
		[Category(plot)] public Color HorizontalGridColor { get; set; }
		[Category(plot)] public Color VerticalGridColor { get; set; }
		[Category(plot)] public int HorizontalGridWidth { get; set; }
		[Category(plot)] public int VerticalGridWidth { get; set; }
		[Category(plot)] public Color HorizontalZeroColor { get; set; }
		[Category(plot)] public Color VerticalZeroColor { get; set; }
		[Category(plot)] public int HorizontalZeroWidth { get; set; }
		[Category(plot)] public int VerticalZeroWidth { get; set; }
		[Category(plot)] public bool HorizontalZeroVisible { get; set; }
		[Category(plot)] public bool VerticalZeroVisible { get; set; }
		[Category(plot)] public Color FillColor { get; set; }
		[Category(plot)] public Color BackgroundColor { get; set; }
		[Category(plot)] public Color LineColor { get; set; }
		[Category(plot)] public bool TopAxesVisible { get; set; }
		[Category(plot)] public bool RightAxesVisible { get; set; }
		[Category(plot)] public int MajorTickLength { get; set; }
		[Category(plot)] public float MajorTickLineWidth { get; set; }
		[Category(plot)] public int MinorTickLength { get; set; }
		[Category(plot)] public float MinorTickLineWidth { get; set; }
		[Category(plot)] public float LineWidth { get; set; }
		[Category(plot)] public int NumbersFontSize { get; set; }
		[Category(plot)] public bool NumbersFontBold { get; set; }
		[Category(plot)] public int TitleFontSize { get; set; }
		[Category(plot)] public bool TitleFontBold { get; set; }
	}
}
