/*
 * A single drawable spectrum peak with its m/z, intensity, the spectra and scans it came from, and
 * the annotations assigned to it. AddPeakAnnotation merges equal annotations. The static
 * annotationStyle, shared by all peaks, decides whether regular, expert or both kinds are used
 * when choosing the label and when writing text. Draw renders the peak's line from its graphic
 * path, with title and description text for SVG output, and then draws the connector and the
 * chosen annotation. CompareTo orders peaks by ascending m/z, then by descending intensity.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Xml.Serialization;
using BasicLib.Graphic;
using BasicLib.Num;
using BasicLib.Util;
using Utils;
using MsLib.Enums;

namespace MaxQuant2.Forms.Ms2
{
    public sealed class Ms2Peak : GraphicObject, IComparable
    {
        private List<Annotation> annotations;

        /// <summary>
        /// Leaves SpectrumIds and Scannumbers null. Only Mz and Intensity are read back from XML
        /// attributes, and XmlSerializer requires a public parameterless constructor.
        /// </summary>
        public Ms2Peak()
            : base(new Pen(Color.Black))
        {
        }

        public Ms2Peak(double mz, float intensity, int spectrumId, string scannumber)
            : base(new Pen(Color.Black))
        {
            Mz = mz;
            Intensity = intensity;
            SpectrumIds = new List<int>{spectrumId};
            Scannumbers = new List<string> { scannumber };
        }

        /// <summary>
        /// Set to the peak's position by Graph.Sort; not serialized.
        /// </summary>
        [XmlIgnore]
        public int Index { get; set; }

        [XmlAttribute("Mass")]
        public double Mz { get; set; }

        [XmlAttribute("Intensity")]
        public float Intensity { get; set; }

        [XmlIgnore]
        public List<int> SpectrumIds { get; private set; }

        [XmlIgnore]
        public List<string> Scannumbers { get; private set; }

        [XmlIgnore]
        public List<Annotation> Annotations
        {
            // The list is created on first access, so Annotations never returns null and the null
            // checks below always pass.
            get { return annotations ?? (annotations = new List<Annotation>()); }
        }

        public void AddPeakAnnotation(Annotation annotation)
        {
            // Equality is decided by Annotation's own Equals. An equal annotation only passes its
            // references on to the one already stored.
            if (Annotations.Contains(annotation))
            {
                var ann = Annotations[Annotations.IndexOf(annotation)];
                ann.AddReference(annotation.References);
            }
            else
            {
                Annotations.Add(annotation);
                // Unique is true only for an annotation that was the first on this peak when it
                // was added; earlier entries keep their flag.
                annotation.Unique = Annotations.Count == 1;
            }
        }

        /// <summary>
        /// Static and shared by every peak, so changing it switches the annotation kinds used by
        /// all peaks at once.
        /// </summary>
        public static AnnotationStyle annotationStyle = AnnotationStyle.regular;

        public Annotation AnnotationWithHighestPriority()
        {
            Annotation result = null;

            if (Annotations != null)
            {
                // Only visible annotations of the kinds allowed by annotationStyle take part.
                var anns = new List<Annotation>();

                foreach (var ann2 in Annotations)
                {
                    var ann = ann2;

                    if (ann is RegularAnnotation && (annotationStyle == AnnotationStyle.regularPlusExpert || annotationStyle == AnnotationStyle.regular)
                        && ann.Visible)
                    {
                        anns.Add(ann);
                    }

                    if (ann is ExpertAnnotation && (annotationStyle == AnnotationStyle.regularPlusExpert || annotationStyle == AnnotationStyle.expert)
                        && ann.Visible)
                    {
                        anns.Add(ann);
                    }
                }

                // Each pass scans the same candidates with bestscore reset, so the last pass
                // decides. If stylesheet.peptides is zero or less, no pass runs and null is
                // returned.
                for (int i = 0; i < StyleConstant.stylesheet.peptides; i++)
                {
                    double bestscore = Double.MinValue;

                    foreach (var ann2 in anns)
                    {
                        var ann = ann2;
                        double score = ann.PeakAnnotation.Score;

                        // A regular annotation without a score ranks as 100, so it beats a scored
                        // one at 12.5. An expert annotation with a NaN score never wins, because
                        // NaN compares false.
                        if (ann is RegularAnnotation && double.IsNaN(score))
                        {
                            score = 100;
                        }

                        if (score > bestscore)
                        {
                            result = ann;
                            bestscore = score;
                            // A strictly better score skips the tie check below.
                            continue;
                        }

                        // in case multiple annotations with the same score are found.
                        if (result != null)
                        {
                            if (score == bestscore)
                            {
                                // Ties go to the smaller absolute mass deviation, rounded to six
                                // decimals, so deviations -0.002 and 0.001 at equal score pick the
                                // 0.001 one. Equal deviations keep the earlier annotation.
                                double resultdev = Math.Round(Math.Abs(result.Deviation), 6);
                                double anndev = Math.Round(Math.Abs(ann.Deviation), 6);

                                if (resultdev > anndev)
                                {
                                    result = ann;
                                    bestscore = score;
                                }
                            }
                        }

                    }
                }

                return result;
            }
            return null;
        }

        public void Draw(IGraphics g, Annotation annotation, Connector line)
        {
            if (!Visible)
                return;

            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // SVG output gets a title with the index, the intensity and the m/z to four
            // significant digits. The description lists the RichText of every annotation, whatever
            // annotationStyle is.
            if (g is SvgGraphicsExposed)
            {
                var title = new StringBuilder();
                title.Append("PEAK #" + Index);
                title.Append("; intensity: " + Intensity);
                title.Append("; mass: " + NumUtils.RoundSignificantDigits(Mz, 4));

                var desc = new StringBuilder();
                desc.Append("; ");

                if (Annotations != null && Annotations.Count > 0)
                {
                    desc.Append("pos. annotations: ");
                    int i = 0;

                    foreach (var a in Annotations)
                    {
                        desc.Append(a.RichText);

                        if (i < Annotations.Count - 1)
                        {
                            desc.Append(", ");
                        }
                        i++;
                    }
                }
                else
                {
                    desc.Append("No Annotation found");
                }

                // The peak is a line between the first two points of its Path. With fewer points
                // no line is drawn, but the connector and annotation still are.
                if (Path.PointCount > 1)
                {
                    var points = Path.PathPoints;
                    g.DrawLine(Pen, points[0].X, points[0].Y, points[1].X, points[1].Y, title.ToString(),
                               desc.ToString());
                }
            }
            else
            {
                if (Path.PointCount > 1)
                {
                    var points = Path.PathPoints;
                    g.DrawLine(Pen, points[0].X, points[0].Y, points[1].X, points[1].Y);
                }
            }

            if (line != null)
            {
                line.Draw(g);
            }

            if (annotation != null)
            {
                // The annotation takes the peak's pen, so the label and the peak are drawn with
                // the same pen.
                annotation.Pen = Pen;
                annotation.Draw(g);
            }
        }

        public string ToString2()
        {
            var sb = new StringBuilder();
            sb.Append("peak:" + "\n");
            // Multi-line text with the intensity rounded to one decimal. Annotations are filtered
            // by annotationStyle as in the label choice, but Visible is ignored.
            sb.Append("intensity:\t" + Math.Round(Intensity, 1) + "\n");
            sb.Append("mass:\t\t" + NumUtils.RoundSignificantDigits2(Mz, 7, 1e6) + "\n");

            // If annotations exist but all are filtered out, nothing is appended, not even "No
            // Annotation found".
            if (Annotations != null && Annotations.Count > 0)
            {
                foreach (var a in Annotations)
                {
                    if (a is RegularAnnotation)
                    {
                        if (annotationStyle != AnnotationStyle.regularPlusExpert && annotationStyle != AnnotationStyle.regular)
                        {
                            continue;
                        }
                    }

                    if (a is ExpertAnnotation)
                    {
                        if (annotationStyle != AnnotationStyle.regularPlusExpert && annotationStyle != AnnotationStyle.expert)
                        {
                            continue;
                        }
                    }

                    sb.Append("\n");
                    sb.Append(a.ToString2());
                    sb.Append("\n");
                }
            }
            else
            {
                sb.Append("No Annotation found");
            }

            return sb.ToString();
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("peak ");
            sb.Append("intensity: " + Intensity);
            sb.Append(", ");
            sb.Append("mass: " + NumUtils.RoundSignificantDigits(Mz, 4));
            sb.Append(", ");
            // Scan numbers are joined with "&"; annotations follow without separators.
            sb.Append("spectrum:" + StringUtils.Concat("&", Scannumbers) + "\n");
            sb.Append(", ");

            if (Annotations.Count > 0)
            {
                foreach (var ann in Annotations)
                {
                    sb.Append(ann.ToString());
                }
            }
            else
            {
                sb.Append("No Annotation found");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Orders by ascending m/z, and at equal m/z puts the higher intensity first.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is Ms2Peak)
            {
                var peak = obj as Ms2Peak;

                if (peak.Mz == Mz)
                {
                    if (peak.Intensity < Intensity)
                    {
                        return -1;
                    }

                    if (peak.Intensity > Intensity)
                    {
                        return 1;
                    }

                    return 0;
                }

                if (peak.Mz > Mz)
                {
                    return -1;
                }

                if (peak.Mz < Mz)
                {
                    return 1;
                }
            }

            // Reached for null, for a non-peak object, or when either m/z is NaN, because every
            // comparison with NaN is false.
            throw new ArgumentException();
        }
    }
}
