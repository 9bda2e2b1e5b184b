/*
 * Puts an MS/MS spectrum plot under a toolbar and sends each toolbar click, menu check and key
 * press to one of three places: the plot's bottom axis view (zoom and pan), its spectrum panel
 * (data and annotation styles, grid and zero-line settings), or the ViewerMainPanel (scan
 * navigation and selection). Scan selection runs both ways: UpdateScanNumber writes the selected
 * scan number and precursor into the two text boxes, and GetScanNumberFromControl reads whatever
 * is typed there back out. The filter button, the annotation menu items and the Ctrl+Shift+E
 * shortcut all write the panel's DataStyle and AnnotationStyle. After each change the handlers
 * mark the layout or data as stale and then repaint. The constructor needs InitializeComponent to
 * run first, and navigation needs ViewerMainPanel to have been assigned.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BasicLib.Forms.Axis;
using BasicLib.Forms.Scatter;
using Rawfiles;
using Utils;
using MsLib.Enums;
using ViewerImpl.Forms;
using Control = System.Windows.Forms.Control;

#pragma warning disable 108

namespace ViewerImpl.Msms
{
    /// <summary>
    /// Toolbar-driven viewer for one MS/MS spectrum. Zoom and pan act on the bottom axis, and
    /// navigation is delegated to ViewerMainPanel, which must be set before any button, arrow key
    /// or Return is used.
    /// </summary>
    public class ShotgunMs2SpectrumViewer : UserControl, IMs2SpectrumViewer
    {
        #region Fields

        /// <summary>
        /// Readonly reference used by most handlers. KeyDownImpl goes through the SpectrumPanel
        /// property and PropertiesButtonClick through spectrumPlot.SpectrumPanel, so both act on
        /// whatever panel the plot holds at that moment.
        /// </summary>
        private readonly Ms2SpectrumPanel spectrumPanel;
        /// <summary>
        /// Null until the ViewerMainPanel setter runs. Only InvalidateData and SequenceButtonClick
        /// check it for null; every navigation path dereferences it directly.
        /// </summary>
        private ViewerMainPanel viewerMainPanel;
        private ToolStrip toolStrip;
        private ToolStripButton zoomInButton;
        private ToolStripButton zoomOutButton;
        private ToolStripButton fullRangeButton;
        private ToolStripButton moveLeftButton;
        private ToolStripButton moveRightButton;
        private ToolStripButton filterViewButton;
        private ToolStripDropDownButton annotationsButton;
        private ToolStripMenuItem noAnnotationsToolStripMenuItem;
        private ToolStripMenuItem simpleMenuItem;
        private ToolStripMenuItem expertMenuItem;
        private ToolStripMenuItem higherChargeStateMenuItem;
        private ToolStripMenuItem lossesMenuItem;
        private ToolStripMenuItem immoniumIonsMenuItem;
        private ToolStripSeparator toolStripSeparator5;
        private Ms2SpectrumPlot spectrumPlot;
        private ToolStripButton sequenceButton;
        private ToolStripButton propertiesButton;
        private ToolStripButton exportToolStripButton;
        private ToolStripButton logButton;
        private ToolStripTextBox scanNumberTextBox;
        private ToolStripButton goButton;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton firstButton;
        private ToolStripButton previousButton;
        private ToolStripButton nextButton;
        private ToolStripButton lastButton;
        private ToolStripButton showInMapButton;
        private ToolStripTextBox precursorTextBox;
        private ToolStripDropDownButton linesPointsStyleButton;
        private ToolStripMenuItem linesToolStripMenuItem;
        private ToolStripMenuItem sticksToolStripMenuItem;
        private ToolStripMenuItem linesAndPointsToolStripMenuItem;
        private ToolStripButton fixedScaleButton;
        private System.ComponentModel.IContainer components = null;

        #endregion Fields

        /// <summary>
        /// Builds the child controls, syncs the panel's data style with the filter button and hooks
        /// Return handling on both text boxes.
        /// </summary>
        public ShotgunMs2SpectrumViewer()
        {
            InitializeComponent();
            // Cached once, so this control and the plot must keep sharing the same panel instance;
            // the SpectrumPanel property re-reads it from the plot instead.
            spectrumPanel = spectrumPlot.SpectrumPanel;
            // Must run after InitializeComponent, which checks the filter button, so the panel
            // starts in the Filtered style.
            spectrumPanel.DataStyle = filterViewButton.Checked ? DataStyle.Filtered : DataStyle.All;
            scanNumberTextBox.KeyDown += ScanNumberTextBoxKeyDown;
            // Both text boxes share one handler, so Return in either selects the scan and
            // precursor that are typed.
            precursorTextBox.KeyDown += ScanNumberTextBoxKeyDown;
        }

        /// <summary>
        /// Compares KeyValue with Return, so any other key falls through to normal text editing in
        /// the box. viewerMainPanel must be non-null when Return is pressed.
        /// </summary>
        private void ScanNumberTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyValue == (int)Keys.Return)
            {
                viewerMainPanel.SelectMs2FromInput();
            }
        }

        #region Properties (3)

        /// <summary>
        /// The getter is private, so outside code can only assign the main panel. Inside this class
        /// it is read for the null check in SequenceButtonClick.
        /// </summary>
        public ViewerMainPanel ViewerMainPanel
        {
            private get { return viewerMainPanel; }
            set
            {
                viewerMainPanel = value;
                // Forwarded so the plot resolves the same main panel as this viewer.
                spectrumPlot.ViewerMainPanel = value;
            }
        }

        private Ms2SpectrumPlot SpectrumPlot
        {
            get { return spectrumPlot; }
        }

        /// <summary>
        /// Reads the panel from the plot on every access instead of using the field cached in the
        /// constructor.
        /// </summary>
        private Ms2SpectrumPanel SpectrumPanel
        {
            get { return spectrumPlot.SpectrumPanel; }
        }

        #endregion Properties

        #region Methods
        /// <summary>
        /// Set-only. For example, "m/z" becomes "m/z (full)" on the top axis and "m/z (zoom)" on
        /// the bottom axis.
        /// </summary>
        public string XLabel
        {
            set
            {
                // The top axis shows the full range and the bottom axis the zoomed range; zoom and
                // pan buttons only move the bottom one.
                spectrumPlot.TopAxis.Text = value + " (full)";
                spectrumPlot.BottomAxis.Text = value + " (zoom)";
            }
        }
        /// <summary>
        /// Entries after index 1 are ignored. For example, {"Intensity", "Relative"} puts
        /// "Intensity" on the left axis and "Relative" on the right.
        /// </summary>
        public string[] YLabel
        {
            set
            {
                // Needs an array of at least two entries: index 0 labels the left axis, index 1
                // the right.
                spectrumPlot.LeftAxis.Text = value[0];
                spectrumPlot.RightAxis.Text = value[1];
            }
        }
        private void ProvideMsmsSpectrumPanel(object sender, EventArgs e)
        {
            // Senders other than SequenceModificationForm are ignored; the form gets the plot
            // again after every sequence change.
            if (sender is SequenceModificationForm)
            {
                var form = sender as SequenceModificationForm;
                form.MsmsSpectrumPlot = SpectrumPlot;
            }
        }
        
        /// <summary>
        /// Called when new data arrives. In order, it recomputes and repaints the peptide plot,
        /// marks the panel layout stale and then invalidates the plot's data.
        /// </summary>
        public void InvalidateData()
        {
            // With unprocessed data the view is forced to All and the button is unchecked, so the
            // button matches the style. When no main panel is set, the current style is kept.
            if (viewerMainPanel != null && !viewerMainPanel.IsProcessed)
            {
                filterViewButton.Checked = false;
                spectrumPanel.DataStyle = DataStyle.All;
            }
            spectrumPlot.PeptidePlot.InvalidateData();
            spectrumPlot.PeptidePlot.Invalidate();
            spectrumPanel.InvalidateLayout();
            spectrumPlot.InvalidateData();
        }

        /// <summary>
        /// Provides some special keys for the spectrum
        /// </summary>
        /// <param name="e"></param>
        public void KeyDownImpl(KeyEventArgs e)
        {
            // Exact match: Ctrl+Shift with any other modifier, such as Alt, is ignored. These
            // shortcuts only work in non-release builds.
            if (e.Modifiers == (Keys.Shift | Keys.Control))
            {
                // This local hides the cached field and reads the plot's current panel through the
                // SpectrumPanel property.
                var spectrumPanel = SpectrumPanel;
                if (BuildType.versionType != VersionType.release)
                {
                    switch (e.KeyCode)
                    {
                        case Keys.E:
                            // Either expert style switches back to AllSimple. Any other style,
                            // including AllInvisible, switches to AllExpert.
                            switch (spectrumPanel.AnnotationStyle)
                            {
                                case AnnotationStyle.AllExpert:
                                case AnnotationStyle.OverallExpert:
                                    spectrumPanel.AnnotationStyle = AnnotationStyle.AllSimple;
                                    break;
                                default:
                                    spectrumPanel.AnnotationStyle = AnnotationStyle.AllExpert;
                                    break;
                            }
                            // Relayout comes before repaint, the same pair NoAnnotationsClick and
                            // SimpleAnnotationsClick use. Only the panel style changes here; the
                            // annotation menu items keep their check states.
                            spectrumPanel.InvalidateLayout();
                            spectrumPanel.Invalidate();
                            break;
                        // Toggles the recalibration flag and repaints without a relayout.
                        case Keys.K:
                            spectrumPanel.ShowRecalibrationForm = !spectrumPanel.ShowRecalibrationForm;
                            spectrumPanel.Invalidate();
                            break;
                        // Toggles display of a second peptide and repaints without a relayout.
                        case Keys.S:
                            spectrumPanel.ShowSecondPeptide = !spectrumPanel.ShowSecondPeptide;
                            spectrumPanel.Invalidate();
                            break;
                        case Keys.B:
                            break;
                    }
                }
            }
        }
        private void ZoomInButtonClick(object sender, EventArgs e)
        {
            var axis = spectrumPlot.BottomAxis;
            // Zoom step length comes from the bottom axis view and the axis's current pixel size.
            axis.GetView().ZoomIn(axis.GetView().GetLength(axis.Width, axis.Height));
        }

        /// <summary>
        /// Uses the same step length as ZoomInButtonClick, computed from the bottom axis's current
        /// pixel size.
        /// </summary>
        private void ZoomOutButtonClick(object sender, EventArgs e)
        {
            var axis = spectrumPlot.BottomAxis;
            axis.GetView().ZoomOut(axis.GetView().GetLength(axis.Width, axis.Height));
        }

        private void FullRangeButtonClick(object sender, EventArgs e)
        {
            // The plot flag is set as well as both axis views reset, so top and bottom show the
            // full range.
            spectrumPlot.FullZoom = true;
            // The plot and both axes first take the whole m/z range of the spectrum.
            spectrumPanel.Graph.SetMassRange(double.NaN, double.NaN);
            // XMin and XMax are read after SetMassRange has run, so swapping these two lines would
            // pass the plot the old range.
            spectrumPlot.UpdateRange(spectrumPanel.XMin, spectrumPanel.XMax);
            spectrumPlot.BottomAxis.GetView().FullZoom();
            spectrumPlot.TopAxis.GetView().FullZoom();
            spectrumPanel.Invalidate();
        }

        private void MoveLeftButtonClick(object sender, EventArgs e)
        {
            var axis = spectrumPlot.BottomAxis;
            // MoveDown pans toward lower x (left). MoveUp pans right.
            axis.GetView().MoveDown(axis.GetView().GetLength(axis.Width, axis.Height));
        }

        private void MoveRightButtonClick(object sender, EventArgs e)
        {
            var axis = spectrumPlot.BottomAxis;
            axis.GetView().MoveUp(axis.GetView().GetLength(axis.Width, axis.Height));
        }

        /// <summary>
        /// The button has CheckOnClick set, so WinForms flips Checked before Click fires. Clicking
        /// a checked button therefore leaves it unchecked, and the panel switches to All.
        /// </summary>
        private void FilterViewButtonClick(object sender, EventArgs e)
        {
            spectrumPanel.DataStyle = filterViewButton.Checked ? DataStyle.Filtered : DataStyle.All;
            spectrumPlot.PeptidePlot.InvalidateData();
            spectrumPlot.PeptidePlot.Invalidate();
            spectrumPanel.InvalidateLayout();
            spectrumPanel.Invalidate();
        }

        /// <summary>
        /// Clears the Simple and Expert checks. The None item toggles its own check on click, so
        /// clicking it while it is checked removes the check but still sets AllInvisible.
        /// </summary>
        private void NoAnnotationsClick(object sender, EventArgs e)
        {
            simpleMenuItem.Checked = false;
            expertMenuItem.Checked = false;
            spectrumPanel.AnnotationStyle = AnnotationStyle.AllInvisible;
            spectrumPanel.InvalidateLayout();
            spectrumPlot.PeptidePlot.Invalidate();
            spectrumPanel.Invalidate();
        }

        private void SimpleAnnotationsClick(object sender, EventArgs e)
        {
            noAnnotationsToolStripMenuItem.Checked = false;
            // The style comes from both checks. Simple and Expert give AllExpert, Simple alone
            // gives AllSimple, Expert alone gives OverallExpert, and neither gives AllInvisible.
            // The None check is cleared in every case.
            if (simpleMenuItem.Checked)
                spectrumPanel.AnnotationStyle = expertMenuItem.Checked ? AnnotationStyle.AllExpert : AnnotationStyle.AllSimple;
            else
                spectrumPanel.AnnotationStyle = expertMenuItem.Checked ? AnnotationStyle.OverallExpert : AnnotationStyle.AllInvisible;
            spectrumPanel.InvalidateLayout();
            spectrumPlot.PeptidePlot.Invalidate();
            spectrumPanel.Invalidate();
        }

        /// <summary>
        /// Second level of annotations. It can also be toggled with ctrl+shift+E.
        /// </summary>
        private void AdditionalAnnotationsClick(object sender, EventArgs e)
        {
            // Gives the same style as SimpleAnnotationsClick for each pair of checks, but leaves
            // the None item's check as it is. Repainting goes through the plot, and
            // Invalidate(true) includes its child controls.
            if (expertMenuItem.Checked)
                spectrumPanel.AnnotationStyle = simpleMenuItem.Checked ? AnnotationStyle.AllExpert : AnnotationStyle.OverallExpert;
            else
                spectrumPanel.AnnotationStyle = simpleMenuItem.Checked ? AnnotationStyle.AllSimple : AnnotationStyle.AllInvisible;
            spectrumPlot.InvalidateData();
            spectrumPlot.Invalidate(true);
        }

        /// <summary>
        /// Each click opens a new form, so several sequence forms can be open at once, each holding
        /// this viewer's plot.
        /// </summary>
        private void SequenceButtonClick(object sender, EventArgs e)
        {
            var sequenceForm = new SequenceModificationForm {MsmsSpectrumPlot = SpectrumPlot, };
            if (ViewerMainPanel != null)
            {
                sequenceForm.RunLayer = ViewerMainPanel.RunLayer;
                sequenceForm.Mqpar = ViewerMainPanel.MaxQuantParams;
            }
            int scan;
            byte precursor;
            // An identifier is only passed when both boxes parse. The precursor must fit a byte,
            // so "300" leaves no identifier.
            if (int.TryParse(scanNumberTextBox.Text, out scan) && byte.TryParse(precursorTextBox.Text, out precursor))
            {
                sequenceForm.Identifier = Tuple.Create(scan, precursor);
            }
            // The form keeps this viewer's handler for as long as it lives, so it gets the plot
            // back after each sequence change.
            sequenceForm.OnSequenceChanged += ProvideMsmsSpectrumPanel;
            // The form is modeless and stays on top, so the viewer remains usable while it is
            // open.
            sequenceForm.TopMost = true;
            sequenceForm.Show();
        }

        /// <summary>
        /// Returns without showing anything when the plot or its panel is null.
        /// </summary>
        private void PropertiesButtonClick(object sender, EventArgs e)
        {
            if (spectrumPlot == null)
                return;
            if (spectrumPlot.SpectrumPanel == null)
                return;
            // The dialog receives copies of the current settings. Font sizes are truncated to int,
            // so 8.5 comes back as 8 after OK.
            var properties = new PlanePropertiesForm(
                spectrumPlot.SpectrumPanel.HorizontalGridColor, spectrumPlot.SpectrumPanel.VerticalGridColor,
                spectrumPlot.SpectrumPanel.HorizontalGrid, spectrumPlot.SpectrumPanel.VerticalGrid,
                spectrumPlot.SpectrumPanel.HorizontalGridWidth, spectrumPlot.SpectrumPanel.VerticalGridWidth,
                spectrumPlot.FillColor, spectrumPlot.BackColor, spectrumPlot.LineColor,
                spectrumPlot.MajorTickLength, spectrumPlot.MajorTickLineWidth,
                spectrumPlot.MinorTickLength, spectrumPlot.MinorTickLineWidth,
                spectrumPlot.TopAxis.Visible, spectrumPlot.RightAxis.Visible,
                spectrumPlot.LineWidth, (int)spectrumPlot.NumbersFontSize, spectrumPlot.NumbersFontBold, (int)spectrumPlot.LabelFontSize,
                spectrumPlot.LabelFontBold,
                spectrumPlot.SpectrumPanel.HorizontalZeroColor,
                spectrumPlot.SpectrumPanel.VerticalZeroColor,
                spectrumPlot.SpectrumPanel.HorizontalZeroWidth,
                spectrumPlot.SpectrumPanel.VerticalZeroWidth,
                spectrumPlot.SpectrumPanel.HorizontalZeroVisible,
                spectrumPlot.SpectrumPanel.VerticalZeroVisible);
            // Modal: the code below runs only after the dialog has closed.
            properties.ShowDialog();
            // Settings are written back only on OK. On cancel the plot is unchanged, and the
            // dialog is disposed on both paths.
            if (properties.Ok)
            {
                // The panel's grid and zero-line settings are written back first, then the plot's
                // colors, axes, ticks and fonts. Both this control and its children are repainted
                // at the end.
                spectrumPlot.SpectrumPanel.HorizontalGrid = properties.HorizontalGrid;
                spectrumPlot.SpectrumPanel.VerticalGrid = properties.VerticalGrid;
                spectrumPlot.SpectrumPanel.HorizontalGridColor = properties.HorizontalGridColor;
                spectrumPlot.SpectrumPanel.VerticalGridColor = properties.VerticalGridColor;
                spectrumPlot.SpectrumPanel.HorizontalGridWidth = properties.HorizontalGridWidth;
                spectrumPlot.SpectrumPanel.VerticalGridWidth = properties.VerticalGridWidth;
                spectrumPlot.SpectrumPanel.HorizontalZeroColor = properties.HorizontalZeroColor;
                spectrumPlot.SpectrumPanel.VerticalZeroColor = properties.VerticalZeroColor;
                spectrumPlot.SpectrumPanel.HorizontalZeroWidth = properties.HorizontalZeroWidth;
                spectrumPlot.SpectrumPanel.VerticalZeroWidth = properties.VerticalZeroWidth;
                spectrumPlot.SpectrumPanel.HorizontalZeroVisible = properties.HorizontalZeroVisible;
                spectrumPlot.SpectrumPanel.VerticalZeroVisible = properties.VerticalZeroVisible;

                spectrumPlot.FillColor = properties.FillColor;
                spectrumPlot.LineColor = properties.LineColor;
                spectrumPlot.BackColor = properties.BackgroundColor;
                spectrumPlot.TopAxis.Visible = properties.TopAxesVisible;
                spectrumPlot.RightAxis.Visible = properties.RightAxesVisible;

                spectrumPlot.MajorTickLength = properties.MajorTickLength;
                spectrumPlot.MajorTickLineWidth = properties.MajorTickLineWidth;
                spectrumPlot.MinorTickLength = properties.MinorTickLength;
                spectrumPlot.MinorTickLineWidth = properties.MinorTickLineWidth;

                spectrumPlot.LineWidth = properties.LineWidth;
                spectrumPlot.NumbersFontSize = properties.NumbersFontSize;
                spectrumPlot.NumbersFontBold = properties.NumbersFontBold;
                // The dialog's title font settings map to the plot's axis label font.
                spectrumPlot.LabelFontSize = properties.TitleFontSize;
                spectrumPlot.LabelFontBold = properties.TitleFontBold;
                spectrumPlot.Invalidate();
                Invalidate(true);
            }
            properties.Dispose();
        }

        private void ExportToolStripButtonClick(object sender, EventArgs e)
        {
            // Borders are set to white before export and stay white afterwards.
            spectrumPlot.PeptidePlot.BorderColor = Color.White;
            spectrumPlot.SpectrumHeader.BorderColor = Color.White;
            ExportGraphics.ExportGraphic(spectrumPlot);
        }

        /// <summary>
        /// Does the same as pressing Return in either text box.
        /// </summary>
        private void GoButtonClick(object sender, EventArgs e)
        {
            viewerMainPanel.SelectMs2FromInput();
        }

        /// <summary>
        /// Each navigation button calls a private GoTo helper, and ProcessCmdKey uses the same
        /// helpers for the Down and Up keys.
        /// </summary>
        private void FirstButtonClick(object sender, EventArgs e)
        {
            GoToFirstScan();
        }

        private void PreviousButtonClick(object sender, EventArgs e)
        {
            GoToPreviousScan();
        }

        private void NextButtonClick(object sender, EventArgs e)
        {
            GoToNextScan();
        }

        private void LastButtonClick(object sender, EventArgs e)
        {
            GoToLastScan();
        }

        /// <summary>
        /// Passes the current MS/MS selection to the main panel to show in the map view; the viewer
        /// itself does not change.
        /// </summary>
        private void ShowInMapButtonClick(object sender, EventArgs e)
        {
            viewerMainPanel.ShowMs2RegionInMap();
        }

        /// <summary>
        /// keyData includes the modifier bits, so Shift+Left or Ctrl+Up does not match any case
        /// here and only reaches the base handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // The axis is fetched before the switch, even for keys that do not use it.
            var axis = spectrumPlot.BottomAxis;
            // Down/Up step to the previous/next MS/MS scan. Left/Right pan the bottom axis like
            // the move buttons.
            switch (keyData)
            {
                case Keys.Down:
                    GoToPreviousScan();
                    break;
                case Keys.Up:
                    GoToNextScan();
                    break;
                case Keys.Left:
                    axis.GetView().MoveDown(axis.GetView().GetLength(axis.Width, axis.Height));
                    break;
                case Keys.Right:
                    axis.GetView().MoveUp(axis.GetView().GetLength(axis.Width, axis.Height));
                    break;
            }
            // The base result is returned, so the key is not marked handled here and child
            // controls still receive it.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// These helpers dereference viewerMainPanel without a null check, so they require
        /// ViewerMainPanel to have been set.
        /// </summary>
        private void GoToFirstScan()
        {
            viewerMainPanel.GoToFirstMs2Scan();
        }

        private void GoToLastScan()
        {
            viewerMainPanel.GoToLastMs2Scan();
        }

        private void GoToNextScan()
        {
            viewerMainPanel.GoToNextMs2Scan();
        }

        private void GoToPreviousScan()
        {
            viewerMainPanel.GoToPreviousMs2Scan();
        }

        public void UpdateScanNumber()
        {
            byte precursor;
            // The main panel returns the selected index and fills precursor through the out
            // parameter.
            var scanIndex = viewerMainPanel.GetSelectedMs2Index(out precursor);
            // A negative index means no selection, and both boxes are cleared.
            if (scanIndex < 0)
            {
                scanNumberTextBox.Text = "";
                precursorTextBox.Text = "";
                return;
            }

            var rawFileLayer = viewerMainPanel.RawFileLayer;
            // The box shows the scan number looked up from the index, not the index itself.
            var number = rawFileLayer.Ms2ScanNumbers[scanIndex];
            // Concatenating with "" turns the number into its decimal text.
            scanNumberTextBox.Text = "" + number;
            precursorTextBox.Text = "" + precursor;
        }

        /// <summary>
        /// Reads the boxes back as a scan number, not an index. It returns -1 when the scan box is
        /// empty or unparsable. An empty or unparsable precursor becomes 0.
        /// </summary>
        public int GetScanNumberFromControl(out byte precursor)
        {
            if (string.IsNullOrEmpty(precursorTextBox.Text))
                precursor = 0;
            else
            {
                // TryParse already sets the out value to 0 on failure; the explicit reset makes
                // the result plain. For example, "256" or "-1" gives 0.
                var success = byte.TryParse(precursorTextBox.Text, out precursor);
                if (!success)
                    precursor = 0;
            }

            if (string.IsNullOrEmpty(scanNumberTextBox.Text))
            {
                // An empty scan box also resets the precursor. With scan "" and precursor "2", the
                // result is -1 and 0. With scan "abc" and precursor "2", the result is -1 and 2.
                precursor = 0;
                return -1;
            }
            int scanNumber;
            // A typed negative number such as "-5" parses and is returned unchanged, so callers
            // see -5 rather than -1.
            var success2 = int.TryParse(scanNumberTextBox.Text, out scanNumber);
            if (!success2)
                scanNumber = -1;
            return scanNumber;
        }

        /// <summary>
        /// Standard designer dispose: the components container is released only on an explicit
        /// Dispose, then the base control cleans up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-built layout. The filter button and the Simple menu item start checked, which
        /// the constructor and the annotation handlers read as their starting state. The tool strip
        /// is added after the fill-docked plot, so it takes the top band first and the plot fills
        /// the rest.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(ShotgunMs2SpectrumViewer));
            toolStrip = new ToolStrip();
            propertiesButton = new ToolStripButton();
            zoomInButton = new ToolStripButton();
            zoomOutButton = new ToolStripButton();
            moveLeftButton = new ToolStripButton();
            moveRightButton = new ToolStripButton();
            fullRangeButton = new ToolStripButton();
            logButton = new ToolStripButton();
            linesPointsStyleButton = new ToolStripDropDownButton();
            linesToolStripMenuItem = new ToolStripMenuItem();
            sticksToolStripMenuItem = new ToolStripMenuItem();
            linesAndPointsToolStripMenuItem = new ToolStripMenuItem();
            fixedScaleButton = new ToolStripButton();
            exportToolStripButton = new ToolStripButton();
            toolStripSeparator1 = new ToolStripSeparator();
            scanNumberTextBox = new ToolStripTextBox();
            precursorTextBox = new ToolStripTextBox();
            goButton = new ToolStripButton();
            toolStripSeparator2 = new ToolStripSeparator();
            firstButton = new ToolStripButton();
            previousButton = new ToolStripButton();
            nextButton = new ToolStripButton();
            lastButton = new ToolStripButton();
            showInMapButton = new ToolStripButton();
            filterViewButton = new ToolStripButton();
            annotationsButton = new ToolStripDropDownButton();
            noAnnotationsToolStripMenuItem = new ToolStripMenuItem();
            simpleMenuItem = new ToolStripMenuItem();
            expertMenuItem = new ToolStripMenuItem();
            sequenceButton = new ToolStripButton();
            higherChargeStateMenuItem = new ToolStripMenuItem();
            lossesMenuItem = new ToolStripMenuItem();
            immoniumIonsMenuItem = new ToolStripMenuItem();
            toolStripSeparator5 = new ToolStripSeparator();
            spectrumPlot = new Ms2SpectrumPlot();
            toolStrip.SuspendLayout();
            SuspendLayout();
            // 
            // toolStrip
            // 
            toolStrip.BackColor = Color.White;
            toolStrip.Items.AddRange(new ToolStripItem[] {
            propertiesButton,
            zoomInButton,
            zoomOutButton,
            moveLeftButton,
            moveRightButton,
            fullRangeButton,
            logButton,
            linesPointsStyleButton,
            fixedScaleButton,
            exportToolStripButton,
            toolStripSeparator1,
            scanNumberTextBox,
            precursorTextBox,
            goButton,
            toolStripSeparator2,
            firstButton,
            previousButton,
            nextButton,
            lastButton,
            showInMapButton,
            filterViewButton,
            annotationsButton,
            sequenceButton});
            toolStrip.Location = new Point(0, 0);
            toolStrip.Name = "toolStrip";
            toolStrip.Padding = new Padding(0);
            toolStrip.Size = new Size(600, 25);
            toolStrip.TabIndex = 0;
            toolStrip.Text = "toolStrip";
            // 
            // propertiesButton
            // 
            propertiesButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            propertiesButton.Image = ((Image)(resources.GetObject("propertiesButton.Image")));
            propertiesButton.ImageTransparentColor = Color.Magenta;
            propertiesButton.Name = "propertiesButton";
            propertiesButton.Size = new Size(23, 22);
            propertiesButton.Text = "Configure";
            propertiesButton.Click += PropertiesButtonClick;
            // 
            // zoomInButton
            // 
            zoomInButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            zoomInButton.Image = ((Image)(resources.GetObject("zoomInButton.Image")));
            zoomInButton.ImageTransparentColor = Color.Magenta;
            zoomInButton.Margin = new Padding(0);
            zoomInButton.Name = "zoomInButton";
            zoomInButton.Size = new Size(23, 25);
            zoomInButton.Text = "Zoom in";
            zoomInButton.Click += ZoomInButtonClick;
            // 
            // zoomOutButton
            // 
            zoomOutButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            zoomOutButton.Image = ((Image)(resources.GetObject("zoomOutButton.Image")));
            zoomOutButton.ImageTransparentColor = Color.Magenta;
            zoomOutButton.Margin = new Padding(0);
            zoomOutButton.Name = "zoomOutButton";
            zoomOutButton.Size = new Size(23, 25);
            zoomOutButton.Text = "Zoom out";
            zoomOutButton.Click += ZoomOutButtonClick;
            // 
            // moveLeftButton
            // 
            moveLeftButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            moveLeftButton.Image = ((Image)(resources.GetObject("moveLeftButton.Image")));
            moveLeftButton.ImageTransparentColor = Color.Magenta;
            moveLeftButton.Margin = new Padding(0);
            moveLeftButton.Name = "moveLeftButton";
            moveLeftButton.Size = new Size(23, 25);
            moveLeftButton.Text = "Move left";
            moveLeftButton.Click += MoveLeftButtonClick;
            // 
            // moveRightButton
            // 
            moveRightButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            moveRightButton.Image = ((Image)(resources.GetObject("moveRightButton.Image")));
            moveRightButton.ImageTransparentColor = Color.Magenta;
            moveRightButton.Margin = new Padding(0);
            moveRightButton.Name = "moveRightButton";
            moveRightButton.Size = new Size(23, 25);
            moveRightButton.Text = "Move right";
            moveRightButton.Click += MoveRightButtonClick;
            // 
            // fullRangeButton
            // 
            fullRangeButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            fullRangeButton.Image = ((Image)(resources.GetObject("fullRangeButton.Image")));
            fullRangeButton.ImageTransparentColor = Color.Magenta;
            fullRangeButton.Margin = new Padding(0);
            fullRangeButton.Name = "fullRangeButton";
            fullRangeButton.Size = new Size(23, 25);
            fullRangeButton.Text = "Full range";
            fullRangeButton.Click += FullRangeButtonClick;
            // 
            // logButton
            // 
            logButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            logButton.Image = ((Image)(resources.GetObject("logButton.Image")));
            logButton.ImageTransparentColor = Color.Magenta;
            logButton.Name = "logButton";
            logButton.Size = new Size(23, 22);
            logButton.Text = "toolStripButton1";
            // 
            // linesPointsStyleButton
            // 
            linesPointsStyleButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            linesPointsStyleButton.DropDownItems.AddRange(new ToolStripItem[] {
            linesToolStripMenuItem,
            sticksToolStripMenuItem,
            linesAndPointsToolStripMenuItem});
            linesPointsStyleButton.Image = ((Image)(resources.GetObject("linesPointsStyleButton.Image")));
            linesPointsStyleButton.ImageTransparentColor = Color.Magenta;
            linesPointsStyleButton.Name = "linesPointsStyleButton";
            linesPointsStyleButton.Size = new Size(29, 22);
            linesPointsStyleButton.Text = "Display style";
            // 
            // linesToolStripMenuItem
            // 
            linesToolStripMenuItem.Checked = true;
            linesToolStripMenuItem.CheckState = CheckState.Checked;
            linesToolStripMenuItem.Name = "linesToolStripMenuItem";
            linesToolStripMenuItem.Size = new Size(160, 22);
            linesToolStripMenuItem.Text = "Lines";
            // 
            // sticksToolStripMenuItem
            // 
            sticksToolStripMenuItem.Name = "sticksToolStripMenuItem";
            sticksToolStripMenuItem.Size = new Size(160, 22);
            sticksToolStripMenuItem.Text = "Sticks";
            // 
            // linesAndPointsToolStripMenuItem
            // 
            linesAndPointsToolStripMenuItem.Name = "linesAndPointsToolStripMenuItem";
            linesAndPointsToolStripMenuItem.Size = new Size(160, 22);
            linesAndPointsToolStripMenuItem.Text = "Lines and points";
            // 
            // fixedScaleButton
            // 
            fixedScaleButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            fixedScaleButton.Image = ((Image)(resources.GetObject("fixedScaleButton.Image")));
            fixedScaleButton.ImageTransparentColor = Color.Magenta;
            fixedScaleButton.Name = "fixedScaleButton";
            fixedScaleButton.Size = new Size(23, 22);
            fixedScaleButton.Text = "Fixed y scale";
            // 
            // exportToolStripButton
            // 
            exportToolStripButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            exportToolStripButton.Image = ((Image)(resources.GetObject("exportToolStripButton.Image")));
            exportToolStripButton.ImageTransparentColor = Color.Magenta;
            exportToolStripButton.Name = "exportToolStripButton";
            exportToolStripButton.Size = new Size(23, 22);
            exportToolStripButton.Text = "Save image";
            exportToolStripButton.Click += ExportToolStripButtonClick;
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(6, 25);
            // 
            // scanNumberTextBox
            // 
            scanNumberTextBox.Name = "scanNumberTextBox";
            scanNumberTextBox.Size = new Size(45, 25);
            scanNumberTextBox.ToolTipText = "Scan number";
            // 
            // precursorTextBox
            // 
            precursorTextBox.Name = "precursorTextBox";
            precursorTextBox.Size = new Size(25, 25);
            precursorTextBox.ToolTipText = "Precursor";
            // 
            // goButton
            // 
            goButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            goButton.Image = ((Image)(resources.GetObject("goButton.Image")));
            goButton.ImageTransparentColor = Color.Magenta;
            goButton.Name = "goButton";
            goButton.Size = new Size(23, 22);
            goButton.Text = "Go";
            goButton.Click += GoButtonClick;
            // 
            // toolStripSeparator2
            // 
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new Size(6, 25);
            // 
            // firstButton
            // 
            firstButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            firstButton.Image = ((Image)(resources.GetObject("firstButton.Image")));
            firstButton.ImageTransparentColor = Color.Magenta;
            firstButton.Name = "firstButton";
            firstButton.Size = new Size(23, 22);
            firstButton.Text = "First";
            firstButton.Click += FirstButtonClick;
            // 
            // previousButton
            // 
            previousButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            previousButton.Image = ((Image)(resources.GetObject("previousButton.Image")));
            previousButton.ImageTransparentColor = Color.Magenta;
            previousButton.Name = "previousButton";
            previousButton.Size = new Size(23, 22);
            previousButton.Text = "Previous";
            previousButton.Click += PreviousButtonClick;
            // 
            // nextButton
            // 
            nextButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            nextButton.Image = ((Image)(resources.GetObject("nextButton.Image")));
            nextButton.ImageTransparentColor = Color.Magenta;
            nextButton.Name = "nextButton";
            nextButton.Size = new Size(23, 22);
            nextButton.Text = "Next";
            nextButton.Click += NextButtonClick;
            // 
            // lastButton
            // 
            lastButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            lastButton.Image = ((Image)(resources.GetObject("lastButton.Image")));
            lastButton.ImageTransparentColor = Color.Magenta;
            lastButton.Name = "lastButton";
            lastButton.Size = new Size(23, 22);
            lastButton.Text = "Last";
            lastButton.Click += LastButtonClick;
            // 
            // showInMapButton
            // 
            showInMapButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            showInMapButton.Image = ((Image)(resources.GetObject("showInMapButton.Image")));
            showInMapButton.ImageTransparentColor = Color.Magenta;
            showInMapButton.Name = "showInMapButton";
            showInMapButton.Size = new Size(23, 22);
            showInMapButton.Text = "Show in map";
            showInMapButton.Click += ShowInMapButtonClick;
            // 
            // filterViewButton
            // 
            filterViewButton.Checked = true;
            filterViewButton.CheckState = CheckState.Checked;
            filterViewButton.CheckOnClick = true;
            filterViewButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            filterViewButton.Image = ((Image)(resources.GetObject("filterViewButton.Image")));
            filterViewButton.ImageTransparentColor = Color.Magenta;
            filterViewButton.Margin = new Padding(0);
            filterViewButton.Name = "filterViewButton";
            filterViewButton.Size = new Size(23, 25);
            filterViewButton.Text = "Filtered spectrum";
            filterViewButton.Click += FilterViewButtonClick;
            // 
            // annotationsButton
            // 
            annotationsButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            annotationsButton.DropDownItems.AddRange(new ToolStripItem[] {
            noAnnotationsToolStripMenuItem,
            simpleMenuItem,
            expertMenuItem});
            annotationsButton.Image = ((Image)(resources.GetObject("annotationsButton.Image")));
            annotationsButton.ImageTransparentColor = Color.Magenta;
            annotationsButton.Margin = new Padding(0);
            annotationsButton.Name = "annotationsButton";
            annotationsButton.Size = new Size(29, 25);
            annotationsButton.Text = "Customize annotations";
            // 
            // noAnnotationsToolStripMenuItem
            // 
            noAnnotationsToolStripMenuItem.CheckOnClick = true;
            noAnnotationsToolStripMenuItem.Name = "noAnnotationsToolStripMenuItem";
            noAnnotationsToolStripMenuItem.Size = new Size(172, 22);
            noAnnotationsToolStripMenuItem.Text = "None";
            noAnnotationsToolStripMenuItem.Click += NoAnnotationsClick;
            // 
            // simpleMenuItem
            // 
            simpleMenuItem.Checked = true;
            simpleMenuItem.CheckState = CheckState.Checked;
            simpleMenuItem.CheckOnClick = true;
            simpleMenuItem.Name = "simpleMenuItem";
            simpleMenuItem.Size = new Size(172, 22);
            simpleMenuItem.Text = "Simple fragments ";
            simpleMenuItem.Click += SimpleAnnotationsClick;
            // 
            // expertMenuItem
            // 
            expertMenuItem.CheckOnClick = true;
            expertMenuItem.Name = "expertMenuItem";
            expertMenuItem.Size = new Size(172, 22);
            expertMenuItem.Text = "Expert annotations";
            expertMenuItem.Visible = true;
            expertMenuItem.Click += AdditionalAnnotationsClick;
            // 
            // sequenceButton
            // 
            sequenceButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            sequenceButton.Image = ((Image)(resources.GetObject("sequenceButton.Image")));
            sequenceButton.ImageTransparentColor = Color.Magenta;
            sequenceButton.Name = "sequenceButton";
            sequenceButton.Size = new Size(23, 22);
            sequenceButton.Text = "Change sequence";
            sequenceButton.Click += SequenceButtonClick;
            // 
            // higherChargeStateMenuItem
            // 
            higherChargeStateMenuItem.Checked = true;
            higherChargeStateMenuItem.CheckState = CheckState.Checked;
            higherChargeStateMenuItem.CheckOnClick = true;
            higherChargeStateMenuItem.Name = "higherChargeStateMenuItem";
            higherChargeStateMenuItem.Size = new Size(187, 22);
            higherChargeStateMenuItem.Text = "higher chargestate";
            higherChargeStateMenuItem.Click += AdditionalAnnotationsClick;
            // 
            // lossesMenuItem
            // 
            lossesMenuItem.Checked = true;
            lossesMenuItem.CheckState = CheckState.Checked;
            lossesMenuItem.CheckOnClick = true;
            lossesMenuItem.Name = "lossesMenuItem";
            lossesMenuItem.Size = new Size(187, 22);
            lossesMenuItem.Text = "Losses (water, ammonia, ...)";
            lossesMenuItem.Click += AdditionalAnnotationsClick;
            // 
            // immoniumIonsMenuItem
            // 
            immoniumIonsMenuItem.Checked = true;
            immoniumIonsMenuItem.CheckState = CheckState.Checked;
            immoniumIonsMenuItem.CheckOnClick = true;
            immoniumIonsMenuItem.Name = "immoniumIonsMenuItem";
            immoniumIonsMenuItem.Size = new Size(187, 22);
            immoniumIonsMenuItem.Text = "immonium ions";
            immoniumIonsMenuItem.Click += AdditionalAnnotationsClick;
            // 
            // toolStripSeparator5
            // 
            toolStripSeparator5.Name = "toolStripSeparator5";
            toolStripSeparator5.Size = new Size(6, 25);
            // 
            // spectrumPlot
            // 
            spectrumPlot.BackColor = Color.White;
            spectrumPlot.Dock = DockStyle.Fill;
            spectrumPlot.FillColor = Color.White;
            spectrumPlot.FullZoom = false;
            spectrumPlot.LabelFontBold = false;
            spectrumPlot.LabelFontSize = 10F;
            spectrumPlot.LineColor = Color.Black;
            spectrumPlot.LineWidth = 0.5F;
            spectrumPlot.Location = new Point(0, 25);
            spectrumPlot.MajorTickLength = 6;
            spectrumPlot.MajorTickLineWidth = 0.5F;
            spectrumPlot.Margin = new Padding(0);
            spectrumPlot.MinorTickLength = 3;
            spectrumPlot.MinorTickLineWidth = 0.5F;
            spectrumPlot.Name = "spectrumPlot";
            spectrumPlot.NumbersFontBold = false;
            spectrumPlot.NumbersFontSize = 8F;
            spectrumPlot.Size = new Size(600, 459);
            spectrumPlot.SurfaceImage = null;
            spectrumPlot.TabIndex = 9;
            spectrumPlot.ViewerMainPanel = null;
            spectrumPlot.XMax = double.NaN;
            spectrumPlot.XMin = double.NaN;
            // 
            // ShotgunMs2SpectrumViewer
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(spectrumPlot);
            Controls.Add(toolStrip);
            Name = "Ms2SpectrumViewer";
            Size = new Size(600, 484);
            toolStrip.ResumeLayout(false);
            toolStrip.PerformLayout();
            ResumeLayout(false);
            PerformLayout();

        }

        #endregion Methods
    }
}
