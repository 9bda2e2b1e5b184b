namespace MaxQuant2.Realtime
{
    /// <summary>
    /// Represents a peak match with two times: Query & template.
    /// </summary>
    public sealed class RealTimePeakMatch
    {
        private readonly float _queryTime;
        private readonly float _templateTime;

#pragma warning disable 1591
        public float QueryTime { get { return _queryTime;} }
        public float TemplateTime { get { return _templateTime;} }
        /// <summary>
        /// Template minus query, so it is positive when the template elutes later than the query.
        /// </summary>
        public float TimeDiff { get { return _templateTime - _queryTime; } }
#pragma warning restore 1591


        /// <summary>
        /// Ctr.
        /// </summary>
        /// <param name="queryTime">Time of query peak, seconds.</param>
        /// <param name="templateTime">Time of template peak, seconds.</param>
        public RealTimePeakMatch(float queryTime, float templateTime)
        {
            _templateTime = templateTime;
            _queryTime = queryTime;
        }
    }
}
