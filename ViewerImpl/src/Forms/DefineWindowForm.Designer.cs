using System.ComponentModel;
using System.Windows.Forms;

namespace ViewerImpl.Forms
{
    public class DefineWindowForm : Form
    {
        #region Private member variables

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;
        private Label label1;
        private TextBox minXtextBox;
        private TextBox maxXtextBox;
        private TextBox minYtextBox;
        private TextBox maxYtextBox;
        private Label label2;
        private Label label3;
        private Label label4;
        private Button cancelButton;
        private Button okButton;
        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }


        #region Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.minXtextBox = new System.Windows.Forms.TextBox();
            this.maxXtextBox = new System.Windows.Forms.TextBox();
            this.minYtextBox = new System.Windows.Forms.TextBox();
            this.maxYtextBox = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.cancelButton = new System.Windows.Forms.Button();
            this.okButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(37, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Min. X";
            // 
            // minXtextBox
            // 
            this.minXtextBox.Location = new System.Drawing.Point(53, 6);
            this.minXtextBox.Name = "minXtextBox";
            this.minXtextBox.Size = new System.Drawing.Size(100, 20);
            this.minXtextBox.TabIndex = 1;
            // 
            // maxXtextBox
            // 
            this.maxXtextBox.Location = new System.Drawing.Point(53, 32);
            this.maxXtextBox.Name = "maxXtextBox";
            this.maxXtextBox.Size = new System.Drawing.Size(100, 20);
            this.maxXtextBox.TabIndex = 2;
            // 
            // minYtextBox
            // 
            this.minYtextBox.Location = new System.Drawing.Point(53, 58);
            this.minYtextBox.Name = "minYtextBox";
            this.minYtextBox.Size = new System.Drawing.Size(100, 20);
            this.minYtextBox.TabIndex = 3;
            // 
            // maxYtextBox
            // 
            this.maxYtextBox.Location = new System.Drawing.Point(53, 84);
            this.maxYtextBox.Name = "maxYtextBox";
            this.maxYtextBox.Size = new System.Drawing.Size(100, 20);
            this.maxYtextBox.TabIndex = 4;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 35);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(40, 13);
            this.label2.TabIndex = 5;
            this.label2.Text = "Max. X";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 61);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(37, 13);
            this.label3.TabIndex = 6;
            this.label3.Text = "Min. Y";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 87);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(40, 13);
            this.label4.TabIndex = 7;
            this.label4.Text = "Max. Y";
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(12, 110);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(57, 23);
            this.cancelButton.TabIndex = 8;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.CancelButtonClick);
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(96, 110);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(57, 23);
            this.okButton.TabIndex = 9;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.OkButtonClick);
            // 
            // DefineWindowForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(165, 142);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.maxYtextBox);
            this.Controls.Add(this.minYtextBox);
            this.Controls.Add(this.maxXtextBox);
            this.Controls.Add(this.minXtextBox);
            this.Controls.Add(this.label1);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(181, 180);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(181, 180);
            this.Name = "DefineWindowForm";
            this.Text = "Define window";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
        #region Member Properties

        public double MinX
        {
            get
            {
                double val;
                return double.TryParse(minXtextBox.Text, out val) ? val : double.NaN;
            }
            set
            {
                minXtextBox.Text = double.IsNaN(value) ? "" : "" + value;
            }
        }

        public double MaxX
        {
            get
            {
                double val;
                return double.TryParse(maxXtextBox.Text, out val) ? val : double.NaN;
            }
            set
            {
                maxXtextBox.Text = double.IsNaN(value) ? "" : "" + value;
            }
        }

        public double MinY
        {
            get
            {
                double val;
                return double.TryParse(minYtextBox.Text, out val) ? val : double.NaN;
            }
            set
            {
                minYtextBox.Text = double.IsNaN(value) ? "" : "" + value;
            }
        }

        public double MaxY
        {
            get
            {
                double val;
                return double.TryParse(maxYtextBox.Text, out val) ? val : double.NaN;
            }
            set
            {
                maxYtextBox.Text = double.IsNaN(value) ? "" : "" + value;
            }
        }
        #endregion

        #region Constructors

        public DefineWindowForm(double minX, double maxX,
                                double minY, double maxY)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            MinX = minX;
            MaxX = maxX;
            MinY = minY;
            MaxY = maxY;
        }
        #endregion
        #region GUI
        private void CancelButtonClick(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.Abort;
            Close();
        }

        private void OkButtonClick(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }
        #endregion

    }
}
