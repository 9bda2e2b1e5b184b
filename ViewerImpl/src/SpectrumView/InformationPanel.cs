/*
 * Shows annotation statistics for one spectrum and an optional peptide hit as two tables of label
 * and value rows, "precursor information" and "general information", painted directly onto the
 * control. Init builds both row lists from the Spectra and PeptideHit given to the constructor and
 * sets a minimum height. It runs in the constructor and again on every resize. OnPaint and
 * OnPaintBackground wrap the framework Graphics in a CGraphics and pass it to DoPaint and
 * DoPaintBackground; DoPaint places the titles, and DrawMatrix draws one bordered cell per label
 * and value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using BasicLib.Forms.Base;
using BasicLib.Graphic;
using BasicLib.Util;
using BasicLib.Num;
using MsLib.Data;
using MsLib.Enums;
using ViewerImpl.Forms;

namespace ViewerImpl.SpectrumView
{
    public class InformationPanel : UserControl
    {

        // --- constants ---
        private const double height = 15;

        public InformationPanel(Spectra spectra, PeptideHit pepHit)
        {
            this.spectra = spectra;
            this.pepHit = pepHit;
            // --- init ---
            InitializeComponent();

            // Repaints on every size change, since the cell widths follow Width.
            ResizeRedraw = true;

            // Centers the text vertically inside each cell drawn by DrawMatrix.
            format = new StringFormat { LineAlignment = StringAlignment.Center };
            // Runs after InitializeComponent, so the row lists exist before the first paint.
            Init();

        }
        protected sealed override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            DoPaint(new CGraphics(e.Graphics), Width, Height);
        }

        protected sealed override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            DoPaintBackground(new CGraphics(e.Graphics), Width, Height);
        }

        /// <summary>
        /// Splits the control height in proportion to the row counts plus a 2.5 allowance, using
        /// the control's own Width and Height. With 4 precursor rows, 4 general rows and Height
        /// 300, the ratio rounds 4/10.5 to 0.38, so parentHeight is 114 and the general title is
        /// drawn at y 114.
        /// </summary>
        public void DoPaint(IGraphics g, int width, int height)
        {
            // The pen's 3 pixel width only makes the title rectangles narrower than the control.
            Pen p = new Pen(Color.LightGray, 3f);
            double ratioParent = Math.Round(parentEntries.Count / (generalEntries.Count + parentEntries.Count + 2.5), 2);
            double ratioStd = Math.Round(generalEntries.Count / (generalEntries.Count + parentEntries.Count + 2.5), 2);
            int parentHeight = (int)(Height * ratioParent);
            int stdHeight = (int)(Height * ratioStd);
            Rectangle maxPreTitleRectangle = new Rectangle(0, 0, (int)(Width - p.Width), parentHeight);
            Rectangle maxStdTitleRectangle = new Rectangle(0, parentHeight, (int)(Width - p.Width), stdHeight);

            // title
            font = new Font("Lucida Sans Unicode", 8f, FontStyle.Bold, GraphicsUnit.Point, 0);
            g.DrawString("precursor information", font, new SolidBrush(ForeColor), maxPreTitleRectangle.Location);
            g.DrawString("general information", font, new SolidBrush(ForeColor), maxStdTitleRectangle.Location);

            // DrawMatrix places its first row one row height below the given y. The precursor
            // table therefore starts at y 20, and the general table starts 20 pixels below its
            // title.
            double rY = 5;
            DrawMatrix(2, parentEntries.Count, rY, g, parentEntries);
            rY = maxStdTitleRectangle.Y + rY;
            DrawMatrix(2, generalEntries.Count, rY, g, generalEntries);
        }

        /// <summary>
        /// An empty or transparent BackColor skips the fill entirely.
        /// </summary>
        public void DoPaintBackground(IGraphics g, int width, int height)
        {
            // --- paint nothing  if transparent ---

            if (BackColor.IsEmpty ||
                BackColor == Color.Transparent)
                return;

            // --- paint background ---

            g.FillRectangle(new SolidBrush(BackColor),
                0, 0, Width, Height);
        }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

                    // Rebuilding the rows here also recomputes MinimumSize after every size
                    // change.
                    Init();
        }
        /// <summary>
        /// Lays out a grid of columns by rows and fills it from entries, which needs at least rows
        /// items and at least one column. Column 0 starts at x 10 and is half the width minus 10;
        /// each later column moves right by half the width minus 10 and is half the width minus 15.
        /// With Width 250, the label cell is at x 10 and 115 wide, and the value cell is at x 125
        /// and 110 wide, both 15 pixels high.
        /// </summary>
        private void DrawMatrix(int columns, int rows, double y0, IGraphics g, IList<object[]> entries)
        {
            var rectangles0 = new Rectangle[columns][];
            double x = 10;
            double xOffset = Width;
            for (var z = 0; z < columns; z++)
            {
                double y = y0;

                rectangles0[z] = new Rectangle[rows];

                for (int i = 0; i < rows; i++)
                {
                    // y grows before the first rectangle, so row 0 sits one row height below y0.
                    y = y + height;

                    rectangles0[z][i] = z == 0 ? new Rectangle((int)x, (int)y, (int)(0.5 * xOffset) - 10, 15)
                                        : new Rectangle((int)x, (int)y, (int)(0.5 * xOffset) - 15, 15);
                }

                x = Math.Round(x + 0.5 * xOffset - 10, 0);
            }


            // Rows run in the outer loop and columns in the inner one. z also indexes the entry,
            // so entry[0] is the label and entry[1] the value.
            for (int j = 0; j < rectangles0[0].Length; j++)
            {
                for (var z = 0; z < rectangles0.Length; z++)
                {
                    object[] entry = entries[j];
                    string s = "";
                    // A null entry, an entry whose length is not 2, or a null element still draws
                    // its cell, with empty text.
                    if (entry != null && entry.Length == 2 && entry[z] != null)
                    {
                        s = entry[z].ToString();

                    }

                    font = FormUtil.defaultFont;
                    Rectangle rectangle = rectangles0[z][j];
                    // Label cells get a WhiteSmoke fill and value cells a white one, both with a
                    // light gray border.
                    g.FillRectangle(z == 0 ? new SolidBrush(Color.WhiteSmoke) : new SolidBrush(Color.White), rectangle);
                    g.DrawRectangle(new Pen(Color.LightGray), rectangle);

                    g.DrawString(s, font, new SolidBrush(ForeColor), rectangle, format);
                }
            }
        }

        // --- fields ---
        private readonly StringFormat format;
        private Font font = new Font("Lucida Sans Unicode", 8f, FontStyle.Regular, GraphicsUnit.Point, 0);
        private IContainer components = null;
        /// <summary>
        /// Label and value pairs drawn by DrawMatrix. Both lists are replaced on every Init;
        /// parentEntries fills the precursor table and generalEntries the general one.
        /// </summary>
        private List<object[]> generalEntries;
        private List<object[]> parentEntries;
        private readonly Spectra spectra;
        private readonly PeptideHit pepHit;
        /// <summary>
        /// Builds fresh row lists on each call. With null spectra both lists stay empty and
        /// MinimumSize is not touched, so only the two titles appear.
        /// </summary>
        private void Init()
        {
            parentEntries = new List<object[]>();
            generalEntries = new List<object[]>();
            if (spectra != null)
            {
                #region precursor
                if (spectra.Precursor.Count > 0)
                {
                    var masses = new List<double>();
                    var mz = new List<double>();
                    var charge = new List<string>();
                    var rt = new List<double>();

                    // Each precursor adds one value per list, and each list is joined with "; ",
                    // so a spectrum with two precursors shows both masses in one cell. The mass is
                    // converted from m/z and charge, and it and the m/z are rounded to five
                    // decimals.
                    foreach (Precursor precursor in spectra.Precursor)
                    {
                        masses.Add(Math.Round(MsLib.Mol.MolUtil.ConvertToMass(precursor.Mz, precursor.Charge), 5));
                        mz.Add(Math.Round(precursor.Mz, 5));
                        charge.Add(precursor.Charge + "+");
                        rt.Add(precursor.RetentionTime);
                    }
                    parentEntries.Add(new object[] { "Mass:", StringUtils.Concat("; ", masses) });
                    parentEntries.Add(new object[] { "m/z:", StringUtils.Concat("; ", mz) });
                    parentEntries.Add(new object[] { "Charge:", StringUtils.Concat("; ", charge) });
                    parentEntries.Add(new object[] { "Retentiontime:", StringUtils.Concat("; ", rt) });
                }
                #endregion precursor

                #region std
                // Score, mass error, PEP and precursor types go into the precursor table. The
                // sequence coverage rows go into the general table.
                if (pepHit != null)
                {
                    MsmsHit msmsHit = pepHit.MsmsHit;
                    parentEntries.Add(new object[] { "Score: ", pepHit.Score });
                    if (msmsHit != null)
                    {
                        // Only the first value of the mass error array is shown. Both it and PEP
                        // are rounded to five significant digits.
                        parentEntries.Add(new object[] { "Mass Error [ppm]:", NumUtils.RoundSignificantDigits(msmsHit.MassErrorPpmArray[0],5) });
                        parentEntries.Add(new object[] { "PEP: ", NumUtils.RoundSignificantDigits(msmsHit.Pep,5) });
                    }
                    if (spectra.Precursor.Count > 0)
                    {
                        var precursorType = new List<string>();
                        foreach (Precursor precursor in spectra.Precursor)
                        {
                            // Null precursor types are left out, and the row is added only if at
                            // least one type remains.
                            if (precursor.PrecursorType != null)
                                precursorType.Add(precursor.PrecursorType);
                        }
                        if (precursorType.Count > 0)
                            parentEntries.Add(new object[] { "Precursor Type:", StringUtils.Concat("; ", precursorType) });
                    }
                    double coverageMaximum;
                    double coverageAchieved;

                    AnnotationFactory.SequenceCoverage(spectra, pepHit, out coverageMaximum,
                        out coverageAchieved, AnnotationStyle.Combined);
                    // Shown as achieved of maximum, followed by their ratio as a whole percent; 12
                    // of 16 gives "75 %".
                    generalEntries.Add(new[] { "Annotation: ", coverageAchieved.ToString() + " of " + coverageMaximum });
                    generalEntries.Add(new[] { "AminoAcids Coverage: ", Math.Round(coverageAchieved / coverageMaximum * 100, 0) + " %" });
                }
                #endregion std

                #region coverage
                IList<double> maxIntensities;
                IList<double> coverageIntensity;

                // Both calls write maxIntensities, and the second overwrites the first. The
                // matched-only and combined coverages are kept in separate lists and read per
                // index.
                AnnotationFactory.IntensityCoverage(spectra, out maxIntensities, out coverageIntensity,
                    AnnotationStyle.Matched);
                IList<double> combinedCoverageIntensity;

                AnnotationFactory.IntensityCoverage(spectra, out maxIntensities, out combinedCoverageIntensity,
                    AnnotationStyle.Combined);

                // For each index the combined percentage is shown. When the rounded combined value
                // is higher than the matched-only one, the extra part follows in brackets: maximum
                // 1000, matched 600 and combined 750 give 60 and 75, shown as "75  [15 %]". With a
                // single entry the label has no [i + 1] suffix.
                for (int i = 0; i < maxIntensities.Count; i++)
                {
                    var p = Math.Round(coverageIntensity[i] / maxIntensities[i] * 100, 0);
                    var cP = Math.Round(combinedCoverageIntensity[i] / maxIntensities[i] * 100, 0);
                    var s = cP + " %";
                    if (cP - p > 0)
                    {
                        var delta = Math.Round((combinedCoverageIntensity[i] - coverageIntensity[i]) / maxIntensities[i] * 100, 0);
                        s = cP + "  [" + delta + " %]";
                    }
                    if (i == 0 && maxIntensities.Count == 1)
                    {
                        generalEntries.Add(new[] { "Intensity Coverage: ", s });
                    }
                    else
                    {
                        generalEntries.Add(new[] { "Intensity Coverage [" + (i + 1) + "]: ", s });
                    }


                }

                IList<int> maxPeaks;
                IList<int> containerCoveragePeaks;
                IList<int> combinedCoveragePeaks;

                // The same two-call pattern as for intensities, with counts of peaks instead of
                // summed intensities.
                AnnotationFactory.PeakCoverage(spectra, out maxPeaks, out containerCoveragePeaks,
                    AnnotationStyle.Matched);

                AnnotationFactory.PeakCoverage(spectra, out maxPeaks, out combinedCoveragePeaks,
                    AnnotationStyle.Combined);

                for (int i = 0; i < maxPeaks.Count; i++)
                {
                    // Counts are cast to double so these ratios are not integer divisions.
                    var p = Math.Round((double)containerCoveragePeaks[i] / (double)maxPeaks[i] * 100, 0);

                    var cP = Math.Round((double)combinedCoveragePeaks[i] / (double)maxPeaks[i] * 100, 0);
                    var s = cP + " %";
                    if (cP - p > 0)
                    {
                        // The bracket value comes from the raw difference, so it can differ from
                        // cP - p. For example, 40 matched and 50 combined out of 120 peaks give 33
                        // and 42, but a bracket of 8.
                        var delta = Math.Round(( (double) combinedCoveragePeaks[i] - containerCoveragePeaks[i]) / maxPeaks[i] * 100, 0);
                        s = cP + "  [" + delta + " %]";

                    }


                    // The suffix is dropped only when the intensity coverage list has exactly one
                    // entry.
                    if (i == 0 && maxIntensities.Count == 1)
                    {
                        generalEntries.Add(new[] { "Peak Coverage: ", s });
                    }
                    else
                    {
                        generalEntries.Add(new[] { "Peak Coverage [" + (i + 1) + "]: ", s });
                    }
                }
                #endregion coverage

                // When localisations are present, all of them go into a single cell, joined with
                // "; ".
                Location[] locations = spectra.Localizations;
                if (locations != null)
                    generalEntries.Add(new[] { "Protein Localisation: ", StringUtils.Concat("; ", locations) });
                // Reserves one 15 pixel row per entry, without room for the titles; 6 precursor
                // rows and 5 general rows give a minimum height of 165.
                MinimumSize = new Size(0, Convert.ToInt32((generalEntries.Count + parentEntries.Count) * height));
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // InformationPanel
            // 
            this.BackColor = Color.White;
            this.ClientSize = new Size(250, 300);
            this.ForeColor = Color.Black;
            this.Name = "InformationPanel";
            this.Text = "InformationPanel";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
