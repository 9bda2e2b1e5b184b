using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using BasicLib.Graphic;
using MsLib.Annot;
using Utils;

namespace MaxQuant2.Forms.Ms2
{
    /// <summary>
    /// The label of a peak: what explains it, by how much its m/z deviates from that explanation,
    /// and which (spectrum, peptide hit) pairs it was found for. The label is drawn at the last
    /// point of its path. Two annotations are equal when they are of one kind and explain the peak
    /// by the same ion.
    /// </summary>
    public abstract class Annotation : GraphicObject
    {
        private readonly List<PairC<int, int>> references = new List<PairC<int, int>>();

        protected Annotation(PeakAnnotation peakAnnotation)
            : base(new Pen(Color.Black))
        {
            PeakAnnotation = peakAnnotation;
        }

        protected abstract string TypeName { get; }

        public PeakAnnotation PeakAnnotation { get; }

        /// <summary>
        /// Observed minus explained m/z.
        /// </summary>
        public double Deviation { get; set; }

        /// <summary>
        /// Whether this was the first annotation of its peak.
        /// </summary>
        public bool Unique { get; set; }

        public IList<PairC<int, int>> References
        {
            get { return references; }
        }

        public string RichText
        {
            get { return PeakAnnotation.ToString(); }
        }

        public void AddReference(IEnumerable<PairC<int, int>> refs)
        {
            foreach (PairC<int, int> r in refs.ToArray())
            {
                if (!references.Any(x => x.First == r.First && x.Second == r.Second))
                {
                    references.Add(r);
                }
            }
        }

        public void Draw(IGraphics g)
        {
            if (!Visible || Path.PointCount == 0) return;
            PointF p = Path.PathPoints[Path.PointCount - 1];
            using (Brush brush = new SolidBrush(Pen.Color))
            {
                g.DrawString(RichText, ViewerStyleSheet.defaultFont, brush, p.X, p.Y);
            }
        }

        public string ToString2()
        {
            return TypeName + ": " + RichText + ", deviation " + Deviation.ToString("0.####");
        }

        public override string ToString()
        {
            return RichText;
        }

        public override bool Equals(object obj)
        {
            Annotation other = obj as Annotation;
            return other != null && other.GetType() == GetType() && other.RichText == RichText && other.PeakAnnotation.Mz == PeakAnnotation.Mz;
        }

        public override int GetHashCode()
        {
            return RichText.GetHashCode();
        }
    }
}
