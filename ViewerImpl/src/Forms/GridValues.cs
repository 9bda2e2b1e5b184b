using MaxQuant2.Data;

namespace ViewerImpl.Forms
{
    /// <summary>
    /// The intensities of one run layer binned onto a retention time x m/z grid for a map image,
    /// computed by Start. Values[i, j] is row i (time) and column j (m/z).
    /// </summary>
    public class GridValues
    {
        private readonly RunLayer runLayer;
        private readonly double timeMin, timeStep, mzMin, mzStep;
        private readonly int timeCount, mzCount, blur;
        private readonly VisibleData visibleData;
        private readonly bool recalMasses, recalTimes;
        private volatile bool aborted;

        /// <summary>
        /// The layer already is the one of the wanted polarity, so positive is not needed to
        /// compute the grid.
        /// </summary>
        public GridValues(RunLayer runLayer, double timeMin, double timeStep, int timeCount, double mzMin, double mzStep,
            int mzCount, int blur, VisibleData visibleData, bool positive, bool recalMasses, bool recalTimes)
        {
            this.runLayer = runLayer;
            this.timeMin = timeMin;
            this.timeStep = timeStep;
            this.timeCount = timeCount;
            this.mzMin = mzMin;
            this.mzStep = mzStep;
            this.mzCount = mzCount;
            this.blur = blur;
            this.visibleData = visibleData;
            this.recalMasses = recalMasses;
            this.recalTimes = recalTimes;
        }

        public float[,] Values { get; private set; }

        /// <summary>
        /// Computes the grid, unless the computation has been aborted before.
        /// </summary>
        public void Start()
        {
            if (aborted || runLayer == null) return;
            Values = MsUtil.GetValuesOnGrid(runLayer.RawFileLayer, runLayer.PeakListLayer, timeMin, timeStep, timeCount,
                mzMin, mzStep, mzCount, blur, visibleData, recalMasses, recalTimes);
        }

        public void Abort()
        {
            aborted = true;
        }
    }
}
