namespace ViewerImpl.Forms
{
    partial class ShotgunRightSide
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.Windows.Forms.SplitContainer rightSplitContainer;
        private TableControl tableControl;
        private ViewerImpl.Sequence.SequenceWindow2 sequenceWindow;
        private System.ComponentModel.IContainer components = null;


        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.rightSplitContainer = new System.Windows.Forms.SplitContainer();
            this.tableControl = new ViewerImpl.Forms.TableControl();
            this.sequenceWindow = new ViewerImpl.Sequence.SequenceWindow2();
            this.rightSplitContainer.Panel1.SuspendLayout();
            this.rightSplitContainer.Panel2.SuspendLayout();
            this.rightSplitContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // rightSplitContainer
            // 
            this.rightSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rightSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.rightSplitContainer.Name = "rightSplitContainer";
            this.rightSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // rightSplitContainer.Panel1
            // 
            this.rightSplitContainer.Panel1.Controls.Add(this.tableControl);
            // 
            // rightSplitContainer.Panel2
            // 
            this.rightSplitContainer.Panel2.Controls.Add(this.sequenceWindow);
            this.rightSplitContainer.Size = new System.Drawing.Size(684, 740);
            this.rightSplitContainer.SplitterDistance = 529;
            this.rightSplitContainer.TabIndex = 4;
            // 
            // tableControl
            // 
            this.tableControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableControl.Location = new System.Drawing.Point(0, 0);
            this.tableControl.Name = "tableControl";
            this.tableControl.SequenceWindow = null;
            this.tableControl.Size = new System.Drawing.Size(684, 529);
            this.tableControl.TabIndex = 0;
            this.tableControl.ViewerMainPanel = null;
            // 
            // sequenceWindow
            // 
            this.sequenceWindow.BackColor = System.Drawing.Color.White;
            this.sequenceWindow.CombinedData = null;
            this.sequenceWindow.Dock = System.Windows.Forms.DockStyle.Fill;
            this.sequenceWindow.ForeColor = System.Drawing.Color.White;
            this.sequenceWindow.GroupIndices = null;
            this.sequenceWindow.Location = new System.Drawing.Point(0, 0);
            this.sequenceWindow.Name = "sequenceWindow";
            this.sequenceWindow.PeptideIds = null;
            this.sequenceWindow.ProteinGroupStarts = null;
            this.sequenceWindow.ProteinIds = null;
            this.sequenceWindow.ProteinLengths = null;
            this.sequenceWindow.ProteinSet = null;
            this.sequenceWindow.Razor = null;
            this.sequenceWindow.Size = new System.Drawing.Size(684, 207);
            this.sequenceWindow.TabIndex = 1;
            // 
            // ViewerRightSide
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.rightSplitContainer);
            this.Name = "ViewerRightSide";
            this.Size = new System.Drawing.Size(684, 740);
            this.rightSplitContainer.Panel1.ResumeLayout(false);
            this.rightSplitContainer.Panel2.ResumeLayout(false);
            this.rightSplitContainer.ResumeLayout(false);
            this.ResumeLayout(false);

        }
 
        #endregion
    }
}
