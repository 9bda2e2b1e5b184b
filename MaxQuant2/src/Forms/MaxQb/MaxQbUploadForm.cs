/*
 * Lists the files found in the combined\txt folder under the given base folder. On click it sends
 * the selected ones, or every listed one when none is selected, to the given URL, one WebClient
 * upload per file, with the credential built once in the constructor. A status line reports how
 * many went through.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace MaxQuant2.Forms.MaxQb
{
    /// <summary>
    /// Uploads the result tables of an analysis (the files of combined\txt beside the raw files)
    /// to the experiment service of the results database, one HTTP upload a file, as the given
    /// user.
    /// </summary>
    public class MaxQbUploadForm : Form
    {
        private readonly string url;
        private readonly NetworkCredential credential;
        private readonly ListBox fileList = new ListBox { Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended };
        private readonly Label statusLabel = new Label { Dock = DockStyle.Bottom, Height = 20 };

        public MaxQbUploadForm(string url, string username, string password, string baseFolder)
        {
            this.url = url;
            credential = new NetworkCredential(username, password);
            // The nested Path.Combine builds baseFolder\combined\txt; a missing folder leaves the
            // list empty, so an upload then sends nothing and reports 0 files.
            string txtFolder = Path.Combine(Path.Combine(baseFolder, "combined"), "txt");
            if (Directory.Exists(txtFolder))
            {
                fileList.Items.AddRange(Directory.GetFiles(txtFolder));
            }
            Button uploadButton = new Button { Text = "Upload", Dock = DockStyle.Bottom };
            uploadButton.Click += UploadButtonClick;
            Controls.Add(fileList);
            Controls.Add(uploadButton);
            Controls.Add(statusLabel);
            ClientSize = new System.Drawing.Size(500, 300);
            Text = "Database upload";
        }

        private void UploadButtonClick(object sender, EventArgs e)
        {
            // done is declared outside the try so that the failure message can say how many files
            // went up before the error.
            int done = 0;
            try
            {
                using (WebClient client = new WebClient { Credentials = credential })
                {
                    // Both collections are cast to IList so one loop serves either case; the items
                    // are the full paths that Directory.GetFiles returned.
                    foreach (string file in fileList.SelectedItems.Count > 0 ? (System.Collections.IList) fileList.SelectedItems : fileList.Items)
                    {
                        client.UploadFile(url, file);
                        done++;
                    }
                }
                statusLabel.Text = done + " files uploaded.";
            }
            catch (WebException ex)
            {
                // Only WebException is caught here; the loop stops at the first file that fails,
                // so the files after it are not sent.
                statusLabel.Text = done + " files uploaded, then: " + ex.Message;
            }
        }
    }
}
