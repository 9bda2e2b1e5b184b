using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using BasicLib.Graphic;
using MsLib.Annot;
using MsLib.Enums;
using Utils;

namespace MaxQuant2.Forms.Ms2
{
    /// <summary>
    /// The label of a peak: the ion that explains it, by how much the peak's m/z deviates from
    /// the ion's, which peak it is, and for which (spectrum, peptide hit) pairs it was found. The
    /// label is drawn in its Location, with the texts that the style sheet's PeakDescription
    /// chooses. Two annotations are equal when they are of one kind and explain a peak by the same
    /// ion.
    /// </summary>
    public abstract class Annotation : GraphicObject
    {
        /// <summary>
        /// The m/z that the shown m/z values are taken relative to; NaN for absolute values.
        /// </summary>
        public static double relative = double.NaN;

        private List<PairC<int, int>> references = new List<PairC<int, int>>();

        protected Annotation(PeakAnnotation peakAnnotation)
            : base(new Pen(Color.Black))
        {
            PeakAnnotation = peakAnnotation;
            PeakId = -1;
        }

        protected abstract string TypeName { get; }

        public PeakAnnotation PeakAnnotation { get; }

        public double Mz
        {
            get { return PeakAnnotation.Mz; }
        }

        public int Charge
        {
            get { return PeakAnnotation.Charge; }
        }

        /// <summary>
        /// The index of the peak in its graph, -1 before it is matched to one.
        /// </summary>
        public int PeakId { get; set; }

        /// <summary>
        /// Observed minus explained m/z, in DeviationUnit.
        /// </summary>
        public double Deviation { get; set; }

        public Unit DeviationUnit { get; set; }

        /// <summary>
        /// Whether this was the first annotation of its peak.
        /// </summary>
        public bool Unique { get; set; }

        public bool Selected { get; set; }

        public bool Highlight { get; set; }

        /// <summary>
        /// The colour of the label; Color.Empty draws it in the colour of its pen.
        /// </summary>
        public Color Color { get; set; }

        /// <summary>
        /// The font of the main text; null takes the style sheet's.
        /// </summary>
        public Font Font { get; set; }

        public RectangleF Location { get; set; }

        public IList<PairC<int, int>> References
        {
            get { return references; }
        }

        /// <summary>
        /// The spectra of the references, each once; -1 alone before there are any. Two such lists
        /// are equal when they hold the same spectra.
        /// </summary>
        public IdList SpectrumId
        {
            get { return new IdList(references.Count == 0 ? new[] { -1 } : references.Select(r => r.First).Distinct()); }
        }

        /// <summary>
        /// The peptide hits of the references, each once.
        /// </summary>
        public IdList PeptideId
        {
            get { return new IdList(references.Select(r => r.Second).Distinct()); }
        }

        public string RichText
        {
            get { return PeakAnnotation.ToString(); }
        }

        public void AddReference(int spectrumId, int peptideId)
        {
            if (!references.Any(x => x.First == spectrumId && x.Second == peptideId))
            {
                references.Add(new PairC<int, int>(spectrumId, peptideId));
            }
        }

        /// <summary>
        /// Adds every pair of the given spectra and peptide hits.
        /// </summary>
        public void AddReference(IList<int> spectrumIds, IList<int> peptideIds)
        {
            foreach (int s in spectrumIds)
            {
                foreach (int p in peptideIds)
                {
                    AddReference(s, p);
                }
            }
        }

        public void AddReference(IEnumerable<PairC<int, int>> refs)
        {
            foreach (PairC<int, int> r in refs.ToArray())
            {
                AddReference(r.First, r.Second);
            }
        }

        /// <summary>
        /// The main and the second line of the label and their fonts, as the style sheet's
        /// PeakDescription chooses them; a line that is not shown is null.
        /// </summary>
        public void GetText(out string peakString, out string lossString, out Font peakFont, out Font lossFont)
        {
            PeakDescription d = StyleConstant.stylesheet.fontStyles;
            peakString = d.MainVisible ? GetText(d.MainProperty) : null;
            lossString = d.SubVisible ? GetText(d.SubProperty) : null;
            peakFont = Font ?? d.MainFont;
            lossFont = d.SubFont;
        }

        private string GetText(Property property)
        {
            switch (property)
            {
                case Property.Mz:
                    return double.IsNaN(relative) ? Mz.ToString("0.0000") : (Mz - relative).ToString("+0.0000;-0.0000");
                case Property.Tolerance:
                    return Deviation.ToString("0.####") + " " + DeviationUnit;
                default:
                    return RichText;
            }
        }

        /// <summary>
        /// Moves the label so that its centre is at the point.
        /// </summary>
        public void Move(float x, float y)
        {
            Location = new RectangleF(x - Location.Width / 2, y - Location.Height / 2, Location.Width, Location.Height);
        }

        public bool Contains(Point point)
        {
            return Location.Contains(point);
        }

        public override bool Hit(Point point)
        {
            return Visible && Contains(point);
        }

        public void Draw(IGraphics g)
        {
            if (!Visible) return;
            string peakString, lossString;
            Font peakFont, lossFont;
            GetText(out peakString, out lossString, out peakFont, out lossFont);
            Color color = Highlight ? ViewerStyleSheet.GetHighLightColor() : Color.IsEmpty ? Pen.Color : Color;
            using (Brush brush = new SolidBrush(color))
            {
                float y = Location.Y;
                if (peakString != null)
                {
                    g.DrawString(peakString, peakFont, brush, Location.X, y);
                    y += peakFont.GetHeight();
                }
                if (lossString != null)
                {
                    g.DrawString(lossString, lossFont, brush, Location.X, y);
                }
            }
            if (Selected)
            {
                g.DrawRectangle(Pen, Location.X, Location.Y, Location.Width, Location.Height);
            }
        }

        public Annotation Clone()
        {
            Annotation clone = (Annotation) MemberwiseClone();
            clone.references = new List<PairC<int, int>>(references);
            return clone;
        }

        public string ToString2()
        {
            return TypeName + ": " + RichText + ", deviation " + GetText(Property.Tolerance);
        }

        public override string ToString()
        {
            return RichText;
        }

        public override bool Equals(object obj)
        {
            Annotation other = obj as Annotation;
            return other != null && other.GetType() == GetType() && other.RichText == RichText && other.Mz == Mz;
        }

        public override int GetHashCode()
        {
            return RichText.GetHashCode();
        }

        /// <summary>
        /// Identifiers, equal to another such list when they hold the same ones in the same order.
        /// </summary>
        public class IdList : List<int>
        {
            public IdList(IEnumerable<int> ids)
                : base(ids)
            {
            }

            public override bool Equals(object obj)
            {
                IdList other = obj as IdList;
                return other != null && this.SequenceEqual(other);
            }

            public override int GetHashCode()
            {
                return this.Aggregate(17, (h, i) => h * 31 + i);
            }
        }
    }
}
