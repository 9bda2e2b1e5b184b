using System;
using System.Net;
using System.Windows.Forms;

namespace MaxQuant2.Forms.MaxQb
{
    /// <summary>
    /// Asks for the address of the results database and the user's name and password, and checks
    /// them with the database's experiment service. Ok tells whether the form was left with the OK
    /// button after the service took them.
    /// </summary>
    public class MaxQbLoginForm : Form
    {
        private readonly TextBox urlBox = new TextBox { Left = 90, Top = 12, Width = 280 };
        private readonly TextBox userBox = new TextBox { Left = 90, Top = 40, Width = 280 };
        private readonly TextBox passwordBox = new TextBox { Left = 90, Top = 68, Width = 280, UseSystemPasswordChar = true };
        private readonly Label messageLabel = new Label { Left = 12, Top = 132, Width = 358, Height = 20 };

        public MaxQbLoginForm(string url)
        {
            urlBox.Text = url;
            Button okButton = new Button { Text = "OK", Left = 214, Top = 100 };
            okButton.Click += OkButtonClick;
            Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 295, Top = 100 };
            Controls.AddRange(new Control[]
            {
                new Label { Text = "Database", Left = 12, Top = 15, AutoSize = true }, urlBox,
                new Label { Text = "User", Left = 12, Top = 43, AutoSize = true }, userBox,
                new Label { Text = "Password", Left = 12, Top = 71, AutoSize = true }, passwordBox,
                okButton, cancelButton, messageLabel
            });
            AcceptButton = okButton;
            CancelButton = cancelButton;
            ClientSize = new System.Drawing.Size(382, 160);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Database login";
        }

        /// <summary>
        /// Asks the experiment service for the user's files with the name and password, the
        /// plainest request it takes. The form closes with OK where the service answers; where it
        /// refuses them, or can't be reached, the form says so and stays open.
        /// </summary>
        private void OkButtonClick(object sender, EventArgs e)
        {
            try
            {
                using (WebClient client = new WebClient { Credentials = new NetworkCredential(Username, Password) })
                {
                    client.DownloadString(Url + "/services/experiment");
                }
                DialogResult = DialogResult.OK;
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                messageLabel.Text = response != null && response.StatusCode == HttpStatusCode.Unauthorized
                    ? "Login refused: wrong user name or password." : "Login failed: " + ex.Message;
            }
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
