/*
 * Builds a report page for one run. It shows a title with the run's index, file name and
 * instrument type (when present), a line of sample settings, and then two grids: instrument
 * parameters and read-only scan events. Each grid takes half of the page height less 60.
 */
using System.Windows.Forms;
using MaxQuant2.QcModel.Intrument;

namespace MaxQuant2.QcModel.Pages
{
    /// <summary>
    /// A page of the QC report for one run: its sample type, instrument parameters and scan events.
    /// </summary>
    public class DetailPage : QcPage
    {
        private InstrumentGridView instrument;
        private DataGridView scanEvents;

        public void Init(QcRun run, Summary.Summary summary)
        {
            Title = run.RawFileIndex + ": " + run.RawFilename + (run.InstrumentType != null ? " (" + run.InstrumentType + ")" : "");
            AddControl(new Label {Text = "QC template: " + run.SampleType.QcTemplate + "    Labeling: " + run.SampleType.Labeling + "    Preparation: " + run.SampleType.PrepType}, 20);
            instrument = new InstrumentGridView();
            instrument.BindingSource.DataSource = run.InstrumentParameters;
            AddControl(instrument, (Height - 60) / 2);
            scanEvents = new DataGridView {DataSource = run.ScanEvents, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells};
            AddControl(scanEvents, (Height - 60) / 2);
        }

        public void ClearSelection()
        {
            // The null-conditional calls let this run before Init has created the grids.
            instrument?.ClearSelection();
            scanEvents?.ClearSelection();
        }
    }
}
