/*
 * Groups a mass analyzer, a fragmentation type and a signal type into an immutable key with value
 * equality, for use in hashed collections. Two keys are equal only when all three fields match.
 * The hash mixes the three fields with the multiplier 397 and is cached after first use.
 */
using MsLib.Enums;
using MsLib.Fragment;

namespace MaxQuant2.Search
{
    public class Ms2Key
    {
        private readonly MassAnalyzerEnum massAnalyzer;
        private readonly FragmentationTypeEnum fragmentationType;
        private readonly SignalType signalType;
        /// <summary>
        /// Zero means the hash has not been computed yet; if the mixed value is itself zero it is
        /// rebuilt on each call, with the same result since every field is readonly.
        /// </summary>
        private int hash = 0;

        public Ms2Key(MassAnalyzerEnum massAnalyzer, FragmentationTypeEnum fragmentationType, SignalType signalType)
        {
            this.massAnalyzer = massAnalyzer;
            this.fragmentationType = fragmentationType;
            this.signalType = signalType;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // The exact type check keeps a derived-type instance from ever equalling a plain
            // Ms2Key, so Equals stays symmetric.
            return obj.GetType() == typeof (Ms2Key) && Equals((Ms2Key) obj);
        }

        public bool Equals(Ms2Key other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Each field is compared through the static object.Equals, so all three must match for
            // keys to be equal.
            return Equals(other.massAnalyzer, massAnalyzer) && Equals(other.fragmentationType, fragmentationType) && Equals(other.signalType, signalType);
        }

        public override int GetHashCode()
        {
            if (hash == 0)
            { 
                // Multiplying by 397 before each XOR makes field order matter, so swapped values
                // rarely give the same hash.
                hash = massAnalyzer.GetHashCode();
                hash = (hash*397) ^ fragmentationType.GetHashCode();
                hash = (hash*397) ^ signalType.GetHashCode();
            }
            return hash;
        }
    }
}
