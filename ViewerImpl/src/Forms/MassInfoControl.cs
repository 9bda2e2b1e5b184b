using BasicLib.Forms.Base;

namespace ViewerImpl.Forms
{
    /// <summary>
    /// The horizontal strip under the map that shows and edits the m/z trace markers
    /// (a MassInfoStripPointersView).
    /// </summary>
    public class MassInfoControl : BasicControl
    {
        public MassInfoControl() : base(new MassInfoStripPointersView { Horizontal = true })
        {
        }

        public MassInfoStripPointersView GetView()
        {
            return (MassInfoStripPointersView)View;
        }

        public HeatMapView HeatMap
        {
            set { GetView().HeatMap = value; }
        }

        public ViewerMainPanel ViewerMainPanel
        {
            set { GetView().ViewerMainPanel = value; }
        }
    }
}
