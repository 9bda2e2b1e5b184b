// Stand-in for BasicLib.Param.MultiStringParam of the maker's library, which can't be had: a
// list of texts, one a line in a text box.
using System;
using System.Windows.Forms;

namespace BasicLib.Param
{
	public class MultiStringParam : Parameter<string[]>
	{
		public MultiStringParam(string name) : this(name, new string[0])
		{
		}

		public MultiStringParam(string name, string[] value) : base(name, value)
		{
		}

		public override float Height { get { return 80; } }

		public override void Clear()
		{
			Value = new string[0];
		}

		protected override Control Control
		{
			get
			{
				var tb = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Height = (int)Height };
				WriteControl(tb, Value);
				return tb;
			}
		}

		protected override string[] ReadControl(Control c)
		{
			return ((TextBox)c).Text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
		}

		protected override void WriteControl(Control c, string[] value)
		{
			((TextBox)c).Text = string.Join(Environment.NewLine, value ?? new string[0]);
		}
	}
}
