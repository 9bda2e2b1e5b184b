/*
 * A legend entry that draws either a point marker and/or a line for a scatter series, or a square
 * swatch for a bar series, followed by its label. Each constructor sets only one of PointSymbol
 * and BarSymbol, and DoPaint chooses the drawing path by checking which of the two is non-null.
 * The element's size is the symbol width plus the measured label width, and the height is the
 * larger of the symbol height and the label height. The styles that select what is drawn are set
 * by Legend before each paint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BasicLib.Forms.Base;
using BasicLib.Graphic;
using BasicLib.Symbol;
using Utils.Forms.Scatter;

namespace Utils.Forms.Basic
{
    public class LegendSymbolElement : LegendElement
    {
        readonly SymbolProperties PointSymbol;

        readonly BarProperties BarSymbol;

        readonly string Label;

        readonly Size SymbolSize;

        public LegendSymbolElement(SymbolProperties pointSymbol, string label)
        {
            SuspendLayout();

            AutoScaleMode = AutoScaleMode.Font;
            Name = "LegendSymbol";

            Label = label;

            PointSymbol = pointSymbol;

            var labelSize = TextRenderer.MeasureText(Label, Font);

            // For example, a symbol of size 8 with a 40×13 label gives a 48×13 element; SymbolSize
            // keeps the 8 px symbol width at that full height.
            Size = new Size(pointSymbol.Size + labelSize.Width,
                Math.Max(pointSymbol.Size, labelSize.Height));
            SymbolSize = new Size(pointSymbol.Size, Size.Height);

            ResumeLayout(false);
        }

        public LegendSymbolElement(BarProperties barSymbol, string label)
        {
            SuspendLayout();

            AutoScaleMode = AutoScaleMode.Font;
            Name = "LegendSymbol";

            Label = label;

            BarSymbol = barSymbol;

            var labelSize = TextRenderer.MeasureText(Label, Font);

            // The bar swatch has a fixed width and minimum height of 5 px.
            Size = new Size(5 + labelSize.Width,
                Math.Max(5, labelSize.Height));

            SymbolSize = new Size(5, Size.Height);

            ResumeLayout(false);

        }

        protected override void OnPaint(PaintEventArgs e)
        {
            DoPaint(new CGraphics(e.Graphics));
        }

        public override void DoPaint(IGraphics g)
        {
            if (PointSymbol != null)
            {
                var x = Location.X;
                var y = Location.Y;

                if (!string.IsNullOrEmpty(Label))
                {
                    // Symbols and lines are drawn half a label height lower than the label's top;
                    // for a 13 px label that is 6 px, because of integer division.
                    y = y + TextRenderer.MeasureText(Label, Font).Height / 2;
                }

                // Points and PointsAndLines draw the marker, and Lines and PointsAndLines draw a
                // horizontal line across the symbol width. Any other style draws neither.
                if (ScatterPlotStyle == ScatterPlotStyle.Points ||
                    ScatterPlotStyle == ScatterPlotStyle.PointsAndLines)
                {
                    var symbolType = FormUtil.GetPredefinedSymbol(PointSymbol.Type);
                    symbolType.Draw(PointSymbol.Size, x, y, g,
                        new Pen(PointSymbol.Color),
                            new SolidBrush(PointSymbol.Color));
                }

                if (ScatterPlotStyle == ScatterPlotStyle.Lines ||
                    ScatterPlotStyle == ScatterPlotStyle.PointsAndLines)
                {
                    g.DrawLine(new Pen(PointSymbol.Color), Location.X, y,
                        Location.X + SymbolSize.Width, y);
                }

                if (!string.IsNullOrEmpty(Label))
                {
                    g.DrawString(Label, Font,
                        new SolidBrush(ForeColor), x + SymbolSize.Width, Location.Y);
                }
            }

            if (BarSymbol != null)
            {
                var x = Location.X;
                var y = Location.Y;

                if (!string.IsNullOrEmpty(Label))
                {
                    y = y + TextRenderer.MeasureText(Label, Font).Height / 2;
                }

                // Color.Empty stands for "not drawn"; only the colours that the bar style selects
                // replace it.
                var pen = new Pen(Color.Empty);
                var brush = new SolidBrush(Color.Empty);

                if (BarStyle == BarStyle.Outline ||
                    BarStyle == BarStyle.FilledAndOutline)
                {
                    pen.Color = BarSymbol.BorderColor;
                }

                if (BarStyle == BarStyle.Filled ||
                    BarStyle == BarStyle.FilledAndOutline)
                {
                    brush.Color = BarSymbol.FillColor;
                }

                // The fill is drawn first and the outline second, so FilledAndOutline shows a
                // filled square with its border on top. A selected colour that is itself empty is
                // skipped.
                if (!brush.Color.IsEmpty)
                {
                    var symbolType = SymbolType.filledSquare;
                    symbolType.Draw(SymbolSize.Width, x, y, g,
                        pen, brush);
                }

                if (!pen.Color.IsEmpty)
                {
                    var symbolType = SymbolType.square;
                    symbolType.Draw(SymbolSize.Width, x, y, g,
                        pen, brush);
                }

                if (!string.IsNullOrEmpty(Label))
                {
                    g.DrawString(Label, Font,
                        new SolidBrush(ForeColor), x + SymbolSize.Width, Location.Y);
                }
            }
        }
    }
}
