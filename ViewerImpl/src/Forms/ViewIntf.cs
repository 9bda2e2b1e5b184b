/*
 * Shared types for the viewer: event delegates, enums for peak colouring, peak display, plot
 * style, mouse modes and data layout, and the interfaces a viewer model uses to create its panels.
 * IViewerModel builds the right-side panel and the MS/MS viewer inside a given container; the
 * right side is then given a results folder and the main panel.
 */
using System;
using System.Windows.Forms;
using ViewerImpl.Msms;

namespace ViewerImpl.Forms
{
    public delegate void InvalidateDependantsHandler(object source, EventArgs e);

    public delegate void DataNeedHandler(object source, EventArgs e);

    public enum PeakColorMode
    {
        /// <summary>
        /// Numbering starts at zero and later members count up by one, so ByAifParent is 6.
        /// </summary>
        ByIsotopeCluster = 0,
        ByMultiplet,
        ByCharge,
        ByChargePair,
        ByPolymer,
        ByPeak,
        ByAifParent
    };

    public enum ShowPeakMode
    {
        None = 0,
        All,
        Multiplet,
        Polymer,
        ChargePair,
        Isotope
    };

    public enum SpectrumPlotStyle
    {
        Line = 0,
        Sticks,
        LinesPoints
    };

    public enum ZoomablePlaneMouseMode
    {
        Zoom = 0,
        Move,
        Select,
        DefineWindow,
        None
    };

    public enum ShowMsmsFromSite
    {
        None = 0,
        BestIdentified,
        BestLocalized
    };

    /// <summary>
    /// Carries index bounds imin to imax and jmin to jmax for a two-dimensional zoom.
    /// </summary>
    public delegate void ViewZoom2DChangeHandler(object source, int imin, int imax,
        int jmin, int jmax, bool relativeToVisibleAxis);


    public enum DataStyle { All = 0, Raw, Filtered, Predicted, Aif };

    public enum DirectoryStyle { AllinOne = 0, OnePerFile };


    // Methods that connect view with model
    public interface IViewerModel
    {
        IViewerRightSide CreateRightSide(Control container);
        IMs2SpectrumViewer CreateMs2Viewer(Control container);
    }

    public interface IViewerRightSide
    {
        void SetResultTables(string combinedFolder);
        ViewerMainPanel ViewerMainPanel { set; }
        void RefreshMe();
    }
}
