/*
 * Lays out and paints the fragment annotations of an MS/MS spectrum panel. DrawLayout rebuilds
 * state lazily. InitLocations measures each visible peak's top annotation and sets its box above
 * the peak, then Positioning moves overlapping boxes to the nearest free spot, recording each box
 * and its connector in a shared silhouette. InitObjects then fills GraphicObjects and counts
 * spectra and hits, which GetPeakColor uses to choose colors. Draw colors every peak, dims those
 * unrelated to a highlighted fragment, and paints it with its annotation and connector.
 * InvalidateData clears the lists and flags, so the next DrawLayout recomputes everything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using BasicLib.Graphic;
using BasicLib.Util;
using MaxQuant2.Forms.Ms2;
using MsLib.Annot;
using Utils;
using ViewerImpl.SpectrumView;
using Point = System.Drawing.Point;
namespace ViewerImpl.Msms
{
    public class LayoutEngine
    {
        /// <summary>
        /// Annotations that received a location in InitLocations, in peak order; Positioning walks
        /// them in this order, so earlier boxes claim space first and later ones must avoid them.
        /// </summary>
        private readonly List<Annotation> annotationList = new List<Annotation>();
        private readonly Ms2SpectrumPanel spectrumPanel;

        private readonly Pen connectPen = new Pen(connectedLineColor, 0.5f)
            { DashStyle = DashStyle.Dash, DashPattern = new[] { 3, 3.0f } };

        private readonly List<GraphicObject> graphicObjects = new List<GraphicObject>();
        private readonly List<RectangleF> reservedAreas = new List<RectangleF>();
        /// <summary>
        /// Occupied screen rectangles: each positioned annotation box plus the connector rectangles
        /// leading to it; both Intersect overloads test candidates against this list.
        /// </summary>
        private readonly List<RectangleF> silhouette = new List<RectangleF>();
        /// <summary>
        /// Both flags start true and are set true again by InvalidateData, so locations and objects
        /// are built once per invalidation rather than on every draw.
        /// </summary>
        private bool resetLocations = true;
        private bool resetObjects = true;
        private static readonly Color connectedLineColor = Color.Gray;
        private Annotation highlight;
        /// <summary>
        /// Set in InitObjects and read by GetPeakColor: graphCount totals visible entries over all
        /// spectra, peptideCount totals their hits.
        /// </summary>
        private int graphCount;
        private int peptideCount;

        public LayoutEngine(Ms2SpectrumPanel spectrumPanel)
        {
            this.spectrumPanel = spectrumPanel;
        }

        public List<GraphicObject> GraphicObjects
        {
            get { return graphicObjects; }
        }

        /// <summary>
        /// Init must run before Draw, because Draw relies on annotationList and the locations
        /// computed there; an engine that is not IGraphics still triggers the layout but nothing is
        /// painted.
        /// </summary>
        public void DrawLayout(Object engine)
        {
            if (spectrumPanel == null || spectrumPanel.Spectra == null)
            {
                return;
            }
            Init();
            if (engine is IGraphics)
            {
                Draw((IGraphics)engine);
            }
        }

        /// <summary>
        /// Locations come first because InitObjects adds only annotations already collected into
        /// annotationList.
        /// </summary>
        private void Init()
        {
            if (resetLocations)
            {
                InitLocations();
            }
            if (resetObjects)
            {
                InitObjects();
            }
        }

        private Graph Graph
        {
            get { return spectrumPanel.Graph; }
        }

        private IEnumerable<Ms2Peak> PeakList
        {
            get
            {
                if (Graph != null)
                {
                    return Graph.PeakList;
                }
                return null;
            }
        }

        /// <summary>
        /// Peaks that are hidden or have no annotation get no box and never enter annotationList.
        /// </summary>
        private void InitLocations()
        {
            if (PeakList == null)
            {
                return;
            }

            foreach (Ms2Peak thisPeak in PeakList)
            {
                Annotation thisAnnotation = thisPeak.AnnotationWithHighestPriority();
                if (thisAnnotation != null && thisPeak.Visible)
                {
                    annotationList.Add(thisAnnotation);
                    string peakString;
                    string lossString;
                    Font peakFont;
                    Font lossFont;
                    thisAnnotation.GetText(out peakString, out lossString, out peakFont, out lossFont);

                    // A missing text yields Size.Empty, so for example a box with only loss text
                    // has zero width.
                    Size size1 = peakString == null ? Size.Empty : TextRenderer.MeasureText(peakString, peakFont);
                    Size size2 = lossString == null ? Size.Empty : TextRenderer.MeasureText(lossString, lossFont);

                    float boundX = size1.Width;
                    // Example: text heights 15 and 13 give (15 + 13) * 1.10 - 8 = 22.8 pixels.
                    float boundY = (size1.Height + size2.Height) * 1.10f - 8; //-8 to better show the following spectrum

                    // Centres the box horizontally on the peak and puts its bottom edge at the
                    // peak's top in view coordinates.
                    float locX = spectrumPanel.ModelToViewX(thisPeak.Mz) - boundX / 2;
                    float locY = spectrumPanel.ModelToViewY(thisPeak.Intensity) - boundY;
                    const int margin = 0;

                    //graph out of left bound
                    if (locX - margin <= 0)
                    {
                        // The box is pinned just past the left edge only while the annotation's
                        // m/z is above XMin; otherwise it keeps its off-panel position.
                        if (thisAnnotation.Mz > spectrumPanel.XMin)
                        {
                            //but specturm is not
                            locX = margin - 1;
                        }
                    }

                    //graph out of right bound
                    if (locX + boundX + margin >= spectrumPanel.Width)
                    {
                        // Example: panel width 500 and box width 40 give locX = 500 - 40 - 0 - 1 =
                        // 459.
                        if (thisAnnotation.Mz < spectrumPanel.XMax)
                        {
                            //but specturm is not
                            locX = spectrumPanel.Width - boundX - margin - 1;
                        }
                    }
                    thisAnnotation.Location = new RectangleF(locX, locY, boundX, boundY);
                }
            }
            // Overlap resolution needs every initial box already set, since it reads and
            // overwrites each Location.
            Positioning();
            resetLocations = false;
        }

        private void InitObjects()
        {
            if (PeakList == null)
            {
                return;
            }
            // Sorting the graph first fixes the order peaks are enumerated here, which becomes the
            // order of GraphicObjects, with each annotation placed before its peak.
            Graph.Sort();
            foreach (Ms2Peak thisPeak in PeakList)
            {
                var anno = thisPeak.AnnotationWithHighestPriority();
                if (anno != null)
                {
                    if (annotationList.Contains(anno))
                    {
                        GraphicObjects.Add(anno);
                    }
                }
                InitPath(spectrumPanel, thisPeak);
                GraphicObjects.Add(thisPeak);
            }
            graphCount = 0;
            peptideCount = 0;
            foreach (Spectra thisSpectrum in spectrumPanel.Spectra)
            {
                if (thisSpectrum == null)
                {
                    continue;
                }
                peptideCount += thisSpectrum.Hits.Count;
                graphCount += thisSpectrum.Spectrum.Count(x => x.Visible);
            }
            resetObjects = false;
        }

        private Color GetPeakColor(Ms2Peak peak)
        {
            Color peakPaintingColor = peak.Pen.Color;
            if (graphCount > 1)
            {
                // When several spectra are shown, a peak shared by more than one spectrum gets the
                // highlight color; otherwise it gets the predefined color of its single spectrum
                // id.
                peakPaintingColor = peak.SpectrumIds.Count > 1
                    ? ViewerStyleSheet.GetHighLightColor()
                    : ViewerStyleSheet.GetPredefinedColor(peak.SpectrumIds.First());
            }
            var thisAnnotation = peak.AnnotationWithHighestPriority();
            if (thisAnnotation == null)
            {
                return peakPaintingColor;
            }
            else
            {
                // An annotation with exactly one reference is colored per peptide when more than
                // one peptide or spectrum is shown, else by the stylesheet for that annotation;
                // several references give the highlight color. The chosen color is also written
                // back onto the annotation.
                if (thisAnnotation.References.Count == 1)
                {
                    if (peptideCount > 1 || graphCount > 1)
                    {
                        peakPaintingColor = ViewerStyleSheet.GetPredefinedColor(thisAnnotation.PeptideId.First());
                    }
                    else
                    {
                        peakPaintingColor = StyleConstant.stylesheet.GetColor(thisAnnotation);
                    }
                }
                else
                {
                    peakPaintingColor = ViewerStyleSheet.GetHighLightColor();
                }
                thisAnnotation.Color = peakPaintingColor;
                return peakPaintingColor;
            }
        }

        private void Draw(IGraphics g)
        {
            if (PeakList == null)
            {
                return;
            }
            foreach (Ms2Peak thisPeak in PeakList)
            {
                bool hightLightedPeak = false;
                Annotation thisAnnotation = thisPeak.AnnotationWithHighestPriority();
                Connector connector = null;

                // Only annotations that are visible and were positioned get a connector and take
                // part in highlighting; other peaks simply use GetPeakColor.
                if (thisAnnotation != null && thisAnnotation.Visible && annotationList.Contains(thisAnnotation))
                {
                    var peakLocation = new PointF(spectrumPanel.ModelToViewX(thisAnnotation.Mz),
                        spectrumPanel.ModelToViewY(thisPeak.Intensity));

                    connector = new Connector(peakLocation, thisAnnotation.Location, connectPen);
                    if (highlight != null)
                    {
                        // The loop stops at the first peptide id shared with the highlight,
                        // whether or not the fragment matches. A match is a loss annotation whose
                        // parent equals the highlighted annotation, or an MS/MS annotation with
                        // the same ion type and index.
                        for (int i = 0; i < highlight.PeptideId.Count; i++)
                        {
                            if (thisAnnotation.PeptideId.Contains(highlight.PeptideId[i]))
                            {
                                PeakAnnotation peakAnno = highlight.PeakAnnotation;
                                PeakAnnotation annoa = thisAnnotation.PeakAnnotation;
                                if (annoa is LossPeakAnnotation && ((LossPeakAnnotation)annoa).Parent.Equals(peakAnno))
                                {
                                    hightLightedPeak = true;
                                }
                                else if (peakAnno is MsmsPeakAnnotation)
                                {
                                    if (annoa is MsmsPeakAnnotation && annoa.IonType.Equals(peakAnno.IonType) &&
                                        annoa.Index.Equals(peakAnno.Index))
                                    {
                                        hightLightedPeak = true;
                                    }
                                }
                                break;
                            }
                        }
                    }
                    if (highlight != null)
                    {
                        // While a highlight is set, every positioned peak that does not match is
                        // drawn dark gray.
                        thisPeak.Pen.Color = hightLightedPeak ? GetPeakColor(thisPeak) : Color.DarkGray;
                    }
                    else
                    {
                        thisPeak.Pen.Color = GetPeakColor(thisPeak);
                    }
                }
                else
                {
                    thisPeak.Pen.Color = GetPeakColor(thisPeak);
                }

                thisPeak.Draw(g, thisAnnotation, connector);
            }
        }

        /// <summary>
        /// An overlapping box is pushed upward, sideways, and both together, each for at most 1000
        /// steps. A result counts as a candidate only if steps remain and it is inside the panel,
        /// keyed by its Distance from the starting corner; an equal distance keeps the earlier
        /// candidate.
        /// </summary>
        private void Positioning()
        {
            foreach (Annotation thisAnnotation in annotationList)
            {
                RectangleF rect = thisAnnotation.Location;
                PointF anchor = thisAnnotation.Location.Location;
                SortedDictionary<double, RectangleF> dict = new SortedDictionary<double, RectangleF>();

                if (Intersect(thisAnnotation.Location))
                {
                    #region TOP

                    // j caps the steps; a search that exhausts them is discarded through the j > 0
                    // test below.
                    int j = 1000;
                    RectangleF node = rect;
                    while (j != 0 && node.Y > 0 && Intersect(node))
                    {
                        node = MoveTop(node);
                        j--;
                    }
                    var distanceTop = Distance(anchor, node.Location);
                    if (!dict.ContainsKey(distanceTop) && j > 0 && node.Y > 0)
                    {
                        dict.Add(distanceTop, node);
                    }

                    #endregion

                    #region SIDE

                    node = rect;
                    j = 1000;
                    while (j != 0 && node.X > 0 && node.X + node.Width < spectrumPanel.Width)
                    {
                        RectangleF intersect;
                        if (!Intersect(node, out intersect))
                        {
                            break;
                        }
                        node = MoveSide(node, intersect, spectrumPanel.Width);
                        j--;
                    }
                    var distanceSide = Distance(anchor, node.Location);
                    if (!dict.ContainsKey(distanceSide) && j > 0 && node.X > 0 && node.X + node.Width < spectrumPanel.Width)
                    {
                        dict.Add(distanceSide, node);
                    }

                    #endregion

                    #region TOP+SIDE

                    node = rect;
                    j = 1000;
                    // Each step moves up first and then sideways away from the rectangle that
                    // overlapped before the upward move.
                    while (j != 0 && node.Y > 0 && node.X - node.Width > 0 && node.X + node.Width < spectrumPanel.Width)
                    {
                        RectangleF intersect;
                        if (!Intersect(node, out intersect))
                        {
                            break;
                        }
                        node = MoveTop(node);
                        node = MoveSide(node, intersect, spectrumPanel.Width);
                        j--;
                    }
                    var distanceTopSide = Distance(anchor, node.Location);
                    if (!dict.ContainsKey(distanceTopSide) && j > 0 && node.Y > 0 && node.X - node.Width > 0 && node.X + node.Width < spectrumPanel.Width)
                    {
                        dict.Add(distanceTopSide, node);
                    }

                    #endregion

                    thisAnnotation.Location = GetBestLocation(dict, thisAnnotation.Location);
                }

                // The connector from peak to box joins the silhouette along with the box, even
                // when no move was needed, so later annotations avoid both; when no peak has this
                // index, nothing is added.
                int idx = thisAnnotation.PeakId;
                var foo = PeakList.Where(x => x.Index == idx);
                if (foo.Count() > 0)
                {
                    var thisPeak = foo.First();
                    var containerRect = thisAnnotation.Location;
                    var peakLocation = new PointF(spectrumPanel.ModelToViewX(thisAnnotation.Mz),
                        spectrumPanel.ModelToViewY(thisPeak.Intensity));
                    var connector = new Connector(peakLocation, containerRect, connectPen);
                    var rects = connector.List;
                    silhouette.AddRange(rects);
                    silhouette.Add(thisAnnotation.Location);
                }
                else
                {
                    Logger.Debug("LayoutEngine", "Could not find peak with id " + idx);
                }
            }
        }

        /// <summary>
        /// SortedDictionary enumerates in ascending distance, so the nearest candidate that is
        /// still free wins; when none is free, the original overlapping location is kept.
        /// </summary>
        private RectangleF GetBestLocation(SortedDictionary<double, RectangleF> dict, RectangleF defaultRectangle)
        {
            foreach (var rect in dict)
            {
                if (!Intersect(rect.Value))
                {
                    return rect.Value;
                }
            }
            return defaultRectangle;
        }

        /// <summary>
        /// Horizontal offset counts double, so moving up 20 pixels scores 20 while moving sideways
        /// 12 scores 24, favouring upward placements.
        /// </summary>
        private static double Distance(PointF p1, PointF p2)
        {
            var x = p1.X - p2.X;
            var y = p1.Y - p2.Y;
            return 2d * Math.Abs(x) + Math.Abs(y);
        }

        /// <summary>
        /// Returns the first silhouette rectangle hit, which MoveSide uses as the rectangle to move
        /// away from.
        /// </summary>
        private bool Intersect(RectangleF rect, out RectangleF intersection)
        {
            foreach (RectangleF tmpRect in silhouette)
            {
                if (!RectangleF.Intersect(rect, tmpRect).Equals(RectangleF.Empty))
                {
                    intersection = tmpRect;
                    return true;
                }
            }
            intersection = RectangleF.Empty;
            return false;
        }

        private bool Intersect(RectangleF rect)
        {
            foreach (RectangleF tmpRect in silhouette)
            {
                var intersection = RectangleF.Intersect(rect, tmpRect);
                if (!intersection.Equals(RectangleF.Empty))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Example: rect X = 100, width 40, collider X = 120 overlap by 20, so rect moves left to X
        /// = 78. Equal X values cause no shift. The result is then clamped to [0, width -
        /// rect.Width].
        /// </summary>
        private static RectangleF MoveSide(RectangleF rect, RectangleF collider, int width)
        {
            RectangleF intersection = RectangleF.Intersect(rect, collider);
            if (collider.X > rect.X)
            {
                rect.X = rect.X - intersection.Width - 2;
            }
            else
                if (collider.X < rect.X)
                {
                    rect.X = rect.X + intersection.Width + 2;
                }

            if (rect.X < 0)
            {
                rect.X = 0;
            }
            else
                if (rect.X + rect.Width > width)
                {
                    rect.X = width - rect.Width;
                }
            return rect;
        }

        /// <summary>
        /// Example: Y = 50 and height 22.8 move to Y = 38.6; at Y = 20 the box snaps to 0, which
        /// ends the upward search and makes Positioning reject that candidate because it requires Y
        /// &gt; 0.
        /// </summary>
        private static RectangleF MoveTop(RectangleF rect)
        {
            if (rect.Y - rect.Height > 0)
            {
                rect.Y = rect.Y - rect.Height / 2;
            }
            else
            {
                rect.Y = 0;
            }
            return rect;
        }

        /// <summary>
        /// The highlight is left untouched; only layout state is cleared.
        /// </summary>
        public void InvalidateData()
        {
            annotationList.Clear();
            reservedAreas.Clear();
            silhouette.Clear();
            resetLocations = true;
            resetObjects = true;
            graphicObjects.Clear();
            graphCount = 0;
            peptideCount = 0;
        }

        /// <summary>
        /// Read only in Draw; passing null turns dimming off.
        /// </summary>
        public void HighlightFragment(Annotation pa)
        {
            highlight = pa;
        }

        /// <summary>
        /// Builds the peak's stem as a vertical line from its top down to the panel's bottom row; a
        /// peak with zero or negative intensity ends with an empty path.
        /// </summary>
        private static void InitPath(Ms2SpectrumPanel spectrumPanel, Ms2Peak thisPeak)
        {
            PointF origin, end;
            if (thisPeak.Intensity > 0)
            {
                origin = new PointF(spectrumPanel.ModelToViewX(thisPeak.Mz),
                    spectrumPanel.ModelToViewY(thisPeak.Intensity));

                end = new PointF(spectrumPanel.ModelToViewX(thisPeak.Mz),
                    spectrumPanel.Height - 1);
            }
            else
            {
                origin = Point.Empty;
                end = Point.Empty;
            }

            thisPeak.Path.Reset();
            if (origin != Point.Empty && end != Point.Empty)
            {
                thisPeak.Path.AddLine(origin, end);
            }
        }
    }
}
