/*
 * Draws recalibration data in one of two modes chosen by DrawOption. One mode is a scatter of
 * Distribution rows (x from element 0, y from element 1) around an identity line. The other draws
 * vertical bars from Deviation rows (x from element 0, height from element 1). Model values map
 * linearly from the XMin–XMax and YMin–YMax ranges into pixels, and a NaN or infinite result comes
 * back as int.MaxValue so the item is skipped. AdjustYAxis derives the Y range from the mode on
 * every paint, and Log adds rounded value labels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using BasicLib.Graphic;
using Utils;

namespace ViewerImpl.SpectrumView
{
    public partial class RecalibrationPanel : BaseDrawControl
    {

        private double[][] distribution;
        private Color[] colors;
        /// <summary>
        /// This flag alternates the labels of successive points between below and above. It
        /// persists between paints, so the first label of a paint may start on either side.
        /// </summary>
        private bool bottom = false;
        private double[][] deviation;

        public RecalibrationPanel()
        {
            InitializeComponent();
        }

        public double[][] Distribution
        {
            get
            {
                return distribution;
            }
            set
            {
                distribution = value;
            }
        }

        public Color[] Colors
        {
            get
            {
                return colors;
            }
            set
            {
                colors = value;
            }
        }

        /// <summary>
        /// All four limits start as NaN, so every point and bar mapping yields int.MaxValue until a
        /// range is set.
        /// </summary>
        double xMax = double.NaN;
        public double XMin
        {
            get { return xMin; }
            set { xMin = value; }
        }
        double xMin = double.NaN;
        public double XMax
        {
            get { return xMax; }
            set { xMax = value; }
        }
        double yMax = double.NaN;
        public double YMin
        {
            get { return yMin; }
            set { yMin = value; }
        }
        double yMin = double.NaN;
        public double YMax
        {
            get { return yMax; }
            set { yMax = value; }
        }

        bool drawOption = true;
        public bool DrawOption
        {
            get
            {
                return drawOption;
            }
            set
            {
                drawOption = value;
            }
        }

        bool log = true;
        public bool Log
        {
            get
            {
                return log;
            }
            set
            {
                log = value;
            }
        }

        public double[][] Deviation
        {
            get
            {
                return deviation;
            }
            set
            {
                deviation = value;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            DoPaint(new CGraphics(e.Graphics));
        }

        public override void DoPaint(IGraphics g)
        {
            if (!this.Visible) return;

            // Y is recomputed on each paint, so Y limits set from outside (YRange or a vertical
            // zoom) last only until the next repaint.
            AdjustYAxis();
            
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Pen p = new Pen(new SolidBrush(Color.Red));

            int x, y;
            double diff;
            if (DrawOption)
            {
                // Identity line from model (0,0) to (xMax,xMax); because Y shares the X range in
                // this mode, it marks where measured equals theoretical.
                g.DrawLine(new Pen(new SolidBrush(Color.Blue)), ModelToViewX(0), ModelToViewY(0), ModelToViewX(xMax), ModelToViewY(xMax));

                if (distribution != null)
                {
                    for (int i = 0; i < distribution.Length; i++)
                    {
                        // Colors needs an entry for every row, and each row needs at least two
                        // values. Diff is element 0 minus element 1; for example, 500.0012 and
                        // 500.0000 give 0.0012.
                        p.Color = colors[i];
                        x = ModelToViewX(distribution[i][0]);
                        y = ModelToViewY(distribution[i][1]);
                        diff = distribution[i][0] - distribution[i][1];
                        if (x != int.MaxValue && y != int.MaxValue)
                        {
                            DrawPoint(g, x, y, diff, p);
                        }
                    }
                }
            }
            else
            {
                if (deviation != null)
                {
                    for (int i = 0; i < deviation.Length; i++)
                    {
                        p.Color = colors[i];
                        x = ModelToViewX(deviation[i][0]);
                        y = ModelToViewY(deviation[i][1]);
                        diff = deviation[i][1];
                        if (x != int.MaxValue && y != int.MaxValue)
                        {
                            DrawBar(g, x, y, diff, p);
                        }
                    }
                }
            }
        }

        public void InvalidateData()
        {
            yMin = double.NaN;
            yMax = double.NaN;
        }


        /// <summary>
        /// In bar mode yMin is 0 and yMax is the largest element 1 plus 10%, so deviations 2 and 5
        /// give a range of 0 to 5.5. With no deviations yMax stays NaN, and if the largest is 0 the
        /// span is zero; either way the Y mapping fails and no bar is drawn.
        /// </summary>
        public void AdjustYAxis()
        {
            InvalidateData();
            
            if (DrawOption)
            {
                yMin = xMin;
                yMax = xMax;

            }
            else
            {
                if (deviation != null)
                {
                    foreach (var val in this.deviation)
                    {
                        if (double.IsNaN(yMax) || val[1] > yMax) yMax = val[1];
                    }
                }
                yMin = 0;
                yMax = yMax + (yMax * 0.1);
            }
        }

        /// <summary>
        /// Draws a 5-pixel-wide outline from y down to the panel's bottom edge, with an optional
        /// label 20 pixels above its top.
        /// </summary>
        private void DrawBar(IGraphics g, int x, int y, double diff, Pen pen)
        {
            g.DrawRectangle(pen, x, y, 5, Height - y);
            if (log)
            {
                string s = Math.Round(diff, 5).ToString(CultureInfo.InvariantCulture);
                Font font = new Font("Courier New", 8);
                g.DrawString(s, font, pen.Brush, x, y - 20);
            }
        }

        /// <summary>
        /// A zero diff, lying exactly on the identity line, draws a hollow 10-pixel circle with no
        /// label. Any other diff draws a filled circle and, when Log is set, the diff rounded to
        /// five places with an invariant '.' separator.
        /// </summary>
        private void DrawPoint(IGraphics g, int x, int y, double diff, Pen pen)
        {
            if (diff == 0)
            {
                g.DrawEllipse(pen, x - 5, y - 5, 10, 10);
            }
            else
            {
                g.FillEllipse(pen.Brush, x - 5, y - 5, 10, 10);
                if (log)
                {
                    string s = Math.Round(diff, 5).ToString(CultureInfo.InvariantCulture);
                    Font font = new Font("Courier New", 8);
                    if (bottom)
                    {
                        g.DrawString(s, font, pen.Brush, x, y + 20);
                        bottom = false;
                    }
                    else
                    {
                        // A label above a point ends at the point's x and is clamped within the
                        // panel width. A label below a point starts at x and is not clamped.
                        SizeF size = g.MeasureString(s, font);
                        x = x - Convert.ToInt32(size.Width);
                        if (x < 0) x = 0;
                        if (x + Convert.ToInt32(size.Width) > Width) x = Width - Convert.ToInt32(size.Width);
                        g.DrawString(s, font, pen.Brush, x, y - 20);
                        bottom = true;
                    }
                }
            }
        }

        /// <summary>
        /// Maps xMin to pixel 0 and xMax to Width-1; for example, xMin 100, xMax 200 and Width 501
        /// put 150 at pixel 250. A NaN range or a zero span gives NaN or infinity, which is
        /// returned as int.MaxValue.
        /// </summary>
        public int ModelToViewX(double val)
        {
            double x = ((val - xMin) / (xMax - xMin)) * (Width - 1);
            if (double.IsNaN(x) || double.IsInfinity(x))
            {
                return int.MaxValue;
            }
            else
                return Convert.ToInt32(x);
        }
        /// <summary>
        /// The axis is inverted so yMin sits on the bottom row (Height-1) and yMax on row 0. For
        /// example, Height 401 with a range of 0 to 5.5 puts 5.5 at row 0 and 2.75 at row 200.
        /// </summary>
        public int ModelToViewY(double t)
        {
            double y = Height - 1 - ((t - yMin)/(yMax-yMin)) * (Height - 1);
            if (double.IsNaN(y) || double.IsInfinity(y))
            {
                return int.MaxValue;
            }
            else
                return Convert.ToInt32(y);
        }
    }
}
