// Stand-in for BasicLib.Param.StringParam of the maker's library, which can't be had: a text
// setting, typed into a text box.
using System.Windows.Forms;

namespace BasicLib.Param
{
	public class StringParam : Parameter<string>
	{
		public StringParam(string name, string value) : base(name, value)
		{
		}

		public override void Clear()
		{
			Value = "";
		}

		protected override Control Control
		{
			get { return new TextBox { Text = Value ?? "" }; }
		}

		protected override string ReadControl(Control c)
		{
			return c.Text;
		}

		protected override void WriteControl(Control c, string value)
		{
			c.Text = value ?? "";
		}
	}
}
