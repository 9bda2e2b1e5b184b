using System.Drawing;
using System.Windows.Forms;
using BasicLib.Forms.Table;

namespace ViewerImpl.Forms
{
    /// <summary>
    /// The window that lists the loaded raw files; its selection picks the run the viewer shows.
    /// Closing it only hides it.
    /// </summary>
    public class FileListForm : Form
    {
        public FileListForm()
        {
            Text = "Raw files";
            ClientSize = new Size(400, 300);
            RawFilesDataGridView = new TableView { Dock = DockStyle.Fill };
            Controls.Add(RawFilesDataGridView);
        }

        public TableView RawFilesDataGridView { get; private set; }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
