using MaxQuant2.QcModel.Summary;
using Utils.Util;

namespace MaxQuant2.QcModel.Pages
{
    /// <summary>
    /// A page of the QC report listing the summaries of some of the runs.
    /// </summary>
    public class SummaryTablePage : QcPage
    {
        public SortableBindingList<Summary.Summary> SummaryBindingSource { get; set; }

        public void Init(Dataset dataset)
        {
            Title = "Summary of runs";
            var summaries = new SummaryGridView();
            summaries.BindingSource.DataSource = SummaryBindingSource ?? dataset.Summaries;
            AddControl(summaries, Height - 60);
        }
    }
}
