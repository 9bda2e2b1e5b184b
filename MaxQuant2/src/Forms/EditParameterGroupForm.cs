using System.Windows.Forms;

namespace MaxQuant2.Forms
{
    /// <summary>
    /// Lets the user pick one of the given parameter groups. Ok tells whether the form was left
    /// with the OK button, Group is the option picked.
    /// </summary>
    public class EditParameterGroupForm : Form
    {
        private readonly ComboBox groupBox = new ComboBox { Left = 12, Top = 12, Width = 260, DropDownStyle = ComboBoxStyle.DropDownList };

        public EditParameterGroupForm(string[] options)
        {
            groupBox.Items.AddRange(options);
            groupBox.SelectedIndex = 0;
            Button okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 116, Top = 42 };
            Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 197, Top = 42 };
            Controls.AddRange(new Control[] { groupBox, okButton, cancelButton });
            AcceptButton = okButton;
            CancelButton = cancelButton;
            ClientSize = new System.Drawing.Size(284, 77);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Parameter group";
        }

        public bool Ok
        {
            get { return DialogResult == DialogResult.OK; }
        }

        public string Group
        {
            get { return (string) groupBox.SelectedItem; }
        }
    }
}
