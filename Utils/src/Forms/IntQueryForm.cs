/*
 * Small dialog asking for a whole number within a given range; the caller shows it, checks
 * DialogResult and reads Value.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Utils.Forms {
	public class IntQueryForm : System.Windows.Forms.Form {
		private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.NumericUpDown numericUpDown;
        private System.ComponentModel.IContainer components = null;

        public IntQueryForm(int value, int min, int max)
        {
            InitializeComponent();

            // Minimum and Maximum are set before Value, so the requested value is checked against
            // the caller's range. A value outside min..max makes the Value assignment throw
            // ArgumentOutOfRangeException.
            numericUpDown.Minimum = (Decimal)min;
            numericUpDown.Maximum = (Decimal)max;
            numericUpDown.Value = (Decimal)value;
        }

		public int Value {
            get { return (int)numericUpDown.Value; }
		}
        
		void CancelButtonClick(object sender, EventArgs e) {
			this.DialogResult = DialogResult.Cancel;
			this.Close();
		}
		/// <summary>
		/// The OK button has no DialogResult set in the designer, so this handler sets it.
		/// </summary>
		void OkButtonClick(object sender, EventArgs e) {
			this.DialogResult = DialogResult.OK;
			this.Close();
		}

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.cancelButton = new System.Windows.Forms.Button();
            this.okButton = new System.Windows.Forms.Button();
            this.numericUpDown = new System.Windows.Forms.NumericUpDown();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDown)).BeginInit();
            this.SuspendLayout();
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(13, 41);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(49, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.CancelButtonClick);
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(82, 41);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(49, 23);
            this.okButton.TabIndex = 2;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.OkButtonClick);
            // 
            // numericUpDown
            // 
            this.numericUpDown.Location = new System.Drawing.Point(13, 12);
            this.numericUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numericUpDown.Name = "numericUpDown";
            this.numericUpDown.Size = new System.Drawing.Size(118, 20);
            this.numericUpDown.TabIndex = 3;
            this.numericUpDown.Value = new decimal(new int[] {
            7,
            0,
            0,
            0});
            // 
            // SymbolTypeForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(143, 74);
            this.Controls.Add(this.numericUpDown);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.MaximumSize = new System.Drawing.Size(159, 112);
            this.MinimumSize = new System.Drawing.Size(159, 112);
            this.Name = "SymbolTypeForm";
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDown)).EndInit();
            this.ResumeLayout(false);

        }
	}
}
