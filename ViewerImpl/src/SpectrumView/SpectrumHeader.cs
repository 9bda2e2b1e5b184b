/*
 * Shows a legend grid for a list of spectra: one labelled column per attribute and, below a header
 * row, one row per peptide hit counted across all non-null spectra. Assigning Spectra runs Init,
 * which builds the label columns in a dictionary, copies them into the matrix indexed [column,
 * row] and lays them out through ResizeMatrix. OnResize repeats that layout whenever the size
 * changes. Painting fills and outlines the background, then draws each label through
 * ExportGraphics. A click maps its row back to a spectrum and hit and opens an info window, while
 * InvalidateData and OnChanged clear the matrix, so nothing is drawn or clickable until Spectra is
 * set again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BasicLib.Graphic;
using MaxQuant2.Data;
using MaxQuant2.Forms.Ms2;
using MsLib.Data;
using Utils;
using ViewerImpl.SpectrumView;
using BasicLib.Util;

namespace ViewerImpl.SpectrumView
{
    /// <summary>
    /// Labels made for the grid are kept in the matrix and not added to Controls here. They carry
    /// the text, font, colour, location and size that painting and the click handler read.
    /// </summary>
    public class SpectrumHeader : BaseDrawControl, ICloneable
    {
        /// <summary>
        /// Raised by OnChanged, with the incoming event arguments, after the grid has been cleared.
        /// </summary>
        public event LegendDataNeedHandler Changed;

        public SpectrumHeader()
        {
            components = null;
            this.InitializeComponent();

            // Set after InitializeComponent, so "Legend" replaces the designer name
            // "SpectrumHeader".
            this.Text = "Legend";
            this.Name = "Legend";
            // Single clicks and double clicks use the same handler, so either one opens the info
            // window for the row under the pointer.
            this.MouseDoubleClick += new MouseEventHandler(MouseDoubleClickEvent);
            MouseClick += new MouseEventHandler(MouseDoubleClickEvent);
        }

        private IContainer components;

        /// <summary>
        /// Write-only, and each assignment rebuilds the whole grid at once. The list itself must
        /// not be null; null entries in it are skipped by every column and by the click handler.
        /// </summary>
        public IList<Spectra> Spectra
        {
            set 
            {
                this.spectra = value;
                this.Init();
            }
        }

        /// <summary>
        /// Read only by DoPaintBackground as the outline pen width, so a change shows on the next
        /// repaint.
        /// </summary>
        public float BorderWidth
        {
            private get { return this.borderWidth; }
            set { this.borderWidth = value; }
        }

        public Color BorderColor
        {
            private get { return this.borderColor; }
            set { this.borderColor = value; }
        }

        /// <summary>
        /// Interior colour of the background rectangle drawn by DoPaintBackground.
        /// </summary>
        public Color FillColor
        {
            private get { return this.fillColor; }
            set { this.fillColor = value; }
        }

        /// <summary>
        /// Wraps the GDI+ Graphics in CGraphics, so on-screen painting and DoPaint calls with other
        /// IGraphics targets share one drawing path.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            this.DoPaint(new CGraphics(e.Graphics));
        }

        public override void DoPaint(IGraphics g)
        {
            // The matrix is null before any assignment that has hits, after InvalidateData and
            // when no spectrum has hits; then only the background is painted.
            if (this.matrix != null)
            {
                SpectrumHeader.DrawControlMatrix(g, this.matrix);
            }
        }

        private void ResizeMatrix()
        {
            // Layout starts at the control's top-left corner; the running position returned
            // through the ref arguments is not used afterwards.
            int x = 0;
            int y = 0;

            if (this.matrix != null)
                ResizeControlMatrix(matrix, ref x, ref y);
        }

        private static void DrawControlMatrix(IGraphics g, Control[,] matrix)
        {
            // Null cells are empty gene or protein entries and are skipped. Every non-null cell
            // was made by CreateControl, so the Label cast always succeeds.
            for (int y = 0; y < matrix.GetLength(1); y++)
            {
                for (int x = 0; x < matrix.GetLength(0); x++)
                {
                    if (matrix[x, y] != null)
                    {
                        ExportGraphics.DoPaint(g, matrix[x, y] as Label);
                    }
                }
            }
        }

        /// <summary>
        /// Each column is as wide as its widest text, and every row is as tall as the tallest text
        /// in the whole grid. Columns then grow by 10% if the total still fits in Width, or else
        /// they are scaled to share Width in proportion. Example: widths 100 and 300 (sum 400) with
        /// Width 500 give 110 and 330; with Width 420, since 440 &gt; 420, they give 105 and 315.
        /// </summary>
        private void ResizeControlMatrix(Control[,] m, ref int x, ref int y)
        {
            int newMaxH = 0;
            int[] newMaxW = new int[m.GetLength(0)];
            for (int yy = 0; yy < m.GetLength(1); yy++)
            {
                for (int xx = 0; xx < m.GetLength(0); xx++)
                {
                    if (m[xx, yy] != null)
                    {
                        newMaxH = Math.Max(newMaxH, TextRenderer.MeasureText(m[xx, yy].Text, m[xx, yy].Font).Height);
                        newMaxW[xx] = Math.Max(newMaxW[xx], TextRenderer.MeasureText(m[xx, yy].Text, m[xx, yy].Font).Width);
                    }
                }
            }

            int sum = newMaxW.Sum();
            if (sum * 1.1 > this.Width)
            {
                for (int xx = 0; xx < newMaxW.Length; xx++)
                {
                    // The int cast truncates, so the scaled columns can fill a few pixels less
                    // than Width.
                    newMaxW[xx] = (int)((double)newMaxW[xx] / (double)sum * (double)this.Width);
                }
            }
            else
            {
                for (int xx = 0; xx < newMaxW.Length; xx++)
                {
                    newMaxW[xx] = (int)(newMaxW[xx] * 1.1);
                }
            }

            for (int yy = 0; yy < m.GetLength(1); yy++)
            {
                for (int xx = 0; xx < m.GetLength(0); xx++)
                {
                    if (m[xx, yy] != null)
                    {
                        // Every cell gets the same height, which the click handler relies on to
                        // turn a Y position into a row.
                        m[xx, yy].Location = new Point(x, y);
                        m[xx, yy].Size = new Size(newMaxW[xx], newMaxH);
                    }
                    // Null cells still take their column's width, so later cells stay under their headers.
                    x += newMaxW[xx];
                }
                y += newMaxH;
                x = 0;
            }

            // The minimum height is rows times row height, so the parent can scroll instead of
            // clipping rows. The width stays free, as the columns shrink to share it.
            this.MinimumSize = new Size(0, m.GetLength(1) * newMaxH);
        }

        /// <summary>
        /// The base background is painted first, then the filled and outlined rectangle over it.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);

            this.DoPaintBackground(new CGraphics(e.Graphics));
        }

        /// <summary>
        /// Column widths depend on Width, so every size change lays out the grid again and repaints
        /// the control and its children.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            this.ResizeMatrix();
            this.Invalidate(true);
        }

        /// <summary>
        /// The rectangle starts at the left and top margins, and both margins and paddings of each
        /// side are taken off its size. Example: Width 100 with margins 2 and paddings 1 on every
        /// side gives a rectangle at x = 2 that is 94 wide.
        /// </summary>
        public override void DoPaintBackground(IGraphics g)
        {
            Point upperLeftCorner = new Point(this.Margin.Left, this.Margin.Top);
            Size size = new Size(Width - this.Margin.Left - this.Padding.Left - this.Margin.Right - this.Padding.Right,
                Height - this.Margin.Top - this.Padding.Top - this.Margin.Bottom - this.Padding.Bottom);
            g.FillRectangle(new SolidBrush(this.FillColor), new Rectangle(upperLeftCorner, size));
            g.DrawRectangle(new Pen(this.BorderColor, this.BorderWidth), upperLeftCorner.X, upperLeftCorner.Y, size.Width, size.Height);
        }

        /// <summary>
        /// Only drops the grid: spectra stays set, but nothing is drawn and clicks are ignored
        /// until Spectra is assigned again.
        /// </summary>
        public void InvalidateData()
        {
            this.matrix = null;
        }

        /// <summary>
        /// Headers and peptide numbers are bold, other cells use the default font. The transparent
        /// back colour lets the painted background show through.
        /// </summary>
        private Control CreateControl(string text, ContentAlignment align, bool bold)
        {
            Label label = new Label()
            {
                Anchor = AnchorStyles.Left,
                Text = text,
                TextAlign = align,
                Font = bold ? ViewerStyleSheet.boldFont : ViewerStyleSheet.defaultFont,
                BackColor = Color.Transparent,
            };
            return label;
        }

        /// <summary>
        /// Columns are optional. Peptide, raw file, scan and method appear when they have entries.
        /// Score, mass, gene names and Uniprot appear only when there is at least one hit. The
        /// matrix is built only when peptideCount &gt; 0; otherwise it is cleared.
        /// </summary>
        private void Init()
        {
            //X: Col labels, Y: peptide num
            int peptideCount = spectra.Sum(x => x == null ? 0 : x.Hits.Count);

            // Keys are the header labels and values the cells of that column in hit order; the
            // matrix step below turns each key into one column, in key enumeration order.
            Dictionary<Control, List<Control>> controlDictionary = new Dictionary<Control, List<Control>>();

            Control control;
            List<Control> controlList;

            # region peptide #
            // The peptide-number column appears only with two or more hits in total, under an
            // empty header. The colour index j restarts for each spectrum while the number k runs
            // on: spectra with 2 and 2 hits give peptide 1 to 4 with colours 0, 1, 0, 1. k also
            // equals the list count before each Add, so controlList[k] is the label just added.
            if (peptideCount > 1)
            {
                controlList = new List<Control>();
                control = CreateControl("", ContentAlignment.TopRight, true);
                for (int i = 0, k = 0; i < spectra.Count; i++)
                {
                    var tmp = spectra[i];
                    if (tmp == null)
                        continue;
                    for (int j = 0; j < tmp.Hits.Count; j++)
                    {
                        controlList.Add(CreateControl("peptide " + (k + 1), ContentAlignment.MiddleCenter, true));
                        controlList[k].ForeColor = ViewerStyleSheet.GetPredefinedColor(j);
                        k++;
                    }
                }
                controlDictionary.Add(control, controlList);
            }
            # endregion

            # region rawfile name #
            // One cell per hit repeats the spectrum's raw file name, so the column has exactly
            // peptideCount cells and lines up with the peptide rows.
            control = CreateControl("Raw file", ContentAlignment.MiddleRight, true);
            controlList = new List<Control>();
            for (int i = 0; i < spectra.Count; i++)
            {
                var tmp = spectra[i];
                if (tmp == null)
                    continue;
                for (int j = 0; j < tmp.Hits.Count; j++)
	            {
                    controlList.Add(CreateControl(tmp.RawFileName, ContentAlignment.MiddleLeft, false));
                }
            }
            if (controlList.Count > 0)
                controlDictionary.Add(control, controlList);
            # endregion

            # region scan  #
            control = CreateControl("Scan", ContentAlignment.MiddleRight, true);
            controlList = new List<Control>();
            for (int i = 0; i < spectra.Count; i++)
            {
                var tmp = spectra[i];
                if (tmp == null)
                    continue;
                // A spectrum with several precursors gets its precursor index appended: scan 1234
                // with PrecursorIndex 1 reads "1234.1".
                string scan = tmp.ScanNumber.ToString(CultureInfo.InvariantCulture);
                if (tmp.NumPrecursors > 1)
                {
                    scan += "." + tmp.PrecursorIndex;
                }

                for (int j = 0; j < tmp.Hits.Count; j++)
                {
                    controlList.Add(CreateControl(scan, ContentAlignment.MiddleLeft, false));
                }
            }
            if (controlList.Count > 0)
                controlDictionary.Add(control, controlList);
            # endregion

            # region method #
            control = CreateControl("Method", ContentAlignment.MiddleRight, true);
            controlList = new List<Control>();
            for (int i = 0; i < spectra.Count; i++)
            {
                var tmp = spectra[i];
                if (tmp == null)
                    continue;
                var fragmentation = tmp.FragmentationType;
                for (int j = 0; j < tmp.Hits.Count; j++)
                {
                    // The mass analyzer, followed by "; " and the fragmentation name when the
                    // spectrum has a fragmentation type.
                    string text;
                    if (fragmentation != null)
                        text = tmp.MassAnalyzer + "; " + fragmentation.Name;
                    else
                        text = tmp.MassAnalyzer.ToString();

                    controlList.Add(CreateControl(text, ContentAlignment.MiddleLeft, false));
                }
            }
            if (controlList.Count > 0)
                controlDictionary.Add(control, controlList);
            # endregion

            // With no hits every column would be empty, so no matrix is built and it is set to
            // null below.
            if (peptideCount > 0)
            {
                #region score #
                control = CreateControl("Score", ContentAlignment.TopRight, true);
                controlList = new List<Control>();
                for (int i = 0; i < spectra.Count; i++)
                {
                    var tmp = spectra[i];
                    if (tmp == null)
                        continue;
                    foreach(PeptideHit hit in tmp.Hits)
                    {
                        string text;
                        // Rounded to two decimals with invariant formatting, so 87.4567 reads
                        // "87.46" in any culture.
                        text = Math.Round(hit.Score, 2).ToString(CultureInfo.InvariantCulture);

                        controlList.Add(CreateControl(text, ContentAlignment.TopLeft, false));
                    }
                }
                if (controlList.Count > 0)
                    controlDictionary.Add(control, controlList);
                #endregion
                # region mass    #

                control = CreateControl("Mass", ContentAlignment.TopRight, true);
                controlList = new List<Control>();
                for (int i = 0; i < spectra.Count; i++)
                {
                    var tmp = spectra[i];
                    if (tmp == null)
                        continue;
                    foreach (PeptideHit hit in tmp.Hits)
                    {
                        string text;
                        text = Math.Round(hit.Mass, 2).ToString(CultureInfo.InvariantCulture);

                        controlList.Add(CreateControl(text, ContentAlignment.TopLeft, false));
                    }
                }
                if (controlList.Count > 0)
                    controlDictionary.Add(control, controlList);
                # endregion

                # region gene names #
                control = CreateControl("Gene names", ContentAlignment.TopRight, true);
                controlList = new List<Control>();
                for (int i = 0; i < spectra.Count; i++)
                {
                    var tmp = spectra[i];
                    if (tmp == null)
                        continue;
                    foreach (PeptideHit hit in tmp.Hits)
                    {
                        // Hits without gene names add an empty cell, so the entries stay in line
                        // with their peptides.
                        controlList.Add(hit.GeneNames != null && hit.GeneNames.Length > 0 ?
                            CreateControl(StringUtils.Concat(";", hit.GeneNames), ContentAlignment.TopLeft, false) : null);
                    }
                }
                // A column whose cells are all null is left out; otherwise its nulls stay in the
                // matrix as empty cells.
                if (controlList.Any(c => c != null))
                    controlDictionary.Add(control, controlList);
                # endregion

                # region uniprot #

                control = CreateControl("Uniprot", ContentAlignment.TopRight, true);
                controlList = new List<Control>();
                for (int i = 0; i < spectra.Count; i++)
                {
                    var tmp = spectra[i];
                    if (tmp == null)
                        continue;
                    foreach (PeptideHit hit in tmp.Hits)
                    {
                        // Protein IDs are joined with ";" as gene names are, with the same null
                        // cells for hits that have none.
                        controlList.Add(hit.ProteinIDs != null && hit.ProteinIDs.Length > 0 ?
                            CreateControl(StringUtils.Concat(";", hit.ProteinIDs), ContentAlignment.TopLeft, false) : null);
                    }
                }
                if (controlList.Any(c => c != null))
                    controlDictionary.Add(control, controlList);
                # endregion

                # region matrix  #

                int x, y;

                // Example: two spectra with 1 and 2 hits give peptideCount 3, so 4 rows; with no
                // gene names or protein IDs the columns are peptide, raw file, scan, method, score
                // and mass, 6 in all.
                x = controlDictionary.Keys.Count;
                y = 1 + peptideCount;

                this.matrix = new Control[x, y];

                int k1 = 0, k2 = 0;
                // Row 0 of each column gets the header and rows 1 onward its cells in order; k2
                // goes back to 0 for the next column.
                foreach (var c in controlDictionary.Keys)
                {
                    matrix[k1, k2++] = c;
                    if (controlDictionary.ContainsKey(c))
                        if (controlDictionary[c] != null)
                            foreach (var c2 in controlDictionary[c])
                                matrix[k1, k2++] = c2;
                    k1++;
                    k2 = 0;
                }
                # endregion
                // From here on, the matrix alone holds the labels.
                controlDictionary.Clear();

                // Lays out the new grid at once, which also sets MinimumSize from the row count.
                this.ResizeMatrix();
            }
            else
                this.matrix = null;
        }

        #region Implementation of ICloneable

        /// <summary>
        /// Copies only appearance and layout settings: the clone has no spectra, no grid and no
        /// Changed subscribers, so it draws just the background until Spectra is set.
        /// </summary>
        public object Clone()
        {
            SpectrumHeader header = new SpectrumHeader()
            {
                BackColor = this.BackColor,
                BorderColor = this.BorderColor,
                BorderWidth = this.BorderWidth,
                Dock = this.Dock,
                ForeColor = this.ForeColor,
                Margin = this.Margin,
                MinimumSize = this.MinimumSize,
                Padding = this.Padding,
                Size = this.Size,
                TabIndex = this.TabIndex
            };
            return header;
        }

        #endregion

        /// <summary>
        /// Matches the EventHandler signature, so it can be attached to other objects' change
        /// events. With no Changed subscribers it does nothing at all and the grid is kept.
        /// </summary>
        public void OnChanged(object sender, EventArgs e)
        {
            if (Changed != null)
            {
                this.InvalidateData();
                this.Invalidate(true);
                Changed(this, e);
            }
        }

        /// <summary>
        /// The one info window opened by clicks; a new click disposes it before opening another.
        /// </summary>
        private Form info;
        private IList< Spectra > spectra;
        private Control[,] matrix;
        private float borderWidth;
        private Color borderColor;
        private Color fillColor;

        private void MouseDoubleClickEvent(object sender, MouseEventArgs e)
        {
            if (this.matrix == null)
                return;
            // Row 0 holds the headers; row r below it shows the r-th hit counted across all spectra.
            int k = e.Y / this.matrix[0, 0].Height - 1;
            Spectra clicked = null;
            // Walks the non-null spectra in order and subtracts each one's hit count until k falls
            // inside a spectrum. Example: hit counts 1 and 2 with k = 1: the first spectrum fails
            // (1 is not below 1), k becomes 0, and hit 0 of the second spectrum is chosen.
            foreach (Spectra s in spectra.Where(x => x != null))
            {
                if (k >= 0 && k < s.Hits.Count)
                {
                    clicked = s;
                    break;
                }
                k -= s.Hits.Count;
            }
            // A click below the last row leaves k past every spectrum and is ignored.
            if (clicked == null)
                return;
            if (this.info != null)
                info.Dispose();
            // The info window shows the hit of the clicked row.
            InformationPanel panel = new InformationPanel(clicked, clicked.Hits[k])
            {
                Dock = DockStyle.Fill
            };
            // Sized to the panel and kept on top. It is shown modeless, so the legend stays usable
            // while it is open.
            this.info = new Form()
            {
                Size = panel.Size,
                Text = "Peptide info"
            };
            this.info.Controls.Add(panel);
            this.info.TopMost = true;
            this.info.Show();

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Komponenten-Designer generierter Code

        /// <summary> 
        /// Erforderliche Methode für die Designerunterstützung. 
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // SpectrumHeader
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "SpectrumHeader";
            this.Size = new System.Drawing.Size(772, 41);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
