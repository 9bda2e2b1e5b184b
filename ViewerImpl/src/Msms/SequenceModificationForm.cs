using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MsLib.Data;
using ViewerImpl.SpectrumView;

namespace ViewerImpl.Msms
{
    /// <summary>
    /// Lets the user annotate the shown MS/MS spectrum with a peptide of their own: the spectrum's
    /// hits are replaced by the typed sequence and charge, and the spectrum is annotated again.
    /// </summary>
    public class SequenceModificationForm : Form
    {
        private readonly TextBox sequenceBox = new TextBox { Width = 220, CharacterCasing = CharacterCasing.Upper };
        private readonly NumericUpDown chargeBox = new NumericUpDown { Minimum = 1, Maximum = 10, Value = 2 };

        /// <summary>
        /// Tells that a sequence was applied; the listener hands the form the plot to annotate.
        /// </summary>
        public event EventHandler OnSequenceChanged;

        public SequenceModificationForm()
        {
            Text = "Peptide sequence";
            ClientSize = new Size(260, 110);
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            panel.Controls.Add(new Label { Text = "Sequence and charge", AutoSize = true });
            panel.Controls.Add(sequenceBox);
            panel.Controls.Add(chargeBox);
            Button apply = new Button { Text = "Apply" };
            apply.Click += (s, e) => Apply();
            panel.Controls.Add(apply);
            Controls.Add(panel);
            AcceptButton = apply;
        }

        public Ms2SpectrumPlot MsmsSpectrumPlot { get; set; }
        public RunLayer RunLayer { get; set; }
        public MaxQuantParams Mqpar { get; set; }

        /// <summary>
        /// The scan number and precursor index of the spectrum, read from the raw file when the plot
        /// shows none.
        /// </summary>
        public Tuple<int, byte> Identifier { get; set; }

        private void Apply()
        {
            string sequence = new string(sequenceBox.Text.Where(char.IsLetter).ToArray());
            if (sequence.Length == 0) return;
            OnSequenceChanged?.Invoke(this, EventArgs.Empty);
            if (MsmsSpectrumPlot == null) return;
            IList<Spectra> spectra = MsmsSpectrumPlot.SpectrumPanel.Spectra;
            if ((spectra == null || spectra.Count == 0) && Identifier != null && RunLayer != null)
            {
                spectra = new List<Spectra>
                {
                    MsmsSpectrumPlot.ProvideMs2Data(Identifier.Item1, Identifier.Item2, RunLayer, RunLayer.Run.RawFilePath)
                };
            }
            if (spectra == null || spectra.Count == 0 || spectra[0] == null) return;
            spectra[0].Hits.Clear();
            spectra[0].Hits.Add(new PeptideHit(sequence, (int)chargeBox.Value)
            {
                FixMods = new PeptideModificationState(sequence.Length),
                VarMods = new PeptideModificationState(sequence.Length)
            });
            MsmsSpectrumPlot.SpectrumPanel.Spectra = spectra;
            MsmsSpectrumPlot.Invalidate(true);
        }
    }
}
