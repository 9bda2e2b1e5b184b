using System.Windows.Forms;

namespace Utils.Forms
{
	/// <summary>
	/// Asks for one line of text; Value is what the box holds when the form is closed with Ok.
	/// </summary>
	public class StringQueryForm : Form
	{
		private readonly TextBox textBox = new TextBox { Left = 12, Top = 12, Width = 260 };

		public StringQueryForm(string value)
		{
			textBox.Text = value;
			Button okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 116, Top = 42 };
			Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 197, Top = 42 };
			Controls.AddRange(new Control[] { textBox, okButton, cancelButton });
			AcceptButton = okButton;
			CancelButton = cancelButton;
			ClientSize = new System.Drawing.Size(284, 77);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
		}

		public string Value
		{
			get { return textBox.Text; }
		}
	}
}
