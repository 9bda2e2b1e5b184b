// Stand-in for the typed settings of the maker's library BasicLib.Param: the value, its default,
// and the exchange with the control. Subclasses say how the control shows the value.
using System;
using System.Collections;
using System.Globalization;
using System.Windows.Forms;

namespace BasicLib.Param
{
	[Serializable]
	public abstract class Parameter<T> : Parameter
	{
		protected Parameter(string name, T value) : base(name)
		{
			Value = value;
			Default = value;
		}

		public T Value { get; set; }
		public T Default { get; set; }

		/// <summary>The value, refreshed from the control first.</summary>
		public T Value2
		{
			get
			{
				SetValueFromControl();
				return Value;
			}
		}

		protected abstract T ReadControl(Control c);
		protected abstract void WriteControl(Control c, T value);

		public override void SetValueFromControl()
		{
			if (control != null)
			{
				Value = ReadControl(control);
			}
		}

		public override void UpdateControlFromValue()
		{
			if (control != null)
			{
				WriteControl(control, Value);
			}
		}

		public override void ResetValue()
		{
			Value = Default;
		}

		public override void ResetDefault()
		{
			Default = Value;
		}

		public override void Clear()
		{
			Value = default(T);
		}

		public override bool IsModified
		{
			get { return !StructuralComparisons.StructuralEqualityComparer.Equals(Value, Default); }
		}

		public override string StringValue
		{
			get
			{
				IEnumerable e = Value as IEnumerable;
				if (e != null && !(Value is string))
				{
					var parts = new System.Collections.Generic.List<string>();
					foreach (object o in e)
					{
						parts.Add(Convert.ToString(o, CultureInfo.InvariantCulture));
					}
					return string.Join(";", parts);
				}
				return Convert.ToString(Value, CultureInfo.InvariantCulture);
			}
			set
			{
				Type t = typeof(T);
				if (t.IsArray)
				{
					string[] parts = value.Length == 0 ? new string[0] : value.Split(';');
					Type et = t.GetElementType();
					Array a = Array.CreateInstance(et, parts.Length);
					for (int i = 0; i < parts.Length; i++)
					{
						a.SetValue(Convert.ChangeType(parts[i], et, CultureInfo.InvariantCulture), i);
					}
					Value = (T)(object)a;
				}
				else
				{
					Value = (T)Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
				}
			}
		}

		public override object Clone()
		{
			var p = (Parameter<T>)MemberwiseClone();
			p.control = null;
			return p;
		}
	}
}
