/*
 * Represents one row of a style legend, keyed by a type string and a source index. It renders
 * swatch bitmaps for the "Regular" and "Expert" columns, renders visible/invisible icons, and
 * opens editors that change the color. All colors and visibility live in StyleConstant.stylesheet,
 * addressed by type, a flag for column "Expert", and source. The instance holds only that key, a
 * name and the brush style. The static column widths, headers and row height are shared by every
 * row and set the swatch sizes. Gradient swatches are drawn by interpolating between sorted color
 * stops, one pixel column at a time.
 */
#region

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using BasicLib.Util;
using MaxQuant2.Properties;
using MsLib.Enums;

#endregion

namespace ViewerImpl.SpectrumView {
    public class ColorMode {
        /// <summary>
        /// Static and shared by all rows. columnWidth is indexed in parallel with columnHeaders.
        /// </summary>
        public static int[] columnWidth;
        public static string[] columnHeaders;
        public static int rowHeight = 10;
        private readonly int source;
        private readonly string type;
        private BrushStyle brushStyle = BrushStyle.Solid;
        private readonly string name;


        public ColorMode(int source, string type, string name) {
            this.source = source;
            this.type = type;
            this.name = name;
        }
        
        public Object Name {
            get { return name; }
        }

        /// <summary>
        /// Each read renders a new bitmap from the current stylesheet state.
        /// </summary>
        public Image Regular {
            get { return GetBitmap("Regular"); }
        }

        public Image Expert {
            get { return GetBitmap("Expert"); }
        }

        public Image VisibleExpert {
            get { return LoadImage("Expert"); }
        }

        public Image VisibleRegular {
            get { return LoadImage("Regular"); }
        }

        public BrushStyle BrushStyle {
            get { return brushStyle; }
            set { brushStyle = value; }
        }

        /// <summary>
        /// Only the column name "Expert" selects the expert entry; any other name selects the
        /// regular one.
        /// </summary>
        public bool GetVisible(string colName) {
            return MaxQuant2.Forms.Ms2.StyleConstant.stylesheet.GetVisible(type, colName == "Expert", source);
        }

        public void SetVisible(string colName, bool value) {     
            MaxQuant2.Forms.Ms2.StyleConstant.stylesheet.SetVisible(type, colName == "Expert", source, value);
        }

        private static Size CellSize(string colName) {
            // Without headers the swatch is a square of rowHeight; otherwise its width is taken
            // from the header's matching entry in columnWidth.
            if (columnHeaders == null) {
                return new Size(rowHeight, rowHeight);
            }
            var index = ArrayUtils.IndexOf(columnHeaders, colName);
            return new Size(columnWidth[index], rowHeight); 
        }

        private Image LoadImage(string colName) {
            var visible = MaxQuant2.Forms.Ms2.StyleConstant.stylesheet.GetVisible(type, colName == "Expert", source);
            var size = new Size(rowHeight, rowHeight);
            // The icon is drawn at rowHeight square through a PictureBox set to stretch mode,
            // copied into a bitmap, and the box is disposed afterward.
            var box = new PictureBox {
                Size = size,
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = visible ? Resources.visible : Resources.invisible
            };

            var bitmap = new Bitmap(size.Width, size.Height);
            box.DrawToBitmap(bitmap, new Rectangle(0, 0, size.Width, size.Height));
            box.Dispose();
            return bitmap;
        }

        private Image GetBitmap(string colName) {
            var size = CellSize(colName);
            // Gradient style draws the stylesheet's color strip; any other style fills a single
            // solid color.
            if (brushStyle == BrushStyle.Gradient) {
                var gradient = MaxQuant2.Forms.Ms2.StyleConstant.stylesheet.GetColorStrip(type, colName == "Expert", source);
                return GetBitmap(gradient.GetView().Colors.ToArray(), gradient.GetView().Positions.ToArray(), size);
            }
            return GetBitmap(MaxQuant2.Forms.Ms2.StyleConstant.stylesheet.GetColor(type, colName == "Expert", source), size);
        }


        private static Image GetBitmap(Color color, Size size) {
            // Creating a new image
            var bmp = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var g = Graphics.FromImage(bmp);
            // SourceCopy makes the fill replace pixels, alpha included, instead of blending onto
            // the transparent new bitmap.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.FillRectangle(new SolidBrush(color), 0, 0, bmp.Width, bmp.Height);

            return bmp;
        }

        private static Image GetBitmap(IList<Color> colors, double[] positions, Size size) {
            var bmp = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var g = Graphics.FromImage(bmp);
            g.CompositingMode = CompositingMode.SourceCopy;
            Color[] precalcColors;
            Pen[] precalcPens;
            var length = bmp.Width;
            CalcGradient(length, out precalcColors, out precalcPens, ref positions, colors);
            // Draws one vertical line per pixel column with its precomputed pen.
            for (var x = 0; x < length; x++) {
                var pen = precalcPens[x];
                g.DrawLine(pen, x, 0, x, bmp.Height);
            }

            return bmp;
        }

        private static void CalcGradient(int length, out Color[] precalcColors, out Pen[] precalcPens, ref double[] positions, IList<Color> colors) {
            precalcColors = new Color[length];
            precalcPens = new Pen[length];
            var indices = ArrayUtils.Order(positions);
            // Stops are visited in sorted order. Starting at -1 lets the first call fill columns 0
            // through the first stop with the first color. For width 101 with red at 0.2 and blue
            // at 0.8, columns 0–20 are red, 21–80 blend, and 81–100 are blue.
            CalcGradient(colors[indices[0]], colors[indices[0]], -1, ModelToView(positions[indices[0]], length), ref precalcColors, ref precalcPens);
            for (var i = 0; i < indices.Length - 1; i++) {
                CalcGradient(colors[indices[i]], colors[indices[i + 1]], ModelToView(positions[indices[i]], length), ModelToView(positions[indices[i + 1]], length), ref precalcColors, ref precalcPens);
            }
            // The last call pads the columns after the final stop with its color up to length-1.
            CalcGradient(colors[indices[indices.Length - 1]], colors[indices[indices.Length - 1]], ModelToView(positions[indices[indices.Length - 1]], length), length - 1, ref precalcColors, ref precalcPens);
        }

        private static void CalcGradient(Color c1, Color c2, int a1, int a2, ref Color[] precalcColors, ref Pen[] precalcPens) {
            // Fills columns a1+1 through a2, weighting each end color by the distance to the other
            // end, so column a2 gets c2 exactly. Between 20 and 80, column 50 gets r1=r2=30, an
            // even mix. The result is opaque because only red, green and blue are passed. Stops
            // that map to the same column fill nothing.
            for (var val = a1 + 1; val <= a2; val++) {
                double r1 = Math.Abs(a2 - val);
                double r2 = Math.Abs(val - a1);
                var red = (byte)Math.Round(((c1.R * r1 + c2.R * r2) / (r1 + r2)));
                var green = (byte)Math.Round(((c1.G * r1 + c2.G * r2) / (r1 + r2)));
                var blue = (byte)Math.Round(((c1.B * r1 + c2.B * r2) / (r1 + r2)));
                precalcColors[val] = Color.FromArgb(red, green, blue);
                precalcPens[val] = new Pen(precalcColors[val]);
            }
        }

        private static int ModelToView(double val, int length) {
            // Maps a stop position in [0,1] onto columns 0 through length-1. For example, 0.5 at
            // length 101 gives 50.
            return (int)Math.Round(val * (length - 1));
        }

        public void ShowDialog(string colName) {
            if (brushStyle == BrushStyle.Solid) {
                var color = MaxQuant2.Forms.Ms2.StyleConstant.stylesheet.GetColor(type, colName == "Expert", source);
                // The current color is preset, and the stylesheet's default solid color for this
                // type and source is offered as a custom color.
                var colorDialog = new ColorDialog {
                    Color = color,
                    CustomColors = new[] {
                        ColorTranslator.ToOle(MaxQuant2.Forms.Ms2.StyleConstant.stylesheet.solidColorOfDefault[type][source])
                    }
                };
                colorDialog.ShowDialog();            
                // After the dialog closes, its Color is written back to the stylesheet.
                MaxQuant2.Forms.Ms2.StyleConstant.stylesheet.SetColor(type, colName == "Expert", source, colorDialog.Color);
            } else {
                var gui = new BasicLib.Forms.Colors.ColorsForm {
                    TopMost = true
                };
                var gradient = MaxQuant2.Forms.Ms2.StyleConstant.stylesheet.GetColorStrip(type, colName == "Expert", source);
                // The editor is seeded with the current stops, and its strip is stored back once
                // the dialog closes.
                gui.ColorScale.ColorStrip.GetView().InitColors(gradient.GetView().Colors.ToArray(), gradient.GetView().Positions.ToArray());
                gui.ShowDialog();
                MaxQuant2.Forms.Ms2.StyleConstant.stylesheet.SetColorStrip(type, colName == "Expert", source, gui.ColorScale.ColorStrip);
            }
        }
    }
}
