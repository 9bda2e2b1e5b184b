/*
 * Draws a 3D surface of intensity values over the heat map's current zoom window, with m/z on x
 * and time on y, and textures it with a painted picture of the same window. Refresh asks
 * GridValues for a len-by-len grid and stores it in values, and CreateContent then rebuilds the
 * lights and the mesh. CreateGeometryModel turns grid cells into quads whose height comes from the
 * values, then textures them with the bitmap from PaintOnBackBuffer. That bitmap holds
 * color-scaled values, grid lines, peaks, MS/MS symbols and marked points, placed by
 * ModelToViewX/Y. Most settings are read live from ViewerMainPanel, so it must be set before
 * Refresh.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using BasicLib.Forms.Base;
using BasicLib.Forms.Colors;
using BasicLib.Forms.Scatter;
using BasicLib.Symbol;
using MaxQuant2.Data;
using MaxQuant2.Features;
using MsLib.Data;
using MsLib.Fragment;
using Rawfiles;
using WpfLib.ThreeD;
using Color = System.Drawing.Color;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;

namespace ViewerImpl.Forms
{
	public partial class ThreeDControlWpf : UserControl
	{
		/// <summary>
		/// Backing field for ViewerMainPanel. Nearly every member reads through it, so calling
		/// Refresh or any paint method while it is null throws NullReferenceException.
		/// </summary>
		ViewerMainPanel _viewerMainPanel;

		public ViewerMainPanel ViewerMainPanel
		{
			get { return _viewerMainPanel; }
			set { _viewerMainPanel = value; }
		}

		/// <summary>
		/// The zoom bounds are read from the heat map on every access and never cached here, so a
		/// changed window takes effect at the next Refresh.
		/// </summary>
		private double ZoomXMin
		{
			get {return ViewerMainPanel.HeatMap.WindowXMin;}
		}

		private double ZoomXMax
		{
			get {return ViewerMainPanel.HeatMap.WindowXMax;}
		}

		private double ZoomYMin
		{
			get {return ViewerMainPanel.HeatMap.WindowYMin;}
		}

		private double ZoomYMax
		{
			get {return ViewerMainPanel.HeatMap.WindowYMax;}
		}

		private RunLayer RunLayer
		{
			get { return ViewerMainPanel.RunLayer; }
		}

		private ColorScale ColorScale
		{
			get { return ViewerMainPanel.ColorScale; }
		}

		private ShowPeakMode ShowPeakMode
		{
			get { return ViewerMainPanel.HeatMap.ShowPeakMode; }
		}

		private VisibleData VisibleData
		{
			get { return ViewerMainPanel.HeatMap.visibleData; }
		}

		private int Blur
		{
			get { return ViewerMainPanel.HeatMap.blur; }
		}

		private PeakColorMode PeakColorMode
		{
			get { return ViewerMainPanel.HeatMap.PeakColorMode; }
		}

		private int PeakLineWidth
		{
			get { return ViewerMainPanel.HeatMap.PeakLineWidth; }
		}

		/// <summary>
		/// Grid resolution per side. It is both the number of value samples per axis and the pixel
		/// size of the texture bitmap, so the grid lines hard-coded to end at 299 assume len is
		/// 300.
		/// </summary>
		private const int len = 300;
		/// <summary>
		/// World-space width of the surface. With len 300, the vertex x and y run from -150*800/300
		/// = -400 to 149*800/300, about 397.3.
		/// </summary>
		private const double scale = 800;
        
        public ThreeDControlWpf()
			{
				Init();
			}
		
		/// <summary>
		/// Height scale. After subtracting half the maximum, the highest value lands at z = +350
		/// and a value of zero at z = -350, so the surface spans maximalH in total.
		/// </summary>
		private const double maximalH = 700;
		
        private ModelVisual3D modelVisual3D;
        /// <summary>
        /// Filled only by Refresh from GridValues.Values. It is indexed [j, i], with the column (x)
        /// as the second index, which is why GetValueAt and PaintOnBackBuffer swap the order.
        /// </summary>
        private float[,] values; 
        
        internal bool PositiveMode
		{
			get { return ViewerMainPanel.Positive; }
		}

		/// <summary>
		/// Takes (x, y) and swaps them to read values[j, i], so mesh heights and bitmap pixels
		/// refer to the same grid cell.
		/// </summary>
		protected double GetValueAt(int i, int j)
		{
			return values[j,i];
		}

		private GeometryModel3D CreateGeometryModel()
		{
		    List<Point3D> allPositions = new List<Point3D>();
		    List<int> allTriangleIndices = new List<int>();
		    List<Point> allTextureCoordinates = new List<Point>();
            // The first pass scans all len*len values only to find the maximum that the height
            // scale is built from.
            double globalMaximum = double.MinValue;
			for (int i = 0; i < len; i++)
			{
				for (int j = 0; j < len; j++)
				{
					double h = GetValueAt(i, j);
				    if (h > globalMaximum) {globalMaximum = h;}
				}
			}

            // Half the maximum is used as the offset, so the surface is centred on z = 0. For
            // example, with a maximum of 1000, hScale is 0.7, a value of 1000 gives z = 350, a
            // value of 500 gives z = 0 and a value of 0 gives z = -350.
            double globalMedian = globalMaximum / 2;
            double hScale = maximalH/(float) globalMaximum;

			// The loops stop at len - 1 because each cell also reads the i + 1 and j + 1
			// neighbours. That gives 299*299 = 89,401 cells; at 8 vertices and 12 indices each,
			// this is 715,208 positions and 1,072,812 triangle indices.
			for (int i = 0; i < len - 1; i++)
			{
				for (int j = 0; j < len - 1; j++)
				{
				    double h00 = GetValueAt(i, j) - globalMedian;
				    double h11 = GetValueAt(i + 1, j + 1) - globalMedian;
				    double h01 = GetValueAt(i, j + 1) - globalMedian;
				    double h10 = GetValueAt(i + 1, j) - globalMedian;

					// Shifting by len/2 centres the mesh on the origin, where the camera looks.
					// The texture points use the same shifted grid numbers; WPF stretches the
					// brush over the bounding box of the texture coordinates, so pixel i still
					// lands on vertex column i.
					int ii = i-len/2;
					int jj = j-len/2;
					AddRectangle(allPositions, allTriangleIndices, allTextureCoordinates, new
						Point3D(ii*scale/len, jj*scale/len, h00*hScale),
						new
						Point3D((ii+1)*scale/len, jj*scale/len, h10*hScale),
						new Point3D((ii+1)*scale/len, (jj+1)*scale/len, h11*hScale),
						new
						Point3D(ii*scale/len, (jj+1)*scale/len, h01*hScale),
						new Point(ii, jj),
						new Point(ii+1, jj),
						new Point(ii+1, jj+1),
						new Point(ii, jj+1)
						);
				}
			}

		    // PaintOnBackBuffer returns the bitmap still locked for pixel writes, so it is
		    // unlocked before its Bitmap is turned into the texture.
		    UnsafeBitmap unsafeBitmap = PaintOnBackBuffer();
		    unsafeBitmap.UnlockBitmap();
		    Bitmap bitmap = unsafeBitmap.Bitmap;
		    return CreateGeometry(
		        allPositions, allTriangleIndices, allTextureCoordinates, bitmap);
		}

	    /// <summary>
	    /// Paints the texture in layers: value colors, then grid, peaks, MS/MS symbols and marked
	    /// points. A later layer overwrites the pixels of an earlier one.
	    /// </summary>
	    protected UnsafeBitmap PaintOnBackBuffer()
		{
			// Adjust receives the current grid before any color lookup, so the colors are derived
			// from this refresh's values.
			ColorScale.Adjust(values);
			UnsafeBitmap unsafeBitmap = new UnsafeBitmap(len, len);
			unsafeBitmap.LockBitmap();

			for (int i = 0; i < len; i++)
			{
				for (int j = 0; j < len; j++)
				{
					// values[j, i] goes to pixel (i, j), which keeps the x axis horizontal in the
					// bitmap, matching GetValueAt.
					Color value = ColorScale.GetColor(values[j, i]);
				    unsafeBitmap.SetPixel(i, j, value);
				}
			}

			PaintGrid(unsafeBitmap);

			PeakListLayer pl = RunLayer.PeakListLayer;
			RawFileLayer rf = RunLayer.RawFileLayer;

			// Peaks are drawn only when a mode is chosen and a peak list is loaded. The switch
			// wraps the layers in views for full scan, AIF or SIM data; any other VisibleData
			// throws.
			if (ShowPeakMode != ShowPeakMode.None && RunLayer.PeakListLayer != null)
			{
                IPeakListLayer peakListLayer;
                IRawFileLayer rawFileLayer;
                switch (VisibleData)
                {
                    case VisibleData.FullScan:
                        peakListLayer = new PeakListFullScan(pl, rf);
                        rawFileLayer = new RawFileFullScan(rf);
                        break;
                    case VisibleData.Aif:
                        peakListLayer = new PeakListAif(pl, rf);
                        rawFileLayer = new RawFileAif(rf);
                        break;
                    case VisibleData.Sim:
                        peakListLayer = new PeakListSim(pl, rf);
                        rawFileLayer = new RawFileSim(rf);
                        break;
                    default: throw new Exception("Never get here.");
                }
                PaintPeaks(unsafeBitmap, peakListLayer, rawFileLayer);
			}

		    // Without combined data, no MS/MS hit can be looked up, so every MS/MS symbol is
		    // painted as unidentified (identified = false).
		    CombinedData combinedData = RunLayer.GetCombinedData();
			bool onlySelected = ViewerMainPanel.ShowOnlySelectedMsms;
            if (combinedData == null)
            {
                if (!onlySelected)
                {
                    // Each tuple is (MS2 index, sub-index). Item1 indexes per-scan data and
                    // Ms2ScanNumbers; Item2 picks an entry inside that scan's arrays, such as its
                    // fragmentation type.
                    List<Tuple<int, byte>> ind = rf.GetMs2InRectangle(ZoomXMin, ZoomXMax, (float)ZoomYMin, (float)ZoomYMax);
                    PaintMsms(ind, unsafeBitmap, false, false, ViewerMainPanel.RecalTimes);
                }
                // Selected MS/MS are painted after the unselected ones, with selected = true, so
                // the selection marks end up on top.
                List<Tuple<int, byte>> ind2 = ViewerMainPanel.Ms2Selection.GetSelectionInRectangle(ZoomXMin, ZoomXMax,
                    (float) ZoomYMin, (float) ZoomYMax, rf);
                PaintMsms(ind2, unsafeBitmap, false, true, ViewerMainPanel.RecalTimes);
            }
			else
			{
                // Maps Item1 to the scan number that GetMsmsHit expects.
                int[] scanNumbers = rf.Ms2ScanNumbers;
                
                // idUnspecific receives tuples that have an MsmsHit and is painted with identified
                // = true. idSpecific receives the rest and is painted with identified = false.
                List<Tuple<int, byte>> idUnspecific = new List<Tuple<int, byte>>();
                List<Tuple<int, byte>> idSpecific = new List<Tuple<int, byte>>();

				
                if (!onlySelected)
                {
                    List<Tuple<int, byte>> ind = rf.GetMs2InRectangle(ZoomXMin, ZoomXMax, (float) ZoomYMin, (float) ZoomYMax);
                    foreach (Tuple<int, byte> t in ind)
                    {
                        FragmentationType ft = FragmentationType.FromEnum(rf.GetMs2FragmentationType(t.Item1)[t.Item2]);
                        // A fragmentation type that hides both the identified and the unidentified
                        // symbol is skipped before the hit lookup. PaintMsms later checks the
                        // variant that applies.
                        if (!ft.SymbolVisibleIdentified && !ft.SymbolVisibleUnidentified)
                        {
                            continue;
                        }

                        bool containsMsms = false;
                        // Without MaxQuantParams, no lookup is made, so every tuple goes to
                        // idSpecific and is painted as unidentified.
                        if (ViewerMainPanel.MaxQuantParams != null)
                        {
                            MsmsHit msms = combinedData.GetMsmsHit(
                                ViewerMainPanel.MaxQuantParams, ViewerMainPanel.Run.RawFileName, scanNumbers[t.Item1],
                                t.Item2);
                            if (msms != null)
                            {
                                containsMsms = true;
                            }
                        }
                        if (containsMsms)
                        {
                            idUnspecific.Add(t);
                        }
                        else
                        {
                            idSpecific.Add(t);
                        }
                    }
                    // Identified symbols are drawn first, and unidentified ones are drawn over
                    // them where they overlap.
                    PaintMsms(idUnspecific.ToArray(), unsafeBitmap, true, false, ViewerMainPanel.RecalTimes);
                    PaintMsms(idSpecific.ToArray(), unsafeBitmap, false, false, ViewerMainPanel.RecalTimes);
					// The lists are emptied so the selection pass below reuses them without
					// repainting the unselected symbols.
					idUnspecific.Clear();
					idSpecific.Clear();
                }

                // The selection pass repeats the same split and paints both groups with selected =
                // true.
                List<Tuple<int, byte>> ind2 = ViewerMainPanel.Ms2Selection.GetSelectionInRectangle(ZoomXMin, ZoomXMax,
                    (float) ZoomYMin, (float) ZoomYMax, rf);
                foreach (Tuple<int, byte> t in ind2)
                {
                    FragmentationType ft = FragmentationType.FromEnum(rf.GetMs2FragmentationType(t.Item1)[t.Item2]);
                    if (!ft.SymbolVisibleIdentified && !ft.SymbolVisibleUnidentified)
                    {
                        continue;
                    }

                    bool containsMsms = false;
                    if (ViewerMainPanel.MaxQuantParams != null)
                    {
                        MsmsHit msms = combinedData.GetMsmsHit(
                            ViewerMainPanel.MaxQuantParams, ViewerMainPanel.Run.RawFileName, scanNumbers[t.Item1],
                            t.Item2);
                        if (msms != null)
                        {
                            containsMsms = true;
                        }
                    }
                    if (containsMsms)
                    {
                        idUnspecific.Add(t);
                    }
                    else
                    {
                        idSpecific.Add(t);
                    }
                }
                PaintMsms(idUnspecific.ToArray(), unsafeBitmap, true, true, ViewerMainPanel.RecalTimes);
                PaintMsms(idSpecific.ToArray(), unsafeBitmap, false, true, ViewerMainPanel.RecalTimes);
			}

			// Masses and Times are read as parallel lists by PaintPoints, one symbol per index.
			if (ViewerMainPanel.HeatMap.Masses.Count > 0)
			{
                PaintPoints(unsafeBitmap, HeatMapView.pointColor, HeatMapView.pointSymbol);
			}

            return unsafeBitmap;
		}

		/// <summary>
		/// For each tuple, picks symbol type, size and color from the fragmentation type depending
		/// on identified, then draws one symbol per parent m/z. Selected symbols use
		/// HeatMapView.selectedColor, are centred on the enclosing MS1 time span, and may get an
		/// isolation-window rectangle.
		/// </summary>
		protected void PaintMsms(IList<Tuple<int, byte>> ind, UnsafeBitmap bitmap, bool identified, bool selected, bool recalTimes)
		{
			RawFileLayer rf = ViewerMainPanel.RawFileLayer;
			PeakListLayer pl = ViewerMainPanel.PeakListLayer;
			foreach (Tuple<int, byte> tuple in ind)
			{
				FragmentationType ft = FragmentationType.FromEnum(rf.GetMs2FragmentationType(tuple.Item1)[tuple.Item2]);

				bool visible = identified ? ft.SymbolVisibleIdentified : ft.SymbolVisibleUnidentified;

				if (! visible)
				{
					continue;
				}

				// The enclosing MS1 scan is found from the uncalibrated MS2 time; calibration is
				// applied only afterwards, to the drawn position.
				float time = rf.GetMs2Time(tuple.Item1);

				int ms1Index = rf.GetMs1IndexFromRt(time);

				if (recalTimes)
				{
					time = pl.GetCalibratedRtFromRt(time);
				}

				
				// Default y position from the MS2 time. The unselected branch replaces it with the
				// MS1 span midpoint when the span has two entries.
				int t1 = ModelToViewY(time);

				double[] parentMasses = rf.GetMs2ParentMz(tuple.Item1);

                // A scan with several parent masses gives several symbols on the same row, one for
                // each m/z.
                foreach (double parentMz in parentMasses)
                {
                    int m = ModelToViewX(parentMz);

				    SymbolType st = identified ? ft.SymbolTypeIdentified : ft.SymbolTypeUnidentified;
				    int ss = identified ? ft.SymbolSizeIdentified : ft.SymbolSizeUnidentified;
				    Color color = identified ? ft.SymbolColorIdentified : ft.SymbolColorUnidentified;

					// The first two entries bound the MS1 scan in time. For example, t3 = 10.0 and
					// t4 = 10.4 put the symbol at the midpoint 10.2, and Min/Abs give that result
					// in either order.
					float[] times = rf.GetMs1TimeSpan(ms1Index);
                    float t3 = times[0];
                    float t4 = times[1];
					if (recalTimes)
					{
						t3 = pl.GetCalibratedRtFromRt(t3);
						t4 = pl.GetCalibratedRtFromRt(t4);
					}

					if (selected)
					{
					    color = HeatMapView.selectedColor;
                        int[] x = null;
					    int[] y = null;

					    // GetPath fills x and y with symbol outline offsets for size ss, and
					    // DrawPath draws them relative to the given centre pixel.
					    st.GetPath(ss, ref x, ref y);
					    bitmap.DrawPath(
                            color,
                            m,
                            ModelToViewY(Math.Min(t3, t4) + Math.Abs(t4-t3)/2),
                            x, y);
                        if (ViewerMainPanel.HeatMap.isolationWindow)
                        {
						    double isolationWidth = rf.GetMs2IsolationWidth(tuple.Item1);
						    // A NaN width means no isolation width is known, so only the symbol is
						    // drawn.
						    if (! double.IsNaN(isolationWidth))
						    {
						        // The rectangle covers half the isolation width on each side of
						        // the parent m/z and the MS1 time span vertically. For example,
						        // m/z 500 with width 2 spans 499 to 501; Abs and Min keep the
						        // width and height non-negative whatever the axis order.
						        int left = ModelToViewX(parentMz - isolationWidth/2);
						        int right = ModelToViewX(parentMz + isolationWidth/2);
						        int lower = ModelToViewY(t3);
						        int upper = ModelToViewY(t4);
						        int width = Math.Abs(right - left);
						        int height = Math.Abs(upper - lower);
                                bitmap.DrawRectangle(color, left, Math.Min(lower, upper), width, height);
						    }
                        }
					}
					else
					{
					    int[] x = null;
					    int[] y = null;
					    st.GetPath(ss, ref x, ref y);
					    if (times.Length == 2)
					    {
					        t1 = ModelToViewY(Math.Min(t3, t4) + Math.Abs(t4 - t3)/2);
					    }
					    bitmap.DrawPath(
					        color,
					        m,
					        t1,
					        x, y);
					}
                }
			}
		}

		/// <summary>
		/// Masses[i] and Times[i] give the model position of point i, and path[0] and path[1] hold
		/// the x and y offsets of the symbol outline.
		/// </summary>
		protected void PaintPoints(UnsafeBitmap bitmap, Color c, int[][] path)
		{
			for (int i = 0; i < ViewerMainPanel.HeatMap.Masses.Count; ++i)
			{
				int xx = ModelToViewX(ViewerMainPanel.HeatMap.Masses[i]);
				int yy = ModelToViewY(ViewerMainPanel.HeatMap.Times[i]);
				bitmap.DrawPath(c, xx, yy, path[0], path[1]);
			}
		}

		/// <summary>
		/// Selects the peaks inside the zoom window, drops those the ShowPeakMode filter rejects,
		/// picks a color by PeakColorMode and hands each one to PaintPeak.
		/// </summary>
		private void PaintPeaks(UnsafeBitmap b, IPeakListLayer peakList, IRawFileLayer rawFile)
		{
			if (ShowPeakMode == ShowPeakMode.None)
			{
				return;
			}

			int[] inds = peakList.GetPeaksInRectangle(ZoomXMin, ZoomXMax, ZoomYMin, ZoomYMax, ViewerMainPanel.RecalTimes);
			if (inds.Length == 0)
			{
				return;
			}

		    // Isotope cluster indices are read on first use and then reused. An entry of -1 means
		    // the peak belongs to no cluster, and then it also has no multiplet, polymer or charge
		    // pair.
		    int[] isotopeClusterIndices = peakList.IsotopeClusterIndices;
		    if (isotopeClusterIndices == null)
			{
				peakList.ReadIsotopeClusterIndices();
				isotopeClusterIndices = peakList.IsotopeClusterIndices;
			}

			// A multiplet missing from this map keeps chargePairInd at -1.
			Dictionary<int, int> multiplet2ChargePair = peakList.GetMultiplet2ChargePair();

            foreach (int ind in inds)
                {
                    Peak peak = peakList.GetPeak(ind);

                    int isoInd = isotopeClusterIndices[ind];

                    int multipletInd = -1;
                    int polymerInd = -1;
                    int chargePairInd = -1;

                    IsotopeCluster isotopeCluster = null;
                    if (isoInd != -1)
                    {
                        isotopeCluster = peakList.GetIsotopeCluster(isoInd);
                        multipletInd = isotopeCluster.MultipletIndex;
                        polymerInd = isotopeCluster.PolymerIndex;
                    }
                    if (multipletInd != -1)
                    {
                        if (multiplet2ChargePair.ContainsKey(multipletInd))
                        {
                            chargePairInd = multiplet2ChargePair[multipletInd];
                        }
                    }

                    // Each filter mode requires the matching membership; any other mode lets every
                    // peak in the window through.
                    if (ShowPeakMode == ShowPeakMode.Multiplet && multipletInd == -1)
                    {
                        continue;
                    }
                    if (ShowPeakMode == ShowPeakMode.Isotope && isoInd == -1)
                    {
                        continue;
                    }
                    if (ShowPeakMode == ShowPeakMode.Polymer && polymerInd == -1)
                    {
                        continue;
                    }
                    if (ShowPeakMode == ShowPeakMode.ChargePair && chargePairInd == -1)
                    {
                        continue;
                    }

					Color color;
					// Colors come from FormUtil.GetPredefinedColor, keyed by the group index, so
					// members of one cluster, multiplet or other group share a color. Peaks
					// outside the chosen kind of group are LightGray.
					switch (PeakColorMode)
					{
						case PeakColorMode.ByIsotopeCluster:
                            color = isoInd == -1
								? Color.LightGray
                                : FormUtil.GetPredefinedColor(isoInd);
							break;
						case PeakColorMode.ByMultiplet:
                            color = multipletInd == -1
								? Color.LightGray
                                : FormUtil.GetPredefinedColor(multipletInd);
							break;
						case PeakColorMode.ByPeak:
							color = FormUtil.GetPredefinedColor(ind);
							break;
						case PeakColorMode.ByCharge:
								// ByCharge keys the color by the charge value itself, so all
								// clusters of the same charge get the same color.
								color = isoInd == -1 ? Color.LightGray : FormUtil.GetPredefinedColor(peakList.GetIsotopeCluster(isoInd).Charge);
							break;
						case PeakColorMode.ByPolymer:
						    if (isoInd == -1)
						    {
                                color = Color.LightGray;
						    }
						    else
						    {
						        int polInd = peakList.GetIsotopeCluster(isoInd).PolymerIndex;
                                color = polInd == -1
                                    ? Color.LightGray
                                    : FormUtil.GetPredefinedColor(polInd);
						    }
							break;
						case PeakColorMode.ByChargePair:
                            color = chargePairInd == -1
                                ? Color.LightGray
                                : FormUtil.GetPredefinedColor(chargePairInd);
							break;
						case PeakColorMode.ByAifParent:
							// An AIF parent index of -1 gives LightGray, as with the other
							// groupings.
							int parentInd = peakList.GetAifParentIndex(ind);
							color = parentInd == -1 ? Color.LightGray : FormUtil.GetPredefinedColor(parentInd);
							break;
						default:
							throw new Exception("Unknown case.");
					}

					PaintPeak(b, peak, color, peakList, rawFile, ViewerMainPanel.RecalTimes);
				}
		}

		/// <summary>
		/// Draws a peak as three vertical strokes per scan, at its centre, minimum and maximum m/z,
		/// spanning the scan's time interval. It joins consecutive drawn scans with sloped strokes
		/// and closes the first and last scan with horizontal caps.
		/// </summary>
		private void PaintPeak(UnsafeBitmap b, Peak peak, Color color, IPeakListLayer peakList, IRawFileLayer rawFile, bool recalTimes)
		{
			// A value of -1 marks that no scan has been drawn yet, so the first visible scan gets
			// no joining strokes.
			int lastY = -1;
			int lastXCenter = -1;
			int lastXLeft = -1;
			int lastXRight = -1;

			for (int i = 0; i < peak.Count; ++i)
			{
				int xCenter = ModelToViewX(peak.GetCenterMz(i));
				int xLeft = ModelToViewX(peak.GetMinMz(i));
				int xRight = ModelToViewX(peak.GetMaxMz(i));
				int index = peak.GetScanIndex(i);
				float[] spans = rawFile.GetTimeSpan(index);
				float t0 = spans[0];
				float t1 = spans[1];
				if (recalTimes)
				{
					t0 = peakList.GetCalibratedRtFromRt(t0);
					t1 = peakList.GetCalibratedRtFromRt(t1);
				}

				// Scans whose time interval does not overlap the window are skipped. For example,
				// with ZoomYMin = 20, a span of 19.5 to 20.0 is dropped because t1 <= 20. The next
				// drawn scan is then joined to the last drawn one.
				if (t1 <= ZoomYMin || t0 >= ZoomYMax)
				{
					continue;
				}
				int yFrom = ModelToViewY(t0);
				int yTo = ModelToViewY(t1);

				// The caps are drawn only when the first or last scan itself passes the window
				// test.
				if (i == 0)
				{
					b.DrawLine(color, xLeft, yFrom, xRight, yFrom, false, PeakLineWidth);
				}
			    if (i == peak.Count - 1)
			    {
			        b.DrawLine(color, xLeft, yTo, xRight, yTo, false, PeakLineWidth);
			    }
                
                if (lastXCenter != -1)
				{
					b.DrawLine(color, lastXCenter, lastY, xCenter, yFrom, true, PeakLineWidth);
                    b.DrawLine(color, lastXLeft, lastY, xLeft, yFrom, false, PeakLineWidth);
                    b.DrawLine(color, lastXRight, lastY, xRight, yFrom, false, PeakLineWidth);
				}
			    
				b.DrawLine(color, xCenter, yFrom, xCenter, yTo, true, PeakLineWidth);
			    b.DrawLine(color, xLeft, yFrom, xLeft, yTo, false, PeakLineWidth);
			    b.DrawLine(color, xRight, yFrom, xRight, yTo, false, PeakLineWidth);

			    lastY = yTo;
			    lastXCenter = xCenter;
			    lastXLeft = xLeft;
			    lastXRight = xRight;
			}
		}

		/// <summary>
		/// Maps m/z linearly from the zoom window to 0..len and rounds. For example, window 400-600
		/// and m = 450 give 50/200*300 = 75. Values outside the window give pixels below 0 or above
		/// len.
		/// </summary>
		protected int ModelToViewX(double m)
		{
			return (int)(Math.Round((m-ZoomXMin) / (ZoomXMax-ZoomXMin) * len));
		}

		/// <summary>
		/// Same mapping for time on the y axis. For example, window 10-40 and t = 25 give 15/30*300
		/// = 150.
		/// </summary>
		protected int ModelToViewY(double t1)
		{
			return (int)(Math.Round((t1-ZoomYMin) / (ZoomYMax-ZoomYMin) * len));
		}

		/// <summary>
		/// Inverse of ModelToViewX without rounding. With window 400-600, x = 75 gives 400 +
		/// 75*200/300 = 450.
		/// </summary>
		public double ViewToModelX(int x)
		{
			return ZoomXMin + x * (ZoomXMax - ZoomXMin) / len;
		}

		public float ViewToModelY(int y)
		{
			return (float)(ZoomYMin + y * (ZoomYMax - ZoomYMin) / len);
		}

		/// <summary>
		/// Draws vertical lines for the x tics and horizontal lines for the y tics across the full
		/// bitmap (0 to 299), then optional lines where x or y equals zero. The second tic array is
		/// drawn only with GridType.All.
		/// </summary>
		protected void PaintGrid(UnsafeBitmap backBuffer)
		{
			if (ViewerMainPanel.HeatMap.XTics != null && ViewerMainPanel.HeatMap.VerticalGrid != GridType.None)
			{
				Color c = ViewerMainPanel.HeatMap.VerticalGridColor;
				double[][] xTics = ViewerMainPanel.HeatMap.XTics;
				foreach (int xx in xTics[0].Select(ModelToViewX))
				{
					backBuffer.DrawLine(c, xx, 0, xx, 299, true, ViewerMainPanel.HeatMap.VerticalGridWidth);
				}

				if (ViewerMainPanel.HeatMap.VerticalGrid == GridType.All)
				{
					foreach (int xx in xTics[1].Select(ModelToViewX))
					{
						backBuffer.DrawLine(c, xx, 0, xx, 299, true, ViewerMainPanel.HeatMap.VerticalGridWidth);
					}
				}
			}

			if (ViewerMainPanel.HeatMap.YTics != null && ViewerMainPanel.HeatMap.HorizontalGrid != GridType.None)
			{
				Color c = ViewerMainPanel.HeatMap.HorizontalGridColor;
				double[][] yTics = ViewerMainPanel.HeatMap.YTics;
				foreach (int yy in yTics[0].Select(ModelToViewY))
				{
					backBuffer.DrawLine(c, 0, yy, 299, yy, true, ViewerMainPanel.HeatMap.HorizontalGridWidth);
				}

				if (ViewerMainPanel.HeatMap.HorizontalGrid == GridType.All)
				{
					foreach (int yy in yTics[1].Select(ModelToViewY))
					{
						backBuffer.DrawLine(c, 0, yy, 299, yy, true, ViewerMainPanel.HeatMap.HorizontalGridWidth);
					}
				}
			}

			if (ViewerMainPanel.HeatMap.HorizontalZeroVisible)
			{
				Color c = ViewerMainPanel.HeatMap.HorizontalZeroColor;
				int y = ModelToViewY(0);
				backBuffer.DrawLine(c, 0, y, 299, y, false, ViewerMainPanel.HeatMap.HorizontalZeroWidth);
			}
			if (ViewerMainPanel.HeatMap.VerticalZeroVisible)
			{
				Color c = ViewerMainPanel.HeatMap.VerticalZeroColor;
				int x = ModelToViewX(0);
				backBuffer.DrawLine(c, x, 0, x, 299, false, ViewerMainPanel.HeatMap.VerticalZeroWidth);
			}
		}
		
        /// <summary>
        /// Builds the viewport and camera once. The camera sits at (-1000, 1000, 900) and looks
        /// along (40, -40, -40) with z up, matching the height axis of the mesh. The
        /// TrackballDecorator wraps the viewport for mouse rotation, and CreateContent later fills
        /// modelVisual3D.
        /// </summary>
        public void Init()
        {
            // Define camera
            Viewport3D myViewport3D = new Viewport3D();
            {
                myViewport3D.Camera = new PerspectiveCamera
                {
                    Position = new Point3D(-1000, 1000, 900),
                    LookDirection = new Vector3D(scale/20, -scale/20, -scale/20),
                    UpDirection = new Vector3D(0, 0, 1)
                };
                myViewport3D.ClipToBounds = false;

                modelVisual3D = new ModelVisual3D();
                myViewport3D.Children.Add(modelVisual3D);
            }

            AddChild(new TrackballDecorator { Content = myViewport3D });
        }

        /// <summary>
        /// Rebuilds the whole model group on each call: a white directional light, a gray ambient
        /// light so faces turned away stay visible, and a fresh mesh. The group then replaces
        /// modelVisual3D.Content.
        /// </summary>
        private void CreateContent()
        {
            {
                Model3DGroup group1 = new Model3DGroup();
                {
                    // Lights
                    {
                        group1.Children.Add(new DirectionalLight
                        {
                            Color = Colors.White,
                            Direction = new Vector3D(-1, -1, -3)
                        });
                        group1.Children.Add(new AmbientLight
                        {
                            Color = System.Windows.Media.Color.FromArgb(255, 85, 85, 85)
                        });
                    }
                    group1.Children.Add(CreateGeometryModel());
                }
                modelVisual3D.Content = group1;
            }
        }
        
        /// <summary>
        /// The positions, indices and texture points are parallel by vertex, as AddRectangle
        /// appends them together. The bitmap becomes a diffuse image brush over the whole mesh.
        /// </summary>
        private static GeometryModel3D CreateGeometry(IEnumerable<Point3D> allPositions, 
            IEnumerable<int> allTriangleIndices, 
            IEnumerable<Point> allTextureCoordinates,
            Bitmap bm)
        {
            return new GeometryModel3D
            {
                Geometry = new MeshGeometry3D
                {
                    Positions = new Point3DCollection(allPositions),
                    TriangleIndices = new Int32Collection(allTriangleIndices),
                    TextureCoordinates = new PointCollection(allTextureCoordinates)
                },
                Material = new DiffuseMaterial
                {
                    Brush = new ImageBrush { ImageSource = ToBitmapSource(bm) }
                }
            };
        }

        /// <summary>
        /// Frees the GDI bitmap handle that Bitmap.GetHbitmap creates, which the .NET Bitmap does
        /// not release on its own.
        /// </summary>
        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// The HBITMAP created by GetHbitmap is released after the conversion. If the conversion fails, null
        /// is returned and the brush has no image.
        /// </summary>
        public static BitmapSource ToBitmapSource(Bitmap source)
        {
            BitmapSource bitSrc;

            var hBitmap = source.GetHbitmap();

            try
            {
                // Int32Rect.Empty converts the whole bitmap, and IntPtr.Zero means no palette is
                // passed.
                bitSrc =
                    Imaging.CreateBitmapSourceFromHBitmap(
                            hBitmap, IntPtr.Zero, Int32Rect.Empty,
                            BitmapSizeOptions.FromEmptyOptions());
            }
            catch (Win32Exception)
            {
                bitSrc = null;
            }
            finally
            {
                DeleteObject(hBitmap);
            }

            return bitSrc;
        }

        /// <summary>
        /// Adds the quad p1-p2-p3-p4 twice, split along the p2-p4 diagonal. The second copy uses
        /// the opposite winding, so the surface is drawn from above and below without a
        /// BackMaterial. size is the vertex count before each copy, so the indices point at the
        /// vertices just added.
        /// </summary>
        private static void AddRectangle(ICollection<Point3D> allPositions, 
            ICollection<int> allTriangleIndices, 
            ICollection<Point> allTextureCoordinates,
            Point3D p1, Point3D p2, Point3D p3, Point3D p4,
            Point q1, Point q2, Point q3, Point q4)
        {
            int size = allPositions.Count;
            allPositions.Add(p1);
            allPositions.Add(p2);
            allPositions.Add(p3);
            allPositions.Add(p4);

            allTextureCoordinates.Add(q1);
            allTextureCoordinates.Add(q2);
            allTextureCoordinates.Add(q3);
            allTextureCoordinates.Add(q4);

            allTriangleIndices.Add(size);
            allTriangleIndices.Add(size+1);
            allTriangleIndices.Add(size+3);
            allTriangleIndices.Add(size+1);
            allTriangleIndices.Add(size+2);
            allTriangleIndices.Add(size+3);


            size = allPositions.Count;
            allPositions.Add(p1);
            allPositions.Add(p2);
            allPositions.Add(p3);
            allPositions.Add(p4);

            allTextureCoordinates.Add(q1);
            allTextureCoordinates.Add(q2);
            allTextureCoordinates.Add(q3);
            allTextureCoordinates.Add(q4);

            allTriangleIndices.Add(size);
            allTriangleIndices.Add(size + 3);
            allTriangleIndices.Add(size + 1);
            allTriangleIndices.Add(size + 1);
            allTriangleIndices.Add(size + 3);
            allTriangleIndices.Add(size + 2);
        }

        /// <summary>
        /// Size changes do not rebuild the mesh; only Refresh does.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
        }

        /// <summary>
        /// Ensures the heat map has a window, then asks GridValues for len samples per axis,
        /// starting at each window minimum with step (max - min)/len. For example, a time window of
        /// 10-40 gives a step of 0.1. The result replaces values, and the 3D content is rebuilt
        /// from it.
        /// </summary>
        public void Refresh()
        {
        	if (! ViewerMainPanel.HeatMap.HasWindow)
        	{
        		ViewerMainPanel.SetWindowFromView();
        	}

        	// Without a run layer there is nothing to sample, and the previous content stays
        	// shown.
        	if (RunLayer == null)
        	{
        		return;
        	}

        	GridValues gv = new GridValues(
            RunLayer, ZoomYMin, (ZoomYMax - ZoomYMin) / len, len, ZoomXMin, (ZoomXMax - ZoomXMin) / len, len, Blur, VisibleData, PositiveMode,
			ViewerMainPanel.RecalMasses, ViewerMainPanel.RecalTimes);
			
        	// Values is read right after Start returns, so the grid is assumed complete by then.
        	gv.Start();
            values = gv.Values;

            CreateContent();

            InvalidateVisual();
		}
	}
}
