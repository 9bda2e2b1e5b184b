using System.Drawing;
using System.Windows.Forms;
using BasicLib.Forms.Table;

namespace ViewerImpl.Forms
{
    /// <summary>
    /// The window that lists the loaded raw files; its selection picks the run the viewer shows,
    /// and its button loads more. Closing it only hides it.
    /// </summary>
    public class FileListForm : Form
    {
        public FileListForm()
        {
            Text = "Raw files";
            ClientSize = new Size(400, 300);
            RawFilesDataGridView = new TableView { Dock = DockStyle.Fill };
            Controls.Add(RawFilesDataGridView);
            LoadButton = new Button { Text = "Load raw files...", Dock = DockStyle.Bottom };
            Controls.Add(LoadButton);
        }

        public TableView RawFilesDataGridView { get; private set; }

        /// <summary>
        /// Asks for more raw files to load into the viewer.
        /// </summary>
        public Button LoadButton { get; private set; }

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
