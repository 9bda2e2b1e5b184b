// Stand-in for BasicLib.Forms.Colors.ColorsForm of the maker's library, which can't be had: a
// window that shows a colour scale for the user to edit. Closing it only hides it.
using System.Drawing;
using System.Windows.Forms;

namespace BasicLib.Forms.Colors
{
	public class ColorsForm : Form
	{
		public ColorsForm()
		{
			Text = "Colors";
			ClientSize = new Size(160, 360);
			ColorScale = new ColorScale { Dock = DockStyle.Fill };
			Controls.Add(ColorScale);
		}

		public ColorScale ColorScale { get; private set; }

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (e.CloseReason == CloseReason.UserClosing && !Modal)
			{
				e.Cancel = true;
				Hide();
			}
			base.OnFormClosing(e);
		}
	}
}
