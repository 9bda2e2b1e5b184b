/*
 * Draws a 2D plot whose visible model rectangle (the zoom bounds) is mapped to pixels, and turns
 * mouse gestures into zoom, pan, selection and window events. OnPaint is the main path: a size
 * change invalidates data, pending recalculation is handed to a background thread, and otherwise a
 * cached back buffer is built once through PaintOnBackBuffer and then drawn with PaintOnGraphics,
 * followed by the window rectangle and the drag indicator. The mouse handlers share four indicator
 * fields in which -1 means no gesture is in progress. Mouse down fixes the first corner, drags
 * move the second corner, and mouse up, click or double click act according to MouseMode and reset
 * the fields. Subclasses supply the data work by overriding the empty virtual hooks.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using ViewerImpl.Forms;
using System.Drawing.Drawing2D;
using BasicLib.Forms.Base;
using BasicLib.Forms.Scatter;
using BasicLib.Graphic;

namespace ViewerImpl.Forms
{
    /// <summary>
    /// The base class implements no data handling itself: every hook below is empty or returns a
    /// fixed value until a subclass overrides it.
    /// </summary>
    public class ZoomablePlaneView : BasicView
    {

        /// <summary>
        /// Raised by FireZoom and FireMove with pixel bounds rather than model values, plus a flag
        /// that FireZoom passes through and FireMove always sets to true.
        /// </summary>
        public event ViewZoom2DChangeHandler OnZoomChange;

        public event InvalidateDependantsHandler OnInvalidateDependants;

        /// <summary>
        /// The visible model range. Every pixel conversion divides by max minus min, so the mapping
        /// assumes the two differ.
        /// </summary>
        private double zoomXMin, zoomXMax, zoomYMin, zoomYMax;
        private ZoomablePlaneMouseMode mouseMode;
        private Color indicatorColor;
        /// <summary>
        /// The outer model range. The zoom setters only ever widen it, and MoveIntoRanges keeps
        /// panning inside it.
        /// </summary>
        private double totalXMin, totalXMax, totalYMin, totalYMax;
        private Color horizontalGridColor, verticalGridColor;
        private int horizontalGridWidth, verticalGridWidth;
        private Color horizontalZeroColor, verticalZeroColor;
        private int horizontalZeroWidth, verticalZeroWidth;
        private bool horizontalZeroVisible, verticalZeroVisible;
        /// <summary>
        /// Row 0 is drawn for any grid type other than NONE, and row 1 is drawn as well only for
        /// HEAVY.
        /// </summary>
        private double[][] xTics, yTics;
        private GridType horizontalGrid, verticalGrid;
        public ToolStripStatusLabel statusLabel;
        protected internal Thread recalcValuesThread;
        /// <summary>
        /// Null means the buffer must be rebuilt and repainted on the next OnPaint. InvalidateImage
        /// sets it to null.
        /// </summary>
        protected UnsafeBitmap backBuffer;
        /// <summary>
        /// -1 on all four marks "no gesture". Point 1 is where the press happened and point 2
        /// follows the drag.
        /// </summary>
        private int indicatorX1 = -1, indicatorX2 = -1, indicatorY1 = -1, indicatorY2 = -1;
        /// <summary>
        /// Starting at -1 makes the first paint count as a size change, so InvalidateData(true)
        /// runs once before anything is drawn.
        /// </summary>
        private int prevWidth = -1;
        private int prevHeight = -1;
        private bool paintBackground = true;
        /// <summary>
        /// True only while OnPaint is filling a new buffer, so that InvalidateImage does not drop
        /// the buffer mid-paint.
        /// </summary>
        private bool lockBackBuffer = false;

        /// <summary>
        /// NaN marks "no window". DefineWindow sets all four bounds, and a plain click in
        /// DefineWindow mode resets them to NaN.
        /// </summary>
        private double windowXMin = double.NaN;
        private double windowXMax = double.NaN;
        private double windowYMin = double.NaN;
        private double windowYMax = double.NaN;




        public ZoomablePlaneMouseMode MouseMode
        {
            get { return mouseMode; }
            set { mouseMode = value; }
        }
        public System.Drawing.Color IndicatorColor
        {
            get { return indicatorColor; }
            set { indicatorColor = value; }
        }





        public double TotalXMin
        {
            get { return totalXMin; }
            set { totalXMin = value; }
        }
        public double TotalXMax
        {
            get { return totalXMax; }
            set { totalXMax = value; }
        }
        public double TotalYMin
        {
            get { return totalYMin; }
            set { totalYMin = value; }
        }
        public double TotalYMax
        {
            get { return totalYMax; }
            set { totalYMax = value; }
        }


        public Color HorizontalGridColor
        {
            get { return horizontalGridColor; }
            set { horizontalGridColor = value; }
        }
        public Color VerticalGridColor
        {
            get { return verticalGridColor; }
            set { verticalGridColor = value; }
        }
        public int HorizontalGridWidth
        {
            get { return horizontalGridWidth; }
            set { horizontalGridWidth = value; }
        }
        public int VerticalGridWidth
        {
            get { return verticalGridWidth; }
            set { verticalGridWidth = value; }
        }
        public Color HorizontalZeroColor
        {
            get { return horizontalZeroColor; }
            set { horizontalZeroColor = value; }
        }
        public Color VerticalZeroColor
        {
            get { return verticalZeroColor; }
            set { verticalZeroColor = value; }
        }
        public int HorizontalZeroWidth
        {
            get { return horizontalZeroWidth; }
            set { horizontalZeroWidth = value; }
        }
        public int VerticalZeroWidth
        {
            get { return verticalZeroWidth; }
            set { verticalZeroWidth = value; }
        }
        public bool HorizontalZeroVisible
        {
            get { return horizontalZeroVisible; }
            set { horizontalZeroVisible = value; }
        }
        public bool VerticalZeroVisible
        {
            get { return verticalZeroVisible; }
            set { verticalZeroVisible = value; }
        }
        public double[][] XTics
        {
            get { return xTics; }
            set { xTics = value; }
        }
        public double[][] YTics
        {
            get { return yTics; }
            set { yTics = value; }
        }
        public GridType HorizontalGrid
        {
            get { return horizontalGrid; }
            set { horizontalGrid = value; }
        }
        public GridType VerticalGrid
        {
            get { return verticalGrid; }
            set { verticalGrid = value; }
        }

        /// <summary>
        /// The base returns null, meaning no export name is suggested.
        /// </summary>
        public virtual string SuggestedExportName
        {
            get { return null; }
        }





        public ZoomablePlaneView()
        {
            this.VerticalGrid = GridType.NONE;
            this.HorizontalGrid = GridType.NONE;
            this.VerticalGridWidth = 1;
            this.HorizontalGridWidth = 1;
            this.VerticalGridColor = Color.LightGray;
            this.HorizontalGridColor = Color.LightGray;
            this.MouseMode = ZoomablePlaneMouseMode.None;
            this.VerticalZeroWidth = 1;
            this.HorizontalZeroWidth = 1;
            this.VerticalZeroColor = Color.Black;
            this.HorizontalZeroColor = Color.Black;
            this.MouseMode = ZoomablePlaneMouseMode.None;
        }

        /// <summary>
        /// When this returns false, OnPaint draws nothing at all, not even the loading text.
        /// </summary>
        protected virtual bool IsInitialized()
        {
            return true;
        }



        /// <summary>
        /// Called with true by each zoom setter and by OnPaint when the size changes. The base
        /// ignores it.
        /// </summary>
        public virtual void InvalidateData(bool deleteBuffer)
        {

        }

        /// <summary>
        /// Runs on the worker thread started by RecalcValues, not on the UI thread.
        /// </summary>
        protected virtual void RecalcValuesImpl(int width, int height)
        {
        }

        /// <summary>
        /// Returning true makes OnPaint start a recalculation and skip all drawing for that paint.
        /// </summary>
        public virtual bool ValuesNeedRecalc()
        {
            return false;
        }

        /// <summary>
        /// Called only while backBuffer is freshly created and locked, so PaintGrid may be used
        /// from here.
        /// </summary>
        protected virtual void PaintOnBackBuffer(int width, int height)
        {

        }

        /// <summary>
        /// Called on every paint that gets past recalculation, after the back buffer exists.
        /// </summary>
        protected virtual void PaintOnGraphics(IGraphics g, int width, int height)
        {

        }

        /// <summary>
        /// Receives a pixel rectangle from a Select drag. y1 is the larger pixel row, i.e. the
        /// lower edge on screen.
        /// </summary>
        public virtual void Select(int x1, int x2, int y1, int y2, bool add, int width, int height)
        {

        }

        public virtual void SelectAt(int x, int y, bool add, int width, int height)
        {

        }

        /// <summary>
        /// Setting a value different from the next painted width makes that paint call
        /// InvalidateData(true).
        /// </summary>
        public int PrevWidth
        {
            set { this.prevWidth = value; }
        }

        public int PrevHeight
        {
            set { this.prevHeight = value; }
        }


        /// <summary>
        /// Only the X minimum is checked. The code paths here set or clear all four window bounds
        /// together.
        /// </summary>
        public bool HasWindow
        {
            get { return !double.IsNaN(this.windowXMin); }
        }

        public double WindowXMin
        {
            get { return this.windowXMin; }
            set { this.windowXMin = value; }
        }
        public double WindowXMax
        {
            get { return this.windowXMax; }
            set { this.windowXMax = value; }
        }
        public double WindowYMin
        {
            get { return this.windowYMin; }
            set { this.windowYMin = value; }
        }
        public double WindowYMax
        {
            get { return this.windowYMax; }
            set { this.windowYMax = value; }
        }

        public bool PaintBackground
        {
            get { return this.paintBackground; }
            set { this.paintBackground = value; }
        }


        /// <summary>
        /// Writes straight into backBuffer, so it needs a created, locked buffer, as inside
        /// PaintOnBackBuffer. Each tic value is converted with ModelToViewX or ModelToViewY, and
        /// the resulting full-width or full-height line is drawn.
        /// </summary>
        protected void PaintGrid(int width, int height)
        {
            Color c;
            double[][] tics;

            if (this.XTics != null && this.VerticalGrid != GridType.NONE)
            {
                c = this.VerticalGridColor;
                tics = this.XTics;
                // Each X tic becomes a vertical line at its pixel column, spanning rows 0 to
                // height-1.
                foreach (int x in tics[0].Select(delegate(double m) { return this.ModelToViewX(m, width); }))
                {
                    this.backBuffer.DrawLine(c, x, 0, x, height - 1, true, this.VerticalGridWidth);
                }
                if (this.VerticalGrid == GridType.HEAVY)
                {
                    foreach (int x in tics[1].Select(delegate(double m) { return this.ModelToViewX(m, width); }))
                    {
                        this.backBuffer.DrawLine(c, x, 0, x, height - 1, true, this.VerticalGridWidth);
                    }
                }
            }
            if (this.YTics != null && this.HorizontalGrid != GridType.NONE)
            {
                c = this.HorizontalGridColor;
                tics = this.YTics;
                foreach (int y in tics[0].Select(delegate(double t) { return this.ModelToViewY(t, height); }))
                {
                    this.backBuffer.DrawLine(c, 0, y, width - 1, y, true, this.HorizontalGridWidth);
                }
                if (this.HorizontalGrid == GridType.HEAVY)
                {
                    foreach (int y in tics[1].Select(delegate(double t) { return this.ModelToViewY(t, height); }))
                    {
                        this.backBuffer.DrawLine(c, 0, y, width - 1, y, true, this.HorizontalGridWidth);
                    }
                }
            }
            // Zero lines are drawn wherever model 0 maps. When 0 lies outside the zoom range, that
            // position is outside the visible pixels.
            if (this.HorizontalZeroVisible)
            {
                c = this.HorizontalZeroColor;
                int y = this.ModelToViewY(0, height);
                this.backBuffer.DrawLine(c, 0, y, width - 1, y, false, this.HorizontalZeroWidth);

            }
            if (this.VerticalZeroVisible)
            {
                c = this.VerticalZeroColor;
                int x = this.ModelToViewX(0, width);
                this.backBuffer.DrawLine(c, x, 0, x, height - 1, false, this.VerticalZeroWidth);
            }
        }

        public void SetStatusLabel(ToolStripStatusLabel statusLabel1)
        {
            this.statusLabel = statusLabel1;
        }



        /// <summary>
        /// Each zoom setter also widens the matching total bound and invalidates data. For example,
        /// with a total range of 0..10, setting ZoomXMin to -5 makes TotalXMin -5. The total never
        /// shrinks through these setters.
        /// </summary>
        public double ZoomXMin
        {
            get { return this.zoomXMin; }
            set
            {
                this.zoomXMin = value;
                this.TotalXMin = Math.Min(this.zoomXMin, this.TotalXMin);
                this.InvalidateData(true);
            }
        }
        public double ZoomXMax
        {
            get { return this.zoomXMax; }
            set
            {
                this.zoomXMax = value;
                this.TotalXMax = Math.Max(this.zoomXMax, this.TotalXMax);
                this.InvalidateData(true);
            }
        }
        public double ZoomYMin
        {
            get { return this.zoomYMin; }
            set
            {
                this.zoomYMin = value;
                this.TotalYMin = Math.Min(this.zoomYMin, this.TotalYMin);
                this.InvalidateData(true);
            }
        }
        public double ZoomYMax
        {
            get { return this.zoomYMax; }
            set
            {
                this.zoomYMax = value;
                this.TotalYMax = Math.Max(this.zoomYMax, this.TotalYMax);
                this.InvalidateData(true);
            }
        }

        /// <summary>
        /// For example, with zoom 0..10 and width 200, m = 2.5 gives round(0.25 * 200) = 50. Values
        /// outside the zoom range give pixels outside 0..width.
        /// </summary>
        protected int ModelToViewX(double m, int width)
        {
            return (int)Math.Round((m - this.ZoomXMin) / (this.ZoomXMax - this.ZoomXMin) * width);
        }
        /// <summary>
        /// Pixel rows grow downward, so the scaled value is flipped. With zoom 0..10 and height
        /// 100, t = 5 gives 50, which becomes 100 - 50 - 1 = 49, and t = 0 becomes row 99.
        /// </summary>
        protected int ModelToViewY(double t, int height)
        {
            int y = (int)Math.Round((t - this.ZoomYMin) / (this.ZoomYMax - this.ZoomYMin) * height);
            return height - y - 1;
        }

        /// <summary>
        /// The inverse of ModelToViewX without rounding. With zoom 0..10 and width 200, x = 50
        /// gives 2.5.
        /// </summary>
        public double ViewToModelX(int x, int width)
        {
            return this.ZoomXMin + x * (this.ZoomXMax - this.ZoomXMin) / width;
        }
        /// <summary>
        /// Undoes the flip before scaling. With zoom 0..10 and height 100, y = 49 becomes 50 and
        /// yields 5. The result is narrowed to float.
        /// </summary>
        public float ViewToModelY(int y, int height)
        {
            y = height - 1 - y;
            return (float)(this.ZoomYMin + y * (this.ZoomYMax - this.ZoomYMin) / height);
        }


        /// <summary>
        /// Tests only the X fields. The mouse handlers set and reset all four together.
        /// </summary>
        protected bool IsDragging()
        {
            return this.indicatorX1 != -1 || this.indicatorX2 != -1;
        }

        /// <summary>
        /// False for a press without motion, and also when no gesture is active, because all four
        /// fields are then -1.
        /// </summary>
        internal bool HasMoved()
        {
            return this.indicatorX1 != this.indicatorX2 || this.indicatorY1 != this.indicatorY2;
        }

        /// <summary>
        /// Dependants are notified first. Then any earlier worker is aborted, so that only the
        /// computation for the latest size keeps running.
        /// </summary>
        private void RecalcValues(int width, int height)
        {
            this.FireInvalidateDependants();
            if (this.recalcValuesThread != null)
            {
                this.recalcValuesThread.Abort();
            }
            this.recalcValuesThread = new System.Threading.Thread(delegate()
            {
                RecalcValuesImpl(width, height);
            });
            this.recalcValuesThread.Start();
        }

        private void FireInvalidateDependants()
        {

            if (this.OnInvalidateDependants != null)
            {
                this.OnInvalidateDependants(this, new EventArgs());
            }
        }




        /// <summary>
        /// Drawing order matters. The loading text goes first. A size change invalidates data.
        /// Either a recalculation starts and nothing else is drawn, or the cached buffer and
        /// overlays are drawn, with the drag indicator last so it sits on top.
        /// </summary>
        protected override void OnPaint(IGraphics g, int width, int height)
        {
            if (!this.Visible)
            {
                return;
            }
            // Drawn before any content, so the loading text stays visible only where later drawing
            // does not cover it, for example while a recalculation skips drawing.
            Brush b = new SolidBrush(this.ForeColor);
            if (this.paintBackground && this.IsInitialized() && !IsDragging())
            {
                g.DrawString("Loading...", this.Font, b, width / 2 - 20, height / 2 - 10);
            }

            if (!this.IsInitialized())
            {
                return;
            }

            // The comparison must happen before the stored size is updated, otherwise a resize
            // would never be detected.
            if (width != this.prevWidth || height != this.prevHeight)
            {
                this.InvalidateData(true);
            }
            this.prevHeight = height;
            this.prevWidth = width;

            // While dragging, no new worker is started, so a gesture does not keep restarting the
            // recalculation. That paint still draws nothing.
            if (this.ValuesNeedRecalc())
            {
                if (!IsDragging())
                {
                    this.RecalcValues(width, height);
                }
            }
            else
            {
                // The buffer is built lazily at the current size, and the lock flag brackets
                // painting so InvalidateImage cannot null it until unlocking is done.
                if (this.backBuffer == null)
                {
                    this.lockBackBuffer = true;
                    this.backBuffer = new UnsafeBitmap(width, height);
                    this.backBuffer.LockBitmap();
                    this.PaintOnBackBuffer(width, height);
                    this.backBuffer.UnlockBitmap();
                    this.lockBackBuffer = false;
                }
                this.PaintOnGraphics(g, width, height);
                // Window corners are converted to pixels. Min and Abs normalise the rectangle,
                // because the Y flip makes windowYMax map to the smaller row.
                if (!double.IsNaN(this.windowXMin))
                {
                    Pen p = new Pen(Color.Blue);
                    int x = this.ModelToViewX(this.windowXMin, width);
                    int x2 = this.ModelToViewX(this.windowXMax, width);
                    int y = this.ModelToViewY(this.windowYMin, height);
                    int y2 = this.ModelToViewY(this.windowYMax, height);
                    g.DrawRectangle(p, Math.Min(x, x2), Math.Min(y, y2), Math.Abs(x - x2), Math.Abs(y - y2));
                }
                // The overlay is drawn only during an active gesture. Anti-aliasing is switched on
                // just for it and reset afterwards.
                if (this.indicatorX1 != -1 && this.indicatorX2 != -1 && this.indicatorY1 != -1 && this.indicatorY2 != -1)
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    Pen indicatorBorder = new Pen(this.ForeColor);
                    switch (this.MouseMode)
                    {
                        case ZoomablePlaneMouseMode.Zoom:
                        case ZoomablePlaneMouseMode.Select:
                        case ZoomablePlaneMouseMode.DefineWindow:

                            Brush indicator = new SolidBrush(this.IndicatorColor);
                            g.FillRectangle(indicator, this.MinIndicatorX, this.MinIndicatorY, this.DeltaIndicatorX, this.DeltaIndicatorY);
                            g.DrawRectangle(indicatorBorder, this.MinIndicatorX, this.MinIndicatorY, this.DeltaIndicatorX, this.DeltaIndicatorY);
                            break;
                        // Pan mode shows the start and current points as small circles joined by a
                        // line, instead of a rectangle.
                        case ZoomablePlaneMouseMode.Move:
                            g.DrawEllipse(indicatorBorder, this.indicatorX1 - 2, this.indicatorY1 - 2, 4, 4);
                            g.DrawEllipse(indicatorBorder, this.indicatorX2 - 2, this.indicatorY2 - 2, 4, 4);

                            g.DrawLine(indicatorBorder, this.indicatorX1, this.indicatorY1, this.indicatorX2, this.indicatorY2);
                            break;
                        default:
                            break;
                    }
                    g.SmoothingMode = SmoothingMode.Default;

                }
            }
        }
        /// <summary>
        /// Ignored while OnPaint is filling the buffer, in which case the current buffer survives.
        /// </summary>
        public virtual void InvalidateImage()
        {
            if (!this.lockBackBuffer)
            {
                this.backBuffer = null;
            }
        }

        /// <summary>
        /// These helpers normalise the two corners regardless of drag direction. For example,
        /// dragging from x = 120 back to x = 40 gives Min 40, Max 120 and Delta 80.
        /// </summary>
        internal int MinIndicatorX
        {
            get { return Math.Min(this.indicatorX1, this.indicatorX2); }
        }
        internal int MaxIndicatorX
        {
            get { return Math.Max(this.indicatorX1, this.indicatorX2); }
        }
        private int DeltaIndicatorX
        {
            get { return Math.Abs(this.indicatorX1 - this.indicatorX2); }
        }
        internal int MinIndicatorY
        {
            get { return Math.Min(this.indicatorY1, this.indicatorY2); }
        }
        internal int MaxIndicatorY
        {
            get { return Math.Max(this.indicatorY1, this.indicatorY2); }
        }
        private int DeltaIndicatorY
        {
            get { return Math.Abs(this.indicatorY1 - this.indicatorY2); }
        }

        /// <summary>
        /// Clamps point 2 so that the pan FireMove would request stays inside the total range. For
        /// example, with zoom X 0..10, total 0..20, width 200 and x1 = 100, the bounds are min(x2,
        /// 100) and max(x2, -100). So x1 - x2 lies between 0 and 200 pixels, which is 0 to 10 model
        /// units. Y uses the total bounds in the opposite order because rows are flipped.
        /// </summary>
        internal void MoveIntoRanges(int width, int height)
        {
            this.indicatorX2 = Math.Min(this.indicatorX2, (int)Math.Round(this.indicatorX1 + (this.zoomXMin - this.TotalXMin) * width / (this.zoomXMax - this.zoomXMin)));
            this.indicatorX2 = Math.Max(this.indicatorX2, (int)Math.Round(this.indicatorX1 + (this.zoomXMax - this.TotalXMax) * width / (this.zoomXMax - this.zoomXMin)));

            this.indicatorY2 = Math.Min(this.indicatorY2, (int)Math.Round(this.indicatorY1 + (this.TotalYMax - this.zoomYMax) * height / (this.zoomYMax - this.zoomYMin)));
            this.indicatorY2 = Math.Max(this.indicatorY2, (int)Math.Round(this.indicatorY1 + (this.TotalYMin - this.zoomYMin) * height / (this.zoomYMax - this.zoomYMin)));
        }

        /// <summary>
        /// Takes model coordinates. The rectangle appears on the next paint.
        /// </summary>
        public void DefineWindow(double minX, double maxX, double minY, double maxY)
        {
            this.windowXMax = maxX;
            this.windowXMin = minX;
            this.windowYMax = maxY;
            this.windowYMin = minY;
        }

        /// <summary>
        /// Sends the visible pixel span shifted by the drag delta. For example, width 200 and a
        /// drag from x = 100 to x = 60 gives dxi = 40 and the range 40..240.
        /// </summary>
        internal void FireMove(int width, int height)
        {
            int dxi = this.indicatorX1 - this.indicatorX2;
            int dyi = this.indicatorY1 - this.indicatorY2;

            if (OnZoomChange != null)
            {
                OnZoomChange(this, dxi, width + dxi, dyi, height + dyi, true);
            }
        }

        /// <summary>
        /// The normalised indicator rectangle is sent as pixels. After a reset, every bound is -1.
        /// </summary>
        public void FireZoom(bool relativeToVisibleAxis)
        {
            if (OnZoomChange != null)
            {
                OnZoomChange(this, this.MinIndicatorX, this.MaxIndicatorX, this.MinIndicatorY, this.MaxIndicatorY, relativeToVisibleAxis);
            }
        }


        /// <summary>
        /// The press point becomes both corners, so HasMoved stays false until a drag happens.
        /// </summary>
        protected override void OnMouseIsDown(BasicMouseEventArgs e)
        {
            if (this.MouseMode == ZoomablePlaneMouseMode.None)
            {
                return;
            }
            this.indicatorX1 = e.X;
            this.indicatorX2 = this.indicatorX1;
            this.indicatorY1 = e.Y;
            this.indicatorY2 = this.indicatorY1;
        }
        /// <summary>
        /// Zoom fires even without motion, whereas Move, Select and DefineWindow act only if the
        /// pointer moved. The gesture is then ended for every mode other than None.
        /// </summary>
        protected override void OnMouseIsUp(BasicMouseEventArgs e)
        {

            if (this.MouseMode == ZoomablePlaneMouseMode.None)
            {
                return;
            }
            switch (this.MouseMode)
            {
                case ZoomablePlaneMouseMode.Zoom:
                    this.FireZoom(true);
                    break;
                case ZoomablePlaneMouseMode.Move:
                    if (this.HasMoved())
                    {
                        this.FireMove(e.Width, e.Height);
                    }
                    break;

                case ZoomablePlaneMouseMode.Select:
                    if (this.HasMoved())
                    {
                        bool add = e.ControlPressed;
                        // The larger pixel row is passed first as y1, to match the flipped Y axis.
                        Select(this.MinIndicatorX, this.MaxIndicatorX, this.MaxIndicatorY, this.MinIndicatorY, add, e.Width, e.Height);
                    }
                    break;
                case ZoomablePlaneMouseMode.DefineWindow:
                    if (this.HasMoved())
                    {
                        // The larger pixel row maps to the smaller model Y, so MaxIndicatorY
                        // supplies the window's minimum Y.
                        this.DefineWindow(this.ViewToModelX(this.MinIndicatorX, e.Width), this.ViewToModelX(this.MaxIndicatorX, e.Width), this.ViewToModelY(this.MaxIndicatorY, e.Height), this.ViewToModelY(this.MinIndicatorY, e.Height));
                    }
                    break;
            }
            this.indicatorX1 = -1;
            this.indicatorX2 = -1;
            this.indicatorY1 = -1;
            this.indicatorY2 = -1;
            this.Invalidate();



        }
        /// <summary>
        /// Handles a click without a drag. Any mode returns early if the indicators show motion.
        /// </summary>
        protected override void OnMouseClick(BasicMouseEventArgs e)
        {
            if (this.MouseMode == ZoomablePlaneMouseMode.None)
            {
                return;
            }
            switch (this.MouseMode)
            {
                case ZoomablePlaneMouseMode.Move:
                    if (this.HasMoved())
                    {
                        return;
                    }

                    // Recentres the view on the click. For example, with width 200 and a click at
                    // x = 150, x2 = 100 and dxi = 50, so FireMove sends 50..250, whose centre is
                    // 150. MoveIntoRanges first limits the pan to the total range.
                    this.indicatorX1 = e.X;
                    this.indicatorX2 = e.Width / 2;
                    this.indicatorY1 = e.Y;
                    this.indicatorY2 = e.Height / 2;
                    MoveIntoRanges(e.Width, e.Height);
                    FireMove(e.Width, e.Height);
                    this.indicatorX1 = -1;
                    this.indicatorX2 = -1;
                    this.indicatorY1 = -1;
                    this.indicatorY2 = -1;
                    this.Invalidate();

                    break;
                // Zoom and Select modes both treat a click as a point selection.
                case ZoomablePlaneMouseMode.Zoom:
                case ZoomablePlaneMouseMode.Select:
                    if (this.HasMoved())
                    {
                        return;
                    }
                    bool add = e.ControlPressed;
                    this.SelectAt(e.X, e.Y, add, e.Width, e.Height);

                    break;
                case ZoomablePlaneMouseMode.DefineWindow:
                    if (this.HasMoved())
                    {
                        return;
                    }
                    // A click in DefineWindow mode clears the window before selecting at the
                    // point.
                    this.windowXMax = double.NaN;
                    this.windowXMin = double.NaN;
                    this.windowYMax = double.NaN;
                    this.windowYMin = double.NaN;
                    add = e.ControlPressed;
                    this.SelectAt(e.X, e.Y, add, e.Width, e.Height);
                    this.Invalidate();
                    break;
                default:
                    break;
            }

        }
        /// <summary>
        /// Resets the indicators before firing, so handlers receive -1 for all bounds with the flag
        /// false. This happens in every mode, including None.
        /// </summary>
        protected override void OnMouseDoubleClick(BasicMouseEventArgs e)
        {
            indicatorX1 = -1;
            indicatorX2 = -1;
            indicatorY1 = -1;
            indicatorY2 = -1;
            FireZoom(false);
            this.Invalidate();


        }
        /// <summary>
        /// Point 2 is clamped to the visible pixels 0..width-1 and 0..height-1 before use.
        /// </summary>
        protected override void OnMouseDragged(BasicMouseEventArgs e)
        {
            if (this.MouseMode == ZoomablePlaneMouseMode.None)
            {
                return;
            }
            indicatorX2 = e.X;
            indicatorX2 = Math.Max(0, indicatorX2);
            indicatorX2 = Math.Min(e.Width - 1, indicatorX2);
            indicatorY2 = e.Y;
            indicatorY2 = Math.Max(0, indicatorY2);
            indicatorY2 = Math.Min(e.Height - 1, indicatorY2);

            // Only panning is further limited to the total range. The other modes keep the clamped
            // pointer position as it is.
            if (this.MouseMode == ZoomablePlaneMouseMode.Move)
            {
                this.MoveIntoRanges(e.Width, e.Height);
            }

            this.Invalidate();

        }

        /// <summary>
        /// Clears the status text when the pointer leaves the view.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            if (this.statusLabel != null)
            {
                this.statusLabel.Text = null;
            }
        }



        /// <summary>
        /// Stops a running worker before the control is released, so it does not keep running
        /// against a disposed view.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (this.recalcValuesThread != null)
            {
                this.recalcValuesThread.Abort();
                this.recalcValuesThread = null;
            }
            base.Dispose(disposing);
        }

 


    }
}
