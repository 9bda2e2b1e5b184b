/*
 * A legend entry that shows a bold acronym followed by a plain label on one line, and is sized
 * when it is constructed to fit both texts.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BasicLib.Forms.Base;
using BasicLib.Graphic;

namespace Utils.Forms.Basic
{
    public class LegendStringElement : LegendElement
    {
        readonly string Acronym;

        readonly string Label;

        readonly Size AcronymSize;

        readonly Font AcronymFont;

        public LegendStringElement(string acronym, string label)
        {
            SuspendLayout();

            AutoScaleMode = AutoScaleMode.Font;
            Name = "LegendSymbol";

            Acronym = acronym;
            Label = label;

            AcronymFont = new Font(Font.FontFamily, Font.Size, FontStyle.Bold);

            AcronymSize = TextRenderer.MeasureText(Acronym, AcronymFont);
            var labelSize = TextRenderer.MeasureText(Label, Font);

            // The width is the sum of the two measured texts and the height is the taller one; for
            // example, 20×13 and 50×13 give 70×13.
            Size = new Size(AcronymSize.Width + labelSize.Width,
                Math.Max(AcronymSize.Height, labelSize.Height));

            ResumeLayout(false);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            DoPaint(new CGraphics(e.Graphics));
        }

        public override void DoPaint(IGraphics g)
        {
            // Drawing starts at the element's own Location rather than at 0,0, because Legend
            // paints its entries directly onto its own graphics.
            int x = Location.X;

            if (!string.IsNullOrEmpty(Acronym))
            {
                g.DrawString(Acronym, AcronymFont,
                             new SolidBrush(ForeColor), x, Location.Y);
            }

            if (!string.IsNullOrEmpty(Label))
            {
                g.DrawString(Label, Font,
                             new SolidBrush(ForeColor), x + AcronymSize.Width, Location.Y);
            }
        }
    }
}
