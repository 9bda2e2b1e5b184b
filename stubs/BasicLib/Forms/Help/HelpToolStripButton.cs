// Stand-in for BasicLib.Forms.Help.HelpToolStripButton of the maker's library, which can't be had:
// a tool strip button whose tool tip is its help title and text, or its text where it has no help text.
using System.Windows.Forms;

namespace BasicLib.Forms.Help
{
	public class HelpToolStripButton : ToolStripButton
	{
		private string helpTitle;
		private string helpText;

		public string HelpTitle
		{
			get { return helpTitle; }
			set
			{
				helpTitle = value;
				UpdateToolTip();
			}
		}

		public string HelpText
		{
			get { return helpText; }
			set
			{
				helpText = value;
				UpdateToolTip();
			}
		}

		protected override void OnTextChanged(System.EventArgs e)
		{
			base.OnTextChanged(e);
			UpdateToolTip();
		}

		/// <summary>
		/// Without a help text the tool tip is the button's text.
		/// </summary>
		private void UpdateToolTip()
		{
			ToolTipText = string.IsNullOrEmpty(helpText) ? Text : string.IsNullOrEmpty(helpTitle) ? helpText : helpTitle + "\n" + helpText;
		}
	}
}
