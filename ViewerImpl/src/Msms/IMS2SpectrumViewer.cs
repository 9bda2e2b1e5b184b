/*
 * Mouse modes and the interface the viewer uses to drive an MS/MS spectrum viewer: invalidation,
 * key handling, and reading or updating the scan number.
 */
using System.Windows.Forms;
using ViewerImpl.Forms;

namespace ViewerImpl.Msms
{
    public enum MouseMode { SelectMode = 0, ZoomMode = 1, MoveMode = 2 };

    public interface IMs2SpectrumViewer // To be used by Viewer
    {
        void InvalidateData();
        void Invalidate(bool b);
        void KeyDownImpl(KeyEventArgs e);
        int GetScanNumberFromControl(out byte precursor);
        void UpdateScanNumber();
        ViewerMainPanel ViewerMainPanel { set; }
    }
}
