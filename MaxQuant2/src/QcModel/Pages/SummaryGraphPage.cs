/*
 * Builds a QC summary page that shows per-raw-file plots. CollectControls turns a Dataset into a
 * list of controls: a heat-map grid for each peptide matrix with more than one row, then nine bar
 * plots. For every control it adds, it appends one flag to extraPage, so the two lists stay
 * aligned index for index. Init then fills the raw-file legend and hands that same control list to
 * the layout table. DoPaint exports the whole assembled panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BasicLib.Graphic;
using Rawfiles;
using Utils;
using Utils.Forms;
using Utils.Forms.Bar;
using Utils.Forms.Basic;

namespace MaxQuant2.QcModel.Pages
{
    /// <summary>
    /// Hosts a title box and legend in the top row, with the plot table below them spanning both
    /// columns.
    /// </summary>
    public class SummaryGraphPage : QcPage
    {
        private TextBox textBox1;
        private TableLayoutPanel tableLayoutPanel1;
        private IntelligentTableLayout intelligentTable1;
        private Legend rawFileLegend;
        private IContainer components = null;

        public SummaryGraphPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Expects the list returned by CollectControls and stops early when that list is null,
        /// which happens for a null dataset. The dataset itself is not checked here.
        /// </summary>
        public void Init(IList<Control> controls, Dataset dataset)
        {
            if (controls == null) return;

            // Uses the same expression as the bar plots' x labels, so the legend maps each bar
            // label to its raw file name.
            IList<string> rawIndex = dataset.Runs.Select(d => d.RawFileIndex.ToString()).ToList();
            IList<string> rawFilename = dataset.Runs.Select(d => d.RawFilename).ToList();
            rawFileLegend.SetData("", rawIndex, rawFilename);
            // A WinForms MaximumSize of 0 in one dimension means no limit, so the width is capped
            // at the current width while the height can still grow.
            rawFileLegend.MaximumSize = new Size(rawFileLegend.Size.Width, 0);
            CreateControl();

            intelligentTable1.UpdateTableLayout(controls);
            intelligentTable1.CreateControl();
        }

        /// <summary>
        /// Returns null for a null dataset. The font is used only for the bar plot titles.
        /// extraPage is appended to, not cleared.
        /// </summary>
        public static IList<Control> CollectControls(Dataset dataset, IList<bool> extraPage, Font font)
        {
            if (dataset == null) return null;

            IList<Control> controls = new List<Control>();

            // peptide matrix
            if (dataset.PeptideMatrix != null)
            {
                foreach (Matrix<double> matrix in dataset.PeptideMatrix)
                {
                    // Single-row matrices are skipped entirely, so they add neither a control nor
                    // an extraPage flag.
                    if (matrix.rows.Count == 1) continue;

                    controls.Add(GetMatrix(matrix, extraPage));
                }
            }

            // Labels come from Runs, while most values come from Summaries. The two lists are
            // filled side by side, so both sources must list the files in the same order.
            IList<string> rawIndex = dataset.Runs.Select(d => d.RawFileIndex.ToString()).ToList();

            BarPlotData data = new BarPlotData("Rawfiles", "Top X reached [%]");
            data.xValues.AddRange(rawIndex);
            data.yValues.AddRange(dataset.Summaries.Select(d => (double)d.FullScan.TopX));
            controls.Add(GetBarPlot(data, "Percentage of Top X reached during Gradient", extraPage, font));

            data = new BarPlotData("Rawfiles", "Cycle Time [ms]");
            data.xValues.AddRange(rawIndex);
            data.yValues.AddRange(dataset.Summaries.Select(d => (double)d.FullScan.CycleTime));
            controls.Add(GetBarPlot(data, "Median MS Cycle Time for Top X (ms)", extraPage, font));

            data = new BarPlotData("Rawfiles", "Gradient length [min]");
            data.xValues.AddRange(rawIndex);
            data.yValues.AddRange(dataset.Runs.Select(d => (double)d.Chromatography.GradientLength));
            controls.Add(GetBarPlot(data, "Calculated Gradient length (min)", extraPage, font));

            data = new BarPlotData("Rawfiles", "Number of Scans");
            data.xValues.AddRange(rawIndex);
            data.yValues.AddRange(dataset.Summaries.Select(d => (double)d.ScanCount));
            controls.Add(GetBarPlot(data, "Number of Scans during Gradient", extraPage, font));

            data = new BarPlotData("Rawfiles", "Number of MS Scans");
            data.xValues.AddRange(rawIndex);
            // Gives a percentage, for example 1200 gradient scans out of 1500 gives 80. With
            // AllScans at 0, the double division yields NaN or infinity instead of throwing.
            data.yValues.AddRange(dataset.Summaries.Select(d => d.FullScan.GradientScans / (double)d.FullScan.AllScans * (double)100));
            controls.Add(GetBarPlot(data, "Percentage of Full Scans during Gradient", extraPage, font));

            data = new BarPlotData("Rawfiles", "Number of MS/MS Scans");
            data.xValues.AddRange(rawIndex);
            // Sums over all tandem scan entries before dividing, for example (300 + 100) / 500 *
            // 100 = 80.
            data.yValues.AddRange(dataset.Summaries.Select(d =>
                (double)d.TandemScans.Sum(u => u.GradientScans) / d.TandemScans.Sum(u => u.AllScans) * 100));
            controls.Add(GetBarPlot(data, "Percentage of MS/MS during Gradient", extraPage, font));

            data = new BarPlotData("Rawfiles", "Max out [%]");
            data.xValues.AddRange(rawIndex);
            data.yValues.AddRange(dataset.Summaries.Select(d => (double)d.FullScan.MaxOut));
            controls.Add(GetBarPlot(data, "Percentage of MS maxing out", extraPage, font));

            // The axis label reuses the trailer label with colons removed and trimmed. The same
            // text builds the title below.
            data = new BarPlotData("Rawfiles", RawfileConstants.TRAILER_LBL_IONINJECTTIME.Replace(":", "").Trim());
            data.xValues.AddRange(rawIndex);
            data.yValues.AddRange(dataset.Summaries.Select(d => (double)d.FullScan.IonInjectTime));
            controls.Add(GetBarPlot(data, "Median " + RawfileConstants.TRAILER_LBL_IONINJECTTIME.Replace(":", "").Trim() + " of MS", extraPage, font));

            data = new BarPlotData("Rawfiles", RawfileConstants.TRAILER_LBL_BASE_PEAK_INTENSITY.Replace(":", "").Trim());
            data.xValues.AddRange(rawIndex);
            data.yValues.AddRange(dataset.Summaries.Select(d => (double)d.FullScan.BasePeakIntensity));
            controls.Add(GetBarPlot(data, "Median " + RawfileConstants.TRAILER_LBL_BASE_PEAK_INTENSITY.Replace(":", "").Trim() + " of MS", extraPage,
                font));

            return controls;
        }

        /// <summary>
        /// Renders the matrix as a grid with one label column and cells shaded blue on a single
        /// scale shared by all values.
        /// </summary>
        private static Control GetMatrix(Matrix<double> matrix, IList<bool> extraPage)
        {
            if (matrix == null) return null;

            DataGridView dataGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            // For example, 9 rows gives 600 / 10 = 60, which is capped to 20 with flag false. 59
            // rows gives 10 with flag true. Integer division makes the flag true from 28 rows on.
            // The row height uses this value, while the font uses it divided by 2.5.
            int fontSize = 600 / (matrix.rows.Count + 1);
            if (fontSize > 20)
            {
                fontSize = 20;
                extraPage.Add(false);
            }
            else extraPage.Add(true);

            dataGrid.Font = new Font(dataGrid.Font.FontFamily, fontSize/2.5f, dataGrid.Font.Style, dataGrid.Font.Unit);
            dataGrid.AllowUserToAddRows = false;
            dataGrid.AllowUserToDeleteRows = false;
            dataGrid.AutoGenerateColumns = false;
            dataGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // This column holds the row names, so data column j reads cell j - 1.
            dataGrid.Columns.Add(new DataGridViewColumn {HeaderText = ""});

            // The minimum and maximum are gathered over every row, so all cells share one colour
            // scale.
            double min = double.MaxValue;
            double max = double.MinValue;
            for (int j = 0; j < matrix.columns.Count; j++)
            {
                dataGrid.Columns.Add(new DataGridViewColumn {HeaderText = matrix.columns[j]});
            }
            // Values is indexed by row, as in the fill loop below.
            for (int i = 0; i < matrix.rows.Count; i++)
            {
                min = Math.Min(min, matrix.Values[i].Cells.Min(x => x.Value));
                max = Math.Max(max, matrix.Values[i].Cells.Max(x => x.Value));
            }
            double range = max - min;

            for (int i = 0; i < matrix.rows.Count; i++)
            {
                DataGridViewRow row = new DataGridViewRow {Height = fontSize};
                row.Cells.Add(new DataGridViewTextBoxCell
                {
                    Value = matrix.rows[i],
                    Style =
                    {
                        BackColor = SystemColors.Control
                    }
                });

                for (int j = 1; j < dataGrid.ColumnCount; j++)
                {
                    // Normalises the value to 0..1. For example, with min 2 and max 10, the value
                    // 6 gives 0.5 and blue 255 - 127 = 128. The maximum comes out black. A zero
                    // range keeps every cell full blue.
                    double tmp = range > 0 ? (matrix.Values[i].Cells[j - 1].Value - min)/range : 0;
                    row.Cells.Add(new DataGridViewTextBoxCell
                    {
                        Value = matrix.Values[i].Cells[j - 1].Value,
                        Style =
                        {
                            ForeColor = Color.White,
                            BackColor = Color.FromArgb(0, 0, 255 - (int) (tmp*255))
                        }
                    });
                }
                dataGrid.Rows.Add(row);
            }
            // Sized once the rows are there: Mono refuses the width of a grid without rows.
            dataGrid.AutoResizeRowHeadersWidth(DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders);
            // Leaves no cell highlighted when the grid first appears.
            dataGrid.ClearSelection();
            return dataGrid;
        }

        /// <summary>
        /// Each bar plot appends a false flag, keeping extraPage aligned with the control list.
        /// </summary>
        private static Control GetBarPlot(BarPlotData data, string title, IList<bool> extraPage, Font font)
        {
            BarPlot barGraph = new BarPlot
            {
                Dock = DockStyle.Bottom,
                Margin = new Padding(10, 30, 10, 0)
            };
            barGraph.SetData(data);
            barGraph.Title = title;
            barGraph.TitleBackColor = SystemColors.MenuHighlight;
            barGraph.TitleForeColor = SystemColors.Window;
            barGraph.TitleFont = font;
            barGraph.BarStyle = BarStyle.Filled;

            extraPage.Add(false);
            // Creates the control's handle before it is placed in the table.
            barGraph.CreateControl();
            return barGraph;
        }

        /// <summary>
        /// Paints the top-level panel, so the title, legend and plot table are all exported
        /// together.
        /// </summary>
        public void DoPaint(IGraphics g)
        {
            ExportGraphics.DoPaint(g, tableLayoutPanel1);
        }

        /// <summary>
        /// Disposes designer components only on an explicit dispose; the base class then releases
        /// the control itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a two-by-two table: an auto-sized title column, a legend filling the rest of
        /// the top row, and a second row that takes all remaining height. Layout is suspended while
        /// the children are configured and resumed at the end.
        /// </summary>
        private void InitializeComponent()
        {
            textBox1 = new TextBox();
            tableLayoutPanel1 = new TableLayoutPanel();
            rawFileLegend = new Legend();
            intelligentTable1 = new IntelligentTableLayout();
            tableLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // textBox1
            // 
            textBox1.BackColor = SystemColors.MenuHighlight;
            textBox1.BorderStyle = BorderStyle.None;
            textBox1.Dock = DockStyle.Left;
            textBox1.Font = new Font("Candara", 12F, FontStyle.Italic);
            textBox1.ForeColor = SystemColors.Window;
            textBox1.Location = new Point(0, 0);
            textBox1.Margin = new Padding(0);
            textBox1.Name = "textBox1";
            textBox1.Size = new Size(134, 20);
            textBox1.TabIndex = 5;
            textBox1.Text = "Summary Graphs";
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 2;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Controls.Add(textBox1, 0, 0);
            tableLayoutPanel1.Controls.Add(rawFileLegend, 1, 0);
            tableLayoutPanel1.Controls.Add(intelligentTable1, 0, 1);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new Point(0, 0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 2;
            tableLayoutPanel1.RowStyles.Add(new RowStyle());
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Size = new Size(855, 524);
            tableLayoutPanel1.TabIndex = 6;
            // 
            // rawFileLegend
            // 
            rawFileLegend.BackColor = SystemColors.MenuHighlight;
            rawFileLegend.Dock = DockStyle.Fill;
            rawFileLegend.ForeColor = Color.White;
            rawFileLegend.Location = new Point(134, 0);
            rawFileLegend.Margin = new Padding(0);
            rawFileLegend.Name = "rawFileLegend";
            rawFileLegend.Positioning = LegendPositioning.Top;
            rawFileLegend.Size = new Size(721, 20);
            rawFileLegend.TabIndex = 7;
            // 
            // intelligentTable1
            // 
            tableLayoutPanel1.SetColumnSpan(intelligentTable1, 2);
            intelligentTable1.Dock = DockStyle.Fill;
            intelligentTable1.Location = new Point(3, 23);
            intelligentTable1.Name = "intelligentTable1";
            intelligentTable1.Size = new Size(849, 498);
            intelligentTable1.TabIndex = 6;
            // 
            // SummaryGraphPage
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.Transparent;
            Controls.Add(tableLayoutPanel1);
            Name = "SummaryGraphPage";
            Size = new Size(855, 524);
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
