/*
 * Pairs a query time with a template time for one match; TimeDiff is the template time minus the
 * query time, so 12.5 and 12.0 give 0.5.
 */
namespace MaxQuant2.Realtime
{
    public class RealTimePeakMatch
    {
        private readonly float queryTime;
        private readonly float templateTime;

        public RealTimePeakMatch(float queryTime, float templateTime)
        {
            this.queryTime = queryTime;
            this.templateTime = templateTime;
        }

        public float TemplateTime => templateTime;
        public float QueryTime => queryTime;
        public float TimeDiff => templateTime - queryTime;
    }
}
