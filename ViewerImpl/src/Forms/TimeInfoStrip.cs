using BasicLib.Forms.Base;

namespace ViewerImpl.Forms
{
    /// <summary>
    /// The strip beside a map that shows the chromatogram over the map's time range
    /// (a TimeInfoStripChromatogramView).
    /// </summary>
    public class TimeInfoStrip : BasicControl
    {
        public TimeInfoStrip() : base(new TimeInfoStripChromatogramView())
        {
        }

        public TimeInfoStripChromatogramView GetView()
        {
            return (TimeInfoStripChromatogramView)View;
        }
    }
}
