namespace MaxQuant2.Data
{
    /// <summary>
    /// The counts, times and scan lookups of the layer. As in the members beside these, the
    /// pseudo-MS3 full scans stand in for the MS1 scans and the pseudo-MS3 fragment list for the
    /// MS2 scans; the layer has no SIM scans.
    /// </summary>
    public partial class RawFilePseudoMs3Full
    {
        public int Ms1Count
        {
            get { return rawFileLayer.Count; }
        }

        public int Ms2Count
        {
            get { return rawFile.PseudoMs3Fragment.Count; }
        }

        public int SimCount
        {
            get { return 0; }
        }

        public int GetPreviousMs2IndForSimInd(int simInd)
        {
            return -1;
        }

        public int GetNextMs2IndForSimInd(int simInd)
        {
            return GetPreviousMs2IndForSimInd(simInd) + 1;
        }

        public float GetMs1Time(int i)
        {
            return rawFileLayer.GetTime(i);
        }

        public float GetMs2Time(int i)
        {
            return rawFile.PseudoMs3Fragment.GetTime(i);
        }

        public int GetScanNumberFromMs1Index(int i)
        {
            return rawFileLayer.GetScanNumberFromIndex(i);
        }

        public double GetMaxMs2IsolationWidth()
        {
            return rawFile.PseudoMs3Fragment.GetMaxIsolationWidth();
        }

        public float[] Ms1IonInjectionTimes
        {
            get { return rawFileLayer.IonInjectionTimes; }
        }

        public int GetMs1IndexFromRt(float time)
        {
            return rawFileLayer.GetIndexFromRt(time);
        }
    }
}
