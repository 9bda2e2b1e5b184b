// Stand-in for BasicLib.Param.IntParam of the maker's library, which can't be had: a whole-number
// setting, typed into a text box.
using System.Globalization;
using System.Windows.Forms;

namespace BasicLib.Param
{
	public class IntParam : Parameter<int>
	{
		public IntParam(string name, int value) : base(name, value)
		{
		}

		protected override Control Control
		{
			get { return new TextBox { Text = Value.ToString(CultureInfo.InvariantCulture) }; }
		}

		protected override int ReadControl(Control c)
		{
			int v;
			return int.TryParse(c.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : Value;
		}

		protected override void WriteControl(Control c, int value)
		{
			c.Text = value.ToString(CultureInfo.InvariantCulture);
		}
	}
}
