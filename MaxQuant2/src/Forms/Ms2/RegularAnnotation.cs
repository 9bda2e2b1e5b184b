/*
 * Wraps a PeakAnnotation as the "regular" kind; Ms2Peak scores it 100 when its score is NaN.
 */
using System.Xml.Serialization;
using MsLib.Annot;

namespace MaxQuant2.Forms.Ms2
{
    public class RegularAnnotation : Annotation
    {
        public RegularAnnotation(PeakAnnotation peakAnnotation)
            : base(peakAnnotation) { }

        protected override string TypeName
        {
            get { return "regular";}
        }
    }
}
