/*
 * Draws an MS/MS spectrum in a Windows Forms control and handles mouse input on it. A list of
 * spectra is turned lazily into a Graph, the AnnotationFactory labels its peaks, and a
 * LayoutEngine draws the peaks and labels over a background grid taken from the owning
 * Ms2SpectrumPlot. Each paint calls RunGraphFactory first, which fills in missing data, reruns
 * annotation when a flag is set and pushes axis ranges back to the plot, and then draws the
 * layout. A 200 ms hover timer, mouse-down and mouse-up hit tests, and an optional context menu
 * let the user highlight peptides, show peak tooltips, move labels and set a reference mass.
 */
#region

using MaxQuant2.Forms;
using MaxQuant2.Forms.Ms2;
using MsLib.Enums;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ViewerImpl.Forms;
using ViewerImpl.SpectrumView;
using Utils;
using BasicLib.Graphic;
using BasicLib.Forms.Scatter;
using BasicLib.Forms.Base;
using BasicLib.Util;

#endregion

namespace ViewerImpl.Msms
{
    /// <summary>
    /// Holds the spectra, their lazily built Graph and a dirty flag for annotations, and maps model
    /// coordinates (m/z, intensity) to pixels for the background grid.
    /// </summary>
    public class Ms2SpectrumPanel : BaseDrawControl
    {
        /// <summary>
        /// Decides which mouse handlers act: ZoomMode gives hover highlighting, click tooltips and
        /// right-click peak picking, while MoveMode and SelectMode pick whichever graphic object is
        /// hit on mouse down.
        /// </summary>
        private MouseMode MouseMode
        {
            get; set;
        }

        public DataStyle DataStyle
        {
            private get; set;
        }

        /// <summary>
        /// NaN when there is no Graph; RunGraphFactory treats a NaN bound as the signal to compute
        /// the full mass range.
        /// </summary>
        public double XMin
        {
            get
            {
                return Graph == null ? double.NaN : Graph.MinMz;
            }
        }

        public double XMax
        {
            get
            {
                return Graph == null ? double.NaN : Graph.MaxMz;
            }
        }

        /// <summary>
        /// Intensity range used by the non-relative ModelToViewY; if YMin equals YMax, that mapping
        /// returns 0 instead of dividing.
        /// </summary>
        public double YMin
        {
            private get; set;
        }

        public double YMax
        {
            private get; set;
        }

        /// <summary>
        /// Intensity range used by the relative ModelToViewY, which the background grid picks
        /// through LeftInPercent.
        /// </summary>
        public double LeftMin
        {
            private get; set;
        }

        public double LeftMax
        {
            private get; set;
        }

        /// <summary>
        /// Starts at -1 in the constructor, so the first DoPaint always sees a width change,
        /// invalidates the layout and returns without drawing.
        /// </summary>
        public int OldWidth
        {
            private get; set;
        }

        public bool ShowRecalibrationForm
        {
            get; set;
        }

        public Color HorizontalGridColor
        {
            get; set;
        }

        public Color VerticalGridColor
        {
            get; set;
        }

        public int HorizontalGridWidth
        {
            get; set;
        }

        public int VerticalGridWidth
        {
            get; set;
        }

        public Color HorizontalZeroColor
        {
            get; set;
        }

        public Color VerticalZeroColor
        {
            get; set;
        }

        public int HorizontalZeroWidth
        {
            get; set;
        }

        public int VerticalZeroWidth
        {
            get; set;
        }

        public bool HorizontalZeroVisible
        {
            get; set;
        }

        public bool VerticalZeroVisible
        {
            get; set;
        }

        /// <summary>
        /// GridType.none draws no lines, and GridType.both also draws the second tick list returned
        /// by the plot.
        /// </summary>
        public GridType HorizontalGrid
        {
            get; set;
        }

        public GridType VerticalGrid
        {
            get; set;
        }

        public Ms2SpectrumPlot SpectrumPlot
        {
            private get; set;
        }

        /// <summary>
        /// Setting it to true also invalidates the layout data so the labels are rebuilt;
        /// RunGraphFactory runs the annotation pass once and then clears it.
        /// </summary>
        private bool RunAnnotationFactory
        {
            get
            {
                return runAnnotationFactory;
            }
            set
            {
                runAnnotationFactory = value;
                if (runAnnotationFactory && layout != null)
                {
                    layout.InvalidateData();
                }
            }
        }

        /// <summary>
        /// The setter also writes the static Ms2Peak.annotationStyle, so the style is shared by
        /// every peak object and not just this panel's.
        /// </summary>
        public AnnotationStyle AnnotationStyle
        {
            get
            {
                return annotationStyle;
            }

            set
            {
                annotationStyle = value;
                Ms2Peak.annotationStyle = value;
                RunAnnotationFactory = true;
            }
        }

        /// <summary>
        /// Assigning a non-null list drops the cached graph so the Graph getter rebuilds it, and
        /// marks annotations for rerun; assigning null keeps the old graph field.
        /// </summary>
        public IList<Spectra> Spectra
        {
            get
            {
                return spectra;
            }

            set
            {
                spectra = value;
                if (spectra != null)
                {
                    RunAnnotationFactory = true;
                    graph = null;
                }
            }
        }

        /// <summary>
        /// Built on first read from Spectra with the current DataStyle; it stays null while Spectra
        /// is null.
        /// </summary>
        public Graph Graph
        {
            get
            {
                if (graph == null && Spectra != null)
                {
                    graph = GraphFactory.SetupGraph(Spectra, DataStyle);
                }

                return graph;
            }

            set
            {
                graph = value;
                if (graph != null)
                {
                    RunAnnotationFactory = true;
                }
            }
        }

        /// <summary>
        /// The context menu is built only when BuildType.versionType is not its default value;
        /// otherwise item1 to item3 stay null and OnMouseUp skips the menu logic.
        /// </summary>
        public Ms2SpectrumPanel()
        {
            mHoverTimer = new Timer();
            tip = new ToolTip();
            ShowSecondPeptide = true;
            DataStyle = DataStyle.Filtered;
            // Runs before layout is created further down, so the RunAnnotationFactory setter finds
            // layout null and only sets the flag.
            AnnotationStyle = AnnotationStyle.sequence;
            OldWidth = -1;
            this.MouseMode = MouseMode.ZoomMode;
            if (BuildType.versionType != default(VersionType))
            {
                item1 = new ToolStripMenuItem
                {
                    Name = "Customize graph",
                    Text = "Customize graph"
                };
                item1.Click += CustomizeGraphClick;
                item2 = new ToolStripMenuItem
                {
                    Name = "Calculate Elemental Composition",
                    Text = "Calculate Elemental Composition",
                    Enabled = true
                };
                item2.Click += CalculateCompositionClick;
                item3 = new ToolStripMenuItem
                {
                    Name = "Set labels relative to selected mass",
                    Text = "Set labels relative to selected mass",
                    Enabled = true
                };
                item3.Click += SetRelativeMass;
                var contextMenuStrip = new ContextMenuStrip
                {
                    Enabled = true
                };
                contextMenuStrip.Items.AddRange(new ToolStripItem[]
                {
                        item1,
                        item2,
                        item3
                });
                contextMenuStrip.Name = "contextMenuStrip";
                ContextMenuStrip = contextMenuStrip;
                Text = "Display of MS/MS Spectrum";
            }
            Name = "MsMsSpectrumPanel";
            mHoverTimer.Tick += HoverTick;
            // The hover timer fires once after 200 ms of the pointer resting, and HoverTick
            // disables it again.
            mHoverTimer.Interval = 200;
            layout = new LayoutEngine(this);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.DoubleBuffer, true);
        }

        private readonly ToolStripMenuItem item1;
        private readonly ToolStripMenuItem item2;
        private readonly ToolStripMenuItem item3;
        private readonly LayoutEngine layout;
        private readonly Timer mHoverTimer;
        private readonly ToolTip tip;
        private Point mouseHoverPosition;
        private Utils.GraphicObject selectedGraphicObject;
        public bool ShowSecondPeptide;
        private bool runAnnotationFactory;
        private AnnotationStyle annotationStyle;
        private IList<Spectra> spectra;
        private Graph graph;

        /// <summary>
        /// True only when both XMin differs from LeftMin and XMax differs from LeftMax; since NaN
        /// is unequal to every value, a missing Graph makes it true.
        /// </summary>
        private bool LeftInPercent
        {
            get
            {
                return XMin != LeftMin && XMax != LeftMax;
            }
        }

        /// <summary>
        /// A failure while painting is logged with its message only, so the control stays usable
        /// but may show a partly drawn frame.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            try
            {
                DoPaint(new CGraphics(e.Graphics));
            }
            catch (Exception ex)
            {
                Logger.Warn("", ex.Message);
            }

        }

        /// <summary>
        /// When the width has changed since the last pass, this pass only invalidates the layout
        /// and records the width, and nothing is drawn.
        /// </summary>
        public override void DoPaint(IGraphics graphics)
        {
            if (!Visible)
            {
                return;
            }

            if (Width != OldWidth)
            {
                InvalidateLayout();
                OldWidth = Width;
                return;
            }

            // Must come before DrawLayout so that the spectra, annotations and axis ranges are
            // current when the layout draws.
            RunGraphFactory();

            layout.DrawLayout(graphics);
        }

        /// <summary>
        /// Pads the combined mass range by 50 on each side and clamps the lower end at 0: masses
        /// 120 to 1500 give 70 to 1550, and a minimum of 30 gives 0. A NaN minimum stays NaN and
        /// leaves the maximum unpadded. The plot is not updated when the range already matches.
        /// </summary>
        private void SetFullMassRange()
        {
            if (Spectra != null && Spectra.Count > 0)
            {
                var xmin = Spectra.Min(x => x.MinMass(DataStyle));
                var xmax = Spectra.Max(x => x.MaxMass(DataStyle));
                xmin = !double.IsNaN(xmin) && xmin - 50 < 0 ? 0 : xmin - 50;
                xmax = double.IsNaN(xmin) ? xmax : xmax + 50;
                if (XMin.Equals(xmin) && XMax.Equals(xmax))
                {
                    return;
                }

                SpectrumPlot.UpdateRange(xmin, xmax);
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            DoPaintBackground(new CGraphics(e.Graphics));
        }

        /// <summary>
        /// Fills the whole control with BackColor, then draws vertical lines at the plot's x ticks,
        /// horizontal lines at its y ticks, and optional zero lines, all through the model-to-view
        /// mappings below.
        /// </summary>
        public override void DoPaintBackground(IGraphics g)
        {
            g.FillRectangle(new SolidBrush(BackColor), 0, 0, Width, Height);
            if (SpectrumPlot != null && VerticalGrid != GridType.none)
            {
                var pen = new Pen(VerticalGridColor, VerticalGridWidth);
                var xticks = SpectrumPlot.GetXTic();
                foreach (var pos in xticks[0].Select(ModelToViewX))
                {
                    var xpos = (float)pos;
                    g.DrawLine(pen, xpos, 0, xpos, Height - 1);
                }

                if (VerticalGrid == GridType.both)
                {
                    foreach (var pos in xticks[1].Select(ModelToViewX))
                    {
                        var xpos = (float)pos;
                        g.DrawLine(pen, xpos, 0, xpos, Height - 1);
                    }
                }
            }

            if (SpectrumPlot != null && HorizontalGrid != GridType.none)
            {
                var pen = new Pen(HorizontalGridColor, HorizontalGridWidth);
                var yticks = SpectrumPlot.GetYTic();
                // Horizontal grid lines use the relative LeftMin/LeftMax mapping whenever
                // LeftInPercent is true, and the YMin/YMax mapping otherwise.
                foreach (var pos in yticks[0].Select(tic => ModelToViewY(tic, LeftInPercent)))
                {
                    var ypos = (float)pos;
                    g.DrawLine(pen, 0, ypos, Width - 1, ypos);
                }

                if (HorizontalGrid == GridType.both)
                {
                    foreach (var pos in yticks[1].Select(tic => ModelToViewY(tic, LeftInPercent)))
                    {
                        var ypos = (float)pos;
                        g.DrawLine(pen, 0, ypos, Width - 1, ypos);
                    }
                }
            }

            if (HorizontalZeroVisible)
            {
                var ypos = ModelToViewY(0, LeftInPercent);
                g.DrawLine(new Pen(HorizontalZeroColor, HorizontalZeroWidth), 0, ypos, Width - 1, ypos);
            }

            if (VerticalZeroVisible)
            {
                var xpos = ModelToViewX(0);
                g.DrawLine(new Pen(VerticalZeroColor, VerticalZeroWidth), xpos, 0, xpos, Height - 1);
            }
        }

        /// <summary>
        /// Records the new width here, so the following DoPaint does not take its skip-drawing
        /// branch, and forces a repaint.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            InvalidateLayout();
            OldWidth = Width;
            Invalidate();
        }

        /// <summary>
        /// Fetches spectra from the plot if there are none (the setter then clears the cached
        /// graph), reruns annotation if flagged, fills in a missing mass range, and then pushes the
        /// axes, top panel and change notices to the plot. SpectrumPlot must be set before this
        /// runs.
        /// </summary>
        public void RunGraphFactory()
        {
            if (Spectra == null)
            {
                Spectra = SpectrumPlot.ProvideMs2Data();
            }

            if (RunAnnotationFactory)
            {
                AnnotationFactory.UpdateAnnotations(Spectra, Graph, annotationStyle);
                AnnotationFactory.Run(Spectra, Graph);
                RunAnnotationFactory = false;
            }

            if (double.IsNaN(XMin) || double.IsNaN(XMax))
            {
                SetFullMassRange();
            }

            if (SpectrumPlot == null)
            {
                throw new Exception("Could not find SpectrumPlot");
            }

            SpectrumPlot.AdjustXAxis();
            // The intensity axis always starts at 0 and ends at the graph's highest intensity.
            SpectrumPlot.AdjustIntensityAxis(0, Graph.MaxIntensity);
            SpectrumPlot.UpdateTopPanel(Spectra);
            SpectrumPlot.PeptidePlotChanged(this, EventArgs.Empty);
            SpectrumPlot.SpectrumHeader.OnChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs the annotation pass right away without reading or clearing the RunAnnotationFactory
        /// flag.
        /// </summary>
        public void ReRunAnnotationFactory()
        {
            AnnotationFactory.UpdateAnnotations(Spectra, Graph, annotationStyle);
            AnnotationFactory.Run(Spectra, Graph);
        }

        public float ModelToViewY(double t)
        {
            return ModelToViewY(t, false);
        }

        /// <summary>
        /// Maps intensity to a pixel row with 0 at the bottom: with Height 200, range 0 to 1000 and
        /// t = 250, 200 - round(50) - 1 gives 149. t = 0 maps to 199 and the top of the range maps
        /// to -1. Equal bounds return 0 and write a console message.
        /// </summary>
        private float ModelToViewY(double t, bool relative)
        {
            if (relative)
            {
                if (LeftMin == LeftMax)
                {
                    Console.WriteLine("ModelToViewY can not divide by 0. ymin=" + LeftMin + ", ymax=" + LeftMax);
                    return 0f;
                }
                return
                    Height -
                    (float)Math.Round((t - LeftMin) / (LeftMax - LeftMin) * Height) - 1;
            }

            if (YMin == YMax)
            {
                Console.WriteLine("ModelToViewY can not divide by 0. ymin=" + YMin + ", ymax=" + YMax);
                return 0f;
            }
            return
                Height -
                (float)Math.Round((t - YMin) / (YMax - YMin) * Height) - 1;
        }

        /// <summary>
        /// Maps m/z to a pixel column across Width - 1: with XMin 100, XMax 1100, Width 501 and val
        /// 600, round(0.5 * 500) gives 250. The guard returns 0 only when both bounds are zero.
        /// </summary>
        public float ModelToViewX(double val)
        {
            if (XMin == 0 && XMax == 0)
            {
                Console.WriteLine("ModelToViewX can not divide by 0. xmin=" + XMin + ", xmax=" + XMax);
                return 0f;
            }

            return (float)Math.Round((val - XMin) / (XMax - XMin) * (Width - 1));
        }

        /// <summary>
        /// Forces a full garbage collection on every call, on top of marking the layout data stale.
        /// </summary>
        public void InvalidateLayout()
        {
            if (layout != null)
            {
                layout.InvalidateData();
            }

            GC.Collect();
        }

        /// <summary>
        /// Disposes every non-null spectrum and the graph and sets Spectra to null; the next
        /// RunGraphFactory then fetches fresh data from the plot, and assigning that non-null list
        /// discards the old graph reference.
        /// </summary>
        public void InvalidateData()
        {
            InvalidateLayout();
            if (Spectra != null)
            {
                foreach (var spec in Spectra)
                {
                    if (spec != null)
                    {
                        spec.Dispose();
                    }
                }

                Spectra = null;
            }

            if (graph != null)
            {
                graph.Dispose();
            }

            GC.Collect();
        }

        /// <summary>
        /// Turns the timer off first so that one resting period causes a single hover event.
        /// </summary>
        private void HoverTick(object sender, EventArgs e)
        {
            mHoverTimer.Enabled = false;
            MouseHoverEvent();
        }

        /// <summary>
        /// In ZoomMode, a peak under the pointer that has annotations highlights its
        /// highest-priority annotation in the peptide plot. Every other case clears the highlight
        /// by passing null.
        /// </summary>
        private void MouseHoverEvent()
        {
            if (MouseMode == MouseMode.ZoomMode)
            {
                var peak = GetPeakAtPosition(mouseHoverPosition);
                if (peak != null)
                {
                    if (peak.Annotations.Count > 0)
                    {
                        if (SpectrumPlot != null)
                        {
                            var pa = peak.AnnotationWithHighestPriority();
                            if (pa != null)
                            {
                                SpectrumPlot.HighlightPeptidePlot(pa);
                            }
                        }

                        return;
                    }
                }
            }

            if (SpectrumPlot != null)
            {
                SpectrumPlot.HighlightPeptidePlot(null);
            }
        }

        /// <summary>
        /// Walks the graphic objects from last to first, so the object drawn on top wins. A hit on
        /// a label is mapped back to the peak whose highest-priority annotation equals it; if none
        /// matches, the search goes on to lower objects and may end with null.
        /// </summary>
        private Ms2Peak GetPeakAtPosition(Point position)
        {
            for (var i = layout.GraphicObjects.Count - 1; i >= 0; i--)
            {
                var o = layout.GraphicObjects[i];
                if (o.Hit(position))
                {
                    if (o is Ms2Peak)
                    {
                        return o as Ms2Peak;
                    }

                    if (o is Annotation)
                    {
                        var pa = o as Annotation;
                        foreach (var p in layout.GraphicObjects.Where(x => x is Ms2Peak && (x as Ms2Peak).Annotations != null))
                        {
                            var peak = p as Ms2Peak;
                            var pa2 = peak.AnnotationWithHighestPriority();
                            if (pa2 != null && pa2.Equals(pa))
                            {
                                return peak;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Left release ends a move or selection. Right release in ZoomMode picks the peak under
        /// the pointer for the menu actions. When no peak is picked, item3 stays enabled only in
        /// its "Reset relative labels" state, so the reset stays reachable.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (tip != null)
            {
                tip.RemoveAll();
            }

            if (e.Button == MouseButtons.Left)
            {
                if (MouseMode == MouseMode.MoveMode || MouseMode == MouseMode.SelectMode)
                {
                    selectedGraphicObject = null;
                    Invalidate();
                }
            }

            if (item2 != null && item3 != null)
            {
                if (e.Button == MouseButtons.Right)
                {
                    if (MouseMode == MouseMode.ZoomMode)
                    {
                        selectedGraphicObject = GetPeakAtPosition(e.Location);
                    }

                    if (MouseMode == MouseMode.ZoomMode && selectedGraphicObject != null)
                    {
                        item2.Enabled = true;
                        item3.Enabled = true;
                    }
                    else
                    {
                        item2.Enabled = false;
                        item3.Enabled = item3.Text != item3.Name;
                    }

                    mouseHoverPosition = e.Location;
                    ContextMenuStrip.Show();
                }
            }
        }

        /// <summary>
        /// Drags the selected label in MoveMode. The hover timer restarts unless the pointer stays
        /// within 4 pixels of the last rest point, so small jitter does not cancel a pending hover.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (MouseMode == MouseMode.MoveMode && selectedGraphicObject != null)
            {
                if (selectedGraphicObject is Annotation)
                {
                    var ipa = selectedGraphicObject as Annotation;
                    ipa.Move(e.X, e.Y);
                    Invalidate(true);
                }
            }

            if (mHoverTimer.Enabled)
            {
                if (Math.Abs(e.X - mouseHoverPosition.X) <= 4 &&
                    Math.Abs(e.Y - mouseHoverPosition.Y) <= 4)
                {
                    return;
                }

                mHoverTimer.Enabled = false;
            }

            mouseHoverPosition = e.Location;
            mHoverTimer.Enabled = true;
        }

        /// <summary>
        /// Clears the selection on every press, then picks the topmost hit object in MoveMode or
        /// SelectMode. A left press in ZoomMode shows the tooltip for the peak at the last hover
        /// position, not at the press location.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            selectedGraphicObject = null;
            if (!ClientRectangle.Contains(e.Location))
            {
                return;
            }

            if (MouseMode == MouseMode.MoveMode || MouseMode == MouseMode.SelectMode)
            {
                for (var i = layout.GraphicObjects.Count - 1; i >= 0; i--)
                {
                    var o = layout.GraphicObjects[i];
                    if (o.Hit(e.Location))
                    {
                        selectedGraphicObject = o;
                        break;
                    }
                }
            }

            if (MouseMode == MouseMode.ZoomMode && e.Button == MouseButtons.Left)
            {
                var peak = GetPeakAtPosition(mouseHoverPosition);
                if (peak != null)
                {
                    var s = peak.ToString2();
                    tip.Show(s, this, mouseHoverPosition.X, mouseHoverPosition.Y);
                }
            }
        }

        /// <summary>
        /// Sets the shared stylesheet to 2 peptides or 1 to match ShowSecondPeptide before opening
        /// the form; the form's updates rebuild the layout and repaint.
        /// </summary>
        private void CustomizeGraphClick(object sender, EventArgs e)
        {
            StyleConstant.stylesheet.peptides = ShowSecondPeptide ? 2 : 1;
            var form = new AnnotationCustomForm();
            form.OnUpdate += RefreshDisplay;
            form.Show();
        }

        private void RefreshDisplay(object sender, EventArgs e)
        {
            InvalidateLayout();
            Invalidate();
        }

        /// <summary>
        /// Opens the composition form with the m/z of the selected peak, or of the selection cast
        /// as an Annotation, and does nothing without a selection.
        /// </summary>
        private void CalculateCompositionClick(object sender, EventArgs e)
        {
            var form = new ElementalCompositionForm();
            if (selectedGraphicObject != null)
            {
                if (selectedGraphicObject is Ms2Peak)
                {
                    form.Mass = ((Ms2Peak)selectedGraphicObject).Mz;
                }
                else
                {
                    form.Mass = ((Annotation)selectedGraphicObject).Mz;
                }

                form.Show();
                Invalidate();
            }
        }

        /// <summary>
        /// Toggles a reference mass stored in the static Annotation.relative. In the unset state it
        /// takes the selected object's m/z (if any) and relabels the item to "Reset relative
        /// labels". In the set state it restores NaN and the original label. Both paths rebuild the
        /// layout data and repaint.
        /// </summary>
        private void SetRelativeMass(object sender, EventArgs e)
        {
            var s = sender as ToolStripMenuItem;
            if (s != null)
            {
                if (s.Text == s.Name)
                {
                    if (selectedGraphicObject != null)
                    {
                        if (selectedGraphicObject is Ms2Peak)
                        {
                            Annotation.relative = ((Ms2Peak)selectedGraphicObject).Mz;
                        }
                        else
                        {
                            Annotation.relative = ((Annotation)selectedGraphicObject).Mz;
                        }
                    }

                    s.Text = "Reset relative labels";
                }
                else
                {
                    Annotation.relative = double.NaN;
                    s.Text = s.Name;
                }

                layout.InvalidateData();
                Invalidate();
            }
        }

        /// <summary>
        /// Passes the annotation to the layout engine and repaints so the highlight shows.
        /// </summary>
        public void HighlightFragment(Annotation pa)
        {
            layout.HighlightFragment(pa);
            Invalidate();
        }
    }
}
