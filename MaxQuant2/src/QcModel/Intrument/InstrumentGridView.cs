/*
 * Shows instrument parameters in a read-only grid and colours each cell by how its value compares
 * with the row's Setting. After every data binding, InvalidateDataSource walks the rows and reads
 * Setting first. It then marks the columns that follow Setting. Numeric settings are judged by
 * ratio, and text settings by exact equality.
 */
using System;
using System.Windows.Forms;
using BasicLib.Graphic;
using Utils;
using Utils.Util;

namespace MaxQuant2.QcModel.Intrument
{
    /// <see cref="IGridView"/>
    public partial class InstrumentGridView : UserControl, IGridView
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public InstrumentGridView()
        {
            InitializeComponent();
            // Repaints the whole control when it is resized, not just the newly exposed area.
            ResizeRedraw = true;
        }

        /// <see cref="IGridView.SelectionChanged"/>
        public event EventHandler SelectionChanged
        {
            // Forwards subscriptions to the inner grid, so the sender that handlers receive is the
            // grid, not this control.
            add { dataGridView1.SelectionChanged += value; }
            remove { dataGridView1.SelectionChanged -= value; }
        }

        /// <see cref="IGridView"/>
        public BindingSource BindingSource
        {
        	get { return bindingSource; }
        }

		/// <see cref="IExportGraphics.DoPaint"/>
        public void DoPaint(BasicLib.Graphic.IGraphics graphics)
        {
            ExportGraphics.DoPaint(graphics, dataGridView1);
        }

        private void DataSourceChanged(Object sender, DataGridViewBindingCompleteEventArgs e)
        {
            // Runs after every completed binding, so the colours are reapplied whenever the bound
            // list changes.
            InvalidateDataSource();
        }

        /// <see cref="IGridView"/>
        public void InvalidateDataSource()
        {
            if ((dataGridView1.DataSource == null))
                return;

            // Deselects any rows that are selected when the grid is redrawn.
            dataGridView1.ClearSelection();

            for (int i = 0; i < dataGridView1.Rows.Count; i++)
            {
                InstrumentParameter item = dataGridView1.Rows[i].DataBoundItem as InstrumentParameter;
                if (item == null)
                    continue;
                object value = null;
                // Starts at column 1 to skip the label column. Setting must come before the
                // compared columns, because a column is compared only when the Setting value was
                // read from an earlier column of the same row.
                for (int y = 1; y < dataGridView1.Columns.Count; y++)
                {
                    var cell = dataGridView1.Rows[i].Cells[y];

                    string propName = dataGridView1.Columns[y].DataPropertyName;
                    if (propName.Equals("setting", StringComparison.OrdinalIgnoreCase))
                    {
                        // A setting that parses as a double is compared numerically; otherwise it
                        // stays a string and the string branch below compares it for equality.
                        value = item.GetType().GetProperty(propName).GetValue(item, null);
                        if (value is string)
                        {
                            double tmp;
                            if (double.TryParse((string)value, out tmp))
                                value = tmp;
                        }
                        continue;
                    }

                    // A row whose Setting is null keeps its cells uncoloured.
                    if (value == null)
                        continue;

                    CompareMode mode = CompareMode.percent ;
                    object actRevalue = item.GetType().GetProperty(propName).GetValue(item, null);
                    if ((value is double) || (value is float) || (value is int))
                    {
                        double vAct = StringUtil.ToDouble(actRevalue);
                        double vSet = StringUtil.ToDouble(value);

                        if (mode.Equals(CompareMode.percent))
                        {
                            // With a setting of 200, a value of 215 gives a ratio of 1.075, which
                            // is orange; 225 gives 1.125, which is red; 205 gives 1.025, which is
                            // green.
                            if (vAct / vSet > 1.1 || vAct / vSet < 0.9)
                            {
                                cell.Style.BackColor = System.Drawing.Color.Red;
                                cell.ToolTipText = "Warning: the difference between setting and value is above 10%";
                            }
                            else if (vAct / vSet > 1.05 || vAct / vSet < 0.95)
                            {
                                cell.Style.BackColor = System.Drawing.Color.Orange;
                                cell.ToolTipText =
                                    "Message: the difference between setting and value is above 5%";
                            }
                            else
                            {
                                cell.Style.BackColor = System.Drawing.Color.GreenYellow;
                                cell.ToolTipText = "Well done.";
                            }
                        }
                        if (mode.Equals(CompareMode.value))
                        {
                            cell.Style.BackColor = actRevalue.Equals(value)
                                                       ? System.Drawing.Color.GreenYellow
                                                       : System.Drawing.Color.Red;
                        }
                    }
                    else if (actRevalue is string)
                    {
                        // Text settings need an exact, case-sensitive match to be green; any other
                        // string value is red.
                        cell.Style.BackColor = actRevalue.Equals(value)
                                                   ? System.Drawing.Color.GreenYellow
                                                   : System.Drawing.Color.Red;
                    }
                }
            }
        }

        /// <see cref="IGridView"/>
        public void ClearSelection()
        {
            dataGridView1.ClearSelection();
        }
    }
}
