// Stand-in for BasicLib.Param.SingleChoiceWithSubParams of the maker's library, which can't be
// had: one item chosen from a list, with further settings for each item; the control shows the
// drop-down list and, below it, the settings of the chosen item.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace BasicLib.Param
{
	public class SingleChoiceWithSubParams : SingleChoiceParam
	{
		public SingleChoiceWithSubParams(string name) : this(name, 0)
		{
		}

		public SingleChoiceWithSubParams(string name, int value) : base(name, value)
		{
			SubParams = new Parameters[0];
		}

		/// <summary>The settings of each item, in the order of Values.</summary>
		public IList<Parameters> SubParams { get; set; }
		public int ParamNameWidth { get; set; }
		public int TotalWidth { get; set; }

		/// <summary>The settings of the chosen item.</summary>
		public Parameters GetSubParameters()
		{
			return SubParams[Value];
		}

		public override float Height
		{
			get { return base.Height + (Value >= 0 && Value < SubParams.Count ? SubParams[Value].Height : 0); }
		}

		protected override Control Control
		{
			get
			{
				var cb = (ComboBox)base.Control;
				Control[] subs = SubParams.Select(p => p.CreateControl(ParamNameWidth)).ToArray();
				var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
				panel.Controls.Add(cb);
				panel.Controls.AddRange(subs);
				cb.SelectedIndexChanged += (s, e) =>
				{
					for (int i = 0; i < subs.Length; i++)
					{
						subs[i].Visible = i == cb.SelectedIndex;
					}
				};
				for (int i = 0; i < subs.Length; i++)
				{
					subs[i].Visible = i == Value;
				}
				return panel;
			}
		}

		protected override int ReadControl(Control c)
		{
			return base.ReadControl(c.Controls[0]);
		}

		protected override void WriteControl(Control c, int value)
		{
			base.WriteControl(c.Controls[0], value);
		}

		public override void UpdateControlFromValue()
		{
			base.UpdateControlFromValue();
			foreach (Parameters p in SubParams)
			{
				p.UpdateControlsFromValue();
			}
		}

		public override object Clone()
		{
			var p = (SingleChoiceWithSubParams)base.Clone();
			p.SubParams = SubParams.Select(s => (Parameters)s.Clone()).ToArray();
			return p;
		}
	}
}
