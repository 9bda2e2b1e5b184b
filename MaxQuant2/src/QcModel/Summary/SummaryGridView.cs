/*
 * Shows one row per run's summary in a read-only, full-row-select grid fed through a binding
 * source, and turns the grid's row selection into scatter plots. Assigning a new list to
 * BindingSource.DataSource both fills the grid and fires DataSourceChanged, which shows or hides
 * the seven identification columns depending on whether any summary carries MaxQuant data. Plot
 * building runs GetScatterPlot → GetScatterPlotData → Summary.GetColumnName and TableUtil, reading
 * one text table per selected run and merging all points into one ScatterPlotData. A separate
 * static overload builds flow and %B gradient data for a single run from its .aux file or its
 * chromatography lists. The grid's selection changes are re-raised through this control's own
 * SelectionChanged event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BasicLib.Graphic;
using Utils;
using Utils.Forms.Scatter;
using Utils.Util;

namespace MaxQuant2.QcModel.Summary {
    /// <summary>
    /// InitializeComponent creates every column, the grid and the binding source, so the
    /// constructor must call it before touching any of those fields.
    /// </summary>
    public class SummaryGridView : UserControl, IGridView {
        /// <summary>
        /// This container owns the binding source, which lets Dispose release it along with the
        /// control.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// One style instance is shared by every header in its group, so changing a colour on one
        /// of these objects recolours the whole group at once.
        /// </summary>
        private DataGridViewCellStyle styleGray;
        private DataGridViewCellStyle styleDarkBlue;
        private DataGridViewCellStyle styleLightBlue;
        private DataGridViewTextBoxColumn ID;
        private DataGridViewTextBoxColumn rawfileDataGridViewTextBoxColumn;
        private DataGridView dataGridView1;
        private DataGridViewTextBoxColumn msTopXDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn msCycleTimeDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn scancountDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn msScansDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn ms2ScansDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn msMaxOutDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn ms2MaxOutDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn msIonInjectTimeDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn ms2IonInjectTimeDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn msBasePeakIntensityDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn ms2BasePeakIntensityDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn mqVersionDataGridViewTextBoxColumn;
        /// <summary>
        /// Starts with the Summary type as its data source so the grid's columns can bind before
        /// any rows exist. Callers later replace it with a real list.
        /// </summary>
        private BindingSource summaryTemplateBindingSource;
        private DataGridViewTextBoxColumn mqMs2SubmittedDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn mqNumIdentifiedDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn mqNumPepIdDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn mqDeltaPpmDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn mqNumPepPerMinuteDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn mqRetentionLengthDataGridViewTextBoxColumn;

        public SummaryGridView() {
            // Every column field is null until this call returns, so the header styling below
            // depends on it running first.
            InitializeComponent();
            // Setting ResizeRedraw makes the control repaint fully whenever it is resized.
            this.ResizeRedraw = true;

            styleGray = new DataGridViewCellStyle
            {
                BackColor = SystemColors.Control
            };
            styleDarkBlue = new DataGridViewCellStyle
            {
                BackColor = Color.SteelBlue
            };
            styleLightBlue = new DataGridViewCellStyle
            {
                BackColor = Color.LightSteelBlue
            };

            // These header colours take effect only because the grid has EnableHeadersVisualStyles
            // turned off.
            rawfileDataGridViewTextBoxColumn.HeaderCell.Style = styleGray;
            scancountDataGridViewTextBoxColumn.HeaderCell.Style = styleDarkBlue;
            msScansDataGridViewTextBoxColumn.HeaderCell.Style = styleDarkBlue;
            ms2ScansDataGridViewTextBoxColumn.HeaderCell.Style = styleDarkBlue;
            msTopXDataGridViewTextBoxColumn.HeaderCell.Style = styleDarkBlue;
            msMaxOutDataGridViewTextBoxColumn.HeaderCell.Style = styleDarkBlue;
            ms2MaxOutDataGridViewTextBoxColumn.HeaderCell.Style = styleDarkBlue;
            msIonInjectTimeDataGridViewTextBoxColumn.HeaderCell.Style = styleDarkBlue;
            ms2IonInjectTimeDataGridViewTextBoxColumn.HeaderCell.Style = styleDarkBlue;
            msBasePeakIntensityDataGridViewTextBoxColumn.HeaderCell.Style = styleDarkBlue;
            ms2BasePeakIntensityDataGridViewTextBoxColumn.HeaderCell.Style = styleDarkBlue;
            msCycleTimeDataGridViewTextBoxColumn.HeaderCell.Style = styleDarkBlue;
            mqMs2SubmittedDataGridViewTextBoxColumn.HeaderCell.Style = styleLightBlue;
            mqNumIdentifiedDataGridViewTextBoxColumn.HeaderCell.Style = styleLightBlue;
            mqNumPepIdDataGridViewTextBoxColumn.HeaderCell.Style = styleLightBlue;
            mqNumPepPerMinuteDataGridViewTextBoxColumn.HeaderCell.Style = styleLightBlue;
            mqDeltaPpmDataGridViewTextBoxColumn.HeaderCell.Style = styleLightBlue;
            mqVersionDataGridViewTextBoxColumn.HeaderCell.Style = styleLightBlue;
            mqRetentionLengthDataGridViewTextBoxColumn.HeaderCell.Style = styleLightBlue;

            // The handler is attached only after InitializeComponent has set the designer data
            // source. That initial assignment therefore never runs the visibility check; only
            // later assignments by callers do.
            BindingSource.DataSourceChanged += DataSourceChanged;
        }

        /// <summary>
        /// Recomputes the identification columns' visibility each time the bound list is replaced.
        /// A single summary with MaxQuant data is enough to show all seven columns for every row.
        /// </summary>
        private void DataSourceChanged(object sender, EventArgs e) {
            // Column visibility changes only when the data source is a sortable list of Summary.
            // Any other data source leaves the columns as they were.
            if (BindingSource.DataSource is SortableBindingList<Summary> sum) {
                // An empty list leaves this false, so all identification columns are hidden.
                var hasMQ = false;
                // The scan stops at the first match, so it reads the list at most once. For
                // example, in a list of three summaries where only the second has MaxQuant data,
                // the loop ends after two items.
                foreach (var summary in sum) {
                    if (summary.MaxQuant != null) {
                        hasMQ = true;
                        break;
                    }
                }
                mqMs2SubmittedDataGridViewTextBoxColumn.Visible = hasMQ;
                mqNumIdentifiedDataGridViewTextBoxColumn.Visible = hasMQ;
                mqNumPepIdDataGridViewTextBoxColumn.Visible = hasMQ;
                mqNumPepPerMinuteDataGridViewTextBoxColumn.Visible = hasMQ;
                mqDeltaPpmDataGridViewTextBoxColumn.Visible = hasMQ;
                mqVersionDataGridViewTextBoxColumn.Visible = hasMQ;
                mqRetentionLengthDataGridViewTextBoxColumn.Visible = hasMQ;
            }
        }

        /// <summary>
        /// Exposes the inner binding source rather than a copy, so setting its DataSource
        /// repopulates the grid and runs the visibility handler.
        /// </summary>
        public BindingSource BindingSource => summaryTemplateBindingSource;

        /// <summary>
        /// Renders the inner grid onto the given graphics target through ExportGraphics.
        /// </summary>
        public void DoPaint(IGraphics graphics) {
            ExportGraphics.DoPaint(graphics, dataGridView1);
        }

        /// <summary>
        /// Raised from the grid's own SelectionChanged handler, which InitializeComponent wires up.
        /// </summary>
        public event EventHandler SelectionChanged;

        /// <summary>
        /// The grid's selection event is re-raised to subscribers of this control, with the grid as
        /// sender.
        /// </summary>
        private void SummaryGridView_SelectionChanged(object sender, EventArgs e) {
            if (SelectionChanged != null) {
                SelectionChanged(sender, e);
            }
        }

        /// <summary>
        /// Passes straight through to the inner grid's AutoSize, not this control's.
        /// </summary>
        public bool AutoSizeDataGrid {
            get {
                return dataGridView1.AutoSize;
            }
            set {
                dataGridView1.AutoSize = value;
            }
        }

        /// <summary>
        /// Because the grid uses FullRowSelect, selecting any cell counts its whole row here.
        /// </summary>
        public DataGridViewSelectedRowCollection SelectedRows {
            get {
                return dataGridView1.SelectedRows;
            }
        }

        /// <summary>
        /// Builds one plot from the "ms" tables and one from the "msms" tables for the selected
        /// runs, with no group-by and no axis ranges. A plot whose columns cannot be resolved stays
        /// null and is left out. Plots are added to the container without removing what it already
        /// holds.
        /// </summary>
        public void UpdateScatterPlot(string xproperty, string yproperty, Control container) {
            var selected = new Collection<Summary>();
            // The cast assumes every grid row is bound to a Summary, which holds while the binding
            // source supplies Summary items.
            for (var i = 0; i < dataGridView1.SelectedRows.Count; i++) {
                var row = dataGridView1.SelectedRows[i];
                selected.Add((Summary)row.DataBoundItem);
            }
            ScatterPlot scatterplot = null;
            // Passing a null plot lets GetScatterPlot create one only when data was actually
            // built, so null afterwards means there is nothing to show.
            GetScatterPlot(ref scatterplot, xproperty, yproperty, null, "ms", selected, null, null);
            ScatterPlot scatterplot2 = null;
            GetScatterPlot(ref scatterplot2, xproperty, yproperty, null, "msms", selected, null, null);

            // When both plots exist, they are stacked in one column, each taking half the height.
            if (scatterplot != null && scatterplot2 != null) {
                // The panel is docked to fill the container, with one column and two 50% rows. The
                // "ms" plot is added first.
                var panel = new TableLayoutPanel();
                container.Controls.Add(panel);
                panel.Dock = DockStyle.Fill;
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 50.0f));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 50.0f));
                panel.ColumnStyles.Add(new ColumnStyle());

                panel.Controls.Add(scatterplot);
                panel.Controls.Add(scatterplot2);
            } else if (scatterplot != null) {

                // A single plot is added directly, without the panel, and its Dock is not set
                // here.
                container.Controls.Add(scatterplot);
            } else if (scatterplot2 != null) {
                container.Controls.Add(scatterplot2);
            }

        }

        /// <summary>
        /// Appends one y property's points from every selected run to data, creating data on first
        /// use. When the x or y column name cannot be resolved, or selected is null, data is left
        /// exactly as passed in.
        /// </summary>
        private static void GetScatterPlotData(ref ScatterPlotData data, string xproperty, string yproperty, string groupBy, string fileextension, IEnumerable<Summary> selected) {
            // The file extension is passed by reference, so each column lookup may set or replace
            // it. The value left after the x, y and group lookups decides which per-run table is
            // read, and a later lookup can override an earlier one.
            var xcolname = QcModel.Summary.Summary.GetColumnName(xproperty, ref fileextension);
            // On a first call this leaves data null, so GetScatterPlot creates no plot.
            if (xcolname == null) {
                return;
            }
            var ycolname = QcModel.Summary.Summary.GetColumnName(yproperty, ref fileextension);
            if (ycolname == null) {
                return;
            }
            string groupByColName = null;
            // A null or empty groupBy skips this lookup, so the extension set by the x and y
            // lookups stays in force.
            if (!string.IsNullOrEmpty(groupBy)) {
                groupByColName = QcModel.Summary.Summary.GetColumnName(groupBy, ref fileextension);
            }
            if (selected != null) {
                // The first call creates the data object. Later calls that pass the same object
                // only register another y property and append points, which the multi-y overload
                // relies on.
                if (data == null) {
                    data = new ScatterPlotData(xproperty, yproperty, groupBy);
                } else {
                    data.Yproperties.Add(yproperty);
                }

                foreach(var sum in selected) {
                    // The table path is the run's base path plus "_", the extension and ".txt".
                    // For example, extension "ms" reads "<base>_ms.txt" for every selected run.
                    var path = QcRun.CalcBasePath(sum.RawFilePath) + "_" + fileextension + ".txt";
                    IList<double> ydata;
                    IList<double> xdata;
                    IList<double> groupbyData;
                    // The out lists are passed in the order ydata and then xdata, the reverse of
                    // the column-name order, and the loop below relies on that pairing.
                    TableUtil.GetDoubleValues(path, xcolname, ycolname, groupByColName, out ydata, out xdata, out groupbyData);
                    // A run whose table gives no x or y list adds no points, but the other
                    // selected runs still contribute.
                    if (xdata != null && ydata != null) {
                        // Points are paired by index and the loop stops at the shorter list. For
                        // example, 10 x values and 8 y values give 8 points.
                        for (var j = 0; j < xdata.Count && j < ydata.Count; j++) {
                            // Without a group-by column, each point is grouped under its y
                            // property name. Successive y properties added to the same data
                            // therefore appear as separate series.
                            object groupbyValue = yproperty;
                            if (groupbyData != null) {
                                groupbyValue = groupbyData[j];
                            }
                            data.AddPoint(xdata[j], ydata[j], groupbyValue);
                        }
                    }
                }
                // Sorting happens once, after the points of all selected runs have been added.
                data.Sort();
            }
        }

        /// <summary>
        /// Builds a gradient plot for one run, with time on the x axis and up to two y series whose
        /// points are labelled through the Z values.
        /// </summary>
        public static ScatterPlotData GetScatterPlotData(QcRun run) {
            var path = QcRun.CalcBasePath(run.Summary.RawFilePath) + ".aux";
            // Null is returned only when there is neither an .aux file nor gradient time on the
            // run's chromatography.
            if (!(File.Exists(path) || run.Chromatography.GradientTime != null)) {
                return null;
            }
            IList<double> time;
            IList<double> flow;
            IList<double> mixtureB;
            // When the .aux file exists it is read, and the run's chromatography gradient lists
            // are ignored.
            if (File.Exists(path)) {
                // ProxeonInfo parses the .aux content from this reader and supplies the retention
                // time, flow rate and buffer B lists used below.
                var reader = new StreamReader(path);
                var info = new ProxeonInfo(reader);
                time = info.Retentiontime;
                flow = info.GradientFlowRate;
                mixtureB = info.GradientBufferB;
            } else {
                time = run.Chromatography.GradientTime;
                flow = run.Chromatography.GradientFlow;
                mixtureB = run.Chromatography.GradientMixtureB;
            }
            // Both y property names are registered up front, even if one series is later dropped
            // for a length mismatch.
            var data = new ScatterPlotData("Gradient time [min]", new List<string> { "Flow [nl/min]", "Mixture [%B]" }, null);
            // A series is added only when its length equals the time list's length; otherwise it
            // is silently dropped. When both series are added, the time values appear twice in
            // XValues, and the Z labels tell the two series apart.
            if (flow != null && flow.Count == time.Count) {
                data.XValues.AddRange(time);
                data.YValues.AddRange(flow);
                data.ZValues.AddRange(flow.Select(t => "Flow [nl/min]"));
            }
            // For example, 5 time values with 5 flow values and 4 %B values give 5 points, all
            // labelled as flow.
            if (mixtureB != null && mixtureB.Count == time.Count) {
                data.XValues.AddRange(time);
                data.YValues.AddRange(mixtureB);
                data.ZValues.AddRange(mixtureB.Select(t => "Mixture [%B]"));
            }
            return data;
        }


        /// <summary>
        /// Uses the grid's current selection, with no group-by, and delegates to the static
        /// overload.
        /// </summary>
        public void GetScatterPlot(ref ScatterPlot scatterplot, string xproperty, string yproperty, string fileextension, Tuple<double, double> xrange, Tuple<double, double> yrange) {
            GetScatterPlot(ref scatterplot, xproperty, yproperty, null, fileextension, GetSelection(), xrange, yrange);
        }

        /// <summary>
        /// Data is rebuilt from scratch on every call. When no data results, scatterplot is left as
        /// passed in, so an existing plot keeps its previous contents.
        /// </summary>
        public static void GetScatterPlot(ref ScatterPlot scatterplot, string xproperty, string yproperty, string groupBy, string fileextension, IEnumerable<Summary> selected, Tuple<double, double> xrange, Tuple<double, double> yrange) {
            ScatterPlotData data = null;
            GetScatterPlotData(ref data, xproperty, yproperty, groupBy, fileextension, selected);
            if (data != null) {
                if (scatterplot == null) {
                    // A new plot is created only when the caller passed null; an existing plot is
                    // reused and its data replaced.
                    scatterplot = new ScatterPlot();
                }
                scatterplot.XLabel = data.Xproperty;
                // A y label is set only for a single y property. With several, the series are
                // distinguished by their group values instead.
                if (data.Yproperties.Count == 1) {
                    scatterplot.YLabel = data.Yproperties.First();
                }
                scatterplot.SetRanges(xrange, yrange);
                scatterplot.SetData(data, false, 0, 0.1);
            }
        }

        /// <summary>
        /// Pairs yproperties[i] with fileextensions[i], so fileextensions needs at least as many
        /// entries as yproperties. The caller must pass an existing plot, and at least one y
        /// property must resolve its columns, because data and scatterplot are used directly after
        /// the loop.
        /// </summary>
        public static void GetScatterPlot(ref ScatterPlot scatterplot, string xproperty, IList<string> yproperties, string groupBy, IList<string> fileextensions, IEnumerable<Summary> selected, Tuple<double, double> xrange) {
            ScatterPlotData data = null;
            for (var i=0; i<yproperties.Count; i++) {
                // Every pass shares the same data object, so each resolvable y property adds
                // another series. If the first lookup fails, data is still null and a later pass
                // creates it.
                GetScatterPlotData(ref data, xproperty, yproperties[i], groupBy, fileextensions[i], selected);
            }
            scatterplot.XLabel = data.Xproperty;
            // The label always shows the first y property, even when several were added. Without a
            // group-by, each series is told apart by its y-property group value.
            scatterplot.YLabel = data.Yproperties.First();
            scatterplot.SetData(data, false, 0, 0.1);
        }

        /// <summary>
        /// Returns a new collection in SelectedRows order, which is empty when nothing is selected.
        /// Each row is cast to Summary, like in UpdateScatterPlot.
        /// </summary>
        public IEnumerable<Summary> GetSelection() {
            var selected = new Collection<Summary>();
            for (var i = 0; i < dataGridView1.SelectedRows.Count; i++) {
                var row = dataGridView1.SelectedRows[i];
                selected.Add((Summary)row.DataBoundItem);
            }
            return selected;
        }

        /// <summary>
        /// The raw file name comes from the first entry in SelectedRows. Null is returned when
        /// nothing is selected.
        /// </summary>
        public string SelectedDataSource() {
            if (dataGridView1.SelectedRows.Count > 0) {
                var cellValue = dataGridView1.SelectedRows[0];
                return ((Summary)cellValue.DataBoundItem).Rawfile;
            }

            return null;
        }

        public void ClearSelection() {
            dataGridView1.ClearSelection();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            // Only the disposing path releases components, and with it the binding source.
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle4 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle5 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle6 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle7 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle8 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle9 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle10 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle11 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle12 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle13 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle14 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle15 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle16 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle17 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle18 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle19 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle20 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle21 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle22 = new System.Windows.Forms.DataGridViewCellStyle();
            this.ID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.rawfileDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.msTopXDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.msCycleTimeDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.scancountDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.msScansDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ms2ScansDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.msMaxOutDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ms2MaxOutDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.msIonInjectTimeDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ms2IonInjectTimeDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.msBasePeakIntensityDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ms2BasePeakIntensityDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.mqVersionDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.mqMs2SubmittedDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.mqNumIdentifiedDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.mqNumPepIdDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.mqDeltaPpmDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.mqNumPepPerMinuteDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.mqRetentionLengthDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.summaryTemplateBindingSource = new System.Windows.Forms.BindingSource(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.summaryTemplateBindingSource)).BeginInit();
            this.SuspendLayout();
            // 
            // ID
            // 
            this.ID.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.ID.DataPropertyName = "Index";
            this.ID.FillWeight = 2F;
            this.ID.HeaderText = "";
            this.ID.Name = "ID";
            this.ID.ReadOnly = true;
            this.ID.Width = 5;
            // 
            // rawfileDataGridViewTextBoxColumn
            // 
            this.rawfileDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.rawfileDataGridViewTextBoxColumn.DataPropertyName = "Rawfile";
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            this.rawfileDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle1;
            this.rawfileDataGridViewTextBoxColumn.FillWeight = 50F;
            this.rawfileDataGridViewTextBoxColumn.HeaderText = "Raw file";
            this.rawfileDataGridViewTextBoxColumn.Name = "rawfileDataGridViewTextBoxColumn";
            this.rawfileDataGridViewTextBoxColumn.ReadOnly = true;
            this.rawfileDataGridViewTextBoxColumn.ToolTipText = "Name of RawFile";
            this.rawfileDataGridViewTextBoxColumn.Width = 70;
            // 
            // msTopXDataGridViewTextBoxColumn
            // 
            this.msTopXDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.msTopXDataGridViewTextBoxColumn.DataPropertyName = "MsTopX";
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            dataGridViewCellStyle2.Format = "N1";
            dataGridViewCellStyle2.NullValue = null;
            this.msTopXDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle2;
            this.msTopXDataGridViewTextBoxColumn.HeaderText = "top X [%]";
            this.msTopXDataGridViewTextBoxColumn.Name = "msTopXDataGridViewTextBoxColumn";
            this.msTopXDataGridViewTextBoxColumn.ReadOnly = true;
            this.msTopXDataGridViewTextBoxColumn.ToolTipText = "Percentage of reached top X during Gradient.";
            // 
            // msCycleTimeDataGridViewTextBoxColumn
            // 
            this.msCycleTimeDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.msCycleTimeDataGridViewTextBoxColumn.DataPropertyName = "MsCycleTimeMedian";
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            dataGridViewCellStyle3.Format = "N2";
            dataGridViewCellStyle3.NullValue = null;
            this.msCycleTimeDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle3;
            this.msCycleTimeDataGridViewTextBoxColumn.HeaderText = "cycle time [s] ";
            this.msCycleTimeDataGridViewTextBoxColumn.Name = "msCycleTimeDataGridViewTextBoxColumn";
            this.msCycleTimeDataGridViewTextBoxColumn.ReadOnly = true;
            this.msCycleTimeDataGridViewTextBoxColumn.ToolTipText = "Median of time between two full scans if top X reached during Gradient";
            // 
            // scancountDataGridViewTextBoxColumn
            // 
            this.scancountDataGridViewTextBoxColumn.DataPropertyName = "ScanCount";
            dataGridViewCellStyle4.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.scancountDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle4;
            this.scancountDataGridViewTextBoxColumn.HeaderText = "scan count";
            this.scancountDataGridViewTextBoxColumn.Name = "scancountDataGridViewTextBoxColumn";
            this.scancountDataGridViewTextBoxColumn.ReadOnly = true;
            this.scancountDataGridViewTextBoxColumn.ToolTipText = "Number of Scans during Gradient";
            // 
            // msScansDataGridViewTextBoxColumn
            // 
            this.msScansDataGridViewTextBoxColumn.DataPropertyName = "MsScans";
            dataGridViewCellStyle5.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.msScansDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle5;
            this.msScansDataGridViewTextBoxColumn.HeaderText = "MS scans";
            this.msScansDataGridViewTextBoxColumn.Name = "msScansDataGridViewTextBoxColumn";
            this.msScansDataGridViewTextBoxColumn.ReadOnly = true;
            this.msScansDataGridViewTextBoxColumn.ToolTipText = "MS Scans during Gradient";
            // 
            // ms2ScansDataGridViewTextBoxColumn
            // 
            this.ms2ScansDataGridViewTextBoxColumn.DataPropertyName = "Ms2Scans";
            dataGridViewCellStyle6.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.ms2ScansDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle6;
            this.ms2ScansDataGridViewTextBoxColumn.HeaderText = "MS² scans";
            this.ms2ScansDataGridViewTextBoxColumn.Name = "ms2ScansDataGridViewTextBoxColumn";
            this.ms2ScansDataGridViewTextBoxColumn.ReadOnly = true;
            this.ms2ScansDataGridViewTextBoxColumn.ToolTipText = "MS/MS Scans during Gradient";
            // 
            // msMaxOutDataGridViewTextBoxColumn
            // 
            this.msMaxOutDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.msMaxOutDataGridViewTextBoxColumn.DataPropertyName = "MsMaxOut";
            dataGridViewCellStyle7.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            dataGridViewCellStyle7.Format = "N1";
            this.msMaxOutDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle7;
            this.msMaxOutDataGridViewTextBoxColumn.HeaderText = "MS max out [%]";
            this.msMaxOutDataGridViewTextBoxColumn.Name = "msMaxOutDataGridViewTextBoxColumn";
            this.msMaxOutDataGridViewTextBoxColumn.ReadOnly = true;
            this.msMaxOutDataGridViewTextBoxColumn.ToolTipText = "Percentage of maxed out MS scans during Gradient";
            // 
            // ms2MaxOutDataGridViewTextBoxColumn
            // 
            this.ms2MaxOutDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.ms2MaxOutDataGridViewTextBoxColumn.DataPropertyName = "Ms2MaxOut";
            dataGridViewCellStyle8.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            dataGridViewCellStyle8.Format = "N1";
            this.ms2MaxOutDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle8;
            this.ms2MaxOutDataGridViewTextBoxColumn.HeaderText = "MS² max out [%]";
            this.ms2MaxOutDataGridViewTextBoxColumn.Name = "ms2MaxOutDataGridViewTextBoxColumn";
            this.ms2MaxOutDataGridViewTextBoxColumn.ReadOnly = true;
            this.ms2MaxOutDataGridViewTextBoxColumn.ToolTipText = "Percentage of maxed out MS/MS scans during Gradient";
            // 
            // msIonInjectTimeDataGridViewTextBoxColumn
            // 
            this.msIonInjectTimeDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.msIonInjectTimeDataGridViewTextBoxColumn.DataPropertyName = "MsIonInjectTimeMedian";
            dataGridViewCellStyle9.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            dataGridViewCellStyle9.Format = "N1";
            this.msIonInjectTimeDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle9;
            this.msIonInjectTimeDataGridViewTextBoxColumn.HeaderText = "MS injection time [ms]";
            this.msIonInjectTimeDataGridViewTextBoxColumn.Name = "msIonInjectTimeDataGridViewTextBoxColumn";
            this.msIonInjectTimeDataGridViewTextBoxColumn.ReadOnly = true;
            this.msIonInjectTimeDataGridViewTextBoxColumn.ToolTipText = "Median of MS ion injection time";
            // 
            // ms2IonInjectTimeDataGridViewTextBoxColumn
            // 
            this.ms2IonInjectTimeDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.ms2IonInjectTimeDataGridViewTextBoxColumn.DataPropertyName = "Ms2IonInjectTimeMedian";
            dataGridViewCellStyle10.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.ms2IonInjectTimeDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle10;
            this.ms2IonInjectTimeDataGridViewTextBoxColumn.HeaderText = "MS² injection time [ms]";
            this.ms2IonInjectTimeDataGridViewTextBoxColumn.Name = "ms2IonInjectTimeDataGridViewTextBoxColumn";
            this.ms2IonInjectTimeDataGridViewTextBoxColumn.ReadOnly = true;
            this.ms2IonInjectTimeDataGridViewTextBoxColumn.ToolTipText = "Median of MS/MS ion injection time";
            // 
            // msBasePeakIntensityDataGridViewTextBoxColumn
            // 
            this.msBasePeakIntensityDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.msBasePeakIntensityDataGridViewTextBoxColumn.DataPropertyName = "MsBasePeakIntensityMedian";
            dataGridViewCellStyle11.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            dataGridViewCellStyle11.Format = "E2";
            dataGridViewCellStyle11.NullValue = null;
            this.msBasePeakIntensityDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle11;
            this.msBasePeakIntensityDataGridViewTextBoxColumn.HeaderText = "MS BP intensity";
            this.msBasePeakIntensityDataGridViewTextBoxColumn.Name = "msBasePeakIntensityDataGridViewTextBoxColumn";
            this.msBasePeakIntensityDataGridViewTextBoxColumn.ReadOnly = true;
            this.msBasePeakIntensityDataGridViewTextBoxColumn.ToolTipText = "Median of MS Base Peak Intenity";
            // 
            // ms2BasePeakIntensityDataGridViewTextBoxColumn
            // 
            this.ms2BasePeakIntensityDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.ms2BasePeakIntensityDataGridViewTextBoxColumn.DataPropertyName = "Ms2BasePeakIntensityMedian";
            dataGridViewCellStyle12.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            dataGridViewCellStyle12.Format = "E2";
            dataGridViewCellStyle12.NullValue = null;
            this.ms2BasePeakIntensityDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle12;
            this.ms2BasePeakIntensityDataGridViewTextBoxColumn.HeaderText = "MS² BP intensity";
            this.ms2BasePeakIntensityDataGridViewTextBoxColumn.Name = "ms2BasePeakIntensityDataGridViewTextBoxColumn";
            this.ms2BasePeakIntensityDataGridViewTextBoxColumn.ReadOnly = true;
            this.ms2BasePeakIntensityDataGridViewTextBoxColumn.ToolTipText = "Median of MS/MS Base Peak Intensity";
            // 
            // mqVersionDataGridViewTextBoxColumn
            // 
            this.mqVersionDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.mqVersionDataGridViewTextBoxColumn.DataPropertyName = "MaxQuantVersion";
            dataGridViewCellStyle13.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.mqVersionDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle13;
            this.mqVersionDataGridViewTextBoxColumn.HeaderText = "MaxQuant Version";
            this.mqVersionDataGridViewTextBoxColumn.Name = "mqVersionDataGridViewTextBoxColumn";
            this.mqVersionDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // mqMs2SubmittedDataGridViewTextBoxColumn
            // 
            this.mqMs2SubmittedDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.mqMs2SubmittedDataGridViewTextBoxColumn.DataPropertyName = "Submitted";
            dataGridViewCellStyle14.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.mqMs2SubmittedDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle14;
            this.mqMs2SubmittedDataGridViewTextBoxColumn.HeaderText = "MS/MS Submitted (SIL/ISO)";
            this.mqMs2SubmittedDataGridViewTextBoxColumn.Name = "mqMs2SilacDataGridViewTextBoxColumn";
            this.mqMs2SubmittedDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // mqNumIdentifiedDataGridViewTextBoxColumn
            // 
            this.mqNumIdentifiedDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.mqNumIdentifiedDataGridViewTextBoxColumn.DataPropertyName = "Identified";
            dataGridViewCellStyle15.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.mqNumIdentifiedDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle15;
            this.mqNumIdentifiedDataGridViewTextBoxColumn.HeaderText = "MS/MS Identified (SIL/ISO)";
            this.mqNumIdentifiedDataGridViewTextBoxColumn.Name = "mqNumSilacIdDataGridViewTextBoxColumn";
            this.mqNumIdentifiedDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // mqNumPepIdDataGridViewTextBoxColumn
            // 
            this.mqNumPepIdDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.mqNumPepIdDataGridViewTextBoxColumn.DataPropertyName = "NumberOfPeptidesIdentified";
            dataGridViewCellStyle16.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            this.mqNumPepIdDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle16;
            this.mqNumPepIdDataGridViewTextBoxColumn.HeaderText = "Peptide Sequences Identified";
            this.mqNumPepIdDataGridViewTextBoxColumn.Name = "mqNumPepIdDataGridViewTextBoxColumn";
            this.mqNumPepIdDataGridViewTextBoxColumn.ReadOnly = true;
            this.mqNumPepIdDataGridViewTextBoxColumn.ToolTipText = "number of identified peptides";
            // 
            // mqDeltaPpmDataGridViewTextBoxColumn
            // 
            this.mqDeltaPpmDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.mqDeltaPpmDataGridViewTextBoxColumn.DataPropertyName = "AbsoluteMassDeviation";
            dataGridViewCellStyle17.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            dataGridViewCellStyle17.Format = "N3";
            this.mqDeltaPpmDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle17;
            this.mqDeltaPpmDataGridViewTextBoxColumn.HeaderText = "Av. Absolute Mass Deviation";
            this.mqDeltaPpmDataGridViewTextBoxColumn.Name = "mqDeltaPpmDataGridViewTextBoxColumn";
            this.mqDeltaPpmDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // mqNumPepPerMinuteDataGridViewTextBoxColumn
            // 
            this.mqNumPepPerMinuteDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.mqNumPepPerMinuteDataGridViewTextBoxColumn.DataPropertyName = "NumberOfPeptidesPerMin";
            dataGridViewCellStyle18.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            dataGridViewCellStyle18.Format = "N2";
            this.mqNumPepPerMinuteDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle18;
            this.mqNumPepPerMinuteDataGridViewTextBoxColumn.HeaderText = "peptides per minute";
            this.mqNumPepPerMinuteDataGridViewTextBoxColumn.Name = "mqNumPepPerMinuteDataGridViewTextBoxColumn";
            this.mqNumPepPerMinuteDataGridViewTextBoxColumn.ReadOnly = true;
            this.mqNumPepPerMinuteDataGridViewTextBoxColumn.ToolTipText = "number of identified peptides per minute";
            // 
            // mqRetentionLengthDataGridViewTextBoxColumn
            // 
            this.mqRetentionLengthDataGridViewTextBoxColumn.DataPropertyName = "RetentionLength";
            dataGridViewCellStyle19.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            dataGridViewCellStyle19.Format = "N2";
            this.mqRetentionLengthDataGridViewTextBoxColumn.DefaultCellStyle = dataGridViewCellStyle19;
            this.mqRetentionLengthDataGridViewTextBoxColumn.HeaderText = "Retention Length [ms]";
            this.mqRetentionLengthDataGridViewTextBoxColumn.Name = "mqRetentionLengthDataGridViewTextBoxColumn";
            this.mqRetentionLengthDataGridViewTextBoxColumn.ReadOnly = true;
            this.mqRetentionLengthDataGridViewTextBoxColumn.ToolTipText = "Median Retention Length";
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.AutoGenerateColumns = false;
            this.dataGridView1.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridView1.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
            dataGridViewCellStyle20.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle20.BackColor = System.Drawing.Color.White;
            dataGridViewCellStyle20.Font = new System.Drawing.Font("Arial Unicode MS", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle20.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle20.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle20.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle20.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dataGridView1.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle20;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.ID,
            this.rawfileDataGridViewTextBoxColumn,
            this.msTopXDataGridViewTextBoxColumn,
            this.msCycleTimeDataGridViewTextBoxColumn,
            this.scancountDataGridViewTextBoxColumn,
            this.msScansDataGridViewTextBoxColumn,
            this.ms2ScansDataGridViewTextBoxColumn,
            this.msMaxOutDataGridViewTextBoxColumn,
            this.ms2MaxOutDataGridViewTextBoxColumn,
            this.msIonInjectTimeDataGridViewTextBoxColumn,
            this.ms2IonInjectTimeDataGridViewTextBoxColumn,
            this.msBasePeakIntensityDataGridViewTextBoxColumn,
            this.ms2BasePeakIntensityDataGridViewTextBoxColumn,
            this.mqVersionDataGridViewTextBoxColumn,
            this.mqMs2SubmittedDataGridViewTextBoxColumn,
            this.mqNumIdentifiedDataGridViewTextBoxColumn,
            this.mqNumPepIdDataGridViewTextBoxColumn,
            this.mqDeltaPpmDataGridViewTextBoxColumn,
            this.mqNumPepPerMinuteDataGridViewTextBoxColumn,
            this.mqRetentionLengthDataGridViewTextBoxColumn});
            this.dataGridView1.DataSource = this.summaryTemplateBindingSource;
            dataGridViewCellStyle21.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle21.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle21.Font = new System.Drawing.Font("Arial Unicode MS", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle21.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle21.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle21.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle21.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dataGridView1.DefaultCellStyle = dataGridViewCellStyle21;
            this.dataGridView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView1.EnableHeadersVisualStyles = false;
            this.dataGridView1.Location = new System.Drawing.Point(0, 0);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            dataGridViewCellStyle22.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle22.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle22.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle22.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle22.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle22.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle22.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dataGridView1.RowHeadersDefaultCellStyle = dataGridViewCellStyle22;
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dataGridView1.Size = new System.Drawing.Size(884, 525);
            this.dataGridView1.TabIndex = 0;
            this.dataGridView1.SelectionChanged += new System.EventHandler(this.SummaryGridView_SelectionChanged);
            // 
            // summaryTemplateBindingSource
            // 
            this.summaryTemplateBindingSource.DataSource = typeof(MaxQuant2.QcModel.Summary.Summary);
            // 
            // SummaryGridView
            // 
            this.Controls.Add(this.dataGridView1);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "SummaryGridView";
            this.Size = new System.Drawing.Size(884, 525);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.summaryTemplateBindingSource)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
