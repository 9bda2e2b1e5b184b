/*
 * Holds how a peak's label texts are shown: a main and a sub text, each with the property it
 * displays, a visibility switch and a font. By default the main text shows the annotation in bold
 * 10-point and the sub text the m/z in 5-point regular, both in Lucida Sans Unicode.
 */
using System.Drawing;
using System.Xml.Serialization;

namespace MaxQuant2.Forms.Ms2
{
    public class PeakDescription
    {
        public PeakDescription()
        {
            MainProperty = Property.Annotation;
            SubProperty = Property.Mz;
            MainVisible = true;
            SubVisible = true;
            MainFont = new Font("Lucida Sans Unicode", 10f, FontStyle.Bold);
            SubFont = new Font("Lucida Sans Unicode", 5f, FontStyle.Regular);
        }

        public Property MainProperty { get; set; }
        public bool MainVisible { get; set; }
        public Font MainFont { get; set; }
        public Property SubProperty { get; set; }
        public bool SubVisible { get; set; }
        public Font SubFont { get; set; }
    }
}
