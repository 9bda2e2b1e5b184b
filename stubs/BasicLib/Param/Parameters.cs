// Stand-in for BasicLib.Param.Parameters of the maker's library, which can't be had: a set of
// named settings, arranged in named groups, and the table of controls that shows them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace BasicLib.Param
{
	public class Parameters : ICloneable
	{
		private readonly List<Parameter> parameters = new List<Parameter>();
		private readonly List<Parameters> groups = new List<Parameters>();

		public Parameters()
		{
		}

		public Parameters(IEnumerable<Parameter> parameters) : this(parameters, null)
		{
		}

		public Parameters(IEnumerable<Parameter> parameters, string name)
		{
			this.parameters.AddRange(parameters);
			Name = name;
		}

		/// <summary>The name of the group, or null.</summary>
		public string Name { get; set; }

		/// <summary>Whether the group is shown folded.</summary>
		public bool Collapsed { get; set; }

		/// <summary>The settings of this set and its groups, not those under a setting.</summary>
		public IEnumerable<Parameter> AllParameters
		{
			get { return parameters.Concat(groups.SelectMany(g => g.AllParameters)); }
		}

		public int Count
		{
			get { return AllParameters.Count(); }
		}

		/// <summary>Adds a named group of settings and returns it.</summary>
		public Parameters AddParameterGroup(IEnumerable<Parameter> ps, string name, bool collapsed)
		{
			var group = new Parameters(ps, name) { Collapsed = collapsed };
			groups.Add(group);
			return group;
		}

		/// <summary>
		/// The setting of this name, or null.
		/// </summary>
		public Parameter GetParam(string name)
		{
			return AllParameters.FirstOrDefault(p => p.Name == name);
		}

		/// <summary>The setting of this name, or null; the same as GetParam.</summary>
		public Parameter FindParameter(string name)
		{
			return GetParam(name);
		}

		public IntParam GetIntParam(string name) { return (IntParam)GetParam(name); }
		public DoubleParam GetDoubleParam(string name) { return (DoubleParam)GetParam(name); }
		public BoolParam GetBoolParam(string name) { return (BoolParam)GetParam(name); }
		public StringParam GetStringParam(string name) { return (StringParam)GetParam(name); }
		public FileParam GetFileParam(string name) { return (FileParam)GetParam(name); }
		public FolderParam GetFolderParam(string name) { return (FolderParam)GetParam(name); }
		public MultiFileParam GetMultiFileParam(string name) { return (MultiFileParam)GetParam(name); }
		public MultiStringParam GetMultiStringParam(string name) { return (MultiStringParam)GetParam(name); }
		public SingleChoiceParam GetSingleChoiceParam(string name) { return (SingleChoiceParam)GetParam(name); }
		public MultiChoiceParam GetMultiChoiceParam(string name) { return (MultiChoiceParam)GetParam(name); }
		public BoolWithSubParams GetBoolWithSubParams(string name) { return (BoolWithSubParams)GetParam(name); }
		public SingleChoiceWithSubParams GetSingleChoiceWithSubParams(string name) { return (SingleChoiceWithSubParams)GetParam(name); }

		/// <summary>Shows every value in its control, where the control has been made.</summary>
		public void UpdateControlsFromValue()
		{
			foreach (Parameter p in AllParameters.Where(p => p.HasControl))
			{
				p.UpdateControlFromValue();
			}
		}

		/// <summary>The height of the table of visible settings in pixels.</summary>
		public float Height
		{
			get { return AllParameters.Where(p => p.Visible).Sum(p => p.Height); }
		}

		/// <summary>A table with the name and the control of each visible setting, one a row.</summary>
		public Control CreateControl(int nameWidth)
		{
			var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
			table.ColumnStyles.Add(nameWidth > 0 ? new ColumnStyle(SizeType.Absolute, nameWidth) : new ColumnStyle(SizeType.AutoSize));
			table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			var tip = new ToolTip();
			foreach (Parameter p in AllParameters.Where(p => p.Visible))
			{
				var label = new Label { Text = p.Name, AutoSize = true };
				if (!string.IsNullOrEmpty(p.Help))
				{
					tip.SetToolTip(label, p.Help);
				}
				table.Controls.Add(label);
				table.Controls.Add(p.GetControl());
			}
			return table;
		}

		public object Clone()
		{
			var p = new Parameters(parameters.Select(x => (Parameter)x.Clone()), Name) { Collapsed = Collapsed };
			foreach (Parameters g in groups)
			{
				p.groups.Add((Parameters)g.Clone());
			}
			return p;
		}
	}
}
