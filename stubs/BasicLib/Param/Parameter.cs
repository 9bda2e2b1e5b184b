// Stand-in for BasicLib.Param.Parameter of the maker's library, which can't be had: one named
// setting, shown in a control of its own that the value is read from and written to.
using System;
using System.Windows.Forms;

namespace BasicLib.Param
{
	[Serializable]
	public abstract class Parameter : ICloneable
	{
		[NonSerialized] protected Control control;

		protected Parameter(string name)
		{
			Name = name;
			Visible = true;
		}

		public string Name { get; }
		public string Help { get; set; }
		public bool Visible { get; set; }

		/// <summary>The value as text, as it is stored.</summary>
		public abstract string StringValue { get; set; }
		public abstract void ResetValue();
		public abstract void ResetDefault();
		public abstract void Clear();
		public abstract bool IsModified { get; }
		/// <summary>Takes the value shown in the control, if one was made.</summary>
		public abstract void SetValueFromControl();
		/// <summary>Shows the value in the control, if one was made.</summary>
		public abstract void UpdateControlFromValue();
		/// <summary>A new control that shows the value.</summary>
		protected abstract Control Control { get; }
		public abstract object Clone();

		/// <summary>The height of the control in pixels.</summary>
		public virtual float Height { get { return 26; } }

		/// <summary>Whether the control of this setting has been made.</summary>
		internal bool HasControl
		{
			get { return control != null; }
		}

		/// <summary>The control of this setting, made on first use.</summary>
		public Control GetControl()
		{
			if (control == null)
			{
				control = Control;
			}
			return control;
		}
	}
}
