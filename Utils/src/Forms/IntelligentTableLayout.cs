/*
 * Arranges a list of controls in a near-square grid of equal percentage cells inside a docked
 * TableLayoutPanel, and paints that panel through ExportGraphics. UpdateTableLayout rebuilds the
 * rows and columns from scratch on each call. Columns and Rows are read from the style
 * collections, so every style change is followed by resetting ColumnCount or RowCount.
 */
using BasicLib.Graphic;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Utils.Forms
{
    /// <summary>
    /// Store, build and paint an table based on a list of controls
    /// </summary>
    public class IntelligentTableLayout : Control, IPaintable
    {
        private TableLayoutPanel tableLayoutPanel;

        public IntelligentTableLayout()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            // 
            // tableLayoutPanel
            // 
            this.tableLayoutPanel.ColumnCount = 1;
            this.tableLayoutPanel.ColumnStyles.Add(
                new System.Windows.Forms.ColumnStyle(SizeType.Percent, 50F));            
            this.tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel.Name = "tableLayoutPanel";
            this.tableLayoutPanel.RowCount = 1;
            this.tableLayoutPanel.RowStyles.Add(
                new System.Windows.Forms.RowStyle(SizeType.Percent, 50F));            
            this.tableLayoutPanel.Size = new System.Drawing.Size(475, 395);
            this.tableLayoutPanel.TabIndex = 0;
            // 
            // IntelligentTableLayout
            // 
            this.Controls.Add(this.tableLayoutPanel);
            this.Name = "IntelligentTableLayout";
            this.Size = new System.Drawing.Size(475, 395);
        }

        private int Columns
        {
            get { return tableLayoutPanel.ColumnStyles.Count; }
        }

        private int Rows
        {
            get { return tableLayoutPanel.RowStyles.Count; }
        }

        public void UpdateTableLayout(IList<System.Windows.Forms.Control> controls)
        {
            // Existing children are removed first, and the counts drop to zero when the list is
            // empty.
            tableLayoutPanel.Controls.Clear();
            tableLayoutPanel.ColumnStyles.Clear();
            tableLayoutPanel.RowStyles.Clear();
            
            if (controls.Count == 0)
            {                
                tableLayoutPanel.ColumnCount = Columns;
                tableLayoutPanel.RowCount = Rows;
                return;
            }

            //init
            tableLayoutPanel.ColumnStyles.Add(
                    new System.Windows.Forms.ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel.RowStyles.Add(
                    new System.Windows.Forms.RowStyle(SizeType.Percent, 100F));

            tableLayoutPanel.ColumnCount = Columns;
            tableLayoutPanel.RowCount = Rows;

            // Two controls are stacked in one column with two rows; without this step the loop
            // below would place them side by side.
            if (controls.Count == 2)
            {
                UpdateColumns(Columns);
                UpdateRows(Rows + 1);
            }

            // Grows the grid alternately, adding a row while there are fewer rows than columns and
            // otherwise a column. Example: five controls grow the grid through 1x1, 2x1, 2x2 and
            // end at 3 columns by 2 rows.
            while (Columns * Rows < controls.Count)
            {
                if (Rows < Columns)
                {
                    // UpdateColumns with the current count returns at once, so only the row count
                    // changes here.
                    UpdateColumns(Columns);
                    UpdateRows(Rows + 1);
                }
                else
                {
                    UpdateColumns(Columns + 1);
                    UpdateRows(Rows);
                }
            }

            foreach (Control c in controls)
            {
                tableLayoutPanel.Controls.Add(c);
                
                // Forces each control to be created now rather than when it is first shown.
                c.CreateControl();
            }
        }

        private void UpdateColumns(int col)
        {
            if (col == Columns)
                return;

            // Styles are rebuilt rather than appended, so every column gets an equal share, for
            // example three columns of 33.3% each.
            tableLayoutPanel.ColumnStyles.Clear();

            if (col <= 0)
                return;

            for (int i = 0; i < col; i++)
                tableLayoutPanel.ColumnStyles.Add(
                    new System.Windows.Forms.ColumnStyle(
                        SizeType.Percent, 100F / col));
            tableLayoutPanel.ColumnCount = Columns;
        }

        private void UpdateRows(int row)
        {
            if (row == Rows)
                return;

            tableLayoutPanel.RowStyles.Clear();

            if (row <= 0)
                return;

            for (int i = 0; i < row; i++)
                tableLayoutPanel.RowStyles.Add(
                    new System.Windows.Forms.RowStyle(
                        SizeType.Percent, 100F / row));
            tableLayoutPanel.RowCount = Rows;
        }

        protected sealed override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            DoPaint(new CGraphics(e.Graphics), Width, Height);
        }

        // IPaintable Members

        public void DoPaint(IGraphics g, int width, int height)
        {
            // The offset is this control's position plus the panel's position inside it, which
            // gives the panel's location in the parent's coordinates.
            ExportGraphics.DoPaint(g, tableLayoutPanel, 
                Location.X + tableLayoutPanel.Location.X, 
                Location.Y + tableLayoutPanel.Location.Y);
        }

        public void DoPaint2(IGraphics g, Control container, int addx, int addy)
        {
            DoPaint(g, Width, Height);
        }
    }
}
