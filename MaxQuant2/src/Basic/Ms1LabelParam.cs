/*
 * Stores label selections as a jagged array with one row of indices into the Values string list
 * per Multiplicity, and keeps them in step with an Ms1LabelPanel editor. Value is the current
 * selection and Default is the reset point; the Parameter overrides copy between the two, to and
 * from the panel, and to and from a text form. GetLabels and SetLabels translate a row between
 * indices and label strings using Values.
 */
using System;
using System.Collections.Generic;

using BasicLib.Data;
using BasicLib.Param;
using System.Windows.Forms;
using BasicLib.Util;

namespace MaxQuant2.Basic
{
    [Serializable]
    public class Ms1LabelParam : Parameter
    {
        int multiplicity;
        int[][] value;
        int[][] def;
        string[] values;

        public int Multiplicity
        {
            get { return multiplicity; }
            set { multiplicity = value; }
        }

        public int[][] Value
        {
            get { return value; }
            set { this.value = value; }
        }

        public int[][] Default
        {
            get { return def; }
            private set { def = value; }
        }

        public string[] Values
        {
            get { return values; }
            set { values = value; }
        }

        public Ms1LabelParam(string name, int[][] value)
            : base(name)
        {
            Value = value;
            // Both properties get the same array reference, so IsModified starts out false.
            Default = value;
        }

        public int[][] Value2 // refresh "value" from control and get it
        {
            get
            {
                // Reading the panel first makes the result include edits not yet pulled into
                // Value. The cast in SetValueFromControl needs the control to be an Ms1LabelPanel.
                SetValueFromControl();
                return Value;
            }
        }

        public override string StringValue
        {
            get
            {
                return StringUtils.Concat(",", ";", Value);
            }
            set
            {
                Value = StringUtils.SplitToInt(',', ';', value);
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

        public override void SetValueFromControl()
        {
            Ms1LabelPanel control = (Ms1LabelPanel)this.control;
            Value = control.SelectedIndices;
        }

        public override void Clear()
        {
            // Makes one row per Multiplicity, but every row is left null until it is filled.
            Value = new int[Multiplicity][];
        }

        public override bool IsModified
        {
            get
            {
                return !ArrayUtils.EqualArraysOfArrays(Value, Default);
            }
        }

        public override void UpdateControlFromValue()
        {
            Ms1LabelPanel control = (Ms1LabelPanel)this.control;
            control.SelectedIndices = Value;
        }

        protected override Control Control
        {
            get
            {
                // A new panel is built each time this is read, seeded with Multiplicity, Values
                // and the current Value.
                return new Ms1LabelPanel(Multiplicity, Values) { SelectedIndices = Value };
            }
        }

        public override float Height { get { return 154; } }

        public override Object Clone()
        {
            // The clone receives the same array references for Value, Values and Default, not
            // copies of them.
            Ms1LabelParam ret = new Ms1LabelParam(Name, Value);
            ret.Values = Values;
            ret.Multiplicity = Multiplicity;
            ret.Help = Help;
            ret.Visible = Visible;
            ret.Default = Default;
            return ret;
        }

        public string[] GetLabels(int ind)
        {
            return ArrayUtils.SubArray(values, Value[ind]);
        }

        public void SetLabels(string[][] labels)
        {
            // Row i of labels replaces row i of Value, and rows past labels.Length are left as
            // they were. More rows in labels than in Value throws IndexOutOfRangeException.
            for (int i = 0; i < labels.Length; i++)
                Value[i] = GetIndices(values, labels[i]);
        }

        public static int[] GetIndices(string[] values, IList<string> strings)
        {
            int[] ret = new int[strings.Count];
            for (int i = 0; i < ret.Length; i++)
                ret[i] = ArrayUtils.IndexOf(values, strings[i]);
            return ret;
        }
    }
}
