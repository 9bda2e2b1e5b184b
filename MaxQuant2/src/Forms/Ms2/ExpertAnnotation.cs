/*
 * Wraps a PeakAnnotation as the "expert" kind, which Ms2Peak uses only under the expert or
 * regularPlusExpert style.
 */
using System.Xml.Serialization;
using MsLib.Annot;

namespace MaxQuant2.Forms.Ms2
{
    public class ExpertAnnotation : Annotation
    {
        public ExpertAnnotation(PeakAnnotation peakAnnotation)
            : base(peakAnnotation) { }

        protected override string TypeName
        {
            get { return "expert"; }
        }     
    }
}
