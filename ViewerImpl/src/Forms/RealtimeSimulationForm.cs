/*
 * Replays a raw file's MS1 scans through a real-time analyzer on a background thread and shows the
 * results live in the viewer. Start reads the settings on the UI thread and starts Run. Run turns
 * each spectrum into a two-row array, passes it to the analyzer and marks the first topx
 * candidates as sequenced. It then repaints the viewer through Invoke and pauses before the next
 * scan. The UI thread and the worker share only the volatile stop flag, which the Stop button and
 * form closing set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MaxQuant2.Data;
using MaxQuant2.Realtime;
using Rawfiles;

namespace ViewerImpl.Forms
{
    /// <summary>
    /// Replays the MS1 scans of the run shown in the viewer through the real-time analyzer, as an
    /// instrument would acquire them, and shows after each scan the peaks found so far and the
    /// precursors it would pick for MS/MS.
    /// </summary>
    public class RealtimeSimulationForm : Form
    {
        private readonly ViewerMainPanel viewerMainPanel;
        private readonly NumericUpDown topxUpDown = new NumericUpDown { Minimum = 1, Maximum = 100, Value = 10 };
        private readonly ComboBox coloringBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        private readonly Button startButton = new Button { Text = "Start" };
        private readonly Button stopButton = new Button { Text = "Stop", Enabled = false };
        private readonly Label statusLabel = new Label { AutoSize = true };
        /// <summary>
        /// This is in milliseconds, as Thread.Sleep takes it, so a run of 1000 scans lasts at least
        /// 100 seconds.
        /// </summary>
        private const int ScanPause = 100;
        private Thread thread;
        /// <summary>
        /// This is volatile so that the worker sees writes made on the UI thread. The worker checks
        /// it only at the top of each scan, so a scan already started still finishes and repaints.
        /// </summary>
        private volatile bool stop;

        public RealtimeSimulationForm(ViewerMainPanel viewerMainPanel)
        {
            this.viewerMainPanel = viewerMainPanel;
            Text = "Real-time simulation";
            Width = 300;
            Height = 200;
            // The colourings as HeatMapView.PaintRealTimePeaks numbers them.
            coloringBox.Items.AddRange(new object[]
            {
                "One colour", "By isotope cluster", "Isotope clusters only", "By label", "Labelled peaks only"
            });
            // The selected index itself is the colouring number handed to RealtimeRepaint, so the
            // order of the items matters.
            coloringBox.SelectedIndex = 1;
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            panel.Controls.Add(new Label { Text = "MS/MS per scan (top x)", AutoSize = true });
            panel.Controls.Add(topxUpDown);
            panel.Controls.Add(coloringBox);
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true };
            buttons.Controls.Add(startButton);
            buttons.Controls.Add(stopButton);
            panel.Controls.Add(buttons);
            panel.Controls.Add(statusLabel);
            Controls.Add(panel);
            startButton.Click += (s, e) => Start();
            // Stop only raises the flag; Run sets the buttons back once its loop ends.
            stopButton.Click += (s, e) => stop = true;
        }

        private void Start()
        {
            RunLayer layer = viewerMainPanel.RunLayer;
            if (layer == null || layer.RawFileLayer == null)
            {
                statusLabel.Text = "No raw file is shown.";
                return;
            }
            // The control values are read here on the UI thread, because the worker must not touch
            // the controls.
            int topx = (int)topxUpDown.Value;
            int coloring = coloringBox.SelectedIndex;
            // This clears a stop left over from an earlier run, which would otherwise end the new
            // loop before its first scan.
            stop = false;
            startButton.Enabled = false;
            stopButton.Enabled = true;
            // A background thread does not keep the process alive if the window closes while it
            // runs.
            thread = new Thread(() => Run(layer.RawFileLayer, topx, coloring)) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Each scan goes to the analyzer in order of time; the best topx candidates it returns are
        /// taken as sequenced, so that they are not picked again.
        /// </summary>
        private void Run(RawFileLayer rawFile, int topx, int coloring)
        {
            // Run builds a new analyzer each time, so every run starts with no peaks and nothing
            // sequenced.
            RealTimeAnalyzer analyzer = new IntensitySortedAnalyzer(1, new string[0], new string[0]);
            for (int i = 0; i < rawFile.Ms1Count && !stop && !IsDisposed; i++)
            {
                double[] masses;
                float[] intensities;
                rawFile.GetMs1SpectrumArray(i, out masses, out intensities);
                // Row 0 holds the masses and row 1 the intensities; a spectrum of 3 peaks gives a
                // 2×3 array.
                double[,] spec = new double[2, masses.Length];
                for (int j = 0; j < masses.Length; j++)
                {
                    spec[0, j] = masses[j];
                    spec[1, j] = intensities[j];
                }
                float time = rawFile.GetMs1Time(i);
                // A null result from Next counts as no candidates.
                List<Candidate> candidates = (analyzer.Next(spec, time) ?? new Candidate[0]).ToList();
                // The candidates are taken in the order the analyzer returns them. If there are
                // fewer than topx, all of them are taken; for example, 4 candidates with topx 10
                // gives 4.
                List<Candidate> sequenced = candidates.Take(topx).ToList();
                analyzer.SetSequencedCandidates(sequenced);
                RealTimePeak[] peaks = analyzer.Peaks;
                string status = "Scan " + (i + 1) + " of " + rawFile.Ms1Count + ", " + peaks.Length + " peaks";
                // Invoke waits until the UI thread has repainted, so scans never pile up ahead of
                // the display.
                Invoke(new Action(() =>
                {
                    viewerMainPanel.RealtimeRepaint(time, peaks, coloring, candidates, sequenced);
                    statusLabel.Text = status;
                }));
                // A pause after each scan lets the replay be followed on the map.
                Thread.Sleep(ScanPause);
            }
            // Invoke cannot run on a disposed form, so the buttons are reset only while the form
            // still exists.
            if (!IsDisposed)
            {
                Invoke(new Action(() =>
                {
                    startButton.Enabled = true;
                    stopButton.Enabled = false;
                }));
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing stops the loop at its next check.
            stop = true;
            base.OnFormClosing(e);
        }
    }
}
