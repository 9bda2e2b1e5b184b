using System.Windows.Forms;
using MaxQuant2.QcModel.Chromatography;

namespace MaxQuant2.QcModel.Pages
{
    /// <summary>
    /// A page of the QC report with the chromatography and the scan events of all runs.
    /// </summary>
    public class ParamPage : QcPage
    {
        public void Init(Dataset dataset)
        {
            Title = "Chromatography and scan events";
            var chromatography = new ChromatographyGridView();
            chromatography.BindingSource.DataSource = dataset.Chromatrography;
            AddControl(chromatography, (Height - 60) / 3);
            var scanEvents = new DataGridView {DataSource = dataset.ScanEvents, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells};
            AddControl(scanEvents, (Height - 60) * 2 / 3);
        }
    }
}
