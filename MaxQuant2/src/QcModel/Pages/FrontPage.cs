using MaxQuant2.QcModel.Chromatography;
using MaxQuant2.QcModel.Summary;
using Utils.Util;

namespace MaxQuant2.QcModel.Pages
{
    /// <summary>
    /// First page of the QC report for few runs: the summaries of all runs and their
    /// chromatography.
    /// </summary>
    public class FrontPage : QcPage
    {
        public SortableBindingList<Summary.Summary> SummaryBindingSource { get; set; }

        public void Init(Dataset dataset)
        {
            Title = "Quality control of " + dataset.Runs.Count + " runs" + (dataset.Outpath != null ? " (" + dataset.Outpath + ")" : "");
            var summaries = new SummaryGridView();
            summaries.BindingSource.DataSource = SummaryBindingSource ?? dataset.Summaries;
            AddControl(summaries, (Height - 60) * 2 / 3);
            var chromatography = new ChromatographyGridView();
            chromatography.BindingSource.DataSource = dataset.Chromatrography;
            AddControl(chromatography, (Height - 60) / 3);
        }
    }
}
