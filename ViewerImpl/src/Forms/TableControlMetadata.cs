/*
 * Fills three tabbed grids with metadata tables: summary, m/z range and parameters. FillTables
 * must be called after construction, since InitializeComponent leaves every grid's TableModel
 * null. Each setter looks for its own .ser file in cData.Folder, builds a table, creates its
 * columns and only then assigns it to the grid. A missing file or any exception leaves that grid's
 * model unchanged.
 */
using System;
using System.Windows.Forms;
using MaxQuant2.Data;
using MaxQuant2.Table;
using BasicLib.Forms.Table;
using System.IO;
using MaxQuant2.Basic;

namespace ViewerImpl.Forms
{
    public partial class TableControlMetadata : UserControl
    {
        /// <summary>
        /// Created, placed in the tabs and configured by InitializeComponent in the designer part.
        /// </summary>
        private TabControl tabControl3;
        private TabPage tabPage5;
        private TableView summaryGridView;
        private TabPage tabPage3;
        private TableView parametersGridView;
        private TabPage tabPage6;
        private TableView mzRangeGridView;

        public TableControlMetadata()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The three fills run independently, so a failure in one does not stop the others.
        /// </summary>
        public void FillTables(CombinedData cData, MaxQuantParams mqpar)
        {
            SetSummaryTable(cData, mqpar);
            SetMzRangeTable(cData);
            SetParameterTable(cData);
        }

        /// <summary>
        /// Fill paramter table
        /// </summary>
        /// <param name="cData"></param>
        private void SetParameterTable(CombinedData cData)
        {
            try
            {
                // The path is cData.Folder plus a backslash and the file name; no separator check
                // is done.
                if (File.Exists(cData.Folder + @"\parameters.ser"))
                {
                    var table = new ParameterTable("Parameters", cData);
                    // Columns are created before the model is handed to the view.
                    ParameterTable.CreateColumns(table);
                    parametersGridView.TableModel = table;
                }
            }
            catch (Exception ) { }
        }

        /// <summary>
        /// Fill summary table
        /// </summary>
        /// <param name="cData"></param>
        private void SetSummaryTable(CombinedData cData, MaxQuantParams mqpar)
        {
            try
            {
                if (File.Exists(cData.Folder + @"\summary.ser"))
                {
                    var table = new SummaryTable("Summary", cData);
                    // Unlike the other tables, the summary columns also depend on mqpar.
                    SummaryTable.CreateColumns(table, cData, mqpar);
                    summaryGridView.TableModel = table;
                }
            }
            catch (Exception ) { }
        }

        /// <summary>
        /// Fill mz range table
        /// </summary>
        /// <param name="cData"></param>
        private void SetMzRangeTable(CombinedData cData)
        {
            try
            {
                if (File.Exists(cData.Folder + @"\mzRange.ser"))
                {
                    var table = new MzRangeTable("MzRange", cData);
                    MzRangeTable.CreateColumns(table, cData);
                    mzRangeGridView.TableModel = table;
                }
            }
            catch (Exception ) { }
        }

    }
}
