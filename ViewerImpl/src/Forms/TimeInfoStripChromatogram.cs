namespace ViewerImpl.Forms
{
    /// <summary>
    /// The time info strip as it stands under the chromatogram plot.
    /// </summary>
    public class TimeInfoStripChromatogram : TimeInfoStrip
    {
    }
}
