// Stand-in for BasicLib.Forms.Help.HelpCheckBox of the maker's library, which can't be had: a check
// box that shows its help text when the mouse rests on it.
using System.Windows.Forms;

namespace BasicLib.Forms.Help
{
	public class HelpCheckBox : CheckBox
	{
		private readonly ToolTip toolTip = new ToolTip();
		private string helpText;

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
