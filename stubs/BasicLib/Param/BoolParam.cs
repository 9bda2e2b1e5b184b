// Stand-in for BasicLib.Param.BoolParam of the maker's library, which can't be had: a yes/no
// setting, shown as a check box.
using System.Windows.Forms;

namespace BasicLib.Param
{
	public class BoolParam : Parameter<bool>
	{
		public BoolParam(string name) : this(name, false)
		{
		}

		public BoolParam(string name, bool value) : base(name, value)
		{
		}

		protected override Control Control
		{
			get { return new CheckBox { Checked = Value }; }
		}

		protected override bool ReadControl(Control c)
		{
			return ((CheckBox)c).Checked;
		}

		protected override void WriteControl(Control c, bool value)
		{
			((CheckBox)c).Checked = value;
		}
	}
}
