/*
 * Draws a peptide's fragment ions as a table with one row per residue: N-terminal ion columns sit
 * left of the sequence and C-terminal ones right of it, and each ion column shows a deviation
 * value and a mass value. Init builds a 15-column Annotation grid. Set places the supplied
 * annotations into it and switches on column flags in nColumns and cColumns, then Init fills the
 * remaining empty cells of enabled columns with theoretical fragments from FragmentSeries.
 * SetupHeader turns those flags into display columns: subtitle texts, cStyle width fractions, and
 * iontype, charges and color keyed by display index. It also sizes the control or its font. Both
 * paint methods rerun SetupHeader first; DoPaintBackground draws the colored header bars, row
 * stripes and grid lines, and DoPaint writes the text on top. Until Init runs with valid input,
 * the grid is null and only the outline line is drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BasicLib.Forms.Base;
using BasicLib.Graphic;
using MaxQuant2.Forms.Ms2;
using MsLib;
using MsLib.Annot;
using MsLib.Annot.Ions;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Fragment;
using MsLib.Mol;
using Utils;
using BasicLib.Util;


namespace ViewerImpl.SpectrumView
{
    /// <summary>
    /// Peptide fragment table control
    /// </summary>
    public class PeptideFragmentTable : BaseDrawControl
    {
        /// <summary>
        /// The pen for contur.
        /// </summary>
        private readonly Pen conturPen = new Pen(Color.LightGray, 0.2f);        

        #region member

        /// <summary>
        /// The annotation table
        /// </summary>
        private Annotation[,] table;
        /// <summary>
        /// The inner annotations
        /// </summary>
        private readonly List<Annotation> annotations;
        /// <summary>
        /// The measured unit
        /// </summary>
        private readonly Unit unit;
        /// <summary>
        /// The peptide sequence
        /// </summary>
        private readonly string sequence;
        /// <summary>
        /// The variable modification state
        /// </summary>
        private readonly PeptideModificationState varMods;
        /// <summary>
        /// The fixed modification state
        /// </summary>
        private readonly PeptideModificationState fixedMods;
        /// <summary>
        /// The column style
        /// </summary>
		private readonly List<double> cStyle = new List<double>();
        /// <summary>
        /// The ion type dictionary
        /// </summary>
        private readonly Dictionary<int, IonType> iontype = new Dictionary<int, IonType>();
        /// <summary>
        /// The charge state dictionary
        /// </summary>
        private readonly Dictionary<int, int> charges = new Dictionary<int, int>();
        /// <summary>
        /// The subtitle dictionary
        /// </summary>
        private readonly List<string> subtitle = new List<string>();
        /// <summary>
        /// The color dictionary
        /// </summary>
        private readonly Dictionary<int, Color> color = new Dictionary<int, Color>();
        /// <summary>
        /// The N-terminal columns
        /// </summary>
        private readonly bool[] nColumns = new[] { false, false, false, true, false, false };
        /// <summary>
        /// The C-terminal columns
        /// </summary>
        private readonly bool[] cColumns = new[] { false, false, true, false, false, false };
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        #endregion


        #region ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="PeptideFragmentTable"/> class.
        /// </summary>
        /// <param name="sequence">The sequence.</param>
        /// <param name="fixedMods">The fixed mods.</param>
        /// <param name="varMods">The var mods.</param>
        /// <param name="annotations">The annotations.</param>
        /// <param name="unit">The unit.</param>
        public PeptideFragmentTable(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods, List<Annotation> annotations, Unit unit)
        {
            // The constructor only stores its inputs; the grid is built later by Init, which runs
            // from OnResize or DoResize.
            this.sequence = sequence;
            this.fixedMods = fixedMods;
            this.varMods = varMods;
            this.annotations = annotations;
            this.unit = unit;
            InitializeComponent();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PeptideFragmentTable"/> class.
        /// </summary>
        /// <param name="pep">The pep.</param>
        /// <param name="annotations">The annotations.</param>
        /// <param name="unit">The unit.</param>
        public PeptideFragmentTable(PeptideHit pep, List<Annotation> annotations, Unit unit)
        {
            // Reads sequence and both modification states directly from the peptide hit, so pep
            // must not be null; the grid is again left for Init to build.
            this.sequence = pep.Sequence;
            this.fixedMods = pep.FixMods;
            this.varMods = pep.VarMods;
            this.annotations = annotations;
            this.unit = unit;
            InitializeComponent();
        }

        #endregion


        #region method

        /// <summary>
        /// Raises the <see cref="E:Paint" /> event.
        /// </summary>
        /// <param name="e">A <see cref="T:System.Windows.Forms.PaintEventArgs" /> that contains the event data.</param>
        protected override void OnPaint(PaintEventArgs e)
        {
            // Any exception thrown while drawing is caught and shown in a message box, with the
            // message as text and the stack trace as caption, so a drawing error does not leave
            // the paint event.
            try
            {
                this.DoPaint(new CGraphics(e.Graphics));
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, exception.StackTrace);
            }
            
        }

        /// <summary>
        /// Raises the <see cref="E:Paint" /> event.
        /// </summary>
        /// <param name="e">A <see cref="T:System.Windows.Forms.PaintEventArgs" /> that contains the event data.</param>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The background goes through the same IGraphics path as DoPaint, so bars, stripes and
            // text share one layout computed by SetupHeader.
            this.DoPaintBackground(new CGraphics(e.Graphics));
        }

        /// <summary>
        /// Draws the <see cref="T:System.Windows.Forms.Control" /> using the supplied <see cref="T:BasicLib.Graphic.IGraphics" />.
        /// </summary>
        /// <param name="g">the <see cref="T:BasicLib.Graphic.IGraphics" /> for drawing</param>
        public override void DoPaint(IGraphics g)
        {
            // Nothing is drawn until Init has built the grid. SetupHeader is rerun on every paint
            // so display columns follow the column flags from the latest Init; it may also replace
            // Font.
            if (this.table != null)
            {
                this.SetupHeader();

                // Row 0 is the ion-type header, row 1 the subtitles, and row i from 2 on shows
                // residue i-2. The row pitch is TableHeight split evenly over Length+2 rows; for
                // example, a TableHeight of 360 and a 10-residue peptide give 30 per row.
                for (var i = 0; i < sequence.Length + 2; i++) // rows
                {
                    float width;
                    var y = Margin.Top + i * (TableHeight / (sequence.Length + 2));

                    if (i == 0) // iontype
                    {
                        width = 0;
                        // width accumulates the left edge of display column j as widths are added.
                        for (var j = 0; j < subtitle.Count; j++)
                        {
                            var colWidth = (float)cStyle[j] * TableWidth;
                            if (this.iontype.ContainsKey(j))
                            {
                                // The label is the ion type followed by the charge as a
                                // superscript only when the charge is above 1, then the word
                                // "ion".
                                var text = string.Format("{0}{1} ion", this.iontype[j],
                                    charges[j] > 1
                                        ? StringUtils.ToSuperscript(charges[j], true, false)
                                        : "");

                                // Extends the label span over following display columns with the
                                // same ion type and charge. SetupHeader adds every ion as two
                                // adjacent columns, so w covers at least the pair and the label is
                                // centred over both.
                                var z = 1;
                                var w = colWidth;
                                while (this.iontype.ContainsKey(j + z) && this.iontype[j + z] == this.iontype[j] &&
                                       charges[j + z] == charges[j])
                                {
                                    w += (float)cStyle[j + z] * TableWidth;
                                    z += 1;
                                }

                                if (!this.iontype.ContainsKey(j - 1) ||
                                    (this.iontype.ContainsKey(j - 1) && this.iontype[j - z] != this.iontype[j] ||
                                     charges.ContainsKey(j - 1) && charges[j - z] != charges[j]))
                                {
                                    var sizeF = g.MeasureString(text, this.Font);
                                    // Centres the text in the merged span: the left edge is width
                                    // + (w - textWidth) / 2.
                                    var point = new PointF(width + (w - sizeF.Width) / 2, y);
                                    
                                    // White text is used because DoPaintBackground fills this
                                    // header cell with the ion's stylesheet color.
                                    g.DrawString(text, this.Font, new SolidBrush(Color.White), point.X, point.Y);
                                }
                            }
                            width += colWidth;
                        }
                    }    
                    else if (i == 1) // subtitle
                    {
                        width = 0;
                        for (var j = 0; j < subtitle.Count; j++)
                        {
                            var colWidth = (float)cStyle[j] * TableWidth;
                            var text = subtitle[j];
                            var sizeF = g.MeasureString(text, this.Font);
                            // Each subtitle is centred in its own display column, using the same
                            // centring rule as the header.
                            var point = new PointF(width + (colWidth - sizeF.Width) / 2, y);

                            g.DrawString(text, this.Font, new SolidBrush(Color.Black), point.X, point.Y);
                            width += colWidth;
                        }
                    }
                    else
                    {
                        var blackBrush = new SolidBrush(Color.Black);
                        width = 0;
                        for (var j = 0; j < subtitle.Count; j++)
                        {
                            // The seq branch draws three cells: the forward index in the blank
                            // column before it, the residue letter, and the reverse index in the
                            // blank column after it. The blank columns advance width only here,
                            // because their own loop passes match neither branch.
                            if (subtitle[j] == "seq")
                            {
                                // ROW INDEX
                                var colWidth = (float)cStyle[j - 1] * TableWidth;
                                // The forward index counts from 1, so row i = 2 (the first
                                // residue) shows 1.
                                var text = (i - 1).ToString(CultureInfo.InvariantCulture);
                                var sizeF = g.MeasureString(text, this.Font, (int)colWidth);
                                var point = new PointF(width + (colWidth - sizeF.Width) / 2, y);
                                g.DrawString(text, this.Font, blackBrush, point.X, point.Y);
                                width += colWidth;

                                // COL SEQUENCE
                                colWidth = (float)cStyle[j] * TableWidth;
                                sizeF = g.MeasureString(sequence[i - 2].ToString(CultureInfo.InvariantCulture), Font, (int)colWidth);
                                point = new PointF(width + (colWidth - sizeF.Width) / 2, y);
                                var f = new Font(Font.FontFamily, Font.Size, FontStyle.Bold);
                                g.DrawString(sequence[i - 2].ToString(CultureInfo.InvariantCulture), f, blackBrush, point.X, point.Y);
                                width += colWidth;


                                // ROW INDEX
                                var reverseIndex = (sequence.Length - i + 2).ToString(CultureInfo.InvariantCulture);
                                colWidth = (float)cStyle[j + 1] * TableWidth;
                                sizeF = g.MeasureString(reverseIndex, this.Font, (int)colWidth);
                                point = new PointF(width + (colWidth - sizeF.Width) / 2, y);
                                g.DrawString(reverseIndex, this.Font, blackBrush, point.X, point.Y);
                                width += colWidth;                            
                            }
                            else if (iontype.ContainsKey(j) && charges.ContainsKey(j))
                            {
                                // Maps display column j to a grid column through ion type and
                                // charge. Every type and charge pair that GetIonType produces for
                                // SetupHeader maps back through GetColumn to a valid grid column.
                                var column = GetColumn(iontype[j], charges[j]);
                                var a = table[column, i - 2];
                                var colWidth = (float) cStyle[j] * TableWidth;
                                // NaN means nothing to show; an empty cell keeps both values NaN,
                                // so neither string is drawn.
                                var deltaMz = double.NaN;
                                var deviation = double.NaN;
                                if (a != null)
                                {
                                    deltaMz = a.Mz;
                                    deviation = a.Deviation;

                                    // Adds decimals while the text still fits in 95% of the
                                    // column, for up to 10 tries, then keeps one decimal fewer
                                    // than the last count tried. For example, if 1 decimal already
                                    // overflows, acc - 1 = 0 rounds to a whole number; if 4
                                    // decimals overflow first, 3 are kept.
                                    if (!double.IsNaN(deltaMz))
                                    {
                                        var acc = 1;
                                        var str =  Math.Round(deltaMz, acc).ToString(CultureInfo.InvariantCulture);
                                        while (g.MeasureString(str, this.Font, int.MaxValue).Width < colWidth * 0.95 && acc < 10)
                                        {
                                            acc++;
                                            str = Math.Round(deltaMz, acc).ToString(CultureInfo.InvariantCulture);
                                        }
                                        deltaMz = Math.Round(deltaMz, acc - 1);
                                    }
                                    // Same fitting rule for the deviation, but capped so that at
                                    // most 7 decimals remain.
                                    if (!double.IsNaN(deviation))
                                    {
                                        var acc = 1;
                                        var str = Math.Round(deviation, acc).ToString(CultureInfo.InvariantCulture);
                                        while (g.MeasureString(str, this.Font, int.MaxValue).Width < colWidth * 0.95 && acc < 8)
                                        {
                                            acc++;
                                            str = Math.Round(deviation, acc).ToString(CultureInfo.InvariantCulture);
                                        }
                                        deviation = Math.Round(deviation, acc - 1);
                                    }
                                }
                                
                                
                                var color1 = Color.Empty;
                                var color2 = Color.Empty;
                                float f1 = 0;                                
                                float f2 = 0;
                                string s1 = null;
                                string s2 = null;

                                // The drawing order follows the subtitle order from SetupHeader:
                                // deviation then mass for N-terminal ions, mass then deviation for
                                // C-terminal ions. This keeps the mass next to the sequence column
                                // on both sides.
                                if (iontype[j].IsNTerminal)
                                {
                                    if (!double.IsNaN(deviation))
                                    {                                        
                                        // Each value starts 5% into its column; the second value
                                        // is further offset by the first column's width, so it
                                        // lands in the pair's second column.
                                        f1 = width + colWidth * 0.05f;                                        
                                        // Non-negative deviations get an explicit "+" (zero shows
                                        // as "+0"), while negative ones keep their minus sign.
                                        s1 = deviation < 0 ? deviation.ToString(CultureInfo.InvariantCulture) : string.Format("+{0}", deviation);
                                        color1 = a == null ? Color.Gray : Color.Black;
                                    }

                                    if (!double.IsNaN(deltaMz))
                                    {                                        
                                        f2 = width + (float)cStyle[j] * TableWidth + colWidth * 0.05f;
                                        s2 = deltaMz.ToString(CultureInfo.InvariantCulture);
                                        // The mass takes the annotation's own color, while the
                                        // deviation is drawn in black.
                                        color2 = a == null ? Color.Gray : a.Color;                                        
                                    }
                                }
                                else
                                {
                                    if (!double.IsNaN(deltaMz))
                                    {                                        
                                        f1 = width + colWidth * 0.05f;                                        
                                        s1 = deltaMz.ToString(CultureInfo.InvariantCulture);
                                        color1 = a == null ? Color.Gray : a.Color;
                                    }

                                    if (!double.IsNaN(deviation))
                                    {
                                        f2 = width + (float)cStyle[j] * TableWidth + colWidth * 0.05f;
                                        s2 = deviation < 0 ? deviation.ToString(CultureInfo.InvariantCulture) : string.Format("+{0}", deviation);
                                        color2 = a == null ? Color.Gray : Color.Black;                                        
                                    }
                                }

                                if(s1 != null)
                                    g.DrawString(s1, Font, new SolidBrush(color1), f1, y);
                                if (s2 != null)
                                    g.DrawString(s2, Font, new SolidBrush(color2), f2, y);

                                // Both display columns of the pair are consumed here; j += 1 plus
                                // the loop increment skips the partner column, which always exists
                                // because SetupHeader adds ions in pairs.
                                width += (float) cStyle[j] * TableWidth;
                                width += (float) cStyle[j + 1] * TableWidth;
                                j += 1;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws the <see cref="T:System.Windows.Forms.Control" /> background using the supplied <see cref="T:BasicLib.Graphic.IGraphics" />
        /// </summary>
        /// <param name="g">the <see cref="T:BasicLib.Graphic.IGraphics" /> for drawing</param>
        public override void DoPaintBackground(IGraphics g)
        {
            // Fills with BackColor only when it is neither empty nor transparent.
            base.DoPaintBackground(g);
            if (!BackColor.IsEmpty && this.BackColor != Color.Transparent)
            {
                g.FillRectangle(new SolidBrush(BackColor), this.Location.X, this.Location.Y, this.Width, this.Height);
            }

            // The header bars, stripes and grid lines are drawn only once Init has built the grid.
            if (this.table != null)
            {
                this.SetupHeader();

                // This single brush is recoloured per row and per header cell rather than creating
                // a new brush each time.
                var brush = new SolidBrush(Color.White);
                for (var i = 0; i < sequence.Length + 2; i++)
                {                  
                    var y = Margin.Top + i * (TableHeight / (sequence.Length + 2));

                    // Alternates White and WhiteSmoke. The else branch resets to White when the
                    // header row left a stylesheet color on the brush. Traced: row 1 is set to
                    // white explicitly, row 2 (the first residue) becomes WhiteSmoke, row 3 White,
                    // and so on.
                    if (brush.Color.Equals(Color.White))
                    {
                        brush.Color = Color.WhiteSmoke;
                    }
                    else if (brush.Color.Equals(Color.WhiteSmoke))
                    {
                        brush.Color = Color.White;
                    }
                    else
                    {
                        brush.Color = Color.White;
                    }

                    if (i == 0) // series
                    {
                        // Header bars are laid out from Margin.Left.
                        float width = Margin.Left;
                        for (var j = 0; j < subtitle.Count; j++)
                        {
                            var colWidth = (float)cStyle[j] * TableWidth;
                            
                            // Resets the brush per column so a previous bar color never carries
                            // into a column that draws no bar.
                            brush.Color = Color.White;

                            if (this.iontype.ContainsKey(j))
                            {
                                var z = 1;
                                // Merges same type and charge columns in the same way DoPaint
                                // does, so each bar spans exactly the width its label is centred
                                // in.
                                var fwidth = colWidth;
                                while (this.iontype.ContainsKey(j + z) && this.iontype[j + z] == this.iontype[j] &&
                                       charges[j + z] == charges[j])
                                {
                                    fwidth += (float)cStyle[j + z] * TableWidth;
                                    z += 1;
                                }

                                if (!this.iontype.ContainsKey(j - 1) ||
                                    (this.iontype.ContainsKey(j - 1) && this.iontype[j - z] != this.iontype[j] ||
                                     charges.ContainsKey(j - 1) && charges[j - z] != charges[j]))
                                {
                                    if (color.ContainsKey(j))
                                    {
                                        brush.Color = this.color[j];
                                        // The bar is one Font.Height tall, in the ion type's
                                        // stylesheet color.
                                        g.FillRectangle(brush, width, y, fwidth, Font.Height);
                                    }
                                }
                            }
                            width += colWidth;
                        }
                    }
                    else if (i == 1)
                    {
                        brush.Color = Color.White;
                        // The subtitle row is always plain white across the full table width.
                        g.FillRectangle(brush, Margin.Left, y, this.TableWidth, Font.Height);
                    }
                    else
                    {
                        // Data stripes are one Font.Height tall while rows are spaced by the row
                        // pitch; SetupHeader's font fitting keeps (Length+2) font heights within
                        // the inner height.
                        g.FillRectangle(brush, Margin.Left, y, this.TableWidth, Font.Height);
                    }
                    // Horizontal separator at the top of each row.
                    g.DrawLine(conturPen, Margin.Left, y, this.TableWidth, y);
                }
                // The bottom border is placed Length+2 font heights below the top margin.
                g.DrawLine(conturPen, Margin.Left, Margin.Top + (sequence.Length + 2) * Font.Height, Width,
                    Margin.Top + (sequence.Length + 2) * Font.Height);

                // Vertical separators sit at each display column's left edge, plus one after the
                // last column, and start at the top of the subtitle row.
                float x = Margin.Left;
                for (var j = 0; j < subtitle.Count; j++)
                {
                    var colWidth = (float)cStyle[j] * TableWidth;                    
                    g.DrawLine(conturPen, x, Margin.Top + 1 * (TableHeight / (sequence.Length + 2)), x, TableHeight);
                    x += colWidth;
                }
                g.DrawLine(conturPen, x, Margin.Top + 1 * (TableHeight / (sequence.Length + 2)), x, TableHeight);
            }

            // This bottom line at TableHeight is drawn even when no grid exists yet.
            g.DrawLine(conturPen, Margin.Left, Margin.Top + TableHeight, TableWidth, Margin.Top + TableHeight);
        }

        /// <summary>
        /// Gets the width.
        /// </summary>
        /// <value>The width.</value>
        private float TableWidth
        {
            // The drawable width inside the left and right margins; cStyle fractions are
            // multiplied by it.
            get { return this.Width - Margin.Left - Margin.Right; }
        }

        /// <summary>
        /// Gets the height.
        /// </summary>
        /// <value>The height.</value>
        private float TableHeight
        {
            // Only 90% of the inner height is used, and the row pitch is derived from it.
            get { return (Height - Margin.Top - Margin.Bottom) * 0.9f; }
        } 

        /// <summary>
        /// Raises the <see cref="E:Resize"/> event.
        /// </summary>
        /// <param name="e">An <see cref="T:System.EventArgs"/> that contains the event data.</param>
        protected override void OnResize(EventArgs e)
        {
            // Every resize rebuilds the grid through Init, which also reruns SetupHeader and its
            // size and font fitting.
            base.OnResize(e);
            this.Init();
        }

        /// <summary>
        /// Does the resize.
        /// </summary>
        public void DoResize()
        {
            // Rebuilds the grid and layout without waiting for a resize event.
            this.Init();
        }

        /// <summary>
        /// Setups the header.
        /// </summary>
        private void SetupHeader()
        {
            // All display lookups are rebuilt from scratch on each call, so display indices always
            // start at 0 and match subtitle positions.
            this.cStyle.Clear();
            this.iontype.Clear();
            this.charges.Clear();
            this.subtitle.Clear();
            this.color.Clear();

            // Walks the N-terminal flags in grid order 0 to 5, so enabled columns appear left to
            // right as a 2+, a 1+, b 2+, b 1+, c 2+, c 1+. Each one adds two display columns, and
            // both are keyed by subtitle.Count at the moment of adding.
            for (var i = 0; i < nColumns.Length; i++)
                if (nColumns[i])
                {
                    IonType type;
                    int charge;
                    GetIonType(i, out type, out charge);

                    // The deviation subtitle is "Δ" plus the lowercased unit name; C-terminal
                    // types swap the order so that mass comes first.
                    var defDiagText = new[] {"Δ " + unit.ToString().ToLower(), "mass"};
                    var subtext = defDiagText;
                    if (type.IsCTerminal)
                    {
                        defDiagText = new[] {"mass", "Δ " + unit.ToString().ToLower()};
                        subtext = defDiagText;
                    }

                    this.iontype.Add(subtitle.Count, type);
                    this.charges.Add(subtitle.Count, charge);
                    this.color.Add(subtitle.Count, MaxQuant2.Forms.Ms2.StyleConstant.stylesheet.GetColor(type.ToString(), false, 0));
                    this.subtitle.Add(subtext[0]);
                    this.iontype.Add(subtitle.Count, type);
                    this.charges.Add(subtitle.Count, charge);
                    this.color.Add(subtitle.Count, MaxQuant2.Forms.Ms2.StyleConstant.stylesheet.GetColor(type.ToString(), false, 0));
                    this.subtitle.Add(subtext[1]);
                }

            // Three middle columns: a blank, "seq" and a blank. DoPaint finds the sequence column
            // by the text "seq".
            this.subtitle.Add(" ");
            this.subtitle.Add("seq");
            this.subtitle.Add(" ");

            for (int i = 0; i < cColumns.Length; i++)
                if (cColumns[i])
                {
                    IonType type;
                    int charge;
                    // cColumns index i corresponds to grid column 9 + i, which lies past the six
                    // N-terminal and three middle columns.
                    GetIonType(nColumns.Length + 3 + i, out type, out charge);

                    var defDiagText = new[] { "Δ " + unit.ToString().ToLower(), "mass" };
                    var subtext = defDiagText;
                    if (type.IsCTerminal)
                    {
                        defDiagText = new[] { "mass", "Δ " + unit.ToString().ToLower() };
                        subtext = defDiagText;
                    }

                    this.iontype.Add(subtitle.Count, type);
                    this.charges.Add(subtitle.Count, charge);
                    this.color.Add(subtitle.Count, MaxQuant2.Forms.Ms2.StyleConstant.stylesheet.GetColor(type.ToString(), false, 0));
                    this.subtitle.Add(subtext[0]);
                    this.iontype.Add(subtitle.Count, type);
                    this.charges.Add(subtitle.Count, charge);
                    this.color.Add(subtitle.Count, MaxQuant2.Forms.Ms2.StyleConstant.stylesheet.GetColor(type.ToString(), false, 0));
                    this.subtitle.Add(subtext[1]);
                }

            // Ion columns share 80 percent of the width equally, and the middle three take 5, 10
            // and 5. For example, with only b 1+ and y 1+ enabled there are 7 subtitles, so the 4
            // ion columns get 20 each.
            var width = 80d/(subtitle.Count - 3);
            foreach (var b in nColumns)
            {
                if (b)
                {
                    this.cStyle.Add(width);
                    this.cStyle.Add(width);
                }
            }

            this.cStyle.Add(5);
            this.cStyle.Add(10);
            this.cStyle.Add(5);

            foreach (var b in cColumns)
            {
                if (b)
                {
                    this.cStyle.Add(width);
                    this.cStyle.Add(width);
                }
            }

            // Converts percentages to fractions of TableWidth. In the example above this gives
            // 0.2, 0.2, 0.05, 0.1, 0.05, 0.2, 0.2, with a sum of 1.0.
            var sum = 0d;            
            for (int j = 0; j < this.cStyle.Count; j++)
            {
                cStyle[j] = cStyle[j]*0.01d;
                sum += cStyle[j];
            }
            sum = Math.Round(sum);
            // Init measurement

            if (this.MinimumSize.IsEmpty)
            {
                // First sizing: the width is 500 times the rounded sum plus margins, and the
                // height is one Font.Height per row plus margins. Setting MinimumSize makes later
                // calls take the font-fitting branch instead.
                this.Width = Convert.ToInt32((int)sum * 500) + Margin.Left + Margin.Right;
                this.Height = Convert.ToInt32((sequence.Length + 2) * this.Font.Height) + Margin.Top + Margin.Bottom;
                this.MinimumSize = new Size(this.Width, this.Height);
            }
            else
            {
                // Fits the font to the current height in 0.1 steps: it shrinks until Length+2 rows
                // of Font.Height fit, or grows while the next larger size would still fit.
                float size = Font.Size;
                float h = Height - Margin.Top - Margin.Bottom;

                if (h < (sequence.Length + 2)*this.Font.Height)
                {
                    while (h < (sequence.Length + 2)*this.Font.Height)
                    {
                        size -= 0.1f;
                        // Shrinking stops at MinFontSize even if the rows still do not fit.
                        if (size < MinFontSize)
                        {
                            size = MinFontSize;
                            break;
                        }
                        this.Font = new Font(this.Font.FontFamily, size);
                    }
                }
                else if (h > (sequence.Length + 2) * this.Font.Height)
                {
                    // Measures a candidate font one step larger without assigning it; the chosen
                    // size is assigned once below.
                    while (h >= (sequence.Length + 2) * new Font(this.Font.FontFamily, size + 0.1f).Height)
                    {
                        size += 0.1f;
                    }
                }

                this.Font = new Font(this.Font.FontFamily, size);
            }
        }

        /// <summary>
        /// Gets the column.
        /// </summary>
        /// <param name="iontype">The iontype.</param>
        /// <param name="charge">The charge.</param>
        /// <returns>System.Int32.</returns>
        private static int GetColumn(IonType iontype, int charge)
        {
            // Grid layout: N-terminal columns put 2+ left of 1+, and C-terminal columns put 1+
            // left of 2+, so singly charged columns lie nearest the sequence. Columns 6 to 8 hold
            // no ion.
            if (iontype.Equals(IonType.A))
            {
                if (charge == 1)
                    return 1;
                if (charge == 2)
                    return 0;
            }
            if (iontype.Equals(IonType.B))
            {
                if (charge == 1)
                    return 3;
                if (charge == 2)
                    return 2;
            }
            if (iontype.Equals(IonType.C))
            {
                if (charge == 1)
                    return 5;
                if (charge == 2)
                    return 4;
            }
            if (iontype.Equals(IonType.X))
            {
                if (charge == 1)
                    return 9;
                if (charge == 2)
                    return 10;
            }
            if (iontype.Equals(IonType.Y))
            {
                if (charge == 1)
                    return 11;
                if (charge == 2)
                    return 12;
            }
            if (iontype.Equals(IonType.Z))
            {
                if (charge == 1)
                    return 13;
                if (charge == 2)
                    return 14;
            }

            // Any other type or charge combination returns -1, and Set skips such annotations.
            return -1;
        }

        /// <summary>
        /// Gets the type of the ion.
        /// </summary>
        /// <param name="col">The col.</param>
        /// <param name="iontype">The iontype.</param>
        /// <param name="charge">The charge.</param>
        private static void GetIonType(int col, out IonType iontype, out int charge)
        {
            // The inverse of GetColumn for columns 0 to 5 and 9 to 14; the middle columns and any
            // other value give a null type and charge -1.
            switch (col)
            {
                case 0:
                    iontype = IonType.A;
                    charge = 2;
                    break;
                case 1:
                    iontype = IonType.A;
                    charge = 1;
                    break;
                case 2:
                    iontype = IonType.B;
                    charge = 2;
                    break;
                case 3:
                    iontype = IonType.B;
                    charge = 1;
                    break;
                case 4:
                    iontype = IonType.C;
                    charge = 2;
                    break;
                case 5:
                    iontype = IonType.C;
                    charge = 1;
                    break;
                case 9:
                    iontype = IonType.X;
                    charge = 1;
                    break;
                case 10:
                    iontype = IonType.X;
                    charge = 2;
                    break;
                case 11:
                    iontype = IonType.Y;
                    charge = 1;
                    break;
                case 12:
                    iontype = IonType.Y;
                    charge = 2;
                    break;
                case 13:
                    iontype = IonType.Z;
                    charge = 1;
                    break;
                case 14:
                    iontype = IonType.Z;
                    charge = 2;
                    break;
                default:
                    iontype = null;
                    charge = -1;
                    break;
            }
        }

        /// <summary>
        /// Sets the specified annotation.
        /// </summary>
        /// <param name="a">a.</param>
        private void Set(Annotation a)
        {
            // Only MsmsPeakAnnotation entries with neutral loss level 0 are placed; all other
            // annotations are ignored.
            MsmsPeakAnnotation annot = null;
            if (a != null)
            {
                if (a.PeakAnnotation is MsmsPeakAnnotation && a.PeakAnnotation.NeutralLossLevel == 0)
                    annot = a.PeakAnnotation as MsmsPeakAnnotation;
            }

            if (annot != null)
            {
                // Row index: for N-terminal ions it is the ion index minus one, for C-terminal
                // ions it is Length minus the index. For example, in a 10-residue peptide b3 goes
                // to row 2 and y3 to row 7; DoPaint shows forward index 3 and reverse index 3 on
                // those rows.
                var index = annot.IsNTerminal
                    ? annot.Index - 1
                    : sequence.Length - annot.Index;
                var column = GetColumn(annot.IonType, annot.Charge);
                if (column != -1)
                {
                    // When a cell is occupied, the existing entry stays unless it is not a
                    // RegularAnnotation and the new one is, so the order of the annotation list
                    // decides other conflicts.
                    var bAnnotation = this.table[column, index];
                    if (bAnnotation != null)
                    {
                        if (!(bAnnotation is RegularAnnotation) && a is RegularAnnotation)
                        {
                            this.table[column, index] = a;
                        }
                    }
                    else
                    {
                        this.table[column, index] = a;
                    }

                    // A singly charged annotation switches its ion column on.
                    if (annot.Charge == 1)
                    {
                        if (annot.IonType.Equals(IonType.A))
                            this.nColumns[1] = true;
                        if (annot.IonType.Equals(IonType.B))
                            this.nColumns[3] = true;
                        if (annot.IonType.Equals(IonType.C))
                            this.nColumns[5] = true;
                        if (annot.IonType.Equals(IonType.X))
                            this.cColumns[0] = true;
                        if (annot.IonType.Equals(IonType.Y))
                            this.cColumns[2] = true;
                        if (annot.IonType.Equals(IonType.Z))
                            this.cColumns[4] = true;
                    }

                    // A doubly charged column is switched on only when the same type's 1+ column
                    // is already on. Since b 1+ and y 1+ start enabled, any 2+ b or y annotation
                    // enables its column, while 2+ a, c, x and z need an earlier 1+ annotation of
                    // that type. Flags only ever become true, so they persist across Init calls.
                    if (annot.Charge == 2)
                    {
                        if (annot.IonType.Equals(IonType.A) && nColumns[1])
                            this.nColumns[0] = true;
                        if (annot.IonType.Equals(IonType.B) && nColumns[3])
                            this.nColumns[2] = true;
                        if (annot.IonType.Equals(IonType.C) && nColumns[5])
                            this.nColumns[4] = true;

                        if (annot.IonType.Equals(IonType.X) && cColumns[0])
                            this.cColumns[1] = true;
                        if (annot.IonType.Equals(IonType.Y) && cColumns[2])
                            this.cColumns[3] = true;
                        if (annot.IonType.Equals(IonType.Z) && cColumns[4])
                            this.cColumns[5] = true;
                    }
                }
            }
        }
        
        /// <summary>
        /// Gets the minimum size of the font.
        /// </summary>
        /// <value>The minimum size of the font.</value>
        public float MinFontSize
        {
            // Lower bound used by SetupHeader when shrinking the font.
            get { return 5; }
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Init()
        {           
            // Without both modification states no grid is built, and table keeps whatever value it
            // had.
            if (this.varMods == null)
                return;

            if (this.fixedMods == null)
                return;

            // Building requires a non-empty sequence and an annotation list.
            if (!string.IsNullOrEmpty(this.sequence) && this.annotations != null)
            {
                
                // Six N-terminal, three middle and six C-terminal columns give 15 columns; the
                // middle columns 6 to 8 are never filled.
                var nColCount = this.nColumns.Length + 3 + this.cColumns.Length;
                this.table = new Annotation[nColCount, this.sequence.Length];

                // Supplied annotations are placed first, so they take precedence over theoretical
                // values, which only fill cells left empty.
                foreach (var a in this.annotations)
                {
                    if (a != null)
                        Set(a);
                }

                // Theoretical fragment masses are computed from the sequence with its fixed and
                // variable modifications.
                var ntermMasses = FragmentSeries.GetNtermMasses(this.sequence, fixedMods, varMods);
                var ctermMasses = FragmentSeries.GetCtermMasses(this.sequence, fixedMods, varMods);

                PeakAnnotation[] a1 = null, a2 = null, a3 = null, x1 = null, x2 = null, x3 = null;
                FragmentSeries.GetASeries(ntermMasses, ref a1);
                FragmentSeries.GetBSeries(ntermMasses, ref a2);
                FragmentSeries.GetCSeries(ntermMasses, ref a3);
                FragmentSeries.GetXSeries(ctermMasses, ref x1);
                FragmentSeries.GetYSeries(ctermMasses, ref x2);
                FragmentSeries.GetZSeries(ctermMasses, ref x3);

                for (var i = 0; i < this.sequence.Length; i++)
                {
                    for (var j = 0; j < nColCount; j++)
                    {
                        // Cells already holding a supplied annotation are kept unchanged.
                        if (table[j, i] != null)
                            continue;

                        PeakAnnotation annot = null;
                        // The reversed row index used for C-terminal series arrays; for example,
                        // in a 10-residue peptide row 7 reads element 2.
                        var ci = this.sequence.Length - 1 - i;
                        switch (j)
                        {
                            case 0:
                                // N-terminal columns leave the last row empty, and only columns
                                // enabled by their flag (possibly set by Set in this same call)
                                // are filled.
                                if (this.nColumns[j] && i < this.sequence.Length - 1)
                                {
                                    // Doubly charged entries clone the series element, then set
                                    // charge 2 and convert its mass to m/z at charge 2; singly
                                    // charged columns use the array element itself.
                                    annot = (PeakAnnotation)a1[i].Clone();
                                    annot.Charge = 2;
                                    annot.Mass = MolUtil.ConvertToMz(annot.Mass, 2);
                                }
                                break;
                            case 1:
                                if (this.nColumns[j] && i < this.sequence.Length - 1)
                                    annot = a1[i];
                                break;
                            case 2:
                                if (this.nColumns[j] && i < this.sequence.Length - 1)
                                {
                                    annot = (PeakAnnotation)a2[i].Clone();
                                    annot.Charge = 2;
                                    annot.Mass = MolUtil.ConvertToMz(annot.Mass, 2);
                                }
                                break;
                            case 3:
                                if (this.nColumns[j] && i < this.sequence.Length - 1)
                                    annot = a2[i];
                                break;
                            case 4:
                                if (this.nColumns[j] && i < this.sequence.Length - 1)
                                {
                                    annot = (PeakAnnotation)a3[i].Clone();
                                    annot.Charge = 2;
                                    annot.Mass = MolUtil.ConvertToMz(annot.Mass, 2);
                                }
                                break;
                            case 5:
                                if (this.nColumns[j] && i < this.sequence.Length - 1)
                                    annot = a3[i];
                                break;

                            case 9:
                                // C-terminal flags are indexed by grid column minus 9, and these
                                // columns leave row 0 empty.
                                if (this.cColumns[j - this.nColumns.Length - 3] && i > 0)
                                    annot = x1[ci];
                                break;
                            case 10:
                                if (this.cColumns[j - this.nColumns.Length - 3] && i > 0)
                                {
                                    annot = (PeakAnnotation)x1[ci].Clone();
                                    annot.Charge = 2;
                                    annot.Mass = MolUtil.ConvertToMz(annot.Mass, 2);
                                }
                                break;
                            case 11:
                                if (this.cColumns[j - this.nColumns.Length - 3] && i > 0)                                
                                    annot = x2[ci];
                                break;
                            case 12:
                                if (this.cColumns[j - this.nColumns.Length - 3] && i > 0)
                                {
                                    annot = (PeakAnnotation)x2[ci].Clone();
                                    annot.Charge = 2;
                                    annot.Mass = MolUtil.ConvertToMz(annot.Mass, 2);
                                }
                                break;
                            case 13:
                                if (this.cColumns[j - this.nColumns.Length - 3] && i > 0)
                                    annot = x3[ci];
                                break;
                            case 14:
                                if (this.cColumns[j - this.nColumns.Length - 3] && i > 0)
                                {
                                    annot = (PeakAnnotation)x3[ci].Clone();                                    
                                    annot.Charge = 2;
                                    annot.Mass = MolUtil.ConvertToMz(annot.Mass, 2);
                                }
                                break;
                        }
                        // Theoretical values are wrapped as RegularAnnotation before being stored
                        // in the grid.
                        if (annot != null)
                            this.table[j, i] = new RegularAnnotation(annot);
                    }

                }

                // Rebuilds display columns from the flags as updated by Set during this call.
                this.SetupHeader();
            }
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="T:System.Windows.Forms.Control" /> and its child controls and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer component container only on an explicit dispose, then defers
            // to the base control.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();            
            // 
            // PeptideFragmentTable
            // 
            this.Font = new System.Drawing.Font("Lucida Sans Unicode", 9F);
            this.ClientSize = new System.Drawing.Size(100, 100);
            this.Name = "PeptideFragmentTable";
            this.Text = "Peptide fragment table";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
