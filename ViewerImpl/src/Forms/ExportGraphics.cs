using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using BasicLib.Forms.Base;
using BasicLib.Graphic;
using Utils;

namespace ViewerImpl.Forms
{
    /// <summary>
    /// Saves the viewer's plots as images, SVG or PDF drawings.
    /// </summary>
    public static class ExportGraphics
    {
        /// <summary>
        /// Fills the control's area with its background colour.
        /// </summary>
        public static void DoPaintBackground(IGraphics g, Control control)
        {
            using (Brush b = new SolidBrush(control.BackColor.A == 255 ? control.BackColor : Color.White))
            {
                g.FillRectangle(b, 0, 0, control.Width, control.Height);
            }
        }

        /// <summary>
        /// Paints the control's children, each at its place.
        /// </summary>
        public static void DoPaint(IGraphics g, Control control)
        {
            BasicLib.Graphic.ExportGraphics.DoPaint(g, control);
        }

        /// <summary>
        /// Asks the user for a file and saves the control's picture there, as an image or, by the
        /// file's extension, as SVG or PDF.
        /// </summary>
        public static void ExportGraphic(Control control, string name = null)
        {
            using (SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "PNG image (*.png)|*.png|JPEG image (*.jpg)|*.jpg|SVG drawing (*.svg)|*.svg|PDF document (*.pdf)|*.pdf",
                FileName = name ?? ""
            })
            {
                if (dialog.ShowDialog() == DialogResult.OK) Save(control, dialog.FileName);
            }
        }

        /// <summary>
        /// Saves the control's picture in the file, in the format its extension names.
        /// </summary>
        public static void Save(Control control, string filename)
        {
            string ext = Path.GetExtension(filename).ToLowerInvariant();
            if (ext == ".svg" || ext == ".pdf")
            {
                using (IGraphics g = ext == ".svg" ? (IGraphics)new SvgGraphicsExposed(filename, control.Width, control.Height) :
                    new PdfGraphicsExposed(filename, control.Width, control.Height))
                {
                    Paint(g, control);
                }
                return;
            }
            using (Bitmap bmp = new Bitmap(Math.Max(1, control.Width), Math.Max(1, control.Height)))
            {
                using (Graphics bg = Graphics.FromImage(bmp))
                {
                    Paint(new CGraphics(bg), control);
                }
                bmp.Save(filename, ext == ".jpg" ? ImageFormat.Jpeg : ImageFormat.Png);
            }
        }

        /// <summary>
        /// A control that paints through IGraphics paints itself; of any other, the children.
        /// </summary>
        private static void Paint(IGraphics g, Control control)
        {
            DoPaintBackground(g, control);
            BasicUserControl b = control as BasicUserControl;
            if (b != null) b.DoPaint(g);
            else DoPaint(g, control);
        }
    }
}
