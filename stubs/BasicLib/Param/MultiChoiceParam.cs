// Stand-in for BasicLib.Param.MultiChoiceParam of the maker's library, which can't be had: the
// indices of the items chosen from a list, shown as a list box, with named sets of items that
// can be chosen at once.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace BasicLib.Param
{
	public class MultiChoiceParam : Parameter<int[]>
	{
		private readonly Dictionary<string, string[]> defaultSelectors = new Dictionary<string, string[]>();

		public MultiChoiceParam(string name) : this(name, new int[0])
		{
		}

		public MultiChoiceParam(string name, int[] value) : base(name, value)
		{
			Values = new string[0];
		}

		/// <summary>The items to choose from.</summary>
		public IList<string> Values { get; set; }

		/// <summary>The chosen items; setting it chooses those of the given items that are in the list.</summary>
		public string[] SelectedValues
		{
			get { return Value.Where(i => i >= 0 && i < Values.Count).Select(i => Values[i]).ToArray(); }
			set { Value = value.Select(s => Values.IndexOf(s)).Where(i => i >= 0).ToArray(); }
		}

		/// <summary>The chosen items, refreshed from the control first.</summary>
		public string[] SelectedValues2
		{
			get
			{
				SetValueFromControl();
				return SelectedValues;
			}
		}

		/// <summary>Chooses none of the items.</summary>
		public override void Clear()
		{
			Value = new int[0];
		}

		/// <summary>Adds the item of the index to the chosen ones.</summary>
		public void AddSelectedIndex(int index)
		{
			if (!Value.Contains(index))
			{
				Value = Value.Concat(new[] { index }).OrderBy(i => i).ToArray();
			}
		}

		/// <summary>Names a set of items that can be chosen together.</summary>
		public void AddDefaultSelector(string name, params string[] items)
		{
			defaultSelectors[name] = items;
		}

		public override float Height { get { return 100; } }

		protected override Control Control
		{
			get
			{
				var lb = new ListBox { SelectionMode = SelectionMode.MultiExtended, Height = (int)Height };
				foreach (string s in Values)
				{
					lb.Items.Add(s);
				}
				WriteControl(lb, Value);
				return lb;
			}
		}

		protected override int[] ReadControl(Control c)
		{
			return ((ListBox)c).SelectedIndices.Cast<int>().ToArray();
		}

		protected override void WriteControl(Control c, int[] value)
		{
			var lb = (ListBox)c;
			lb.ClearSelected();
			foreach (int i in value)
			{
				if (i >= 0 && i < lb.Items.Count)
				{
					lb.SetSelected(i, true);
				}
			}
		}
	}
}
