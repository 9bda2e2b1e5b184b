// Stand-in for BasicLib.Forms.Help.HelpLabel of the maker's library, which can't be had: a small
// "?" label that shows its help title and text when the mouse rests on it.
using System.Windows.Forms;

namespace BasicLib.Forms.Help
{
	public class HelpLabel : Label
	{
		private readonly ToolTip toolTip = new ToolTip();
		private string helpTitle;
		private string helpText;

		public HelpLabel()
		{
			Text = "?";
			TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		}

		public string HelpTitle
		{
			get { return helpTitle; }
			set
			{
				helpTitle = value;
				toolTip.ToolTipTitle = value ?? "";
			}
		}

		public string HelpText
		{
			get { return helpText; }
			set
			{
				helpText = value;
				toolTip.SetToolTip(this, value);
			}
		}
	}
}
