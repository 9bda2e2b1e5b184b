/*
 * Helpers for the spectrum viewer that read MS2 spectra without empty peaks and render the region
 * around an evidence as a heat map image. GetFilteredMasses picks the MSMS data by precursor
 * count, then delegates to GetFilteredMs2Spectrum and disposes that data. ProvideHeatMap builds a
 * PlaneViewer and HeatMap, lets SetupHeatMap set the colour scale, window and zoom from the
 * evidence, selects one MS2 scan, computes the values and captures the viewer with CreateBitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BasicLib.Data;
using BasicLib.Forms;
using BasicLib.Graphic;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Evidence;
using MaxQuant2.Forms.Ms2;
using MaxQuant2.Search;
using MsLib.Data;
using MsLib.Fragment;
using Rawfiles;
using Utils;
using ViewerImpl.Forms;

namespace ViewerImpl.SpectrumView
{
    public static class ViewerUtil
    {
        /// <summary>
        /// Reads from MsmsData for a single-precursor scan and from MsmsDataMsx otherwise, keeps
        /// only the masses of the filtered spectrum, and disposes the chosen data object before
        /// returning.
        /// </summary>
        public static IEnumerable<double> GetFilteredMasses(int scannumber, byte precursor, RunLayer run)
        {
            RawFileLayer rawFile = run.RawFileLayer;
            int ms2Index = rawFile.GetMs2IndexFromScanNumber(scannumber);
            MsmsData msmsData = rawFile.GetPrecursorCount(ms2Index) == 1 ? run.MsmsData : run.MsmsDataMsx;
            string ana, frag;
            // The analyzer and fragmentation outputs are not used here.
            var masses = GetFilteredMs2Spectrum(
                scannumber,
                precursor,
                msmsData,
                out ana,
                out frag
                ).masses;
            msmsData.Dispose();
            return masses;
        }

        /// <summary>
        /// Reads one spectrum by scan number and precursor index and removes zero-intensity peaks.
        /// The same indices are taken out of both arrays, so each mass stays paired with its
        /// intensity. If either array is null, the spectrum is built from the arrays unfiltered.
        /// </summary>
        public static AbstractSpectrum GetFilteredMs2Spectrum(
            int scanNumber,
            byte precursor,
            MsmsData msmsData,
            out string massAnalyzer,
            out string fragmentation
            )
        {
            double[] masses;
            float[] intensities;
            msmsData.GetSpectrumFromScanNumber(scanNumber, precursor, out masses, out intensities, out massAnalyzer, out fragmentation);
            // FILTERING ZERO PEAKS //
            if (masses != null && intensities != null)
            {
                int[] zeroIntensity = ArrayUtils.IndicesOf(intensities, 0);
                intensities = ArrayUtils.Remove(intensities, zeroIntensity);
                masses = ArrayUtils.Remove(masses, zeroIntensity);
            }
            return new AbstractSpectrum(
                masses,
                intensities,
                SpectrumType.Filtered,
                PeakType.Filtered
                )
            {
                Visible = true,
            };
        }

        /// <summary>
        /// Keeps only peaks with positive intensity. The result is the raw spectrum of the MS2
        /// scan.
        /// </summary>
        public static AbstractSpectrum GetMs2Spectrum(int index, RawFileLayer rawFile)
        {
            var sp = rawFile.GetMs2Spectrum(index,false);

            List<double> masses = new List<double>();
            List<float> intensities = new List<float>();

            // The filtered variant drops only intensities equal to zero, while this keeps strictly
            // positive ones, so negative intensities are dropped too.
            for (int i = 0; i < sp.Count; i++)
			{
                if (sp.GetIntensity(i) > 0)
                {
                    masses.Add(sp.GetMass(i));
                    intensities.Add(sp.GetIntensity(i));
                }
            }

            // Only the first fragmentation type reported for the scan is kept.
            return new AbstractSpectrum(masses.ToArray(), intensities.ToArray(), SpectrumType.Raw, PeakType.Normal)
            {
                Analyzer = rawFile.GetMs2MassAnalyzer(index),
                SignalType = rawFile.GetMs2SignalType(index),
                Fragmentation = rawFile.GetMs2FragmentationType(index)[0]
            };
        }

        /// <summary>
        /// The colour scale is always set up. The window, range and zoom are set only when
        /// evidenceId is not -1 and the evidence exists; otherwise they are left as they are.
        /// </summary>
        private static void SetupHeatMap(int evidenceId, CombinedData combinedData, HeatMap heatMap, PlaneViewer planeViewer, PeakListLayer pll, GroupParams param )
        {
            heatMap.GetView2().ColorScale = new BasicLib.Forms.Colors.ColorScale();

            heatMap.GetView2().ColorScale.InitColors(
                new[] { Color.White, Color.Yellow, Color.Green },
                new[] { 0.2, 0.4, 0.85 }
                );

            heatMap.GetView2().ColorScale.IsLogarithmic = true;
            // Evaluates to 2e+11, the upper end of the logarithmic scale.
            heatMap.GetView2().ColorScale.Max = Math.Max(10.0000000000002, 2e+11);
            if (evidenceId != -1)
            {
                AbstractEvidence ev = combinedData.GetEvidenceAt(evidenceId);
                if (ev != null)
                {
                    heatMap.GetView2().ShowIsolationWindow = true;
                    PeakColorMode p;
                    ShowPeakMode s;
                    // Multiplet evidence is coloured by multiplet and shows multiplet peaks, and
                    // isotope MS/MS evidence shows isotope peaks. Any other type shows all peaks,
                    // coloured by isotope cluster.
                    if (ev is MultipletEvidence)
                    {
                        p = PeakColorMode.ByMultiplet;
                        s = ShowPeakMode.Multiplet;
                    }
                    else if (ev is IsotopeMsmsEvidence)
                    {
                        p = PeakColorMode.ByIsotopeCluster;
                        s = ShowPeakMode.Isotope;
                    }
                    else
                    {
                        p = PeakColorMode.ByIsotopeCluster;
                        s = ShowPeakMode.All;
                    }
                    heatMap.GetView2().PeakColorMode = p;
                    heatMap.GetView2().ShowPeakMode = s;

                    IList<double> mzTraces = ViewerMainPanel.GetMzTraces(ev, combinedData, pll, param);
                    // The m/z window runs from 1/charge below the first trace to 1/charge above
                    // the last, so the trace list must be non-empty. Example: charge 2 with traces
                    // from 500.0 to 501.5 gives 499.5 to 502.0.
                    double minmz = mzTraces[0] - 1.0 / ev.Charge;
                    double maxmz = mzTraces[mzTraces.Count - 1] + (0.5 / ev.Charge + 0.5 / ev.Charge );

                    double minrt = ev.RetentionTimeMin;
                    double maxrt = ev.RetentionTimeMax;
                    // The window and range add 5% of the retention time span at each end, and the
                    // zoom adds 30% of each span. Example: times 10 to 12 give a range of 9.9 to
                    // 12.1 and a vertical zoom of 9.4 to 12.6; m/z 499.5 to 502.0 gives a
                    // horizontal zoom of 498.75 to 502.75.
                    double factor = 0.30;
                    double mzFactorZoomShowLess = (maxmz - minmz) * 0.3;

                    double rtFactor = (maxrt - minrt) * factor;

                    heatMap.GetView2().DefineWindow(minmz ,
                        maxmz,
                        ev.RetentionTimeMin - 0.05 * (maxrt - minrt),
                        ev.RetentionTimeMax + 0.05 * (maxrt - minrt));

                    planeViewer.SetRange(minmz ,
                        maxmz,
                        ev.RetentionTimeMin - 0.05 * (maxrt - minrt),
                        ev.RetentionTimeMax + 0.05 * (maxrt - minrt));

                    planeViewer.SetHorizontalZoom(
                        minmz - (mzFactorZoomShowLess),
                        maxmz + (mzFactorZoomShowLess));
                    planeViewer.SetVerticalZoom(
                        minrt - rtFactor,
                        maxrt + rtFactor);
                }
            }
        }

        /// <summary>
        /// Builds the viewer off-screen at the given size, sets it up for one evidence and one MS2
        /// selection, and returns its image, or null if capture fails. groupIndex must be a valid
        /// index into mqpar.groups.
        /// </summary>
        public static Image ProvideHeatMap(int evidenceId, Tuple<int,byte> pair, Run run, CombinedData combinedData, MaxQuantParams mqpar, int groupIndex, Size size)
        {
            PlaneViewer planeViewer = new PlaneViewer()
            {
                Dock = DockStyle.Fill,
                Size = size,
                MenuStripVisible = false,
                FullAxesVisible = false,
                HasDefineWindow = true,
                MajorTickLength = 6,
                MajorTickLineWidth = 0.5f,
                MinorTickLength = 3,
                MinorTickLineWidth = 0.5f,
                XLabel = "m/z",
                YLabel = "Time"

            };

            planeViewer.BottomAxis.Visible = true;
            planeViewer.LeftAxis.Visible = true;

            HeatMap heatMap = new HeatMap()
            {
                Dock = DockStyle.Fill
            };
            heatMap.GetView2().MaxQuantParams = mqpar;
            planeViewer.InitializeZoomablePlane(heatMap.GetView2());
            heatMap.GetView2().PrevWidth = heatMap.Width;
            heatMap.GetView2().PrevHeight = heatMap.Height;

            RunLayer posLayer = run.GetPosLayer();
            // When GetPosLayer returns null, SetupHeatMap gets a null peak list layer and no MS2
            // scan is selected.
            PeakListLayer pll = posLayer == null ? null : posLayer.PeakListLayer;
            SetupHeatMap(evidenceId, combinedData, heatMap, planeViewer, pll, mqpar.groups[groupIndex]);
            var fragTypes = FragmentationType.AllTypes;
            foreach (var fragType in fragTypes)
            {
                //we want to see the unidentified masses for all tabs
                fragType.SymbolVisibleIdentified = true;
                fragType.SymbolVisibleUnidentified = true;
            }
            heatMap.GetView2().Run = run;
            // A fresh Ms2Selection is assigned before selecting, so pair is the only selection.
            heatMap.GetView2().Ms2Selection = new Ms2Selection();
            // posLayer is checked for null here, as it is for pll above.
            if (posLayer != null)
                heatMap.GetView2().Ms2Selection.Select(new List<Tuple<int, byte>> { pair }, false, false, posLayer.RawFileLayer);
            heatMap.GetView2().PaintBackground = false;
            // The values are computed on the calling thread, so the heat map holds its data before
            // the capture below.
            heatMap.GetView2().ForceRecalcValuesWithoutThread(heatMap.Width, heatMap.Height);
            heatMap.Invalidate();

            Image image = CreateBitmap(planeViewer);

            return image;
        }

        /// <summary>
        /// Creating the control's handle lets CreateGraphics and DrawToBitmap work on a control
        /// that was never shown. The bitmap takes the control's size and the resolution of its
        /// Graphics. An ArgumentException, such as the Bitmap constructor's for a zero width or
        /// height, disposes any partly made bitmap and yields null.
        /// </summary>
        private static Image CreateBitmap(Control control)
        {
            Bitmap bmp = null;
            try
            {
                control.CreateControl();
                Graphics g = control.CreateGraphics();
                Rectangle r = new Rectangle(new Point(0, 0), control.Size);
                bmp = new Bitmap(r.Width, r.Height, g);
                control.DrawToBitmap(bmp, r);
                g.Dispose();
            }
            catch (ArgumentException)
            {
                if (bmp != null)
                    bmp.Dispose();
                bmp = null;
            }
            return bmp;
        }
    }
}
