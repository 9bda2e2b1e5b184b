/*
 * Shows chromatography records in a read-only grid and marks, per column, whether the records
 * agree. Callers bind a list through BindingSource. When the grid finishes binding,
 * DataSourceChanged calls InvalidateDataSource, which reads each cell's property by reflection,
 * using the column's DataPropertyName. It paints the cell green when every record holds the same
 * value and red otherwise. DoPaint hands the grid to ExportGraphics to draw onto an IGraphics
 * target.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BasicLib.Graphic;
using Utils;
using Utils.Util;

namespace MaxQuant2.QcModel.Chromatography {
    public class ChromatographyGridView : UserControl, IGridView {
        private DataGridView dataGridView1;
        private BindingSource bindingSource;
        private DataGridViewTextBoxColumn RawIndizies;
        private DataGridViewTextBoxColumn injectionVolumnDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn runTimeDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn ColumnLength;
        private DataGridViewTextBoxColumn BeadSize;
        private DataGridViewTextBoxColumn Start;
        private DataGridViewTextBoxColumn GradientStart;
        private DataGridViewTextBoxColumn GradientEnd;
        private IContainer components = null;

        public ChromatographyGridView() {
            InitializeComponent();
            // Repaints the whole control on resize, not only the newly exposed strip.
            ResizeRedraw = true;
        }

        /// <summary>
        /// Setting DataSource on this source starts a binding pass, which ends in a fresh
        /// colouring.
        /// </summary>
        public BindingSource BindingSource {
            get { return bindingSource; }
        }

        public bool AutoSizeDataGrid {
            get { return dataGridView1.AutoSize; }
            set { dataGridView1.AutoSize = value; }
        }

        public void DoPaint(IGraphics graphics) {
            ExportGraphics.DoPaint(graphics, dataGridView1);
        }

        /// <summary>
        /// Runs after each binding so the colours follow the current data.
        /// </summary>
        private void DataSourceChanged(object sender, DataGridViewBindingCompleteEventArgs e) {
            InvalidateDataSource();
        }

        private void InvalidateDataSource() {
            if (dataGridView1.DataSource == null) {
                return;
            }

            // Clears the selection so its highlight colour does not hide the colour given to the
            // selected cell.
            dataGridView1.ClearSelection();
            // Only a SortableBindingList of Chromatography is coloured; for any other source the
            // method returns before touching a cell.
            var persons = bindingSource.DataSource as SortableBindingList<Chromatography>;
            // A single record has nothing to compare against, so no cell is coloured.
            if (persons == null || persons.Count() == 1) {
                return;
            }
            // The rawfile column differs between rows by design and is never highlighted.
            var ignoreColumnsContainDifferObjs = new[] {"RawIndizies"};
            for (int i = 0; i < dataGridView1.Rows.Count; i++) {
                var person = dataGridView1.Rows[i].DataBoundItem as Chromatography;

                // Starts at 1 to skip the first column, the rawfile indices.
                for (int j = 1; j < dataGridView1.Columns.Count; j++) {
                    var cell = dataGridView1.Rows[i].Cells[j];

                    var propertyName = dataGridView1.Columns[j].DataPropertyName;
                    if (ignoreColumnsContainDifferObjs.Contains(propertyName)) {
                        continue;
                    }

                    // The column's DataPropertyName must name a public property of Chromatography;
                    // otherwise GetProperty yields null and GetValue throws.
                    var t = person.GetType();
                    var prop = t.GetProperty(propertyName);
                    var value = prop.GetValue(person, null);
                    // Green unless some other record holds a different value for this property;
                    // the record compares with itself too.
                    cell.Style.BackColor = System.Drawing.Color.GreenYellow;

                    // With BeadSize 5, 5 and 3 in three records, all three BeadSize cells turn
                    // red, because each row finds some record that differs. With 5, 5 and 5 they
                    // stay green.
                    object otherValue;
                    // Values are compared with Equals on the boxed property values, so enums and
                    // doubles compare by value.
                    foreach (var other in persons) {
                        prop = other.GetType().GetProperty(propertyName);
                        otherValue = prop.GetValue(other, null);
                        // A null in another record marks the cell red but does not end the loop;
                        // nothing later sets the cell back to green.
                        if (otherValue == null) {
                            if (value != null) {
                                cell.Style.BackColor = System.Drawing.Color.Red;
                            }
                        } else {
                            if (!otherValue.Equals(value)) {
                                cell.Style.BackColor = System.Drawing.Color.Red;
                                break;
                            }
                        }
                    }
                }
            }
        }

        public void ClearSelection() {
            dataGridView1.ClearSelection();
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// AutoGenerateColumns is off, so only the eight listed columns show, each bound by
        /// DataPropertyName. The Start column binds to the Startwith enum, and DataBindingComplete
        /// is wired to DataSourceChanged here.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle4 = new System.Windows.Forms.DataGridViewCellStyle();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.bindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.RawIndizies = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.injectionVolumnDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.runTimeDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColumnLength = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.BeadSize = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Start = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.GradientStart = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.GradientEnd = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.bindingSource)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.AutoGenerateColumns = false;
            this.dataGridView1.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridView1.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Arial Unicode MS", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dataGridView1.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.RawIndizies,
            this.injectionVolumnDataGridViewTextBoxColumn,
            this.runTimeDataGridViewTextBoxColumn,
            this.ColumnLength,
            this.BeadSize,
            this.Start,
            this.GradientStart,
            this.GradientEnd});
            this.dataGridView1.DataSource = this.bindingSource;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Arial Unicode MS", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dataGridView1.DefaultCellStyle = dataGridViewCellStyle2;
            this.dataGridView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView1.Location = new System.Drawing.Point(0, 0);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.Size = new System.Drawing.Size(492, 210);
            this.dataGridView1.TabIndex = 0;
            this.dataGridView1.DataBindingComplete += new System.Windows.Forms.DataGridViewBindingCompleteEventHandler(this.DataSourceChanged);
            // 
            // bindingSource
            // 
            this.bindingSource.DataSource = typeof(MaxQuant2.QcModel.Chromatography.Chromatography);
            // 
            // RawIndizies
            // 
            this.RawIndizies.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCellsExceptHeader;
            this.RawIndizies.DataPropertyName = "RawIndizies";
            this.RawIndizies.FillWeight = 20F;
            this.RawIndizies.HeaderText = "rawfile";
            this.RawIndizies.Name = "RawIndizies";
            this.RawIndizies.ReadOnly = true;
            this.RawIndizies.Width = 5;
            // 
            // injectionVolumnDataGridViewTextBoxColumn
            // 
            this.injectionVolumnDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.injectionVolumnDataGridViewTextBoxColumn.DataPropertyName = "InjectionVolume";
            this.injectionVolumnDataGridViewTextBoxColumn.HeaderText = "Injection volume (ul)";
            this.injectionVolumnDataGridViewTextBoxColumn.Name = "injectionVolumnDataGridViewTextBoxColumn";
            this.injectionVolumnDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // runTimeDataGridViewTextBoxColumn
            // 
            this.runTimeDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.runTimeDataGridViewTextBoxColumn.DataPropertyName = "RunTime";
            this.runTimeDataGridViewTextBoxColumn.HeaderText = "MS runtime (min)";
            this.runTimeDataGridViewTextBoxColumn.Name = "runTimeDataGridViewTextBoxColumn";
            this.runTimeDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // ColumnLength
            // 
            this.ColumnLength.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.ColumnLength.DataPropertyName = "ColumnLength";
            this.ColumnLength.HeaderText = "Column length [cm]";
            this.ColumnLength.Name = "ColumnLength";
            this.ColumnLength.ReadOnly = true;
            // 
            // BeadSize
            // 
            this.BeadSize.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.BeadSize.DataPropertyName = "BeadSize";
            this.BeadSize.HeaderText = "Bead size [µm]";
            this.BeadSize.Name = "BeadSize";
            this.BeadSize.ReadOnly = true;
            // 
            // Start
            // 
            this.Start.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.Start.DataPropertyName = "Startwith";
            this.Start.HeaderText = "Startwith";
            this.Start.Name = "Start";
            this.Start.ReadOnly = true;
            // 
            // GradientStart
            // 
            this.GradientStart.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.GradientStart.DataPropertyName = "GradientStart";
            dataGridViewCellStyle3.Format = "N1";
            this.GradientStart.DefaultCellStyle = dataGridViewCellStyle3;
            this.GradientStart.HeaderText = "Start";
            this.GradientStart.Name = "GradientStart";
            this.GradientStart.ReadOnly = true;
            // 
            // GradientEnd
            // 
            this.GradientEnd.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.GradientEnd.DataPropertyName = "GradientEnd";
            dataGridViewCellStyle4.Format = "N1";
            dataGridViewCellStyle4.NullValue = null;
            this.GradientEnd.DefaultCellStyle = dataGridViewCellStyle4;
            this.GradientEnd.HeaderText = "Stop";
            this.GradientEnd.Name = "GradientEnd";
            this.GradientEnd.ReadOnly = true;
            // 
            // ChromatographyGridView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.dataGridView1);
            this.Name = "ChromatographyGridView";
            this.Size = new System.Drawing.Size(492, 210);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.bindingSource)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
