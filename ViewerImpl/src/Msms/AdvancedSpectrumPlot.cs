using System.Collections.Generic;
using System.Windows.Forms;
using BasicLib.Forms.Base;
using BasicLib.Graphic;

namespace ViewerImpl.Msms
{
    /// <summary>
    /// Several MS/MS spectrum plots stacked one above the other, to compare spectra.
    /// </summary>
    public class AdvancedSpectrumPlot : BasicUserControl
    {
        private readonly TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 0 };

        public AdvancedSpectrumPlot()
        {
            SpectrumPlots = new List<Ms2SpectrumPlot>();
            Controls.Add(table);
        }

        public List<Ms2SpectrumPlot> SpectrumPlots { get; private set; }

        /// <summary>
        /// Adds a plot below the others.
        /// </summary>
        public void AddSpectrumPlot()
        {
            Ms2SpectrumPlot plot = new Ms2SpectrumPlot { Dock = DockStyle.Fill, Margin = new Padding(0) };
            SpectrumPlots.Add(plot);
            table.RowCount = SpectrumPlots.Count;
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            table.Controls.Add(plot, 0, SpectrumPlots.Count - 1);
            SetSplitDistance();
        }

        /// <summary>
        /// Gives every plot the same height.
        /// </summary>
        public void SetSplitDistance()
        {
            foreach (RowStyle style in table.RowStyles)
            {
                style.SizeType = SizeType.Percent;
                style.Height = 100f / table.RowStyles.Count;
            }
            table.PerformLayout();
        }

        /// <summary>
        /// On screen the plots paint themselves; only an export paints them through DoPaint.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
        }

        public override void DoPaint(IGraphics g)
        {
            ExportGraphics.DoPaint(g, this);
        }
    }
}
