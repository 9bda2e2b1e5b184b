/*
 * Builds and paints a chart legend: an optional bold title followed by one entry per symbol or
 * acronym, laid out left to right or, for Right positioning, top to bottom. Each SetData overload
 * replaces the title and the entry list. Entries are not drawn as child controls. On each paint
 * the legend works out a point for every entry, copies its own styles and colours onto the entry,
 * sets the entry's Location and calls the entry's DoPaint on the same graphics. With no
 * MaximumSize the entries form a single row or column and MinimumSize is set to fit them all; with
 * a MaximumSize, entries wrap onto new rows once a row would reach the maximum width.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BasicLib.Forms.Base;
using BasicLib.Graphic;
using BasicLib.Symbol;
using Utils.Forms.Scatter;

namespace Utils.Forms.Basic
{
    public class Legend : BasicUserControl
    {
        public Legend()
        {
            InitializeComponent();

            Positioning = LegendPositioning.Top;

            ResizeRedraw = true;
        }

        public LegendPositioning Positioning { get; set; }

        private ScatterPlotStyle scatterPlotStyle;

        public ScatterPlotStyle ScatterPlotStyle
        {
            // The getter is private, so outside code can only set the style; the legend reads it
            // just to hand it to each entry when painting.
            private get { return scatterPlotStyle; }
            set { scatterPlotStyle = value; }
        }

        private BarStyle barStyle;

        public BarStyle BarStyle
        {
            private get { return barStyle; }
            set { barStyle = value; }
        }

        private readonly Label titleLabel = new Label();

        private readonly IList<LegendElement> elements = new List<LegendElement>();

        private IContainer components = null;

        public void SetData(string title, IList<SymbolProperties> symbols,
            IList<string> labels)
        {
            titleLabel.Text = title;
            // The title font is the control's current font made bold, and its measured size
            // becomes the label size used later for layout.
            titleLabel.Font = new Font(Font.FontFamily, Font.Size,
                FontStyle.Bold);
            titleLabel.Size = TextRenderer.MeasureText(titleLabel.Text,
                titleLabel.Font);
            titleLabel.Visible = !string.IsNullOrEmpty(titleLabel.Text);

            elements.Clear();

            // Symbols and labels are paired by index and extra items in the longer list are
            // ignored; for example, 3 symbols and 2 labels give 2 entries.
            for (var i = 0; i < symbols.Count && i < labels.Count; ++i)
            {
                elements.Add(new LegendSymbolElement(symbols[i], labels[i]));
            }
        }

        public void SetData(string title, IList<BarProperties> symbols,
            IList<string> labels)
        {
            titleLabel.Text = title;
            titleLabel.Font = new Font(Font.FontFamily, Font.Size,
                FontStyle.Bold);
            titleLabel.Size = TextRenderer.MeasureText(titleLabel.Text,
                titleLabel.Font);
            titleLabel.Visible = !string.IsNullOrEmpty(titleLabel.Text);

            elements.Clear();

            for (var i = 0; i < symbols.Count && i < labels.Count; ++i)
            {
                // Bars are shown through LegendSymbolElement's bar constructor, which draws a
                // small square swatch instead of a point marker.
                elements.Add(new LegendSymbolElement(symbols[i], labels[i]));
            }
        }

        public void SetData(string title, IList<string> acronyms,
            IList<string> labels)
        {
            titleLabel.Text = title;
            titleLabel.Font = new Font(Font.FontFamily, Font.Size,
                FontStyle.Bold);
            titleLabel.Size = TextRenderer.MeasureText(titleLabel.Text,
                titleLabel.Font);
            titleLabel.Visible = !string.IsNullOrEmpty(titleLabel.Text);

            elements.Clear();

            for (var i = 0; i < acronyms.Count && i < labels.Count; ++i)
            {
                elements.Add(new LegendStringElement(acronyms[i], labels[i]));
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The WinForms Graphics is wrapped as CGraphics so that painting goes through the
            // IGraphics-based DoPaint.
            DoPaint(new CGraphics(e.Graphics));
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            DoPaintBackground(new CGraphics(e.Graphics));
        }

        public override void DoPaint(IGraphics g)
        {
            // With no entries nothing is drawn at all, not even a set title.
            if (elements.Count == 0)
            {
                return;
            }

            // These starting values are the title's size when the title is visible and 0 when it
            // is hidden, so a visible title counts towards the first size estimate.
            int width = titleLabel.Visible ? titleLabel.Width : 0;
            int height = titleLabel.Visible ? titleLabel.Height : 0;

            // For a column, the width is the widest of the title and the entries, and the height
            // adds up. For a row it is the reverse: a 40 px title with entries 30 and 50 px wide
            // gives a width of 120.
            if (Positioning == LegendPositioning.Right)
            {
                width = Math.Max(width, elements.Max(i => i.Width));
                height += elements.Sum(i => i.Height);
            }
            else
            {
                width += elements.Sum(i => i.Width);
                height = Math.Max(height, elements.Max(i => i.Height));
            }

            var titlePoint = Point.Empty;
            var points = new List<Point>();

            // An empty MaximumSize means there is no width limit, so everything is placed in one
            // unbroken row or column.
            if (MaximumSize == Size.Empty)
            {
                int x = 0, y = 0;

                MinimumSize = new Size(width, height);

                if (titleLabel.Visible)
                {
                    titlePoint = new Point(x, y);
                    SetLocation(ref x, ref y, titleLabel);
                }

                foreach (var element in elements)
                {
                    points.Add(new Point(x, y));
                    SetLocation(ref x, ref y, element);
                }
            }
            else
            {
                int x = 0, y = 0;

                width = 0;
                height = 0;

                if (titleLabel.Visible)
                {
                    titlePoint = new Point(x, y);
                    SetLocation(ref x, ref y, titleLabel);

                    width += titleLabel.Width;
                    height += titleLabel.Height;
                }

                foreach (var element in elements)
                {
                    // When there is no visible title, the first entry supplies the height of the
                    // first row.
                    if (height == 0)
                    {
                        height += element.Height;
                    }

                    // Wrapping example with a visible title 40 wide and 15 high, entries 50 wide
                    // and 15 high, and MaximumSize.Width 100. The first entry fits, since 40 + 50
                    // < 100, and goes at (40, 0). The second would reach 140, so it starts a new
                    // row at (0, 15) and the height becomes 30.
                    if (width + element.Width >= MaximumSize.Width)
                    {
                        x = titleLabel.Visible ? 0 : titleLabel.Width;
                        y = height;

                        width = titleLabel.Visible ? 0 : titleLabel.Width;

                        height += element.Height;
                    }

                    points.Add(new Point(x, y));
                    SetLocation(ref x, ref y, element);

                    width += element.Width;
                }

                if (MaximumSize.Width < width)
                {
                    // The factor 1.2 adds a fifth of the laid-out height as extra room.
                    MinimumSize = new Size(width, (int)(height * 1.2));
                }
            }

            var brush = new SolidBrush(Color.Black);

            if (titleLabel.Visible)
            {
                g.DrawString(titleLabel.Text, titleLabel.Font, brush,
                    titlePoint.X, titlePoint.Y);
            }

            for (var i = 0; i < elements.Count; ++i)
            {
                int x = points[i].X;
                int y = points[i].Y;

                // Styles and colours are copied on every paint, so changes made to the legend
                // after SetData still reach the entries.
                elements[i].ScatterPlotStyle = ScatterPlotStyle;
                elements[i].BarStyle = BarStyle;
                elements[i].ForeColor = ForeColor;
                elements[i].BackColor = BackColor;

                if (elements[i].Location.X != x || elements[i].Location.Y != y)
                {
                    // Entries draw relative to their own Location, so this is what places each one
                    // at its computed point on the legend's surface.
                    elements[i].Location = new Point(x, y);
                }

                elements[i].DoPaint(g);
            }
        }

        private void SetLocation(ref int x, ref int y, Control control)
        {
            // In a column, x returns to 0 and y moves down by the control's height; in a row, only
            // x moves right by the control's width.
            if (Positioning == LegendPositioning.Right)
            {
                x = 0;
                y = y + control.Size.Height;
            }
            else
            {
                x = x + control.Size.Width;
                y = y;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // Legend
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.Transparent;
            Margin = new Padding(0);
            Name = "Legend";
            Size = new Size(150, 20);
            ResumeLayout(false);
        }

        #endregion
    }
}
