using System;
using System.Windows.Forms;

namespace ViewerImpl.Forms
{
    /// <summary>
    /// Shows a small map of every loaded run side by side, over the main map's current window, in
    /// NRows rows (one row when NRows is not positive).
    /// </summary>
    public class MultiMapViewer : UserControl
    {
        private readonly TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill };
        private ViewerMainPanel viewerMainPanel;
        private int nRows;

        public MultiMapViewer()
        {
            Controls.Add(table);
        }

        public int NRows
        {
            get { return nRows; }
            set
            {
                nRows = value;
                Rebuild();
            }
        }

        public ViewerMainPanel ViewerMainPanel
        {
            get { return viewerMainPanel; }
            set
            {
                viewerMainPanel = value;
                Rebuild();
            }
        }

        /// <summary>
        /// The maps are laid out again when the tab is shown, as runs may have been loaded since.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible) Rebuild();
        }

        private void Rebuild()
        {
            table.SuspendLayout();
            table.Controls.Clear();
            table.ColumnStyles.Clear();
            table.RowStyles.Clear();
            int count = viewerMainPanel == null ? 0 : viewerMainPanel.RawFileCount;
            int rows = Math.Max(1, nRows);
            int columns = Math.Max(1, (count + rows - 1) / rows);
            table.RowCount = rows;
            table.ColumnCount = columns;
            for (int i = 0; i < rows; i++) table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
            for (int i = 0; i < columns; i++) table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            for (int i = 0; i < count; i++)
            {
                table.Controls.Add(new SmallMapControl { ViewerMainPanel = viewerMainPanel, RunIndex = i, Dock = DockStyle.Fill },
                    i % columns, i / columns);
            }
            table.ResumeLayout();
        }
    }
}
