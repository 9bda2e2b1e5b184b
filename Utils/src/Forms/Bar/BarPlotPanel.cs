using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BasicLib.Forms.Base;
using BasicLib.Graphic;
using Utils.Forms.Basic;
using Utils.Forms.Scatter;

namespace Utils.Forms.Bar {

    /// <summary>
    /// Paints grid lines and then the bars of Data. Every coordinate comes from outside: the grid
    /// positions from the two callbacks and each bar's pixel rectangle from the Bar's own events,
    /// which BarPlot wires.
    /// </summary>
    public class BarPlotPanel : BasicUserControl {

        /// <summary>
        /// With more than one group, each x slot is split into one narrower bar per group instead
        /// of the groups drawing over each other.
        /// </summary>
        public bool Besides;
        public BarStyle BarStyle;
        /// <summary>
        /// Returns the pixel x of each vertical grid line; null, or a null result, means no
        /// vertical lines.
        /// </summary>
        public GridNeededEvent gridEventX;
        public GridNeededEvent gridEventY;

        public BarPlotPanel() {
            InitializeComponent();
            ResizeRedraw = true;
        }

        public BarPlotData Data { get; set; }

        #region Paint and other stuff

        protected override void OnPaint(PaintEventArgs e) {
            DoPaint(new CGraphics(e.Graphics));
        }

        /// <summary>
        /// The grid is drawn first so that the bars cover it, and it is drawn even when there is no
        /// data.
        /// </summary>
        public override void DoPaint(IGraphics g) {
            DrawGrid(g);
            if (Data == null) {
                return;
            }
            // The pen starts with no color, so no outline is drawn unless the style sets one. The
            // brush starts white, so with Outline style the bars are filled white. Colors carry
            // over from bar to bar because they are set only when the style uses them.
            Pen pen = new Pen(Color.Empty);
            var brush = new SolidBrush(Color.White);
            IList<string> groups;
            IList<BarProperties> properties;
            Data.GetProperties(out groups, out properties);
            // A bar's group is found by its index in the GetProperties result, which also selects
            // its color and its side-by-side slot.
            foreach (var bar in Data.Bars) {
                var index = groups.IndexOf(bar.Group);
                if (BarStyle == BarStyle.Outline || BarStyle == BarStyle.FilledAndOutline ){
                    pen.Color = properties[index].BorderColor;
                }

                if (BarStyle == BarStyle.Filled || BarStyle == BarStyle.FilledAndOutline) {
                    brush.Color = properties[index].FillColor;
                }
                var loc = bar.Location;
                var size = bar.Size;
                var x = loc.X;
                var w = size.Width;
                // 90% of the slot is shared among the groups, leaving a 5% margin on each side.
                // With a slot 100 pixels wide and 3 groups, each bar is 30 pixels; group 0 starts
                // at loc.X+5 and group 2 at loc.X+65, ending at loc.X+95.
                if (Besides && groups.Count>1) {
                    w = (size.Width*0.9f)/(Data.NumberOfGroups);
                    x = size.Width*0.05f + loc.X + index*w;
                }
                // An empty color skips that drawing step.
                if (!brush.Color.IsEmpty) {
                    g.FillRectangle(brush, x, loc.Y, w, size.Height);
                }
                if (!pen.Color.IsEmpty) {
                    g.DrawRectangle(pen, x, loc.Y, w, size.Height);
                }
               
            }
        }

        /// <summary>
        /// Vertical lines span the full panel height and horizontal lines the full width, all in
        /// light gray.
        /// </summary>
        private void DrawGrid(IGraphics g) {
            var pen = new Pen(Color.LightGray);
            IList<double> tics;
            if (gridEventX != null) {
                tics = gridEventX();
                if (tics != null) {
                    foreach (var tic in tics) {
                        var x = (float) tic;
                        g.DrawLine(pen, x, 0, x, Height);
                    }
                }
            }
            if (gridEventY != null) {
                tics = gridEventY();
                if (tics != null) {
                    foreach (var tic in tics) {
                        var y = (float) tic;
                        g.DrawLine(pen, 0, y, Width, y);
                    }
                }
            }
        }
        #endregion




        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private IContainer components = null;

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }

        #endregion

    }
}
