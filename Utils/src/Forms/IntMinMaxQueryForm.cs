using System.Windows.Forms;

namespace Utils.Forms
{
	/// <summary>
	/// Asks for a range of whole numbers, from Value1 to Value2, each between min and max.
	/// </summary>
	public class IntMinMaxQueryForm : Form
	{
		private readonly NumericUpDown upDown1 = new NumericUpDown { Left = 12, Top = 12, Width = 120 };
		private readonly NumericUpDown upDown2 = new NumericUpDown { Left = 152, Top = 12, Width = 120 };

		public IntMinMaxQueryForm(int value1, int value2, int min, int max)
		{
			// Minimum and Maximum come before Value, which must lie between them.
			foreach (NumericUpDown upDown in new[] { upDown1, upDown2 })
			{
				upDown.Minimum = min;
				upDown.Maximum = max;
			}
			upDown1.Value = value1;
			upDown2.Value = value2;
			Button okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 116, Top = 42 };
			Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 197, Top = 42 };
			Controls.AddRange(new Control[] { upDown1, upDown2, okButton, cancelButton });
			AcceptButton = okButton;
			CancelButton = cancelButton;
			ClientSize = new System.Drawing.Size(284, 77);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
		}

		public int Value1
		{
			get { return (int) upDown1.Value; }
		}

		public int Value2
		{
			get { return (int) upDown2.Value; }
		}
	}
}
