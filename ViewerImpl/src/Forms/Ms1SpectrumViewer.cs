/*
 * Shows one MS1 spectrum in an Ms1SpectrumPlot, with a toolbar for zooming, panning, line style,
 * log and fixed y scale, saving an image, and moving between scans. Zoom and pan handlers work on
 * the plot's bottom axis view. Scan navigation goes through the ViewerMainPanel, so that property
 * must be set before any navigation button, key or text-box Enter is used. SetZoom pushes one x
 * range into both axes and the spectrum panel, and FireZoomChanged reports the panel's range to
 * OnZoomChanged subscribers. The scan-number box is written by UpdateMsScanNumber and read by
 * GetScanNumberFromControl.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using MsLib;
using BasicLib;
using BasicLib.Forms;
using BasicLib.Forms.Axis;
using BasicLib.Forms.Scatter;

using Rawfiles;
using Utils;
using MaxQuant2.Data;

namespace ViewerImpl.Forms
{
	public partial class Ms1SpectrumViewer : UserControl
	{
		/// <summary>
		/// Mirrors the Fix y scale toggle. Turning it off triggers a data invalidation and a full
		/// repaint; turning it on only records the state.
		/// </summary>
		internal bool fixedScale;

		/// <summary>
		/// Combined delegate list behind OnZoomChanged; null while nobody is subscribed.
		/// </summary>
		private ZoomChangeHandler fc;

		/// <summary>
		/// Both accessors read fc, build a new combined list, and store it only if fc still holds
		/// the value they read; otherwise they retry, so concurrent add and remove calls do not
		/// overwrite each other.
		/// </summary>
		public event ZoomChangeHandler OnZoomChanged
		{
			add
			{
				ZoomChangeHandler oldPh;
				ZoomChangeHandler newPh;
				do
				{
					oldPh = fc;
					newPh = (ZoomChangeHandler)Delegate.Combine(oldPh, value);
				} while (System.Threading.Interlocked.CompareExchange(ref fc, newPh, oldPh) != oldPh);
			}
			remove
			{
				ZoomChangeHandler oldPh;
				ZoomChangeHandler newPh;
				do
				{
					oldPh = fc;
					newPh = (ZoomChangeHandler)Delegate.Remove(oldPh, value);
				} while (System.Threading.Interlocked.CompareExchange(ref fc, newPh, oldPh) != oldPh);
			}
		}

		/// <summary>
		/// After InitializeComponent, links the plot back to this viewer, drops its right axis, and
		/// invalidates data so the first paint starts from fresh data. PropertiesButtonClick allows
		/// for the missing right axis.
		/// </summary>
		public Ms1SpectrumViewer()
		{
			InitializeComponent();
			spectrumPlot.Ms1SpectrumViewer = this;
			spectrumPlot.RightAxis = null;
			spectrumPlot.InvalidateData();
			scanNumberTextBox.KeyDown += ScanNumberTextBoxKeyDown;
		}

		void ScanNumberTextBoxKeyDown(object sender, KeyEventArgs e)
		{
			// Key code 13 is Enter, so pressing Enter in the scan box does the same as the Go
			// button.
			if (e.KeyValue == 13)
			{
				viewerMainPanel.SelectMs1FromInput();
			}
		}

		public ViewerMainPanel ViewerMainPanel
		{
			get { return viewerMainPanel; }
			// Passes the same panel to the plot so the viewer and the plot share one panel.
			set
			{
				viewerMainPanel = value;
				spectrumPlot.ViewerMainPanel = value;
			}
		}

		public String XLabel
		{
			// Removes the last 7 characters, the length of the " (full)" suffix the setter adds.
			// For example, "m/z (full)" has 10 characters, so 3 are kept and "m/z" is returned.
			// Text shorter than 7 characters gives an empty string.
			get
			{
				var label = spectrumPlot.TopAxis.Text;
				int len = label.Length - 7;
				if (len < 0)
				{
					len = 0;
				}
				return label.Substring(0, len);
			}
			set
			{
				spectrumPlot.TopAxis.Text = value + " (full)";
				spectrumPlot.BottomAxis.Text = value + " (zoom)";
			}
		}

		public String YLabel
		{
			get { return spectrumPlot.LeftAxis.Text; }
			set { spectrumPlot.LeftAxis.Text = value; }
		}

		public Ms1SpectrumPlot SpectrumPlot
		{
			get { return spectrumPlot; }
		}

		public void InvalidateData()
		{
			spectrumPlot.InvalidateData();
		}

		// Methods
		protected void FireZoomChanged()
		{
			// Copies the list to a local first, so a removal between the null check and the call
			// cannot leave a null delegate to invoke.
			var d = fc;
			if (d != null)
			{
				d(this, spectrumPlot.SpectrumPanel.XMin, spectrumPlot.SpectrumPanel.XMax);
			}
		}

		/// <summary>
		/// Unchecks all three style items, so that after each style handler checks its own item
		/// exactly one stays checked.
		/// </summary>
		protected void ClearStyles()
		{
			lineStyleToolStripMenuItem.Checked = false;
			stickStyleToolStripMenuItem.Checked = false;
			linesAndPointsToolStripMenuItem.Checked = false;
		}

		protected void ClearDisplayOptions()
		{
		}

		protected void ZoomInButtonClick(object sender, EventArgs e)
		{
			// The step is a length the axis view derives from the axis control's width and height;
			// zoom out and both pan handlers use the same step.
			var axis = spectrumPlot.BottomAxis;
			axis.GetView().ZoomIn(axis.GetView().GetLength(axis.Width, axis.Height));
		}

		protected void ZoomOutButtonClick(object sender, EventArgs e)
		{
			var axis = spectrumPlot.BottomAxis;
			axis.GetView().ZoomOut(axis.GetView().GetLength(axis.Width, axis.Height));
		}

		protected void FullRangeButtonClick(object sender, EventArgs e)
		{
			spectrumPlot.BottomAxis.GetView().FullZoom();
		}

		protected void DynamicScaleButtonClick(object sender, EventArgs e)
		{
			// CheckOnClick has already flipped Checked before Click fires, so this reads the new
			// state.
			fixedScale = fixedScaleButton.Checked;
			if (!fixedScale)
			{
				InvalidateData();
				this.Invalidate(true);
			}
		}

		protected void LogarithmicButtonClick(object sender, EventArgs e)
		{
			spectrumPlot.Logarithmic = logarithmicButton.Checked;
		}

		/// <summary>
		/// Moving left calls MoveDown on the view, toward lower x values; ProcessCmdKey uses the
		/// same calls for the Left and Right keys.
		/// </summary>
		protected void MoveLeftButtonClick(object sender, EventArgs e)
		{
			var axis = spectrumPlot.BottomAxis;
			axis.GetView().MoveDown(axis.GetView().GetLength(axis.Width, axis.Height));

		}

		protected void MoveRightButtonClick(object sender, EventArgs e)
		{
			var axis = spectrumPlot.BottomAxis;
			axis.GetView().MoveUp(axis.GetView().GetLength(axis.Width, axis.Height));
		}

		public void GetZoom(out double min, out double max)
		{
			// Reads only the bottom axis; SetZoom keeps the top axis and panel in step with it.
			min = spectrumPlot.BottomAxis.GetView().ZoomMin;
			max = spectrumPlot.BottomAxis.GetView().ZoomMax;
		}

		/// <summary>
		/// Writes one range to the bottom axis, top axis and spectrum panel, then invalidates data
		/// and repaints. It does not raise OnZoomChanged.
		/// </summary>
		public void SetZoom(double min, double max)
		{
			spectrumPlot.BottomAxis.GetView().ZoomMin = min;
			spectrumPlot.BottomAxis.GetView().ZoomMax = max;
			spectrumPlot.BottomAxis.Invalidate();
			spectrumPlot.TopAxis.GetView().ZoomMin = min;
			spectrumPlot.TopAxis.GetView().ZoomMax = max;
			spectrumPlot.TopAxis.Invalidate();
			spectrumPlot.SpectrumPanel.XMin = min;
			spectrumPlot.SpectrumPanel.XMax = max;
			InvalidateData();
			spectrumPlot.Invalidate();
			spectrumPlot.SpectrumPanel.Invalidate();
		}

		void LineStyleToolStripMenuItemClick(object sender, EventArgs e)
		{
			ClearStyles();
			lineStyleToolStripMenuItem.Checked = true;
			spectrumPlot.SpectrumPanel.Style = SpectrumPlotStyle.Line;
		}

		void StickStyleToolStripMenuItemClick(object sender, EventArgs e)
		{
			ClearStyles();
			stickStyleToolStripMenuItem.Checked = true;
			spectrumPlot.SpectrumPanel.Style = SpectrumPlotStyle.Sticks;
		}

		void LinesAndPointsToolStripMenuItemClick(object sender, EventArgs e)
		{
			ClearStyles();
			linesAndPointsToolStripMenuItem.Checked = true;
			spectrumPlot.SpectrumPanel.Style = SpectrumPlotStyle.LinesPoints;
		}

		private void PropertiesButtonClick(object sender, EventArgs e)
		{
			// Seeds the dialog with the current settings; top and right axis visibility count as
			// false when that axis is null.
			var form = new PlanePropertiesForm(
	spectrumPlot.SpectrumPanel.HorizontalGridColor,
	spectrumPlot.SpectrumPanel.VerticalGridColor,
	spectrumPlot.SpectrumPanel.HorizontalGrid,
	spectrumPlot.SpectrumPanel.VerticalGrid,
	spectrumPlot.SpectrumPanel.HorizontalGridWidth,
	spectrumPlot.SpectrumPanel.VerticalGridWidth,
	spectrumPlot.FillColor,
	spectrumPlot.BackColor,
	spectrumPlot.LineColor,
	spectrumPlot.MajorTickLength,
	spectrumPlot.MajorTickLineWidth,
	spectrumPlot.MinorTickLength,
	spectrumPlot.MinorTickLineWidth,
	spectrumPlot.TopAxis != null && spectrumPlot.TopAxis.Visible,
	spectrumPlot.RightAxis != null && spectrumPlot.RightAxis.Visible,
	spectrumPlot.LineWidth,
	(int)spectrumPlot.NumbersFontSize,
	spectrumPlot.NumbersFontBold,
	(int)spectrumPlot.LabelFontSize,
	spectrumPlot.LabelFontBold,
	spectrumPlot.SpectrumPanel.HorizontalZeroColor,
	spectrumPlot.SpectrumPanel.VerticalZeroColor,
	spectrumPlot.SpectrumPanel.HorizontalZeroWidth,
	spectrumPlot.SpectrumPanel.VerticalZeroWidth,
	spectrumPlot.SpectrumPanel.HorizontalZeroVisible,
	spectrumPlot.SpectrumPanel.VerticalZeroVisible);

			// Settings are applied only when the dialog reports Ok. Font sizes were passed as
			// truncated ints, so 10.5 comes back as 10.
			form.ShowDialog();

			if (form.Ok)
			{
				spectrumPlot.SpectrumPanel.HorizontalGrid = form.HorizontalGrid;
				spectrumPlot.SpectrumPanel.VerticalGrid = form.VerticalGrid;
				spectrumPlot.SpectrumPanel.HorizontalGridColor = form.HorizontalGridColor;
				spectrumPlot.SpectrumPanel.VerticalGridColor = form.VerticalGridColor;
				spectrumPlot.SpectrumPanel.HorizontalGridWidth = form.HorizontalGridWidth;
				spectrumPlot.SpectrumPanel.VerticalGridWidth = form.VerticalGridWidth;
				spectrumPlot.SpectrumPanel.HorizontalZeroColor = form.HorizontalZeroColor;
				spectrumPlot.SpectrumPanel.VerticalZeroColor = form.VerticalZeroColor;
				spectrumPlot.SpectrumPanel.HorizontalZeroWidth = form.HorizontalZeroWidth;
				spectrumPlot.SpectrumPanel.VerticalZeroWidth = form.VerticalZeroWidth;
				spectrumPlot.SpectrumPanel.HorizontalZeroVisible = form.HorizontalZeroVisible;
				spectrumPlot.SpectrumPanel.VerticalZeroVisible = form.VerticalZeroVisible;
				spectrumPlot.FillColor = form.FillColor;
				spectrumPlot.LineColor = form.LineColor;
				spectrumPlot.BackColor = form.BackgroundColor;
				spectrumPlot.TopAxis.Visible = form.TopAxesVisible;
				if (spectrumPlot.RightAxis != null)
				{
					spectrumPlot.RightAxis.Visible = form.RightAxesVisible;
				}
				spectrumPlot.MajorTickLength = form.MajorTickLength;
				spectrumPlot.MajorTickLineWidth = form.MajorTickLineWidth;
				spectrumPlot.MinorTickLength = form.MinorTickLength;
				spectrumPlot.MinorTickLineWidth = form.MinorTickLineWidth;
				spectrumPlot.LineWidth = form.LineWidth;
				spectrumPlot.NumbersFontSize = form.NumbersFontSize;
				spectrumPlot.NumbersFontBold = form.NumbersFontBold;
				spectrumPlot.LabelFontSize = form.TitleFontSize;
				spectrumPlot.LabelFontBold = form.TitleFontBold;
				// Rebuilds the plot image before repainting the control and its children so the
				// new colours and sizes show.
				spectrumPlot.InvalidateImage();
				this.Invalidate(true);
			}
			// Reached whether or not the dialog was confirmed.
			form.Dispose();
		}

		private void SaveAsToolStripButtonClick(object sender, EventArgs e)
		{
			ExportGraphics.ExportGraphic(spectrumPlot, null);
		}

		private void GoButtonClick(object sender, EventArgs e)
		{
			viewerMainPanel.SelectMs1FromInput();
		}

		private void FirstButtonClick(object sender, EventArgs e)
		{
			GoToFirstScan();
		}

		private void GoToFirstScan()
		{
			viewerMainPanel.SelectMs1(0);
		}

		private void PreviousButtonClick(object sender, EventArgs e)
		{
			GoToPreviousScan();
		}

		private void GoToPreviousScan()
		{
			// Clamps at 0, so Previous on the first scan stays there.
			viewerMainPanel.SelectMs1(Math.Max(0, viewerMainPanel.selectedMs1Index - 1));
		}

		private void NextButtonClick(object sender, EventArgs e)
		{
			GoToNextScan();
		}

		/// <summary>
		/// Returns without action when no raw file layer is loaded. Otherwise it clamps to Ms1Count
		/// - 1; with 50 scans, index 49 stays at 49.
		/// </summary>
		private void GoToNextScan()
		{
			var layer = viewerMainPanel.RawFileLayer;
			if (layer == null) return;

			var max = layer.Ms1Count - 1;
			viewerMainPanel.SelectMs1(Math.Min(max, viewerMainPanel.selectedMs1Index + 1));
		}

		private void LastButtonClick(object sender, EventArgs e)
		{
			GoToLastScan();
		}

		private void GoToLastScan()
		{
			var layer = viewerMainPanel.RawFileLayer;
			if (layer == null) return;

			// With zero MS1 scans this passes -1 to SelectMs1.
			var max = layer.Ms1Count - 1;
			viewerMainPanel.SelectMs1(max);
		}

		/// <summary>
		/// Up and Down step forward and back through scans, and Left and Right pan the view. The
		/// key is then always passed to the base class, whose result is returned.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			var axis = spectrumPlot.BottomAxis;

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

			return base.ProcessCmdKey(ref msg, keyData);
		}

		private void ShowInMapButtonClick(object sender, EventArgs e)
		{
			viewerMainPanel.ShowMs1RegionInMap();
		}

		/// <summary>
		/// Gets the layer for the panel's current polarity, maps the selected MS1 index to its scan
		/// number, and shows that number. The index must be within Ms1ScanNumbers.
		/// </summary>
		public void UpdateMsScanNumber()
		{
			var run = viewerMainPanel.Run;
			var layer = run.GetLayer(viewerMainPanel.Positive);
			var rawLayer = layer.RawFileLayer;
			int scanNumber = rawLayer.Ms1ScanNumbers[viewerMainPanel.selectedMs1Index];
			scanNumberTextBox.Text = "" + scanNumber;
		}

		/// <summary>
		/// Returns -1 for empty or non-numeric text such as "12a", so a typed -1 cannot be told
		/// apart from bad input.
		/// </summary>
		public int GetScanNumberFromControl()
		{
			if (String.IsNullOrEmpty(scanNumberTextBox.Text)) return -1;

			int value;
			return int.TryParse(scanNumberTextBox.Text, out value) ? value : -1;
		}
	}
}
