using System.Drawing;
using System.Windows.Forms;
using MsLib.Fragment;

namespace ViewerImpl.Forms
{
    /// <summary>
    /// The dialog where the user sets, for each fragmentation type, how its MS/MS scans are
    /// marked in the maps (shown or not, symbol, size and colour).
    /// </summary>
    public class MsmsForm : Form
    {
        public MsmsForm(FragmentationType[] types)
        {
            Text = "MS/MS symbols";
            ClientSize = new Size(420, 360);
            ListBox list = new ListBox { Dock = DockStyle.Left, Width = 120 };
            PropertyGrid grid = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false };
            list.Items.AddRange(types);
            list.SelectedIndexChanged += (s, e) => grid.SelectedObject = list.SelectedItem;
            Button close = new Button { Text = "Close", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            Controls.Add(grid);
            Controls.Add(list);
            Controls.Add(close);
            AcceptButton = close;
            if (types.Length > 0) list.SelectedIndex = 0;
        }
    }
}
