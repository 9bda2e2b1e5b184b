/*
 * Holds the fill and border colors for one group's bars. The constructor always overwrites both
 * field defaults, so the initializers never take effect.
 */
using System.Drawing;
using Utils.Forms.Histogram;

namespace Utils.Forms.Basic {
    public class BarProperties {
        private readonly Color fill = Color.Empty;
        private readonly Color border = Color.Black;

        public BarProperties(Color border, Color fill){
            this.border = border;
            this.fill = fill;
        }

        public Color FillColor {
            get { return fill; }
        }

        public Color BorderColor {
            get { return border; }
        }
    }
}
