// Stand-in for BasicLib.Param.BoolWithSubParams of the maker's library, which can't be had: a
// yes/no setting with further settings that apply to the one answer or the other; the control
// shows the check box and, below it, the settings of the current answer.
using System.Windows.Forms;

namespace BasicLib.Param
{
	public class BoolWithSubParams : BoolParam
	{
		public BoolWithSubParams(string name) : this(name, false)
		{
		}

		public BoolWithSubParams(string name, bool value) : base(name, value)
		{
			SubParamsTrue = new Parameters();
			SubParamsFalse = new Parameters();
		}

		public Parameters SubParamsTrue { get; set; }
		public Parameters SubParamsFalse { get; set; }
		public int ParamNameWidth { get; set; }
		public int TotalWidth { get; set; }

		/// <summary>The settings that apply to the current value.</summary>
		public Parameters GetSubParameters()
		{
			return Value ? SubParamsTrue : SubParamsFalse;
		}

		public override float Height
		{
			get { return base.Height + (Value ? SubParamsTrue : SubParamsFalse).Height; }
		}

		protected override Control Control
		{
			get
			{
				var cb = new CheckBox { Text = "", Checked = Value };
				Control t = SubParamsTrue.CreateControl(ParamNameWidth);
				Control f = SubParamsFalse.CreateControl(ParamNameWidth);
				var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
				panel.Controls.AddRange(new[] { cb, t, f });
				cb.CheckedChanged += (s, e) =>
				{
					t.Visible = cb.Checked;
					f.Visible = !cb.Checked;
				};
				t.Visible = Value;
				f.Visible = !Value;
				return panel;
			}
		}

		protected override bool ReadControl(Control c)
		{
			return ((CheckBox)c.Controls[0]).Checked;
		}

		protected override void WriteControl(Control c, bool value)
		{
			((CheckBox)c.Controls[0]).Checked = value;
		}

		public override void UpdateControlFromValue()
		{
			base.UpdateControlFromValue();
			SubParamsTrue.UpdateControlsFromValue();
			SubParamsFalse.UpdateControlsFromValue();
		}

		public override object Clone()
		{
			var p = (BoolWithSubParams)base.Clone();
			p.SubParamsTrue = (Parameters)SubParamsTrue.Clone();
			p.SubParamsFalse = (Parameters)SubParamsFalse.Clone();
			return p;
		}
	}
}
