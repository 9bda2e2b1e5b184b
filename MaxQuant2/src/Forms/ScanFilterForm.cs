/*
 * Shows a window that lists the scans of a raw file. On List, it opens the named file, walks every
 * scan number from first to last inclusive, and adds a row of the scan number, a tab and the
 * filter line. A row is added only when the filter line contains the typed text.
 */
using System;
using System.Windows.Forms;
using Rawfiles;

namespace MaxQuant2.Forms
{
    /// <summary>
    /// Lists the scans of a raw file whose scan filter line contains the given text, with their
    /// filter lines; an empty text lists all scans.
    /// </summary>
    public class ScanFilterForm : Form
    {
        private readonly TextBox fileBox = new TextBox { Left = 80, Top = 12, Width = 320 };
        private readonly TextBox filterBox = new TextBox { Left = 80, Top = 42, Width = 320 };
        private readonly ListBox scanList = new ListBox { Left = 12, Top = 74, Width = 470, Height = 280, HorizontalScrollbar = true };

        public ScanFilterForm()
        {
            Button fileButton = new Button { Text = "Browse", Left = 407, Top = 10 };
            fileButton.Click += (s, e) =>
            {
                OpenFileDialog dialog = new OpenFileDialog { Filter = RawFileUtil.GetFileDialogFilter() };
                if (dialog.ShowDialog(this) == DialogResult.OK) fileBox.Text = dialog.FileName;
            };
            Button listButton = new Button { Text = "List", Left = 407, Top = 40 };
            listButton.Click += ListButtonClick;
            Controls.AddRange(new Control[]
            {
                new Label { Text = "Raw file", Left = 12, Top = 15, AutoSize = true }, fileBox, fileButton,
                new Label { Text = "Filter", Left = 12, Top = 45, AutoSize = true }, filterBox, listButton, scanList
            });
            ClientSize = new System.Drawing.Size(494, 366);
            Text = "Scan filter";
        }

        private void ListButtonClick(object sender, EventArgs e)
        {
            // The list is cleared first, so each click replaces the earlier rows. After a failure,
            // the rows found so far stay in the list, followed by the error message.
            scanList.Items.Clear();
            try
            {
                // The using block disposes the raw file even when reading a scan throws.
                using (RawFile rawFile = RawFileUtil.CreateRawFile(fileBox.Text))
                {
                    for (int scan = rawFile.FirstScanNumber; scan <= rawFile.LastScanNumber; scan++)
                    {
                        string filter = rawFile.GetFilterForScanNum(scan);
                        // String.Contains is ordinal and case-sensitive, and an empty text matches
                        // every filter line. Scans whose filter line is null are never listed.
                        if (filter != null && filter.Contains(filterBox.Text)) scanList.Items.Add(scan + "\t" + filter);
                    }
                }
            }
            catch (Exception ex)
            {
                scanList.Items.Add(ex.Message);
            }
        }
    }
}
