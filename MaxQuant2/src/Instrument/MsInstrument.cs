/*
 * Defines the settings each supported mass spectrometer exposes: tolerances, correlation
 * thresholds, a centroiding mode and a smoothing step. Two instances are created statically and
 * gathered in a fixed array, each carrying its position in that array as Index. FromName picks an
 * instance by name, ignoring case, and AllInstrumentsString lists the names in the same order as
 * AllInstruments.
 */
namespace MaxQuant2.Instrument
{
    using System.Linq;

    public abstract class MsInstrument
    {
        #region --> Constructors

        protected MsInstrument(int index)
        {
            this.Index = index;
        }
        #endregion

        #region --> Nested

        public enum CentroidApproach
        {
            Normal,
            NoiseRobust
        }
        #endregion

        #region --> Fields

        /// <summary>
        /// The index passed here must equal the instance's position in allInstruments.
        /// </summary>
        public static readonly MsInstrument thermoOrbi = new ThermoFtmsInstrument(0);

        public static readonly MsInstrument sciexTof = new SciexTof(1);
        #endregion

        #region --> Properties

        public abstract string Name { get; }

        public abstract double IsotopePpmTol { get; }

        public abstract double CentroidMatchPpm { get; }

        public abstract double ValleyFactor { get; }

        public abstract double IsotopeTimeCorrelation { get; }

        public abstract double TheorIsotopeCorrelation { get; }

        /// <summary>
        /// retrieves all known MsInstruments as array
        /// </summary>
        public static MsInstrument[] AllInstruments
        {
            get
            {
                return allInstruments;
            }
        }

        /// <summary>
        /// retrieves the names of all known MsInstruments as array
        /// </summary>
        public static string[] AllInstrumentsString
        {
            get
            {
                var all = new string[AllInstruments.Length];
                for (int i = 0; i < all.Length; i++)
                {
                    all[i] = AllInstruments[i].Name;
                }
                return all;
            }
        }

        /// <summary>
        /// index corresponds to order in AllInstruments
        /// </summary>
        public int Index { get; private set; }

        public abstract CentroidApproach Centroiding { get; }
        #endregion

        /// <summary>
        /// Static initializers run in textual order, so this array must stay below the two
        /// instances; placed above them it would hold nulls.
        /// </summary>
        private static readonly MsInstrument[] allInstruments = { thermoOrbi, sciexTof };

        #region --> Methods

        public static MsInstrument FromName(string fragName)
        {
            // A null name yields null, while a name matching no instrument throws.
            if (fragName == null)
            {
                return null;
            }

            // The first match is returned, so "orbitrap" and "ORBITRAP" both give the Orbitrap
            // instance.
            foreach (var instrument in AllInstruments.Where(t => t.Name.ToLower().Equals(fragName.ToLower())))
            {
                return instrument;
            }

            throw new System.Exception("Never get here.");
        }


        public abstract float[] SmoothIntensityProfile(float[] origProfile);

        public override string ToString()
        {
            return Name;
        }

        #endregion
    }
}
