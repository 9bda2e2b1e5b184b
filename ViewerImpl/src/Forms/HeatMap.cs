using BasicLib.Forms.Base;

namespace ViewerImpl.Forms
{
    /// <summary>
    /// The control that shows an m/z - retention time intensity map (a HeatMapView).
    /// </summary>
    public class HeatMap : BasicControl
    {
        public HeatMap() : base(new HeatMapView())
        {
        }

        public HeatMapView GetView2()
        {
            return (HeatMapView)View;
        }
    }
}
