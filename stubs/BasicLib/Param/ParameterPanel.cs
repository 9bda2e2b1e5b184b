// Stand-in for BasicLib.Param.ParameterPanel of the maker's library, which can't be had: a panel
// that shows the controls of a set of parameters, a name and a control a row.
using System.Windows.Forms;

namespace BasicLib.Param
{
	public class ParameterPanel : UserControl
	{
		/// <summary>
		/// Whether groups of parameters can be folded, and whether they start folded.
		/// </summary>
		public bool Collapsible { get; set; }
		public bool CollapsedDefault { get; set; }

		public void Init(Parameters parameters)
		{
			SuspendLayout();
			Controls.Clear();
			Control table = parameters.CreateControl(250);
			table.Dock = DockStyle.Top;
			Controls.Add(table);
			ResumeLayout(true);
		}

		public void Enable()
		{
			Enabled = true;
		}

		public void Disable()
		{
			Enabled = false;
		}
	}
}
