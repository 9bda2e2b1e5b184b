using BasicLib.Forms.Base;

namespace ViewerImpl.Forms
{
    /// <summary>
    /// The control that shows a chromatogram (a ChromatogramPaneView) between the axes of a
    /// ChromatogramSpectrumPlot.
    /// </summary>
    public class ChromatogramPane : BasicControl
    {
        public ChromatogramPane() : base(new ChromatogramPaneView())
        {
        }

        public ChromatogramPaneView GetView()
        {
            return (ChromatogramPaneView)View;
        }
    }
}
