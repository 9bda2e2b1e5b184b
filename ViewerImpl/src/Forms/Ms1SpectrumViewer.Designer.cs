using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BasicLib.Forms.Axis;
namespace ViewerImpl.Forms
{
	partial class Ms1SpectrumViewer
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Ms1SpectrumViewer));
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.propertiesButton = new System.Windows.Forms.ToolStripButton();
			this.zoomInButton = new System.Windows.Forms.ToolStripButton();
			this.zoomOutButton = new System.Windows.Forms.ToolStripButton();
			this.moveLeftButton = new System.Windows.Forms.ToolStripButton();
			this.moveRightButton = new System.Windows.Forms.ToolStripButton();
			this.fullRangeButton = new System.Windows.Forms.ToolStripButton();
			this.logarithmicButton = new System.Windows.Forms.ToolStripButton();
			this.linesPointsStyleButton = new System.Windows.Forms.ToolStripDropDownButton();
			this.lineStyleToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.stickStyleToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.linesAndPointsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.fixedScaleButton = new System.Windows.Forms.ToolStripButton();
			this.saveAsToolStripButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.scanNumberTextBox = new System.Windows.Forms.ToolStripTextBox();
			this.goButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.firstButton = new System.Windows.Forms.ToolStripButton();
			this.previousButton = new System.Windows.Forms.ToolStripButton();
			this.nextButton = new System.Windows.Forms.ToolStripButton();
			this.lastButton = new System.Windows.Forms.ToolStripButton();
			this.showInMapButton = new System.Windows.Forms.ToolStripButton();
			this.spectrumPlot = new ViewerImpl.Forms.Ms1SpectrumPlot();
			this.toolStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// toolStrip1
			// 
			this.toolStrip1.BackColor = System.Drawing.Color.White;
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.propertiesButton,
            this.zoomInButton,
            this.zoomOutButton,
            this.moveLeftButton,
            this.moveRightButton,
            this.fullRangeButton,
            this.logarithmicButton,
            this.linesPointsStyleButton,
            this.fixedScaleButton,
            this.saveAsToolStripButton,
            this.toolStripSeparator1,
            this.scanNumberTextBox,
            this.goButton,
            this.toolStripSeparator2,
            this.firstButton,
            this.previousButton,
            this.nextButton,
            this.lastButton,
            this.showInMapButton});
			this.toolStrip1.Location = new System.Drawing.Point(0, 0);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Size = new System.Drawing.Size(570, 25);
			this.toolStrip1.TabIndex = 0;
			this.toolStrip1.Text = "toolStrip1";
			// 
			// propertiesButton
			// 
			this.propertiesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.propertiesButton.Image = ((System.Drawing.Image)(resources.GetObject("propertiesButton.Image")));
			this.propertiesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.propertiesButton.Name = "propertiesButton";
			this.propertiesButton.Size = new System.Drawing.Size(23, 22);
			this.propertiesButton.Text = "Configure";
			this.propertiesButton.Click += new System.EventHandler(this.PropertiesButtonClick);
			// 
			// zoomInButton
			// 
			this.zoomInButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.zoomInButton.Image = ((System.Drawing.Image)(resources.GetObject("zoomInButton.Image")));
			this.zoomInButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.zoomInButton.Name = "zoomInButton";
			this.zoomInButton.Size = new System.Drawing.Size(23, 22);
			this.zoomInButton.Text = "Zoom in";
			this.zoomInButton.Click += new System.EventHandler(this.ZoomInButtonClick);
			// 
			// zoomOutButton
			// 
			this.zoomOutButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.zoomOutButton.Image = ((System.Drawing.Image)(resources.GetObject("zoomOutButton.Image")));
			this.zoomOutButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.zoomOutButton.Name = "zoomOutButton";
			this.zoomOutButton.Size = new System.Drawing.Size(23, 22);
			this.zoomOutButton.Text = "Zoom out";
			this.zoomOutButton.Click += new System.EventHandler(this.ZoomOutButtonClick);
			// 
			// moveLeftButton
			// 
			this.moveLeftButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.moveLeftButton.Image = ((System.Drawing.Image)(resources.GetObject("moveLeftButton.Image")));
			this.moveLeftButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.moveLeftButton.Name = "moveLeftButton";
			this.moveLeftButton.Size = new System.Drawing.Size(23, 22);
			this.moveLeftButton.Text = "Move left";
			this.moveLeftButton.Click += new System.EventHandler(this.MoveLeftButtonClick);
			// 
			// moveRightButton
			// 
			this.moveRightButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.moveRightButton.Image = ((System.Drawing.Image)(resources.GetObject("moveRightButton.Image")));
			this.moveRightButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.moveRightButton.Name = "moveRightButton";
			this.moveRightButton.Size = new System.Drawing.Size(23, 22);
			this.moveRightButton.Text = "Move right";
			this.moveRightButton.Click += new System.EventHandler(this.MoveRightButtonClick);
			// 
			// fullRangeButton
			// 
			this.fullRangeButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.fullRangeButton.Image = ((System.Drawing.Image)(resources.GetObject("fullRangeButton.Image")));
			this.fullRangeButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.fullRangeButton.Name = "fullRangeButton";
			this.fullRangeButton.Size = new System.Drawing.Size(23, 22);
			this.fullRangeButton.Text = "Full range";
			this.fullRangeButton.Click += new System.EventHandler(this.FullRangeButtonClick);
			// 
			// logarithmicButton
			// 
			this.logarithmicButton.CheckOnClick = true;
			this.logarithmicButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.logarithmicButton.Image = ((System.Drawing.Image)(resources.GetObject("logarithmicButton.Image")));
			this.logarithmicButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.logarithmicButton.Name = "logarithmicButton";
			this.logarithmicButton.Size = new System.Drawing.Size(23, 22);
			this.logarithmicButton.Text = "Logarithmic";
			this.logarithmicButton.Click += new System.EventHandler(this.LogarithmicButtonClick);
			// 
			// linesPointsStyleButton
			// 
			this.linesPointsStyleButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.linesPointsStyleButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.lineStyleToolStripMenuItem,
            this.stickStyleToolStripMenuItem,
            this.linesAndPointsToolStripMenuItem});
			this.linesPointsStyleButton.Image = ((System.Drawing.Image)(resources.GetObject("linesPointsStyleButton.Image")));
			this.linesPointsStyleButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.linesPointsStyleButton.Name = "linesPointsStyleButton";
			this.linesPointsStyleButton.Size = new System.Drawing.Size(29, 22);
			this.linesPointsStyleButton.Text = "Display style";
			// 
			// lineStyleToolStripMenuItem
			// 
			this.lineStyleToolStripMenuItem.Checked = true;
			this.lineStyleToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
			this.lineStyleToolStripMenuItem.Name = "lineStyleToolStripMenuItem";
			this.lineStyleToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
			this.lineStyleToolStripMenuItem.Text = "Lines";
			this.lineStyleToolStripMenuItem.Click += new System.EventHandler(this.LineStyleToolStripMenuItemClick);
			// 
			// stickStyleToolStripMenuItem
			// 
			this.stickStyleToolStripMenuItem.Name = "stickStyleToolStripMenuItem";
			this.stickStyleToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
			this.stickStyleToolStripMenuItem.Text = "Sticks";
			this.stickStyleToolStripMenuItem.Click += new System.EventHandler(this.StickStyleToolStripMenuItemClick);
			// 
			// linesAndPointsToolStripMenuItem
			// 
			this.linesAndPointsToolStripMenuItem.Name = "linesAndPointsToolStripMenuItem";
			this.linesAndPointsToolStripMenuItem.Size = new System.Drawing.Size(160, 22);
			this.linesAndPointsToolStripMenuItem.Text = "Lines and points";
			this.linesAndPointsToolStripMenuItem.Click += new System.EventHandler(this.LinesAndPointsToolStripMenuItemClick);
			// 
			// fixedScaleButton
			// 
			this.fixedScaleButton.CheckOnClick = true;
			this.fixedScaleButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.fixedScaleButton.Image = ((System.Drawing.Image)(resources.GetObject("fixedScaleButton.Image")));
			this.fixedScaleButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.fixedScaleButton.Name = "fixedScaleButton";
			this.fixedScaleButton.Size = new System.Drawing.Size(23, 22);
			this.fixedScaleButton.Text = "Fix y scale";
			this.fixedScaleButton.Click += new System.EventHandler(this.DynamicScaleButtonClick);
			// 
			// saveAsToolStripButton
			// 
			this.saveAsToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.saveAsToolStripButton.Image = ((System.Drawing.Image)(resources.GetObject("saveAsToolStripButton.Image")));
			this.saveAsToolStripButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.saveAsToolStripButton.Name = "saveAsToolStripButton";
			this.saveAsToolStripButton.Size = new System.Drawing.Size(23, 22);
			this.saveAsToolStripButton.Text = "Save image";
			this.saveAsToolStripButton.Click += new System.EventHandler(this.SaveAsToolStripButtonClick);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
			// 
			// scanNumberTextBox
			// 
			this.scanNumberTextBox.Name = "scanNumberTextBox";
			this.scanNumberTextBox.Size = new System.Drawing.Size(45, 25);
			this.scanNumberTextBox.ToolTipText = "Scan number";
			// 
			// goButton
			// 
			this.goButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.goButton.Image = ((System.Drawing.Image)(resources.GetObject("goButton.Image")));
			this.goButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.goButton.Name = "goButton";
			this.goButton.Size = new System.Drawing.Size(23, 22);
			this.goButton.Text = "Go";
			this.goButton.Click += new System.EventHandler(this.GoButtonClick);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
			// 
			// firstButton
			// 
			this.firstButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.firstButton.Image = ((System.Drawing.Image)(resources.GetObject("firstButton.Image")));
			this.firstButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.firstButton.Name = "firstButton";
			this.firstButton.Size = new System.Drawing.Size(23, 22);
			this.firstButton.Text = "First";
			this.firstButton.Click += new System.EventHandler(this.FirstButtonClick);
			// 
			// previousButton
			// 
			this.previousButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.previousButton.Image = ((System.Drawing.Image)(resources.GetObject("previousButton.Image")));
			this.previousButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.previousButton.Name = "previousButton";
			this.previousButton.Size = new System.Drawing.Size(23, 22);
			this.previousButton.Text = "Previous";
			this.previousButton.Click += new System.EventHandler(this.PreviousButtonClick);
			// 
			// nextButton
			// 
			this.nextButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.nextButton.Image = ((System.Drawing.Image)(resources.GetObject("nextButton.Image")));
			this.nextButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.nextButton.Name = "nextButton";
			this.nextButton.Size = new System.Drawing.Size(23, 22);
			this.nextButton.Text = "Next";
			this.nextButton.Click += new System.EventHandler(this.NextButtonClick);
			// 
			// lastButton
			// 
			this.lastButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.lastButton.Image = ((System.Drawing.Image)(resources.GetObject("lastButton.Image")));
			this.lastButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.lastButton.Name = "lastButton";
			this.lastButton.Size = new System.Drawing.Size(23, 22);
			this.lastButton.Text = "Last";
			this.lastButton.Click += new System.EventHandler(this.LastButtonClick);
			// 
			// showInMapButton
			// 
			this.showInMapButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.showInMapButton.Image = ((System.Drawing.Image)(resources.GetObject("showInMapButton.Image")));
			this.showInMapButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.showInMapButton.Name = "showInMapButton";
			this.showInMapButton.Size = new System.Drawing.Size(23, 22);
			this.showInMapButton.Text = "Show in map";
			this.showInMapButton.Click += new System.EventHandler(this.ShowInMapButtonClick);
			// 
			// spectrumPlot
			// 
			this.spectrumPlot.BackColor = System.Drawing.Color.White;
			this.spectrumPlot.Data = null;
			this.spectrumPlot.Dock = System.Windows.Forms.DockStyle.Fill;
			this.spectrumPlot.FillColor = System.Drawing.Color.White;
			this.spectrumPlot.LabelFontBold = false;
			this.spectrumPlot.LabelFontSize = 10F;
			this.spectrumPlot.LineColor = System.Drawing.Color.Black;
			this.spectrumPlot.LineWidth = 0.5F;
			this.spectrumPlot.Location = new System.Drawing.Point(0, 25);
			this.spectrumPlot.Logarithmic = false;
			this.spectrumPlot.MajorTickLength = 6;
			this.spectrumPlot.MajorTickLineWidth = 1F;
			this.spectrumPlot.Margin = new System.Windows.Forms.Padding(0);
			this.spectrumPlot.MaxIntensity = double.NaN;
			this.spectrumPlot.MinorTickLength = 3;
			this.spectrumPlot.MinorTickLineWidth = 1F;
			this.spectrumPlot.Ms1SpectrumViewer = null;
			this.spectrumPlot.Name = "spectrumPlot";
			this.spectrumPlot.NumbersFontBold = false;
			this.spectrumPlot.NumbersFontSize = 8F;
			this.spectrumPlot.Size = new System.Drawing.Size(570, 575);
			this.spectrumPlot.TabIndex = 9;
			this.spectrumPlot.ViewerMainPanel = null;
			// 
			// Ms1SpectrumViewer
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.spectrumPlot);
			this.Controls.Add(this.toolStrip1);
			this.Name = "Ms1SpectrumViewer";
			this.Size = new System.Drawing.Size(570, 600);
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private ViewerMainPanel viewerMainPanel;
		private ToolStrip toolStrip1;
		private Ms1SpectrumPlot spectrumPlot;

		private ToolStripButton zoomInButton;
		private ToolStripButton zoomOutButton;
		private ToolStripButton fullRangeButton;
		private ToolStripButton logarithmicButton;

		private ToolStripButton fixedScaleButton;
		private ToolStripButton moveLeftButton;
		private ToolStripButton moveRightButton;
		private ToolStripButton propertiesButton;

		private ToolStripDropDownButton linesPointsStyleButton;
		private ToolStripMenuItem lineStyleToolStripMenuItem;
		private ToolStripMenuItem stickStyleToolStripMenuItem;
		private ToolStripMenuItem linesAndPointsToolStripMenuItem;
		private ToolStripButton saveAsToolStripButton;
		private ToolStripTextBox scanNumberTextBox;
		private ToolStripButton goButton;
		private ToolStripSeparator toolStripSeparator1;
		private ToolStripSeparator toolStripSeparator2;
		private ToolStripButton firstButton;
		private ToolStripButton previousButton;
		private ToolStripButton nextButton;
		private ToolStripButton lastButton;
		private ToolStripButton showInMapButton;
	}
}
