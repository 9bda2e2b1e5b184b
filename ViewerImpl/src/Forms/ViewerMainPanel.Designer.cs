namespace ViewerImpl.Forms
{
    partial class ViewerMainPanel
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ViewerMainPanel));
            this.leftSplitContainer = new System.Windows.Forms.SplitContainer();
            this.planeViewer = new PlaneViewer();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.filesButton = new System.Windows.Forms.ToolStripButton();
            this.dataTypeDownButton = new System.Windows.Forms.ToolStripDropDownButton();
            this.showMsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showSimToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showMsmsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.polarityDropDownButton = new System.Windows.Forms.ToolStripDropDownButton();
            this.positiveToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.negativeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.msmsButton = new System.Windows.Forms.ToolStripButton();
            this.showOnlySelectedMs2Button = new System.Windows.Forms.ToolStripButton();
            this.colorsButton = new System.Windows.Forms.ToolStripButton();
            this.showTracesButton = new System.Windows.Forms.ToolStripButton();
            this.clearTracesButton = new System.Windows.Forms.ToolStripButton();
            this.logButton = new System.Windows.Forms.ToolStripButton();
            this.recalibratedMassesButton = new System.Windows.Forms.ToolStripButton();
            this.recalibratedTimesButton = new System.Windows.Forms.ToolStripButton();
            this.blurDropDownButton = new System.Windows.Forms.ToolStripDropDownButton();
            this.noBlurToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.oneScanToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.twoScansToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.threeScansToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fourScansToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fiveScansToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sixScansToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sevenScansToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.eightScansToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showPeaksDropDownButton = new System.Windows.Forms.ToolStripDropDownButton();
            this.showNoneToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showSilacToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showIsotopeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showChargePairToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showAllToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.coloringDropDownButton = new System.Windows.Forms.ToolStripDropDownButton();
            this.silacClusterColorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.isotopeClusterColorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.chargeColorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.chargePairColorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aifParentColorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.peakColorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.widthDropDownButton = new System.Windows.Forms.ToolStripDropDownButton();
            this.oneWidthToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.twoWidthToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.threeWidthToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fourWidthToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fiveWidthToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sixWidthToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sevenWidthToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.eightWidthToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.nineWidthToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tenWidthToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.loadPointsButton = new System.Windows.Forms.ToolStripButton();
            this.realtimeButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
            this.specTabControl = new System.Windows.Forms.TabControl();
            this.ms1TabPage = new System.Windows.Forms.TabPage();
            this.ms1SpectrumViewer = new Ms1SpectrumViewer();
            this.ms2TabPage = new System.Windows.Forms.TabPage();
            this.chromatogramTabPage = new System.Windows.Forms.TabPage();
            this.chromatogramViewer = new ChromatogramViewer();
            this.threeDTabPage = new System.Windows.Forms.TabPage();
            this.threeDViewer = new ThreeDViewer();
            this.multiMapTabPage = new System.Windows.Forms.TabPage();
            this.multiMapViewer = new MultiMapViewer();
            this.massInfoButton = new System.Windows.Forms.ToolStripButton();
            this.leftSplitContainer.Panel1.SuspendLayout();
            this.leftSplitContainer.Panel2.SuspendLayout();
            this.leftSplitContainer.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.specTabControl.SuspendLayout();
            this.ms1TabPage.SuspendLayout();
            this.chromatogramTabPage.SuspendLayout();
            this.threeDTabPage.SuspendLayout();
            this.multiMapTabPage.SuspendLayout();
            this.SuspendLayout();
            // 
            // leftSplitContainer
            // 
            this.leftSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.leftSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.leftSplitContainer.Margin = new System.Windows.Forms.Padding(2);
            this.leftSplitContainer.Name = "leftSplitContainer";
            this.leftSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // leftSplitContainer.Panel1
            // 
            this.leftSplitContainer.Panel1.Controls.Add(this.planeViewer);
            this.leftSplitContainer.Panel1.Controls.Add(this.toolStrip1);
            // 
            // leftSplitContainer.Panel2
            // 
            this.leftSplitContainer.Panel2.Controls.Add(this.specTabControl);
            this.leftSplitContainer.Size = new System.Drawing.Size(701, 595);
            this.leftSplitContainer.SplitterDistance = 329;
            this.leftSplitContainer.SplitterWidth = 3;
            this.leftSplitContainer.TabIndex = 1;
            // 
            // planeViewer
            // 
            this.planeViewer.BackColor = System.Drawing.Color.White;
            this.planeViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.planeViewer.FillColor = System.Drawing.Color.White;
            this.planeViewer.FullAxesVisible = false;
            this.planeViewer.HasDefineWindow = true;
            this.planeViewer.HasSelectButton = true;
            this.planeViewer.LabelFontBold = false;
            this.planeViewer.LabelFontSize = 10F;
            this.planeViewer.LineColor = System.Drawing.Color.Black;
            this.planeViewer.LineWidth = 0.5F;
            this.planeViewer.Location = new System.Drawing.Point(0, 25);
            this.planeViewer.MajorTickLength = 6;
            this.planeViewer.MajorTickLineWidth = 0.5F;
            this.planeViewer.MaxIntensity = 0D;
            this.planeViewer.MenuStripVisible = true;
            this.planeViewer.MinorTickLength = 3;
            this.planeViewer.MinorTickLineWidth = 0.5F;
            this.planeViewer.Name = "planeViewer";
            this.planeViewer.NumbersFontBold = false;
            this.planeViewer.NumbersFontSize = 8F;
            this.planeViewer.Size = new System.Drawing.Size(701, 304);
            this.planeViewer.TabIndex = 3;
            this.planeViewer.XIsLogarithmic = false;
            this.planeViewer.XLabel = "m/z";
            this.planeViewer.YIsLogarithmic = false;
            this.planeViewer.YLabel = "Time";
            this.planeViewer.ZLabel = "Time";
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.filesButton,
            this.dataTypeDownButton,
            this.polarityDropDownButton,
            this.msmsButton,
            this.showOnlySelectedMs2Button,
            this.colorsButton,
            this.showTracesButton,
            this.clearTracesButton,
            this.logButton,
            this.recalibratedMassesButton,
            this.recalibratedTimesButton,
            this.blurDropDownButton,
            this.showPeaksDropDownButton,
            this.coloringDropDownButton,
            this.widthDropDownButton,
            this.loadPointsButton,
            this.massInfoButton,
            this.realtimeButton,
            this.toolStripLabel1});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Margin = new System.Windows.Forms.Padding(0, 0, 1, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Padding = new System.Windows.Forms.Padding(0);
            this.toolStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.toolStrip1.Size = new System.Drawing.Size(701, 25);
            this.toolStrip1.TabIndex = 2;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // filesButton
            // 
            this.filesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.filesButton.Image = ((System.Drawing.Image)(resources.GetObject("filesButton.Image")));
            this.filesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.filesButton.Name = "filesButton";
            this.filesButton.Size = new System.Drawing.Size(23, 22);
            this.filesButton.Text = "Files";
            this.filesButton.Click += new System.EventHandler(this.FilesButtonClick);
            // 
            // dataTypeDownButton
            // 
            this.dataTypeDownButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.dataTypeDownButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showMsToolStripMenuItem,
            this.showSimToolStripMenuItem,
            this.showMsmsToolStripMenuItem});
            this.dataTypeDownButton.Image = ((System.Drawing.Image)(resources.GetObject("dataTypeDownButton.Image")));
            this.dataTypeDownButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.dataTypeDownButton.Name = "dataTypeDownButton";
            this.dataTypeDownButton.Size = new System.Drawing.Size(29, 22);
            this.dataTypeDownButton.Text = "Display data";
            // 
            // showMsToolStripMenuItem
            // 
            this.showMsToolStripMenuItem.Checked = true;
            this.showMsToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.showMsToolStripMenuItem.Name = "showMsToolStripMenuItem";
            this.showMsToolStripMenuItem.Size = new System.Drawing.Size(113, 22);
            this.showMsToolStripMenuItem.Text = "MS";
            this.showMsToolStripMenuItem.Click += new System.EventHandler(this.ShowMsToolStripMenuItemClick);
            // 
            // showSimToolStripMenuItem
            // 
            this.showSimToolStripMenuItem.Name = "showSimToolStripMenuItem";
            this.showSimToolStripMenuItem.Size = new System.Drawing.Size(113, 22);
            this.showSimToolStripMenuItem.Text = "SIM";
            this.showSimToolStripMenuItem.Click += new System.EventHandler(this.ShowSimToolStripMenuItemClick);
            // 
            // showMsmsToolStripMenuItem
            // 
            this.showMsmsToolStripMenuItem.Name = "showMsmsToolStripMenuItem";
            this.showMsmsToolStripMenuItem.Size = new System.Drawing.Size(113, 22);
            this.showMsmsToolStripMenuItem.Text = "MS/MS";
            this.showMsmsToolStripMenuItem.Click += new System.EventHandler(this.ShowMsmsToolStripMenuItemClick);
            // 
            // polarityDropDownButton
            // 
            this.polarityDropDownButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.polarityDropDownButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.positiveToolStripMenuItem,
            this.negativeToolStripMenuItem});
            this.polarityDropDownButton.Image = ((System.Drawing.Image)(resources.GetObject("polarityDropDownButton.Image")));
            this.polarityDropDownButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.polarityDropDownButton.Name = "polarityDropDownButton";
            this.polarityDropDownButton.Size = new System.Drawing.Size(29, 22);
            this.polarityDropDownButton.Text = "Ion mode";
            // 
            // positiveToolStripMenuItem
            // 
            this.positiveToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("positiveToolStripMenuItem.Image")));
            this.positiveToolStripMenuItem.Name = "positiveToolStripMenuItem";
            this.positiveToolStripMenuItem.Size = new System.Drawing.Size(119, 22);
            this.positiveToolStripMenuItem.Text = "positive";
            this.positiveToolStripMenuItem.Click += new System.EventHandler(this.PositiveToolStripMenuItemClick);
            // 
            // negativeToolStripMenuItem
            // 
            this.negativeToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("negativeToolStripMenuItem.Image")));
            this.negativeToolStripMenuItem.Name = "negativeToolStripMenuItem";
            this.negativeToolStripMenuItem.Size = new System.Drawing.Size(119, 22);
            this.negativeToolStripMenuItem.Text = "negative";
            this.negativeToolStripMenuItem.Click += new System.EventHandler(this.NegativeToolStripMenuItemClick);
            // 
            // msmsButton
            // 
            this.msmsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.msmsButton.Image = ((System.Drawing.Image)(resources.GetObject("msmsButton.Image")));
            this.msmsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.msmsButton.Name = "msmsButton";
            this.msmsButton.Size = new System.Drawing.Size(23, 22);
            this.msmsButton.Text = "MS/MS";
            this.msmsButton.Click += new System.EventHandler(this.MsmsButtonClick);
            // 
            // showOnlySelectedMs2Button
            // 
            this.showOnlySelectedMs2Button.Checked = true;
            this.showOnlySelectedMs2Button.CheckOnClick = true;
            this.showOnlySelectedMs2Button.CheckState = System.Windows.Forms.CheckState.Checked;
            this.showOnlySelectedMs2Button.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.showOnlySelectedMs2Button.Image = ((System.Drawing.Image)(resources.GetObject("showOnlySelectedMs2Button.Image")));
            this.showOnlySelectedMs2Button.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.showOnlySelectedMs2Button.Name = "showOnlySelectedMs2Button";
            this.showOnlySelectedMs2Button.Size = new System.Drawing.Size(23, 22);
            this.showOnlySelectedMs2Button.Text = "Only selected MS/MS";
            this.showOnlySelectedMs2Button.Click += new System.EventHandler(this.ShowOnlySelectedMs2ButtonClick);
            // 
            // colorsButton
            // 
            this.colorsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.colorsButton.Image = ((System.Drawing.Image)(resources.GetObject("colorsButton.Image")));
            this.colorsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.colorsButton.Name = "colorsButton";
            this.colorsButton.Size = new System.Drawing.Size(23, 22);
            this.colorsButton.Text = "Edit colors";
            this.colorsButton.Click += new System.EventHandler(this.ColorsButtonClick);
            // 
            // showTracesButton
            // 
            this.showTracesButton.CheckOnClick = true;
            this.showTracesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.showTracesButton.Image = ((System.Drawing.Image)(resources.GetObject("showTracesButton.Image")));
            this.showTracesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.showTracesButton.Name = "showTracesButton";
            this.showTracesButton.Size = new System.Drawing.Size(23, 22);
            this.showTracesButton.Text = "Show traces";
            this.showTracesButton.Click += new System.EventHandler(this.ShowTracesButtonClick);
            // 
            // clearTracesButton
            // 
            this.clearTracesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.clearTracesButton.Image = ((System.Drawing.Image)(resources.GetObject("clearTracesButton.Image")));
            this.clearTracesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.clearTracesButton.Name = "clearTracesButton";
            this.clearTracesButton.Size = new System.Drawing.Size(23, 22);
            this.clearTracesButton.Text = "Clear mass traces";
            this.clearTracesButton.Click += new System.EventHandler(this.ClearTracesButtonClick);
            // 
            // logButton
            // 
            this.logButton.Checked = true;
            this.logButton.CheckOnClick = true;
            this.logButton.CheckState = System.Windows.Forms.CheckState.Checked;
            this.logButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.logButton.Image = ((System.Drawing.Image)(resources.GetObject("logButton.Image")));
            this.logButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.logButton.Name = "logButton";
            this.logButton.Size = new System.Drawing.Size(23, 22);
            this.logButton.Text = "Logarithmic";
            this.logButton.Click += new System.EventHandler(this.LogButtonClick);
            // 
            // recalibratedMassesButton
            // 
            this.recalibratedMassesButton.CheckOnClick = true;
            this.recalibratedMassesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.recalibratedMassesButton.Image = ((System.Drawing.Image)(resources.GetObject("recalibratedMassesButton.Image")));
            this.recalibratedMassesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.recalibratedMassesButton.Name = "recalibratedMassesButton";
            this.recalibratedMassesButton.Size = new System.Drawing.Size(23, 22);
            this.recalibratedMassesButton.Text = "Recalibrated masses";
            this.recalibratedMassesButton.Click += new System.EventHandler(this.RecalibratedMassesButtonClick);
            // 
            // recalibratedTimesButton
            // 
            this.recalibratedTimesButton.CheckOnClick = true;
            this.recalibratedTimesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.recalibratedTimesButton.Image = ((System.Drawing.Image)(resources.GetObject("recalibratedTimesButton.Image")));
            this.recalibratedTimesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.recalibratedTimesButton.Name = "recalibratedTimesButton";
            this.recalibratedTimesButton.Size = new System.Drawing.Size(23, 22);
            this.recalibratedTimesButton.Text = "Recalibrated times";
            this.recalibratedTimesButton.Click += new System.EventHandler(this.RecalibratedTimesButtonClick);
            // 
            // blurDropDownButton
            // 
            this.blurDropDownButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.blurDropDownButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.noBlurToolStripMenuItem,
            this.oneScanToolStripMenuItem,
            this.twoScansToolStripMenuItem,
            this.threeScansToolStripMenuItem,
            this.fourScansToolStripMenuItem,
            this.fiveScansToolStripMenuItem,
            this.sixScansToolStripMenuItem,
            this.sevenScansToolStripMenuItem,
            this.eightScansToolStripMenuItem});
            this.blurDropDownButton.Image = ((System.Drawing.Image)(resources.GetObject("blurDropDownButton.Image")));
            this.blurDropDownButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.blurDropDownButton.Name = "blurDropDownButton";
            this.blurDropDownButton.Size = new System.Drawing.Size(29, 22);
            this.blurDropDownButton.Text = "Blur";
            // 
            // noBlurToolStripMenuItem
            // 
            this.noBlurToolStripMenuItem.Checked = true;
            this.noBlurToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.noBlurToolStripMenuItem.Name = "noBlurToolStripMenuItem";
            this.noBlurToolStripMenuItem.Size = new System.Drawing.Size(114, 22);
            this.noBlurToolStripMenuItem.Text = "&No Blur";
            this.noBlurToolStripMenuItem.Click += new System.EventHandler(this.NoBlurToolStripMenuItemClick);
            // 
            // oneScanToolStripMenuItem
            // 
            this.oneScanToolStripMenuItem.Name = "oneScanToolStripMenuItem";
            this.oneScanToolStripMenuItem.Size = new System.Drawing.Size(114, 22);
            this.oneScanToolStripMenuItem.Text = "&1 Scan";
            this.oneScanToolStripMenuItem.Click += new System.EventHandler(this.OneScanToolStripMenuItemClick);
            // 
            // twoScansToolStripMenuItem
            // 
            this.twoScansToolStripMenuItem.Name = "twoScansToolStripMenuItem";
            this.twoScansToolStripMenuItem.Size = new System.Drawing.Size(114, 22);
            this.twoScansToolStripMenuItem.Text = "&2 Scans";
            this.twoScansToolStripMenuItem.Click += new System.EventHandler(this.TwoScansToolStripMenuItemClick);
            // 
            // threeScansToolStripMenuItem
            // 
            this.threeScansToolStripMenuItem.Name = "threeScansToolStripMenuItem";
            this.threeScansToolStripMenuItem.Size = new System.Drawing.Size(114, 22);
            this.threeScansToolStripMenuItem.Text = "&3 Scans";
            this.threeScansToolStripMenuItem.Click += new System.EventHandler(this.ThreeScansToolStripMenuItemClick);
            // 
            // fourScansToolStripMenuItem
            // 
            this.fourScansToolStripMenuItem.Name = "fourScansToolStripMenuItem";
            this.fourScansToolStripMenuItem.Size = new System.Drawing.Size(114, 22);
            this.fourScansToolStripMenuItem.Text = "&4 Scans";
            this.fourScansToolStripMenuItem.Click += new System.EventHandler(this.FourScansToolStripMenuItemClick);
            // 
            // fiveScansToolStripMenuItem
            // 
            this.fiveScansToolStripMenuItem.Name = "fiveScansToolStripMenuItem";
            this.fiveScansToolStripMenuItem.Size = new System.Drawing.Size(114, 22);
            this.fiveScansToolStripMenuItem.Text = "&5 Scans";
            this.fiveScansToolStripMenuItem.Click += new System.EventHandler(this.FiveScansToolStripMenuItemClick);
            // 
            // sixScansToolStripMenuItem
            // 
            this.sixScansToolStripMenuItem.Name = "sixScansToolStripMenuItem";
            this.sixScansToolStripMenuItem.Size = new System.Drawing.Size(114, 22);
            this.sixScansToolStripMenuItem.Text = "&6 Scans";
            this.sixScansToolStripMenuItem.Click += new System.EventHandler(this.SixScansToolStripMenuItemClick);
            // 
            // sevenScansToolStripMenuItem
            // 
            this.sevenScansToolStripMenuItem.Name = "sevenScansToolStripMenuItem";
            this.sevenScansToolStripMenuItem.Size = new System.Drawing.Size(114, 22);
            this.sevenScansToolStripMenuItem.Text = "&7 Scans";
            this.sevenScansToolStripMenuItem.Click += new System.EventHandler(this.SevenScansToolStripMenuItemClick);
            // 
            // eightScansToolStripMenuItem
            // 
            this.eightScansToolStripMenuItem.Name = "eightScansToolStripMenuItem";
            this.eightScansToolStripMenuItem.Size = new System.Drawing.Size(114, 22);
            this.eightScansToolStripMenuItem.Text = "&8 Scans";
            this.eightScansToolStripMenuItem.Click += new System.EventHandler(this.EightScansToolStripMenuItemClick);
            // 
            // showPeaksDropDownButton
            // 
            this.showPeaksDropDownButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.showPeaksDropDownButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showNoneToolStripMenuItem,
            this.showSilacToolStripMenuItem,
            this.showIsotopeToolStripMenuItem,
            this.showChargePairToolStripMenuItem,
            this.showAllToolStripMenuItem1});
            this.showPeaksDropDownButton.Image = ((System.Drawing.Image)(resources.GetObject("showPeaksDropDownButton.Image")));
            this.showPeaksDropDownButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.showPeaksDropDownButton.Name = "showPeaksDropDownButton";
            this.showPeaksDropDownButton.Size = new System.Drawing.Size(29, 22);
            this.showPeaksDropDownButton.Text = "Display peaks";
            // 
            // showNoneToolStripMenuItem
            // 
            this.showNoneToolStripMenuItem.Checked = true;
            this.showNoneToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.showNoneToolStripMenuItem.Name = "showNoneToolStripMenuItem";
            this.showNoneToolStripMenuItem.Size = new System.Drawing.Size(159, 22);
            this.showNoneToolStripMenuItem.Text = "None";
            this.showNoneToolStripMenuItem.Click += new System.EventHandler(this.ShowNoneToolStripMenuItemClick);
            // 
            // showSilacToolStripMenuItem
            // 
            this.showSilacToolStripMenuItem.Name = "showSilacToolStripMenuItem";
            this.showSilacToolStripMenuItem.Size = new System.Drawing.Size(159, 22);
            this.showSilacToolStripMenuItem.Text = "Multiplet";
            this.showSilacToolStripMenuItem.Click += new System.EventHandler(this.ShowSilacToolStripMenuItemClick);
            // 
            // showIsotopeToolStripMenuItem
            // 
            this.showIsotopeToolStripMenuItem.Name = "showIsotopeToolStripMenuItem";
            this.showIsotopeToolStripMenuItem.Size = new System.Drawing.Size(159, 22);
            this.showIsotopeToolStripMenuItem.Text = "Isotope Patterns";
            this.showIsotopeToolStripMenuItem.Click += new System.EventHandler(this.ShowIsotopeToolStripMenuItemClick);
            // 
            // showChargePairToolStripMenuItem
            // 
            this.showChargePairToolStripMenuItem.Name = "showChargePairToolStripMenuItem";
            this.showChargePairToolStripMenuItem.Size = new System.Drawing.Size(159, 22);
            this.showChargePairToolStripMenuItem.Text = "Charge Pairs";
            this.showChargePairToolStripMenuItem.Click += new System.EventHandler(this.ShowChargePairToolStripMenuItemClick);
            // 
            // showAllToolStripMenuItem1
            // 
            this.showAllToolStripMenuItem1.Name = "showAllToolStripMenuItem1";
            this.showAllToolStripMenuItem1.Size = new System.Drawing.Size(159, 22);
            this.showAllToolStripMenuItem1.Text = "All";
            this.showAllToolStripMenuItem1.Click += new System.EventHandler(this.ShowAllToolStripMenuItem1Click);
            // 
            // coloringDropDownButton
            // 
            this.coloringDropDownButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.coloringDropDownButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.silacClusterColorToolStripMenuItem,
            this.isotopeClusterColorToolStripMenuItem,
            this.chargeColorToolStripMenuItem,
            this.chargePairColorToolStripMenuItem,
            this.aifParentColorToolStripMenuItem,
            this.peakColorToolStripMenuItem});
            this.coloringDropDownButton.Image = ((System.Drawing.Image)(resources.GetObject("coloringDropDownButton.Image")));
            this.coloringDropDownButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.coloringDropDownButton.Name = "coloringDropDownButton";
            this.coloringDropDownButton.Size = new System.Drawing.Size(29, 22);
            this.coloringDropDownButton.Text = "Color peaks by";
            // 
            // silacClusterColorToolStripMenuItem
            // 
            this.silacClusterColorToolStripMenuItem.Checked = true;
            this.silacClusterColorToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.silacClusterColorToolStripMenuItem.Name = "silacClusterColorToolStripMenuItem";
            this.silacClusterColorToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.silacClusterColorToolStripMenuItem.Text = "Multiplet";
            this.silacClusterColorToolStripMenuItem.Click += new System.EventHandler(this.SilacClusterColorToolStripMenuItemClick);
            // 
            // isotopeClusterColorToolStripMenuItem
            // 
            this.isotopeClusterColorToolStripMenuItem.Name = "isotopeClusterColorToolStripMenuItem";
            this.isotopeClusterColorToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.isotopeClusterColorToolStripMenuItem.Text = "Isotope cluster";
            this.isotopeClusterColorToolStripMenuItem.Click += new System.EventHandler(this.IsotopeClusterColorToolStripMenuItemClick);
            // 
            // chargeColorToolStripMenuItem
            // 
            this.chargeColorToolStripMenuItem.Name = "chargeColorToolStripMenuItem";
            this.chargeColorToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.chargeColorToolStripMenuItem.Text = "Charge";
            this.chargeColorToolStripMenuItem.Click += new System.EventHandler(this.ChargeColorToolStripMenuItemClick);
            // 
            // chargePairColorToolStripMenuItem
            // 
            this.chargePairColorToolStripMenuItem.Name = "chargePairColorToolStripMenuItem";
            this.chargePairColorToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.chargePairColorToolStripMenuItem.Text = "Charge pair";
            this.chargePairColorToolStripMenuItem.Click += new System.EventHandler(this.ChargePairColorToolStripMenuItemClick);
            // 
            // aifParentColorToolStripMenuItem
            // 
            this.aifParentColorToolStripMenuItem.Name = "aifParentColorToolStripMenuItem";
            this.aifParentColorToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.aifParentColorToolStripMenuItem.Text = "AIF parent";
            this.aifParentColorToolStripMenuItem.Click += new System.EventHandler(this.AifParentColorToolStripMenuItemClick);
            // 
            // peakColorToolStripMenuItem
            // 
            this.peakColorToolStripMenuItem.Name = "peakColorToolStripMenuItem";
            this.peakColorToolStripMenuItem.Size = new System.Drawing.Size(151, 22);
            this.peakColorToolStripMenuItem.Text = "Peak";
            this.peakColorToolStripMenuItem.Click += new System.EventHandler(this.PeakColorToolStripMenuItemClick);
            // 
            // widthDropDownButton
            // 
            this.widthDropDownButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.widthDropDownButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.oneWidthToolStripMenuItem,
            this.twoWidthToolStripMenuItem,
            this.threeWidthToolStripMenuItem,
            this.fourWidthToolStripMenuItem,
            this.fiveWidthToolStripMenuItem,
            this.sixWidthToolStripMenuItem,
            this.sevenWidthToolStripMenuItem,
            this.eightWidthToolStripMenuItem,
            this.nineWidthToolStripMenuItem,
            this.tenWidthToolStripMenuItem});
            this.widthDropDownButton.Image = ((System.Drawing.Image)(resources.GetObject("widthDropDownButton.Image")));
            this.widthDropDownButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.widthDropDownButton.Name = "widthDropDownButton";
            this.widthDropDownButton.Size = new System.Drawing.Size(29, 22);
            this.widthDropDownButton.Text = "Line width";
            // 
            // oneWidthToolStripMenuItem
            // 
            this.oneWidthToolStripMenuItem.Name = "oneWidthToolStripMenuItem";
            this.oneWidthToolStripMenuItem.Size = new System.Drawing.Size(86, 22);
            this.oneWidthToolStripMenuItem.Text = "&1";
            this.oneWidthToolStripMenuItem.Click += new System.EventHandler(this.OneWidthToolStripMenuItemClick);
            // 
            // twoWidthToolStripMenuItem
            // 
            this.twoWidthToolStripMenuItem.Name = "twoWidthToolStripMenuItem";
            this.twoWidthToolStripMenuItem.Size = new System.Drawing.Size(86, 22);
            this.twoWidthToolStripMenuItem.Text = "&2";
            this.twoWidthToolStripMenuItem.Click += new System.EventHandler(this.TwoWidthToolStripMenuItemClick);
            // 
            // threeWidthToolStripMenuItem
            // 
            this.threeWidthToolStripMenuItem.Name = "threeWidthToolStripMenuItem";
            this.threeWidthToolStripMenuItem.Size = new System.Drawing.Size(86, 22);
            this.threeWidthToolStripMenuItem.Text = "&3";
            this.threeWidthToolStripMenuItem.Click += new System.EventHandler(this.ThreeWidthToolStripMenuItemClick);
            // 
            // fourWidthToolStripMenuItem
            // 
            this.fourWidthToolStripMenuItem.Name = "fourWidthToolStripMenuItem";
            this.fourWidthToolStripMenuItem.Size = new System.Drawing.Size(86, 22);
            this.fourWidthToolStripMenuItem.Text = "&4";
            this.fourWidthToolStripMenuItem.Click += new System.EventHandler(this.FourWidthToolStripMenuItemClick);
            // 
            // fiveWidthToolStripMenuItem
            // 
            this.fiveWidthToolStripMenuItem.Name = "fiveWidthToolStripMenuItem";
            this.fiveWidthToolStripMenuItem.Size = new System.Drawing.Size(86, 22);
            this.fiveWidthToolStripMenuItem.Text = "&5";
            this.fiveWidthToolStripMenuItem.Click += new System.EventHandler(this.FiveWidthToolStripMenuItemClick);
            // 
            // sixWidthToolStripMenuItem
            // 
            this.sixWidthToolStripMenuItem.Name = "sixWidthToolStripMenuItem";
            this.sixWidthToolStripMenuItem.Size = new System.Drawing.Size(86, 22);
            this.sixWidthToolStripMenuItem.Text = "&6";
            this.sixWidthToolStripMenuItem.Click += new System.EventHandler(this.SixWidthToolStripMenuItemClick);
            // 
            // sevenWidthToolStripMenuItem
            // 
            this.sevenWidthToolStripMenuItem.Name = "sevenWidthToolStripMenuItem";
            this.sevenWidthToolStripMenuItem.Size = new System.Drawing.Size(86, 22);
            this.sevenWidthToolStripMenuItem.Text = "&7";
            this.sevenWidthToolStripMenuItem.Click += new System.EventHandler(this.SevenWidthToolStripMenuItemClick);
            // 
            // eightWidthToolStripMenuItem
            // 
            this.eightWidthToolStripMenuItem.Name = "eightWidthToolStripMenuItem";
            this.eightWidthToolStripMenuItem.Size = new System.Drawing.Size(86, 22);
            this.eightWidthToolStripMenuItem.Text = "&8";
            this.eightWidthToolStripMenuItem.Click += new System.EventHandler(this.EightWidthToolStripMenuItemClick);
            // 
            // nineWidthToolStripMenuItem
            // 
            this.nineWidthToolStripMenuItem.Name = "nineWidthToolStripMenuItem";
            this.nineWidthToolStripMenuItem.Size = new System.Drawing.Size(86, 22);
            this.nineWidthToolStripMenuItem.Text = "&9";
            this.nineWidthToolStripMenuItem.Click += new System.EventHandler(this.NineWidthToolStripMenuItemClick);
            // 
            // tenWidthToolStripMenuItem
            // 
            this.tenWidthToolStripMenuItem.Name = "tenWidthToolStripMenuItem";
            this.tenWidthToolStripMenuItem.Size = new System.Drawing.Size(86, 22);
            this.tenWidthToolStripMenuItem.Text = "&10";
            this.tenWidthToolStripMenuItem.Click += new System.EventHandler(this.TenWidthToolStripMenuItemClick);
            // 
            // loadPointsButton
            // 
            this.loadPointsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.loadPointsButton.Image = ((System.Drawing.Image)(resources.GetObject("loadPointsButton.Image")));
            this.loadPointsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.loadPointsButton.Name = "loadPointsButton";
            this.loadPointsButton.Size = new System.Drawing.Size(23, 22);
            this.loadPointsButton.Text = "Overlay points";
            this.loadPointsButton.Click += new System.EventHandler(this.LoadPointsButtonClick);
            // 
            // realtimeButton
            // 
            this.realtimeButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.realtimeButton.Image = ((System.Drawing.Image)(resources.GetObject("realtimeButton.Image")));
            this.realtimeButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.realtimeButton.Name = "realtimeButton";
            this.realtimeButton.Size = new System.Drawing.Size(23, 22);
            this.realtimeButton.Text = "Real time simulation";
            this.realtimeButton.Click += new System.EventHandler(this.RealTimeButtonClick);
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new System.Drawing.Size(91, 22);
            this.toolStripLabel1.Text = "No data loaded.";
            // 
            // specTabControl
            // 
            this.specTabControl.Controls.Add(this.ms1TabPage);
            this.specTabControl.Controls.Add(this.ms2TabPage);
            this.specTabControl.Controls.Add(this.chromatogramTabPage);
            this.specTabControl.Controls.Add(this.threeDTabPage);
            this.specTabControl.Controls.Add(this.multiMapTabPage);
            this.specTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.specTabControl.Location = new System.Drawing.Point(0, 0);
            this.specTabControl.Margin = new System.Windows.Forms.Padding(2);
            this.specTabControl.Multiline = true;
            this.specTabControl.Name = "specTabControl";
            this.specTabControl.Padding = new System.Drawing.Point(0, 0);
            this.specTabControl.SelectedIndex = 0;
            this.specTabControl.Size = new System.Drawing.Size(701, 263);
            this.specTabControl.TabIndex = 0;
            // 
            // ms1TabPage
            // 
            this.ms1TabPage.Controls.Add(this.ms1SpectrumViewer);
            this.ms1TabPage.Location = new System.Drawing.Point(4, 22);
            this.ms1TabPage.Margin = new System.Windows.Forms.Padding(0);
            this.ms1TabPage.Name = "ms1TabPage";
            this.ms1TabPage.Size = new System.Drawing.Size(693, 237);
            this.ms1TabPage.TabIndex = 1;
            this.ms1TabPage.Text = "MS";
            this.ms1TabPage.UseVisualStyleBackColor = true;
            // 
            // ms1SpectrumViewer
            // 
            this.ms1SpectrumViewer.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(236)))), ((int)(((byte)(233)))), ((int)(((byte)(216)))));
            this.ms1SpectrumViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ms1SpectrumViewer.Location = new System.Drawing.Point(0, 0);
            this.ms1SpectrumViewer.Margin = new System.Windows.Forms.Padding(0);
            this.ms1SpectrumViewer.Name = "ms1SpectrumViewer";
            this.ms1SpectrumViewer.Size = new System.Drawing.Size(693, 237);
            this.ms1SpectrumViewer.TabIndex = 1;
            this.ms1SpectrumViewer.ViewerMainPanel = null;
            this.ms1SpectrumViewer.XLabel = "m/z";
            this.ms1SpectrumViewer.YLabel = "Intensity";
            // 
            // ms2TabPage
            // 
            this.ms2TabPage.Location = new System.Drawing.Point(4, 22);
            this.ms2TabPage.Name = "ms2TabPage";
            this.ms2TabPage.Size = new System.Drawing.Size(693, 237);
            this.ms2TabPage.TabIndex = 2;
            this.ms2TabPage.Text = "MS/MS";
            this.ms2TabPage.UseVisualStyleBackColor = true;
            // 
            // chromatogramTabPage
            // 
            this.chromatogramTabPage.Controls.Add(this.chromatogramViewer);
            this.chromatogramTabPage.Location = new System.Drawing.Point(4, 22);
            this.chromatogramTabPage.Margin = new System.Windows.Forms.Padding(0);
            this.chromatogramTabPage.Name = "chromatogramTabPage";
            this.chromatogramTabPage.Size = new System.Drawing.Size(693, 237);
            this.chromatogramTabPage.TabIndex = 3;
            this.chromatogramTabPage.Text = "Chromatogram";
            this.chromatogramTabPage.UseVisualStyleBackColor = true;
            // 
            // chromatogramViewer
            // 
            this.chromatogramViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chromatogramViewer.Location = new System.Drawing.Point(0, 0);
            this.chromatogramViewer.Margin = new System.Windows.Forms.Padding(0);
            this.chromatogramViewer.Name = "chromatogramViewer";
            this.chromatogramViewer.ShowMassTraces = false;
            this.chromatogramViewer.Size = new System.Drawing.Size(693, 237);
            this.chromatogramViewer.TabIndex = 0;
            this.chromatogramViewer.ViewerMainPanel = null;
            this.chromatogramViewer.XLabel = "Time";
            this.chromatogramViewer.YLabel = "Intensity";
            // 
            // threeDTabPage
            // 
            this.threeDTabPage.Controls.Add(this.threeDViewer);
            this.threeDTabPage.Location = new System.Drawing.Point(4, 22);
            this.threeDTabPage.Margin = new System.Windows.Forms.Padding(0);
            this.threeDTabPage.Name = "threeDTabPage";
            this.threeDTabPage.Size = new System.Drawing.Size(693, 237);
            this.threeDTabPage.TabIndex = 4;
            this.threeDTabPage.Text = "3D";
            this.threeDTabPage.UseVisualStyleBackColor = true;
            // 
            // threeDViewer
            // 
            this.threeDViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.threeDViewer.Location = new System.Drawing.Point(0, 0);
            this.threeDViewer.Name = "threeDViewer";
            this.threeDViewer.Size = new System.Drawing.Size(693, 237);
            this.threeDViewer.TabIndex = 0;
            this.threeDViewer.ViewerMainPanel = null;
            // 
            // multiMapTabPage
            // 
            this.multiMapTabPage.Controls.Add(this.multiMapViewer);
            this.multiMapTabPage.Location = new System.Drawing.Point(4, 22);
            this.multiMapTabPage.Margin = new System.Windows.Forms.Padding(0);
            this.multiMapTabPage.Name = "multiMapTabPage";
            this.multiMapTabPage.Size = new System.Drawing.Size(693, 237);
            this.multiMapTabPage.TabIndex = 5;
            this.multiMapTabPage.Text = "Multi map";
            this.multiMapTabPage.UseVisualStyleBackColor = true;
            // 
            // multiMapViewer
            // 
            this.multiMapViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.multiMapViewer.Location = new System.Drawing.Point(0, 0);
            this.multiMapViewer.Name = "multiMapViewer";
            this.multiMapViewer.NRows = 0;
            this.multiMapViewer.Size = new System.Drawing.Size(693, 237);
            this.multiMapViewer.TabIndex = 0;
            this.multiMapViewer.ViewerMainPanel = null;
            // 
            // massInfoButton
            // 
            this.massInfoButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.massInfoButton.Image = ((System.Drawing.Image)(resources.GetObject("massInfoButton.Image")));
            this.massInfoButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.massInfoButton.Name = "massInfoButton";
            this.massInfoButton.Size = new System.Drawing.Size(23, 22);
            this.massInfoButton.Text = "toolStripButton1";
            this.massInfoButton.Click += new System.EventHandler(this.MassInfoButtonClick);
            // 
            // ViewerMainPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.leftSplitContainer);
            this.Name = "ViewerMainPanel";
            this.Size = new System.Drawing.Size(701, 595);
            this.leftSplitContainer.Panel1.ResumeLayout(false);
            this.leftSplitContainer.Panel1.PerformLayout();
            this.leftSplitContainer.Panel2.ResumeLayout(false);
            this.leftSplitContainer.ResumeLayout(false);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.specTabControl.ResumeLayout(false);
            this.ms1TabPage.ResumeLayout(false);
            this.chromatogramTabPage.ResumeLayout(false);
            this.threeDTabPage.ResumeLayout(false);
            this.multiMapTabPage.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.SplitContainer leftSplitContainer;
        private PlaneViewer planeViewer;
        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton filesButton;
        private System.Windows.Forms.ToolStripDropDownButton dataTypeDownButton;
        private System.Windows.Forms.ToolStripMenuItem showMsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showSimToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showMsmsToolStripMenuItem;
        private System.Windows.Forms.ToolStripButton msmsButton;
        private System.Windows.Forms.ToolStripButton colorsButton;
        private System.Windows.Forms.ToolStripButton logButton;
        private System.Windows.Forms.ToolStripDropDownButton blurDropDownButton;
        private System.Windows.Forms.ToolStripMenuItem noBlurToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem oneScanToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem twoScansToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem threeScansToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fourScansToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fiveScansToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem sixScansToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem sevenScansToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem eightScansToolStripMenuItem;
        private System.Windows.Forms.ToolStripDropDownButton showPeaksDropDownButton;
        private System.Windows.Forms.ToolStripMenuItem showNoneToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showSilacToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showIsotopeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showChargePairToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showAllToolStripMenuItem1;
        private System.Windows.Forms.ToolStripDropDownButton coloringDropDownButton;
        private System.Windows.Forms.ToolStripMenuItem silacClusterColorToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem isotopeClusterColorToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem chargeColorToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem chargePairColorToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aifParentColorToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem peakColorToolStripMenuItem;
        private System.Windows.Forms.ToolStripDropDownButton widthDropDownButton;
        private System.Windows.Forms.ToolStripMenuItem oneWidthToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem twoWidthToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem threeWidthToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fourWidthToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fiveWidthToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem sixWidthToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem sevenWidthToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem eightWidthToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem nineWidthToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem tenWidthToolStripMenuItem;
        private System.Windows.Forms.ToolStripButton loadPointsButton;
        private System.Windows.Forms.ToolStripButton realtimeButton;
        private System.Windows.Forms.ToolStripLabel toolStripLabel1;
        private System.Windows.Forms.TabControl specTabControl;
        private System.Windows.Forms.TabPage ms1TabPage;
        private Ms1SpectrumViewer ms1SpectrumViewer;
        private System.Windows.Forms.TabPage ms2TabPage;
        private System.Windows.Forms.ToolStripDropDownButton polarityDropDownButton;
        private System.Windows.Forms.ToolStripMenuItem positiveToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem negativeToolStripMenuItem;
        private System.Windows.Forms.TabPage chromatogramTabPage;
        private System.Windows.Forms.TabPage threeDTabPage;
        private System.Windows.Forms.TabPage multiMapTabPage;
        private ChromatogramViewer chromatogramViewer;
        private ThreeDViewer threeDViewer;
        private MultiMapViewer multiMapViewer;
        private System.Windows.Forms.ToolStripButton showOnlySelectedMs2Button;
        private System.Windows.Forms.ToolStripButton showTracesButton;
        private System.Windows.Forms.ToolStripButton clearTracesButton;
        private System.Windows.Forms.ToolStripButton recalibratedMassesButton;
        private System.Windows.Forms.ToolStripButton recalibratedTimesButton;
        private System.Windows.Forms.ToolStripButton massInfoButton;
    }
}
