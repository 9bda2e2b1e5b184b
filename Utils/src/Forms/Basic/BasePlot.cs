using System.Drawing;
using System.Windows.Forms;
using BasicLib.Forms.Axis;
using BasicLib.Forms.Base;
using BasicLib.Graphic;

namespace Utils.Forms.Basic
{
    /// <summary>
    /// A plot frame: a draw panel between four numeric axes, and above them a collapsible area for
    /// headers. Subclasses put their drawing control into the draw panel.
    /// </summary>
    public class BasePlot : BasicUserControl
    {
        protected NumericAxis topAxis;
        protected NumericAxis bottomAxis;
        protected NumericAxis leftAxis;
        protected NumericAxis rightAxis;
        protected Panel drawPanel;
        protected SplitContainer topbottomContainer;
        protected TableLayoutPanel tableLayoutPanel1;

        public BasePlot()
        {
            topbottomContainer = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Panel1Collapsed = true, Margin = new Padding(0)
            };
            tableLayoutPanel1 = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, Margin = new Padding(0)
            };
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            drawPanel = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
            tableLayoutPanel1.Controls.Add(drawPanel, 1, 1);
            TopAxis = new NumericAxis();
            BottomAxis = new NumericAxis();
            LeftAxis = new NumericAxis();
            RightAxis = new NumericAxis();
            topbottomContainer.Panel2.Controls.Add(tableLayoutPanel1);
            Controls.Add(topbottomContainer);
        }

        public Panel DrawPanel
        {
            get { return drawPanel; }
        }

        /// <summary>
        /// The part below the headers that holds the axes and the draw panel.
        /// </summary>
        public Control BottomPanel
        {
            get { return topbottomContainer.Panel2; }
        }

        public NumericAxis TopAxis
        {
            get { return topAxis; }
            set { topAxis = SetAxis(topAxis, value, 1, 0); }
        }

        public NumericAxis BottomAxis
        {
            get { return bottomAxis; }
            set { bottomAxis = SetAxis(bottomAxis, value, 1, 2); }
        }

        public NumericAxis LeftAxis
        {
            get { return leftAxis; }
            set { leftAxis = SetAxis(leftAxis, value, 0, 1); }
        }

        public NumericAxis RightAxis
        {
            get { return rightAxis; }
            set { rightAxis = SetAxis(rightAxis, value, 2, 1); }
        }

        /// <summary>
        /// The colour of the axes' lines and numbers.
        /// </summary>
        public virtual Color LineColor
        {
            get { return bottomAxis != null ? bottomAxis.ForeColor : ForeColor; }
            set
            {
                foreach (NumericAxis a in new[] { topAxis, bottomAxis, leftAxis, rightAxis })
                {
                    if (a != null) a.ForeColor = value;
                }
            }
        }

        /// <summary>
        /// Replaces the axis in a cell of the layout; null leaves the cell empty.
        /// </summary>
        private NumericAxis SetAxis(NumericAxis old, NumericAxis axis, int column, int row)
        {
            if (old != null)
            {
                tableLayoutPanel1.Controls.Remove(old);
                old.Dispose();
            }
            if (axis != null)
            {
                axis.Dock = DockStyle.Fill;
                axis.Margin = new Padding(0);
                tableLayoutPanel1.Controls.Add(axis, column, row);
            }
            return axis;
        }

        /// <summary>
        /// Mono's Invalidate(true) reaches only a control's direct children, and the axes and the
        /// drawing control lie deeper in the plot, so they are invalidated with it.
        /// </summary>
        protected override void OnInvalidated(InvalidateEventArgs e)
        {
            base.OnInvalidated(e);
            InvalidateAll(topbottomContainer);
        }

        private static void InvalidateAll(Control control)
        {
            foreach (Control child in control.Controls)
            {
                child.Invalidate();
                InvalidateAll(child);
            }
        }

        /// <summary>
        /// On screen the axes and panels paint themselves; only an export paints them through
        /// DoPaint.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
        }

        public override void DoPaint(IGraphics g)
        {
            ExportGraphics.DoPaint(g, this);
        }
    }
}
