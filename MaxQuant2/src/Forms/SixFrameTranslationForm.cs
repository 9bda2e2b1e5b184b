/*
 * Collects a frame choice, genetic code, minimum length and input and output FASTA paths, and on
 * Start translates DNA into protein stretches. SixFrameTranslator does all its work in its
 * constructor: it opens the output file, has DnaFastaParser call HandleDnaFastaEntry for each
 * entry, then closes the file. For each selected frame on each strand, codons are translated, and
 * every run between stops or unknown codons goes to Process. Process keeps runs of at least the
 * minimum length and writes them under a header built from entry id, strand and position. The form
 * disables its controls while this runs synchronously.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

using BasicLib.Util;

using MsLib.Genome;

namespace MaxQuant2.Forms
{
    /// <summary>
    ///   Window for the six-frame translation of DNA sequences.
    /// </summary>
    public class SixFrameTranslationForm : Form
    {
        /// <summary>
        /// Index positions matter: 0–2 are forward frames 1–3, 3 is all forward, 4–6 are frames -1
        /// to -3, 7 is all reverse and 8 is all six; HandleDnaFastaEntry tests these numbers
        /// directly.
        /// </summary>
        private ComboBox frameComboBox;
        private Label label1;
        private ComboBox geneticCodeComboBox;
        private Label label2;
        private TextBox inputFileTextBox;
        private Button inputFileButton;
        private TextBox outputFileTextBox;
        private Button outputFileButton;
        private Label label3;
        private Label label4;
        private NumericUpDown minLengthNumericUpDown;
        private Label label5;
        private Button startButton;
        private IContainer components = null;

        /// <summary>
        ///   Constructor.
        /// </summary>
        public SixFrameTranslationForm()
        {
            InitializeComponent();
            // Index 8 selects "All", so all six frames are translated by default.
            frameComboBox.SelectedIndex = 8;
            // The selected index is later used to index GeneticCode.Codes, so these names must be
            // in the same order as Codes.
            geneticCodeComboBox.Items.AddRange(GeneticCode.CodeNames);
            geneticCodeComboBox.SelectedIndex = 0;
        }

        /// <summary>
        ///   Called when the window is closed.
        /// </summary>
        /// <param name="e"> Event arguments.</param>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing is cancelled and the window is only hidden, so the same instance and its
            // settings survive to the next showing.
            e.Cancel = true;
            Visible = false;
        }

        /// <summary>
        ///   Called when the start button is clicked.
        /// </summary>
        /// <param name="sender"> Button. </param>
        /// <param name="e"> Event arguments. </param>
        private void StartButtonClick(object sender, EventArgs e)
        {
            Disable();
            GeneticCode code = null;
            int minLen = int.MaxValue;
            string inFile = null;
            string outFile = null;
            int frameIndex = int.MaxValue;
            // Called on the UI thread, Control.Invoke runs the delegate immediately, so every
            // value is read before translation starts and the placeholder initial values are
            // always overwritten.
            Invoke(new Action(
                () =>
                {
                    code = GeneticCode.Codes[geneticCodeComboBox.SelectedIndex];
                    minLen = (int)minLengthNumericUpDown.Value;
                    inFile = inputFileTextBox.Text;
                    outFile = outputFileTextBox.Text;
                    frameIndex = frameComboBox.SelectedIndex;
                }));

            try
            {
                // The translator does the whole job inside its constructor, so this call blocks
                // until the output file is written.
                new SixFrameTranslator(inFile, outFile, code, minLen, frameIndex);
            }
            finally
            {
                // Controls are re-enabled even if translation throws; the exception still
                // propagates.
                Enable();
            }
        }

        /// <summary>
        ///   Disables all form controls.
        /// </summary>
        private void Disable()
        {
            frameComboBox.Enabled = false;
            geneticCodeComboBox.Enabled = false;
            minLengthNumericUpDown.Enabled = false;
            inputFileTextBox.Enabled = false;
            inputFileButton.Enabled = false;
            outputFileTextBox.Enabled = false;
            outputFileButton.Enabled = false;
            startButton.Enabled = false;
            label1.Enabled = false;
            label2.Enabled = false;
            label3.Enabled = false;
            label4.Enabled = false;
            label5.Enabled = false;
        }

        /// <summary>
        ///   Enables all form controls.
        /// </summary>
        private void Enable()
        {
            frameComboBox.Enabled = true;
            geneticCodeComboBox.Enabled = true;
            minLengthNumericUpDown.Enabled = true;
            inputFileTextBox.Enabled = true;
            inputFileButton.Enabled = true;
            outputFileTextBox.Enabled = true;
            outputFileButton.Enabled = true;
            startButton.Enabled = true;
            label1.Enabled = true;
            label2.Enabled = true;
            label3.Enabled = true;
            label4.Enabled = true;
            label5.Enabled = true;
        }

        /// <summary>
        ///   Called when the input file button is clicked.
        /// </summary>
        /// <param name="sender"> Button. </param>
        /// <param name="e"> Event arguments. </param>
        private void InputFileButtonClick(object sender, EventArgs e)
        {
            var dlg = new OpenFileDialog {Filter = FileUtils.fastaFilter};
            if (dlg.ShowDialog() != DialogResult.OK) return;
            var path = dlg.FileName;
            inputFileTextBox.Text = path;
            // Proposes an output path beside the input by replacing everything from the last dot,
            // so genome.fa becomes genome.out.fasta.
            outputFileTextBox.Text = path.Substring(0, path.LastIndexOf('.')) + ".out.fasta";
        }

        /// <summary>
        ///   Called when the output file button is clicked.
        /// </summary>
        /// <param name="sender"> Button. </param>
        /// <param name="e"> Event arguments. </param>
        private void OutputFileButtonClick(object sender, EventArgs e)
        {
            var dlg = new SaveFileDialog {Filter = FileUtils.fastaFilter};
            if (dlg.ShowDialog() != DialogResult.OK) return;
            outputFileTextBox.Text = dlg.FileName;
        }

        /// <summary>
        ///   Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"> true if managed resources should be disposed; otherwise, false. </param>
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SixFrameTranslationForm));
            this.frameComboBox = new ComboBox();
            this.label1 = new Label();
            this.geneticCodeComboBox = new ComboBox();
            this.label2 = new Label();
            this.inputFileTextBox = new TextBox();
            this.inputFileButton = new Button();
            this.outputFileTextBox = new TextBox();
            this.outputFileButton = new Button();
            this.label3 = new Label();
            this.label4 = new Label();
            this.minLengthNumericUpDown = new NumericUpDown();
            this.label5 = new Label();
            this.startButton = new Button();
            ((ISupportInitialize) (this.minLengthNumericUpDown)).BeginInit();
            this.SuspendLayout();
            // 
            // frameComboBox
            // 
            this.frameComboBox.Anchor = ((AnchorStyles) (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.frameComboBox.FormattingEnabled = true;
            this.frameComboBox.Items.AddRange(new object[] {"1", "2", "3", "Forward", "-1", "-2", "-3", "Reverse", "All"});
            this.frameComboBox.Location = new Point(76, 9);
            this.frameComboBox.Name = "frameComboBox";
            this.frameComboBox.Size = new Size(144, 21);
            this.frameComboBox.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(3, 12);
            this.label1.Name = "label1";
            this.label1.Size = new Size(36, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Frame";
            // 
            // geneticCodeComboBox
            // 
            this.geneticCodeComboBox.Anchor = ((AnchorStyles) (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.geneticCodeComboBox.FormattingEnabled = true;
            this.geneticCodeComboBox.Location = new Point(76, 36);
            this.geneticCodeComboBox.Name = "geneticCodeComboBox";
            this.geneticCodeComboBox.Size = new Size(401, 21);
            this.geneticCodeComboBox.TabIndex = 2;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(3, 39);
            this.label2.Name = "label2";
            this.label2.Size = new Size(71, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Genetic code";
            // 
            // inputFileTextBox
            // 
            this.inputFileTextBox.Anchor = ((AnchorStyles) (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.inputFileTextBox.Location = new Point(76, 64);
            this.inputFileTextBox.Name = "inputFileTextBox";
            this.inputFileTextBox.Size = new Size(320, 20);
            this.inputFileTextBox.TabIndex = 4;
            // 
            // inputFileButton
            // 
            this.inputFileButton.Anchor = ((AnchorStyles) ((AnchorStyles.Top | AnchorStyles.Right)));
            this.inputFileButton.Location = new Point(402, 63);
            this.inputFileButton.Name = "inputFileButton";
            this.inputFileButton.Size = new Size(75, 23);
            this.inputFileButton.TabIndex = 5;
            this.inputFileButton.Text = "Select";
            this.inputFileButton.UseVisualStyleBackColor = true;
            this.inputFileButton.Click += new EventHandler(this.InputFileButtonClick);
            // 
            // outputFileTextBox
            // 
            this.outputFileTextBox.Anchor = ((AnchorStyles) (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.outputFileTextBox.Location = new Point(76, 90);
            this.outputFileTextBox.Name = "outputFileTextBox";
            this.outputFileTextBox.Size = new Size(320, 20);
            this.outputFileTextBox.TabIndex = 6;
            // 
            // outputFileButton
            // 
            this.outputFileButton.Anchor = ((AnchorStyles) ((AnchorStyles.Top | AnchorStyles.Right)));
            this.outputFileButton.Location = new Point(402, 88);
            this.outputFileButton.Name = "outputFileButton";
            this.outputFileButton.Size = new Size(75, 23);
            this.outputFileButton.TabIndex = 7;
            this.outputFileButton.Text = "Select";
            this.outputFileButton.UseVisualStyleBackColor = true;
            this.outputFileButton.Click += new EventHandler(this.OutputFileButtonClick);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(3, 67);
            this.label3.Name = "label3";
            this.label3.Size = new Size(47, 13);
            this.label3.TabIndex = 8;
            this.label3.Text = "Input file";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(3, 93);
            this.label4.Name = "label4";
            this.label4.Size = new Size(55, 13);
            this.label4.TabIndex = 9;
            this.label4.Text = "Output file";
            // 
            // minLengthNumericUpDown
            // 
            this.minLengthNumericUpDown.Anchor = ((AnchorStyles) ((AnchorStyles.Top | AnchorStyles.Right)));
            this.minLengthNumericUpDown.Location = new Point(357, 9);
            this.minLengthNumericUpDown.Maximum = new decimal(new int[] {100000, 0, 0, 0});
            this.minLengthNumericUpDown.Name = "minLengthNumericUpDown";
            this.minLengthNumericUpDown.Size = new Size(120, 20);
            this.minLengthNumericUpDown.TabIndex = 10;
            this.minLengthNumericUpDown.Value = new decimal(new int[] {20, 0, 0, 0});
            // 
            // label5
            // 
            this.label5.Anchor = ((AnchorStyles) ((AnchorStyles.Top | AnchorStyles.Right)));
            this.label5.AutoSize = true;
            this.label5.Location = new Point(265, 12);
            this.label5.Name = "label5";
            this.label5.Size = new Size(87, 13);
            this.label5.TabIndex = 11;
            this.label5.Text = "Min. length [AAs]";
            // 
            // startButton
            // 
            this.startButton.Anchor = ((AnchorStyles) (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.startButton.Location = new Point(6, 116);
            this.startButton.Name = "startButton";
            this.startButton.Size = new Size(471, 23);
            this.startButton.TabIndex = 12;
            this.startButton.Text = "Start";
            this.startButton.UseVisualStyleBackColor = true;
            this.startButton.Click += new EventHandler(this.StartButtonClick);
            // 
            // SixFrameTranslationForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(489, 142);
            this.Controls.Add(this.startButton);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.minLengthNumericUpDown);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.outputFileButton);
            this.Controls.Add(this.outputFileTextBox);
            this.Controls.Add(this.inputFileButton);
            this.Controls.Add(this.inputFileTextBox);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.geneticCodeComboBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.frameComboBox);
            this.Icon = ((Icon) (resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new Size(10000, 180);
            this.MinimizeBox = false;
            this.MinimumSize = new Size(497, 180);
            this.Name = "SixFrameTranslationForm";
            this.Text = "Six-frame translation";
            ((ISupportInitialize) (this.minLengthNumericUpDown)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }

    /// <summary>
    ///   Six-frame translator
    /// </summary>
    public class SixFrameTranslator
    {
        /// <summary>
        /// Open for the duration of the constructor; every accepted protein is written through it.
        /// </summary>
        private readonly StreamWriter writer;
        private readonly GeneticCode code;
        private readonly int minLen;
        /// <summary>
        /// Frame selection index, numbered as in the form's frame combo box.
        /// </summary>
        private readonly int frameIndex;

        /// <summary>
        ///   Constructor
        /// </summary>
        public SixFrameTranslator(string inFilename, string outFilename, GeneticCode code, int minLen,
            int frameIndex)
        {
            writer = new StreamWriter(outFilename);
            this.code = code;
            this.minLen = minLen;
            this.frameIndex = frameIndex;
            // Parse invokes HandleDnaFastaEntry once per entry, so everything is written before
            // the writer is closed on the next line.
            var parser = new DnaFastaParser(inFilename, HandleDnaFastaEntry);
            parser.Parse();
            writer.Close();
        }

        /// <summary>
        ///   Process one entry of a FASTA file.
        /// </summary>
        /// <param name="header"> The header of the FASTA entry. </param>
        /// <param name="sequence"> The sequence of the FASTA entry. </param>
        private void HandleDnaFastaEntry(string header, DnaSequence sequence)
        {
            // Forward strand: frames 0–2 start at offsets 0, 1 and 2.
            for (var frame = 0; frame < 3; frame++)
            {
                // A frame is translated if it is selected alone (0–2), with all forward (3) or
                // with all (8); for example, index 1 translates only offset 1.
                if (frameIndex != frame && frameIndex != 3 && frameIndex != 8) continue;
                var inOrf = false;
                StringBuilder b = null;
                int i;
                // The bound i < Length - 2 keeps i + 2 inside the sequence, so only complete
                // codons are read. With Length 10 and frame 0, codons start at 0, 3 and 6, and the
                // loop exits with i = 9.
                for (i = frame; i < sequence.Length - 2; i += 3)
                {
                    string codon = sequence.GetCodonAt(i);
                    // Any codon containing X becomes X without consulting the genetic code.
                    char aa = codon.Contains("X") ? 'X' : code.GetAa(codon);
                    if (inOrf)
                    {
                        // A stop ends the current run without being appended, while an X is
                        // appended first, so such a run ends in X. The position passed is the
                        // start of the ending codon.
                        if (aa == '*' || aa == 'X')
                        {
                            if (aa == 'X') b.Append("X");
                            Process(b.ToString(), header, true, i);
                            inOrf = false;
                        }
                        else
                        {
                            b.Append(aa);
                        }
                    }
                    else
                    {
                        // Outside a run, stops and X codons are skipped; any other residue opens a
                        // new run, with no start codon required.
                        if ((aa == '*') || (aa == 'X')) continue;
                        b = new StringBuilder(aa.ToString());
                        inOrf = true;
                    }
                }
                // A run still open at the end of the sequence is emitted with the first i past the
                // loop, e.g. 9 in the example above.
                if (inOrf) Process(b.ToString(), header, true, i);
            }
            for (var frame = 0; frame < 3; frame++)
            {
                // The reverse strand uses indices 4–6 for its three frames, 7 for all reverse and
                // 8 for all.
                if (frameIndex != frame + 4 && frameIndex != 7 && frameIndex != 8) continue;
                var inOrf = false;
                StringBuilder b = null;
                int i;
                // Reverse frames start at the last base minus 0, 1 or 2 and step backwards; the
                // bound i > 1 keeps i - 2 at or above zero. With Length 10 and frame 0, i is 9, 6
                // and 3, and the loop exits at 0.
                for (i = sequence.Length - 1 - frame; i > 1; i -= 3)
                {
                    string codon = sequence.GetComplementCodonAt(i);
                    char aa = codon.Contains("X") ? 'X' : code.GetAa(codon);
                    if (inOrf)
                    {
                        if (aa == '*' || aa == 'X')
                        {
                            if (aa == 'X') b.Append("X");
                            Process(b.ToString(), header, false, i);
                            inOrf = false;
                        }
                        else
                        {
                            b.Append(aa);
                        }
                    }
                    else
                    {
                        if ((aa == '*') || (aa == 'X')) continue;
                        b = new StringBuilder(aa.ToString());
                        inOrf = true;
                    }
                }
                if (inOrf) Process(b.ToString(), header, false, i);
            }
        }

        /// <summary>
        ///   Process an entry.
        /// </summary>
        /// <param name="seq"> The protein sequence. </param>
        /// <param name="header"> The header of the FASTA entry </param>
        /// <param name="posStrand"> Indicates whether the positive or negative strand is concerned. </param>
        /// <param name="position"> The position of the protein in the DNA sequence. </param>
        private void Process(string seq, string header, bool posStrand, int position)
        {
            // Runs shorter than minLen are dropped. A trailing X counts toward the length, and a
            // minLen of 0 keeps every run.
            if (seq.Length < minLen) return;
            int spaceIndex = header.IndexOf(' ');
            // Only the part of the header before the first space is kept.
            string subHeader = spaceIndex >= 0 ? header.Substring(0, spaceIndex) : header;
            // A bool formats as True or False, so a header reads e.g. ">chr1:True:300".
            string newHeader = subHeader + ":" + posStrand + ":" + position;
            writer.WriteLine(">" + newHeader);
            // The sequence is passed to StringUtils.Split with 80, and each returned piece is
            // written on its own line.
            string[] lines = StringUtils.Split(seq, 80);
            foreach (string line in lines) writer.WriteLine(line);
        }
    }
}
