// Stand-in for MsLib.Search.MassListValue (maker's library, not available): a computed list of
// fragment m/z values with their annotations and loss dependences, as kept in a cache.
using MsLib.Annot;

namespace MsLib.Search
{
    public class MassListValue
    {
        public MassListValue(double[] masses, PeakAnnotation[] annotations, int[] dependence)
        {
            Masses = masses;
            Annotations = annotations;
            Dependence = dependence;
        }

        public double[] Masses { get; }
        public PeakAnnotation[] Annotations { get; }
        public int[] Dependence { get; }
    }
}
