/*
 * Draws a strip of colored markers, one per mass trace held in ViewerMainPanel, and lets the mouse
 * add, move, recolor and remove them. Each trace value is mapped linearly from the heat map's
 * ZoomXMin..ZoomXMax range onto the strip's length. Moving the mouse picks the hovered marker. A
 * press records the drag start, a drag rewrites that marker's value, and a release either opens a
 * color dialog or deletes a marker. MassTraces and MassTraceColors are parallel lists that are
 * added to and removed from together, and edits are announced through FireColorChanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BasicLib.Forms.Base;
using BasicLib.Forms.Colors;
using BasicLib.Graphic;
using System.Drawing.Drawing2D;


namespace ViewerImpl.Forms {
    public sealed class MassInfoStripPointersView : BasicView {
        public event ColorChangeHandler OnMarkersChanged;

        /// <summary>
        /// How far the hover arrowhead reaches from the strip edge; the hovered marker's gray lines
        /// are shortened by this much so the arrow takes their place.
        /// </summary>
        private const int triangleHeight = 8;

        /// <summary>
        /// Half-width of the arrowhead base. Integer division makes triangleBase2 / 2 equal 2, so
        /// the shaft points sit at lineX - 1 and lineX + 1, matching the gray lines.
        /// </summary>
        private const Int32 triangleBase2 = 5;

        /// <summary>
        /// When false the strip is vertical and positions are flipped, so larger values sit nearer
        /// the top.
        /// </summary>
        private bool horizontal;

        private HeatMapView heatMap;

        private ViewerMainPanel viewerMainPanel;

        private Arrows arrow;

        private int stripWidth;

        /// <summary>
        /// Index into MassTraces of the marker under the cursor, or -1 when none is hovered.
        /// </summary>
        internal int mouseOverIndex = -1;

        /// <summary>
        /// Set from mouseOverIndex on press; -1 means a drag moves no marker.
        /// </summary>
        internal int mouseDragIndex = -1;

        /// <summary>
        /// Coordinate along the strip at press time, compared during a drag to decide whether the
        /// mouse really moved.
        /// </summary>
        internal int mouseStartPos = -1;

        /// <summary>
        /// Alpha 0 makes this fill fully transparent.
        /// </summary>
        private static readonly Brush backgroundBrush = new SolidBrush(Color.FromArgb(0, 245, 245, 245));

        public bool Horizontal {
            get {
                return horizontal;
            }
            set {
                horizontal = value;
            }
        }

        public HeatMapView HeatMap {
            private get {
                return heatMap;
            }
            set {
                heatMap = value;
            }
        }

        public ViewerMainPanel ViewerMainPanel {
            internal get {
                return viewerMainPanel;
            }
            set {
                viewerMainPanel = value;
            }
        }

        public Arrows Arrow {
            get {
                return arrow;
            }
            set {
                arrow = value;
            }
        }

        public int StripWidth {
            get {
                return stripWidth;
            }
            set {
                stripWidth = value;
            }
        }

        /// <summary>
        /// Separates a click (color dialog or delete) from a drag in OnMouseIsUp.
        /// </summary>
        internal bool hasMoved;

        /// <summary>
        /// The panel is told first through MassTracesChanged, then any OnMarkersChanged
        /// subscribers; ViewerMainPanel must already be set.
        /// </summary>
        internal void FireColorChanged() {
            ViewerMainPanel.MassTracesChanged();
            if (OnMarkersChanged != null) {
                OnMarkersChanged();
            }
        }

        /// <summary>
        /// Nothing is drawn until HeatMap and the panel's RawFileLayer exist, because the
        /// coordinate mapping reads HeatMap's zoom range.
        /// </summary>
        protected override void OnPaint(IGraphics g, int width, int height) {
            if (HeatMap == null) {
                return;
            }
            if (ViewerMainPanel.RawFileLayer == null) {
                return;
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            PaintMarkers(g, 0, width, height);
            g.SmoothingMode = SmoothingMode.Default;
        }

        /// <summary>
        /// For each marker, draws a full-length line in its color, then ForeColor lines one pixel
        /// to each side. These are split so the span from off to off + StripWidth stays uncovered.
        /// </summary>
        private void PaintMarkers(IGraphics g, int off, int width, int height) {
            Pen pen = new Pen(ForeColor);
            // The loop counts colors but also indexes MassTraces with i, so both lists must have
            // the same length.
            for (int i = 0; i < ViewerMainPanel.MassTraceColors.Count; i++) {
                Pen markerPen = new Pen(ViewerMainPanel.MassTraceColors[i]);
                int lineX = ModelToView(ViewerMainPanel.MassTraces[i], width, height);
                // For the hovered marker with a left arrow, the gray lines start at triangleHeight
                // instead of 0, leaving room for the arrowhead.
                int left = (i == mouseOverIndex && (Arrow == Arrows.LEFT || Arrow == Arrows.BOTH)) ? triangleHeight : 0;
                int right; 
                if (!Horizontal) {
                    // Example: width 20, hovered with a right arrow gives right = 20 - 1 - 8 = 11;
                    // otherwise right is 19.
                    right = (i == mouseOverIndex && (Arrow == Arrows.RIGHT || Arrow == Arrows.BOTH)) ? width - 1 - triangleHeight : width - 1;
                    g.DrawLine(markerPen, 0, lineX, width - 1, lineX);
                    g.DrawLine(pen, left, lineX - 1, off - 1, lineX - 1);
                    g.DrawLine(pen, left, lineX + 1, off - 1, lineX + 1);
                    g.DrawLine(pen, off + StripWidth + 1, lineX - 1, right, lineX - 1);
                    g.DrawLine(pen, off + StripWidth + 1, lineX + 1, right, lineX + 1);
                } else {
                    right = (i == mouseOverIndex && (Arrow == Arrows.RIGHT || Arrow == Arrows.BOTH)) ? height - 1 - triangleHeight : height - 1;
                    g.DrawLine(markerPen, lineX, 0, lineX, height - 1);
                    g.DrawLine(pen, lineX - 1, left, lineX - 1, off - 1);
                    g.DrawLine(pen, lineX + 1, left, lineX + 1, off - 1);
                    g.DrawLine(pen, lineX - 1, off + StripWidth + 1, lineX - 1, right);
                    g.DrawLine(pen, lineX + 1, off + StripWidth + 1, lineX + 1, right);
                }
                if (i == mouseOverIndex) {
                    Brush lineBrush = new SolidBrush(markerPen.Color);
                    if (!Horizontal) {
                        if (Arrow == Arrows.RIGHT || Arrow == Arrows.BOTH) {
                            // Five points: two shaft points, the two base corners at lineX ±
                            // triangleBase2, and the tip at the strip edge. The shape is filled as
                            // a closed curve and outlined as an open curve in ForeColor.
                            Point[] arrowPoints = new Point[] {
                                new Point(width - 1 - triangleHeight, lineX - triangleBase2 / 2 + 1),
                                new Point(width - 1 - triangleHeight, lineX - triangleBase2),
                                new Point(width - 1, lineX),
                                new Point(width - 1 - triangleHeight, lineX + triangleBase2),
                                new Point(width - 1 - triangleHeight, lineX + triangleBase2 / 2 - 1),
                            };
                            g.FillClosedCurve(lineBrush, arrowPoints);
                            g.DrawCurve(pen, arrowPoints);
                        }
                        if (Arrow == Arrows.LEFT || Arrow == Arrows.BOTH) {
                            Point[] arrowPoints = new Point[] {
                                new Point(triangleHeight, lineX - triangleBase2 / 2 + 1),
                                new Point(triangleHeight, lineX - triangleBase2),
                                new Point(0, lineX),
                                new Point(triangleHeight, lineX + triangleBase2),
                                new Point(triangleHeight, lineX + triangleBase2 / 2 - 1),
                            };
                            g.FillClosedCurve(lineBrush, arrowPoints);
                            g.DrawCurve(pen, arrowPoints);
                        }
                    } else {
                        // In horizontal mode a single arrowhead pointing toward y = 0 is drawn,
                        // whatever Arrow says.
                        Point[] arrowPoints = new Point[] {
                                new Point(lineX - triangleBase2 / 2 + 1, triangleHeight),
                                new Point(lineX - triangleBase2, triangleHeight),
                                new Point(lineX, 0),
                                new Point(lineX + triangleBase2, triangleHeight),
                                new Point(lineX + triangleBase2 / 2 - 1, triangleHeight),
                            };
                        g.FillClosedCurve(lineBrush, arrowPoints);
                        g.DrawCurve(pen, arrowPoints);
                    }
                }
            }
        }

        /// <summary>
        /// Values map along the width when horizontal and along the height otherwise.
        /// </summary>
        internal int GetLength(int width, int height) {
            return Horizontal ? width : height;
        }

        protected override void OnPaintBackground(IGraphics g, int width, int height) {
            g.FillRectangle(backgroundBrush, 0, 0, width, height);
        }

        /// <summary>
        /// A vertical strip first flips the pixel position, then scales it into the zoom range.
        /// Example: length 100, zoom 200..300, vertical m = 24 flips to 75, giving 200 + 75 * 100 /
        /// 100 = 275.
        /// </summary>
        public double ViewToModel(int m, int width, int height) {
            if (!Horizontal) {
                m = GetLength(width, height) - 1 - m;
            }
            return HeatMap.ZoomXMin + ((m * (HeatMap.ZoomXMax - HeatMap.ZoomXMin)) / GetLength(width, height));
        }

        /// <summary>
        /// Inverse of ViewToModel, with rounding to a whole pixel. Example: 275 with zoom 200..300
        /// and length 100 rounds to 75, which flips to 100 - 1 - 75 = 24 on a vertical strip.
        /// </summary>
        internal int ModelToView(double val, int width, int height) {
            int v = (Int32)Math.Round((val - HeatMap.ZoomXMin) * GetLength(width, height) / (HeatMap.ZoomXMax - HeatMap.ZoomXMin));
            if (!Horizontal) {
                v = GetLength(width, height) - 1 - v;
            }
            return v;
        }

        /// <summary>
        /// Whatever is hovered at press becomes the dragged marker; with nothing hovered,
        /// mouseDragIndex is -1 and a drag changes no value.
        /// </summary>
        protected override void OnMouseIsDown(BasicMouseEventArgs e) {
            mouseDragIndex = mouseOverIndex;
            mouseStartPos = Horizontal ? e.X : e.Y;
            hasMoved = false;
        }

        /// <summary>
        /// Without movement, the main button opens a color dialog: an empty spot adds a marker at
        /// the click, and a hovered marker is recolored. Cancelling the dialog changes nothing.
        /// Another button deletes the hovered marker. After a real drag, listeners are notified
        /// once here, because the drag itself only repaints.
        /// </summary>
        protected override void OnMouseIsUp(BasicMouseEventArgs e) {
            if (!hasMoved) {
                if (e.IsMainButton) {
                    ColorDialog cd = new ColorDialog();
                    if (cd.ShowDialog() == DialogResult.OK) {
                        if (mouseOverIndex == -1) {
                            ViewerMainPanel.MassTraceColors.Add(cd.Color);
                            // The color is appended before the value, keeping both lists the same
                            // length before anything repaints.
                            ViewerMainPanel.MassTraces.Add(ViewToModel(Horizontal ? e.X : e.Y, e.Width, e.Height));
                        } else {
                            ViewerMainPanel.MassTraceColors[mouseOverIndex] = cd.Color;
                        }
                        mouseDragIndex = -1;
                        Invalidate();
                        FireColorChanged();
                    }
                } else {
                    if (mouseOverIndex != -1 && ViewerMainPanel.MassTraceColors.Count > 0) {
                        // The entry is removed from both lists at the same index to keep them
                        // aligned.
                        ViewerMainPanel.MassTraceColors.RemoveAt(mouseOverIndex);
                        ViewerMainPanel.MassTraces.RemoveAt(mouseOverIndex);
                        mouseOverIndex = -1;
                        mouseDragIndex = -1;
                        Invalidate();
                        FireColorChanged();
                    }
                }
            } else {
                FireColorChanged();
            }
            // Every release ends the drag, whatever branch ran.
            mouseDragIndex = -1;
        }

        /// <summary>
        /// Only the main button drags. Any change from the start position counts as movement, even
        /// if no marker is held.
        /// </summary>
        protected override void OnMouseDragged(BasicMouseEventArgs e) {
            if (e.IsMainButton) {
                int mp = Horizontal ? e.X : e.Y;
                if (mp != mouseStartPos) {
                    hasMoved = true;
                }
                if (mouseDragIndex != -1) {
                    mp = Math.Max(0, mp);
                    // Clamping to 0 through length - 1 keeps a dragged value inside the current
                    // zoom range.
                    mp = Math.Min(mp, GetLength(e.Width, e.Height) - 1);
                    // Only a repaint here; listeners hear about the move on release.
                    ViewerMainPanel.MassTraces[mouseDragIndex] = ViewToModel(mp, e.Width, e.Height);
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Two passes are made: an exact pixel match first, then anything within one pixel.
        /// Example: markers at pixels 50 and 51 with the cursor at 51 select the second marker,
        /// where a single tolerance pass would take the first.
        /// </summary>
        protected override void OnMouseMoved(BasicMouseEventArgs e) {
            int xpos = Horizontal ? e.X : e.Y;
            for (int i = 0; i < ViewerMainPanel.MassTraces.Count; i++) {
                int pos = ModelToView(ViewerMainPanel.MassTraces[i], e.Width, e.Height);
                if (pos == xpos) {
                    int old = mouseOverIndex;
                    mouseOverIndex = i;
                    if (old != mouseOverIndex) {
                        Invalidate();
                        // Repaints and notifies only when the hovered index actually changes.
                        ViewerMainPanel.MassTracesChanged();
                    }
                    return;
                }
            }
            for (int i = 0; i < ViewerMainPanel.MassTraces.Count; i++) {
                int pos = ModelToView(ViewerMainPanel.MassTraces[i], e.Width, e.Height);
                if (Math.Abs(pos - xpos) < 2) {
                    int old = mouseOverIndex;
                    mouseOverIndex = i;
                    if (old != mouseOverIndex) {
                        Invalidate();
                        ViewerMainPanel.MassTracesChanged();
                    }
                    return;
                }
            }
            // No marker is near the cursor, so the hover is cleared, with the same change check.
            int old1 = mouseOverIndex;
            mouseOverIndex = -1;
            if (old1 != mouseOverIndex) {
                Invalidate();
                ViewerMainPanel.MassTracesChanged();
            }
        }
    }
}
