/*
 * Supplies fixed settings for an Orbitrap instrument, registered in MsInstrument at index 0, with
 * normal centroiding and the tighter isotope tolerance of the two instruments.
 */
using BasicLib.Util;

namespace MaxQuant2.Instrument
{
    
    public class ThermoFtmsInstrument : MsInstrument
    {
        #region --> Constructors

        public ThermoFtmsInstrument(int index) : base(index)
        {
        }
        #endregion

        #region --> Properties

        public override string Name
        {
            get
            {
                return "Orbitrap";
            }
        }

        public override double IsotopePpmTol
        {
            get
            {
                return 2;
            }
        }

        /// <summary>
        /// The mass difference search uses this value as its ppm window around each target mass.
        /// </summary>
        public override double CentroidMatchPpm
        {
            get
            {
                return 7.5;
            }
        }

        public override double ValleyFactor
        {
            get
            {
                return 1.4;
            }
        }

        public override double IsotopeTimeCorrelation
        {
            get
            {
                return .6; // FTMS high resolution
            }
        }

        public override double TheorIsotopeCorrelation
        {
            get
            {
                return .6; // FTMS high resolution
            }
        }
        #endregion

        #region --> Methods

        /// <summary>
        /// Same median-then-mean smoothing as the TOF instrument; the two are separate copies, so
        /// changing one leaves the other as it is.
        /// </summary>
        public override float[] SmoothIntensityProfile(float[] origProfile)
        {
            var smoothInt = origProfile.SmoothMedian(1);
            smoothInt = smoothInt.SmoothMean(2);
            return smoothInt;
        }
        #endregion

        public override CentroidApproach Centroiding
        {
            get
            {
                return CentroidApproach.Normal;
            }
        }

    }
}
