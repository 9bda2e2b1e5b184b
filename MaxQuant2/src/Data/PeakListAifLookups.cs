using BasicLib.Num;

namespace MaxQuant2.Data
{
    /// <summary>
    /// The lookups of the all-ion layer that the full-scan and SIM layers also have. All-ion
    /// fragmentation scans are not linked to a precursor, so no MS/MS scan maps to an all-ion
    /// peak, isotope cluster or multiplet; the intensity corrections are those of the peak list.
    /// </summary>
    public partial class PeakListAif
    {
        public int[] GetMultipletInfoForMsmsScanNumber(int scanNumber, int precursor)
        {
            return null;
        }

        public int GetIsotopeIndexForMsmsScanNumber(int scanNumber, int precursor)
        {
            return -1;
        }

        public int GetPeakIndexForMsmsScanNumber(int scanNumber, int precursor)
        {
            return -1;
        }

        /// <summary>Masses: id, id_L, id_M, id_H</summary>
        public double GetMultipletMass(int id, int index)
        {
            return peakList.GetCalibratedMultipletMassAif(id) + peakList.GetMultipletAif(id).MassDiffs[index];
        }

        public LinearInterpolator IntensityCorrectionMz => peakList.IntensityCorrectionMz;
        public LinearInterpolator IntensityCorrectionRt => peakList.IntensityCorrectionRt;
    }
}
