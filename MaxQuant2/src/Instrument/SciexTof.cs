/*
 * Supplies fixed settings for a time-of-flight instrument, registered in MsInstrument at index 1.
 * It differs from the Orbitrap settings only in a looser isotope tolerance (3 vs 2 ppm), lower
 * correlation values (0.55 vs 0.6) and noise-robust centroiding; the smoothing is the same.
 */
using BasicLib.Util;

namespace MaxQuant2.Instrument
{
    public class SciexTof : MsInstrument
    {
        #region --> Constructors

        public SciexTof(int index) : base(index)
        {
        }

        #endregion

        #region --> Properties

        public override string Name
        {
            get
            {
                return "SCIEX_TOF";
            }
        }

        public override double IsotopePpmTol
        {
            get
            {
                return 3;
            }
        }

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
                return 0.55;
            }
        }

        public override double TheorIsotopeCorrelation
        {
            get
            {
                return 0.55;
            }
        }
        #endregion

        #region --> Methods

        /// <summary>
        /// The median pass runs first and the mean pass then runs on its result, not on the
        /// original profile.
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
                return CentroidApproach.NoiseRobust;
            }
        }

    }
}
