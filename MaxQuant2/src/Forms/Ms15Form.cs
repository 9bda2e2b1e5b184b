/*
 * Shows a small window where the user picks a raw file and an output folder, by typing or with the
 * browse dialogs, and then runs Ms15Impl.DoWork on the two texts. The Start handler calls DoWork
 * directly and waits for it, so the window does not respond until DoWork returns. Neither path is
 * checked here; problems surface only as an exception from DoWork.
 */
using System;
using System.Windows.Forms;
using MaxQuant2.Misc;
using Rawfiles;

namespace MaxQuant2.Forms
{
    /// <summary>
    /// Splits a raw file of multiplexed fragment scans (MS1.5) into one raw file per precursor
    /// window in the chosen output folder (see Ms15Impl).
    /// </summary>
    public class Ms15Form : Form
    {
        private readonly TextBox fileBox = new TextBox { Left = 100, Top = 12, Width = 300 };
        private readonly TextBox folderBox = new TextBox { Left = 100, Top = 42, Width = 300 };
        private readonly Label statusLabel = new Label { Left = 12, Top = 106, Width = 470 };

        public Ms15Form()
        {
            Button fileButton = new Button { Text = "Browse", Left = 407, Top = 10 };
            fileButton.Click += (s, e) =>
            {
                // The filter comes from RawFileUtil, so the dialog offers the raw file types that
                // RawFileUtil lists.
                OpenFileDialog dialog = new OpenFileDialog { Filter = RawFileUtil.GetFileDialogFilter() };
                if (dialog.ShowDialog(this) == DialogResult.OK) fileBox.Text = dialog.FileName;
            };
            Button folderButton = new Button { Text = "Browse", Left = 407, Top = 40 };
            folderButton.Click += (s, e) =>
            {
                FolderBrowserDialog dialog = new FolderBrowserDialog();
                if (dialog.ShowDialog(this) == DialogResult.OK) folderBox.Text = dialog.SelectedPath;
            };
            Button startButton = new Button { Text = "Start", Left = 12, Top = 74 };
            startButton.Click += StartButtonClick;
            Controls.AddRange(new Control[]
            {
                new Label { Text = "Raw file", Left = 12, Top = 15, AutoSize = true }, fileBox, fileButton,
                new Label { Text = "Output folder", Left = 12, Top = 45, AutoSize = true }, folderBox, folderButton,
                startButton, statusLabel
            });
            ClientSize = new System.Drawing.Size(494, 135);
            Text = "MS1.5";
        }

        /// <summary>
        /// Any exception from DoWork is caught, and its message replaces the status text. A success
        /// shows "Done.".
        /// </summary>
        private void StartButtonClick(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                Ms15Impl.DoWork(fileBox.Text, folderBox.Text);
                statusLabel.Text = "Done.";
            }
            catch (Exception ex)
            {
                statusLabel.Text = ex.Message;
            }
            // The cursor is reset after the try/catch, so the wait cursor goes away after both a
            // success and a failure.
            Cursor = Cursors.Default;
        }
    }
}
