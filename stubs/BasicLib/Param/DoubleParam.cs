// Stand-in for BasicLib.Param.DoubleParam of the maker's library, which can't be had: a numeric
// setting, typed into a text box.
using System.Globalization;
using System.Windows.Forms;

namespace BasicLib.Param
{
	public class DoubleParam : Parameter<double>
	{
		public DoubleParam(string name, double value) : base(name, value)
		{
		}

		protected override Control Control
		{
			get { return new TextBox { Text = Value.ToString(CultureInfo.InvariantCulture) }; }
		}

		protected override double ReadControl(Control c)
		{
			double v;
			return double.TryParse(c.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : Value;
		}

		protected override void WriteControl(Control c, double value)
		{
			c.Text = value.ToString(CultureInfo.InvariantCulture);
		}
	}
}
