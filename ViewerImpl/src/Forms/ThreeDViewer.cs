using System.Windows.Forms;

namespace ViewerImpl.Forms
{
    /// <summary>
    /// Stand-in for the tab that shows the map in 3-D. The 3-D view (ThreeDControlWpf) is WPF,
    /// which doesn't run under Mono and is not built, so this tab only says so.
    /// </summary>
    public class ThreeDViewer : UserControl
    {
        public ThreeDViewer()
        {
            Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Text = "The 3-D view is not available on this platform."
            });
        }

        public ViewerMainPanel ViewerMainPanel { get; set; }
    }
}
