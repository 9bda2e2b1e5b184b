/*
 * User control for the viewer's right side: a results table stacked above a sequence view, with
 * viewer calls passed on to the table. SetResultTables builds a CombinedData from the folder and
 * hands it, with its parameters, to the table.
 */
using System.Windows.Forms;
using ViewerImpl.Sequence;
using MaxQuant2.Data;
using MaxQuant2.Basic;

namespace ViewerImpl.Forms
{
    public partial class ShotgunRightSide : UserControl, IViewerRightSide
    {

        public ShotgunRightSide()
        {
            this.InitializeComponent();
            // Runs after InitializeComponent, which creates both controls but leaves this link
            // null.
            this.tableControl.SequenceWindow = this.sequenceWindow;
        }

        public void RefreshMe()
        {
            tableControl.RefreshMe();
        }

        public ViewerMainPanel ViewerMainPanel
        {
            set
            {
                tableControl.ViewerMainPanel = value;
            }
        }

        public void SetResultTables(string combinedFolder)
        {
            CombinedData combinedData = new CombinedData(combinedFolder);
            MaxQuantParams mqPars = combinedData.GetMqParams();
            tableControl.SetResultTables(combinedData, mqPars);
        }
    }
}
