using System.Windows.Forms;

namespace MaxQuant2.Forms.MaxQb
{
    /// <summary>
    /// Asks for the address of the results database and the user's name and password. Ok tells
    /// whether the form was left with the OK button.
    /// </summary>
    public class MaxQbLoginForm : Form
    {
        private readonly TextBox urlBox = new TextBox { Left = 90, Top = 12, Width = 280 };
        private readonly TextBox userBox = new TextBox { Left = 90, Top = 40, Width = 280 };
        private readonly TextBox passwordBox = new TextBox { Left = 90, Top = 68, Width = 280, UseSystemPasswordChar = true };

        public MaxQbLoginForm(string url)
        {
            urlBox.Text = url;
            Button okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 214, Top = 100 };
            Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 295, Top = 100 };
            Controls.AddRange(new Control[]
            {
                new Label { Text = "Database", Left = 12, Top = 15, AutoSize = true }, urlBox,
                new Label { Text = "User", Left = 12, Top = 43, AutoSize = true }, userBox,
                new Label { Text = "Password", Left = 12, Top = 71, AutoSize = true }, passwordBox,
                okButton, cancelButton
            });
            AcceptButton = okButton;
            CancelButton = cancelButton;
            ClientSize = new System.Drawing.Size(382, 135);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Database login";
        }

        public bool Ok
        {
            get { return DialogResult == DialogResult.OK; }
        }

        public string Url
        {
            get { return urlBox.Text; }
        }

        public string Username
        {
            get { return userBox.Text; }
        }

        public string Password
        {
            get { return passwordBox.Text; }
        }
    }
}
