/*
 * Wraps the UniProt features of one feature type for one protein, as built by
 * SequenceWindow2.GetUniprotFeatureInfo, with Count giving their number.
 */
using Utils.Parser;

namespace ViewerImpl.Sequence
{
    public class UniprotFeatureTrackInfo
    {
        public UniprotFeature[] UpFeatures { get; set; }

        public int Count => UpFeatures.Length;

        public UniprotFeatureTrackInfo(UniprotFeature[] upFeatures)
        {
            UpFeatures = upFeatures;
        }
    }
}
