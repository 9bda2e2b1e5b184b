using System.Drawing;
using System.Windows.Forms;
using BasicLib.Graphic;

namespace MaxQuant2.QcModel.Pages
{
    /// <summary>
    /// A page of the QC report, painted onto the report with DoPaint. Pages that set a title or
    /// add controls get them laid out top to bottom under the title.
    /// </summary>
    public class QcPage : UserControl
    {
        private Label title;
        private FlowLayoutPanel panel;

        public string Title
        {
            get { return title?.Text; }
            set
            {
                CreateLayout();
                title.Text = value;
            }
        }

        /// <summary>
        /// Adds a control below the others, as wide as the page.
        /// </summary>
        protected void AddControl(Control control, int height)
        {
            CreateLayout();
            control.Size = new Size(Width - 20, height);
            panel.Controls.Add(control);
        }

        private void CreateLayout()
        {
            if (panel != null) return;
            BackColor = Color.White;
            panel = new FlowLayoutPanel {Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false};
            title = new Label {Dock = DockStyle.Top, Height = 40, Font = new Font("Arial", 14, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft};
            Controls.Add(panel);
            Controls.Add(title);
        }

        public void DoPaint(IGraphics g)
        {
            ExportGraphics.DoPaint(g, this);
        }
    }
}
