// Stand-in for BasicLib.Param.SingleChoiceParam of the maker's library, which can't be had: the
// index of one item chosen from a list, shown as a drop-down list.
using System.Collections.Generic;
using System.Windows.Forms;

namespace BasicLib.Param
{
	public class SingleChoiceParam : Parameter<int>
	{
		public SingleChoiceParam(string name) : this(name, 0)
		{
		}

		public SingleChoiceParam(string name, int value) : base(name, value)
		{
			Values = new string[0];
		}

		/// <summary>The items to choose from.</summary>
		public IList<string> Values { get; set; }

		/// <summary>The chosen item, or null when none is; setting an item not in the list chooses none.</summary>
		public string SelectedValue
		{
			get { return Value >= 0 && Value < Values.Count ? Values[Value] : null; }
			set { Value = Values.IndexOf(value); }
		}

		protected override Control Control
		{
			get
			{
				var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
				foreach (string s in Values)
				{
					cb.Items.Add(s);
				}
				cb.SelectedIndex = Value >= 0 && Value < cb.Items.Count ? Value : -1;
				return cb;
			}
		}

		protected override int ReadControl(Control c)
		{
			return ((ComboBox)c).SelectedIndex;
		}

		protected override void WriteControl(Control c, int value)
		{
			var cb = (ComboBox)c;
			cb.SelectedIndex = value >= 0 && value < cb.Items.Count ? value : -1;
		}
	}
}
