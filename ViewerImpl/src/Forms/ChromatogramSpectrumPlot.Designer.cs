namespace ViewerImpl.Forms
{
    partial class ChromatogramSpectrumPlot
    {
        /// <summary> 
        /// 必要なデザイナ変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true、破棄しない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region コンポーネント デザイナで生成されたコード

        /// <summary> 
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を 
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.bottomAxis = new BasicLib.Forms.Axis.NumericAxis();
            this.leftAxis = new BasicLib.Forms.Axis.NumericAxis();
            this.topAxis = new BasicLib.Forms.Axis.NumericAxis();
            this.chromatogramPane1 = new ChromatogramPane();
            this.timeInfoStrip = new TimeInfoStripChromatogram();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 50F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.bottomAxis, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this.leftAxis, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.topAxis, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.chromatogramPane1, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.timeInfoStrip, 1, 2);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 4;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 8F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(568, 259);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // bottomAxis
            // 
            this.bottomAxis.BackColor = System.Drawing.Color.White;
            this.bottomAxis.Dock = System.Windows.Forms.DockStyle.Fill;
            this.bottomAxis.Font = new System.Drawing.Font("Lucida Sans Unicode", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bottomAxis.ForeColor = System.Drawing.Color.Black;
            this.bottomAxis.Location = new System.Drawing.Point(50, 209);
            this.bottomAxis.Margin = new System.Windows.Forms.Padding(0);
            this.bottomAxis.Name = "bottomAxis";
            this.bottomAxis.Size = new System.Drawing.Size(518, 50);
            this.bottomAxis.TabIndex = 0;
            this.bottomAxis.Text = "numericAxis1";
            // 
            // leftAxis
            // 
            this.leftAxis.BackColor = System.Drawing.Color.White;
            this.leftAxis.Dock = System.Windows.Forms.DockStyle.Fill;
            this.leftAxis.Font = new System.Drawing.Font("Lucida Sans Unicode", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.leftAxis.ForeColor = System.Drawing.Color.Black;
            this.leftAxis.Location = new System.Drawing.Point(0, 50);
            this.leftAxis.Margin = new System.Windows.Forms.Padding(0);
            this.leftAxis.Name = "leftAxis";
            this.leftAxis.Size = new System.Drawing.Size(50, 151);
            this.leftAxis.TabIndex = 1;
            this.leftAxis.Text = "numericAxis2";
            // 
            // topAxis
            // 
            this.topAxis.BackColor = System.Drawing.Color.White;
            this.topAxis.Dock = System.Windows.Forms.DockStyle.Fill;
            this.topAxis.Font = new System.Drawing.Font("Lucida Sans Unicode", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.topAxis.ForeColor = System.Drawing.Color.Black;
            this.topAxis.Location = new System.Drawing.Point(50, 0);
            this.topAxis.Margin = new System.Windows.Forms.Padding(0);
            this.topAxis.Name = "topAxis";
            this.topAxis.Size = new System.Drawing.Size(518, 50);
            this.topAxis.TabIndex = 2;
            this.topAxis.Text = "numericAxis3";
            // 
            // chromatogramPane1
            // 
            this.chromatogramPane1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chromatogramPane1.Location = new System.Drawing.Point(53, 53);
            this.chromatogramPane1.Name = "chromatogramPane1";
            this.chromatogramPane1.Size = new System.Drawing.Size(512, 145);
            this.chromatogramPane1.TabIndex = 3;
            this.chromatogramPane1.Text = "chromatogramPane1";
            // 
            // timeInfoStrip
            // 
            this.timeInfoStrip.Dock = System.Windows.Forms.DockStyle.Fill;
            this.timeInfoStrip.Location = new System.Drawing.Point(53, 204);
            this.timeInfoStrip.Name = "timeInfoStrip";
            this.timeInfoStrip.Size = new System.Drawing.Size(512, 2);
            this.timeInfoStrip.TabIndex = 4;
            this.timeInfoStrip.Text = "timeInfoStripChromatogram1";
            // 
            // ChromatogramSpectrumPlot
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "ChromatogramSpectrumPlot";
            this.Size = new System.Drawing.Size(568, 259);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        internal BasicLib.Forms.Axis.NumericAxis bottomAxis;
        internal BasicLib.Forms.Axis.NumericAxis leftAxis;
        internal BasicLib.Forms.Axis.NumericAxis topAxis;
        private ChromatogramPane chromatogramPane1;
        private TimeInfoStripChromatogram timeInfoStrip;
    }
}
