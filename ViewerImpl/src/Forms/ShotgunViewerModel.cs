/*
 * Builds the two shotgun-specific views a viewer needs: a right-side panel and an MS/MS spectrum
 * viewer. Each factory method creates the control, adds it to the supplied container, sets its
 * layout properties and returns it through the interface type, so callers see only
 * IViewerRightSide or IMs2SpectrumViewer.
 */
using MsLib;
using MaxQuant2.Data;
using System.Windows.Forms;

namespace ViewerImpl.Forms {
    public class ShotgunViewerModel : IViewerModel {
        public IViewerRightSide CreateRightSide(Control container) {
            ShotgunRightSide viewerRightSide = new ShotgunRightSide();
            // The control is added to the container before layout is set; with DockStyle.Fill the
            // fixed Location and Size below are overridden by the container's client area when
            // layout runs.
            container.Controls.Add(viewerRightSide);
            // viewerRightSide
            viewerRightSide.Dock = System.Windows.Forms.DockStyle.Fill;
            viewerRightSide.Location = new System.Drawing.Point(0, 0);
            viewerRightSide.Margin = new System.Windows.Forms.Padding(0);
            viewerRightSide.Name = "viewerRightSide";
            viewerRightSide.Size = new System.Drawing.Size(522, 722);
            viewerRightSide.TabIndex = 0;

            return viewerRightSide;
        }

        public Msms.IMs2SpectrumViewer CreateMs2Viewer(Control container) {
            Msms.ShotgunMs2SpectrumViewer ms2Viewer = new Msms.ShotgunMs2SpectrumViewer();
            container.Controls.Add(ms2Viewer);
            // ms2SpectrumViewer
            ms2Viewer.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(236)))), ((int)(((byte)(233)))), ((int)(((byte)(216)))));
            ms2Viewer.Dock = System.Windows.Forms.DockStyle.Fill;
            ms2Viewer.Location = new System.Drawing.Point(0, 0);
            ms2Viewer.Margin = new System.Windows.Forms.Padding(0);
            ms2Viewer.Name = "ms2SpectrumViewer";
            ms2Viewer.Size = new System.Drawing.Size(693, 237);
            ms2Viewer.TabIndex = 1;
            // ViewerMainPanel is left null here, so the returned viewer has no panel until a
            // caller assigns one.
            ms2Viewer.ViewerMainPanel = null;
            ms2Viewer.XLabel = "m/z";
            ms2Viewer.YLabel = new string[] { "Relative Abundance", "Intensity" };

            return ms2Viewer;
        }
    }
}
