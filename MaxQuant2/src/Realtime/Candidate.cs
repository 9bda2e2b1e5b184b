namespace MaxQuant2.Realtime {

    /// <summary>
    /// A precursor candidate found during real-time acquisition: its m/z, charge, intensities and
    /// the matching SILAC partner positions.
    /// </summary>
    public class Candidate
    {
        private readonly double _mz;
        private readonly int _charge;
        private readonly float _sumIntensity;
        private readonly float _maxIntensity;
        private readonly double[] _silacMzs;
        private readonly float[] _silacIntensities;
        private readonly RealTimePeak _refPeak;

        /// <summary>
        /// The arrays are stored by reference, not copied, so later changes by the caller show
        /// through SilacMzs and SilacIntensities.
        /// </summary>
        public Candidate(float sumIntensity, float maxIntensity, double mz, int charge, double[] silacMzs, float[] silacIntensities, RealTimePeak refPeak) {
            this._sumIntensity = sumIntensity;
            this._maxIntensity = maxIntensity;
            this._mz = mz;
            this._charge = charge;
            this._silacMzs = silacMzs;
            this._silacIntensities = silacIntensities;
            this._refPeak = refPeak;
            // -1 marks a candidate with no template assigned yet.
            this.TemplateUid = -1;
        }

        public RealTimePeak RefPeak {
            get {
                return this._refPeak;
            }
        }

        public double Mz {
            get {
                return this._mz;
            }
        }

        public int Charge {
            get {
                return this._charge;
            }
        }

        public float SumIntensity {
            get {
                return this._sumIntensity;
            }
        }

        public float MaxIntensity {
            get {
                return this._maxIntensity;
            }
        }

        /// <summary>
        /// Expected to be parallel to SilacIntensities, index for index; the constructor does not
        /// check their lengths.
        /// </summary>
        public double[] SilacMzs {
            get {
                return this._silacMzs;
            }
        }

        public float[] SilacIntensities {
            get {
                return this._silacIntensities;
            }
        }

        public int TemplateUid { get; set; }

        public int[] AaCounts { get; set; }

        public double IonCount { get; set; }

        /// <summary>
        /// A predictor for a unique user-id cannot be a good idea. Only used in old intrument control software.
        /// </summary>
        [System.Obsolete("A predictor for a unique user-id cannot be a good idea. Only used in old intrument control software.")]
        public int PredictedSn { get; set; }

        /// <summary>
        /// Whether or not a condition is passed can easily be tracked outside this class. Only used in old intrument control software.
        /// </summary>
        [System.Obsolete("Whether or not a condition is passed can easily be tracked outside this class. Only used in old intrument control software.")]
        public bool[] PassScanCondition { get; set; }

        /// <summary>
        /// Only used in the viewer. This property can be obtained from the RefPeak property.
        /// </summary>
        [System.Obsolete("Only used in the viewer. This property can be obtained from the RefPeak property.")]
        public double Time { get; set; }

        /// <summary>
        /// Not found to be used anywhere.
        /// </summary>
        [System.Obsolete("Not found to be used anywhere.")]
        public int LabelCount { get; set; }

    }
}
