/*
 * Shows the quality-control settings of an experiment group as a two-column table of captions and
 * editors. Each enum setting is a drop-down list filled with every value of its enum, and the two
 * sizes are one-decimal up-down boxes. The properties read and write those editors directly,
 * unboxing the selected item or converting between double and decimal, so the panel holds no state
 * of its own.
 */
using System;
using System.Windows.Forms;
using MaxQuant2.QcModel;
using MaxQuant2.QcModel.Chromatography;

namespace MaxQuant2.Forms
{
    /// <summary>
    /// The quality-control settings of one group of experiments: template, labeling, preparation,
    /// how the chromatography starts, bead size (µm) and column length (cm).
    /// </summary>
    public class ExperimentGroupPanel : UserControl
    {
        /// <summary>
        /// With two columns, the label and editor that AddRow adds in turn fill one row, with the
        /// caption on the left.
        /// </summary>
        private readonly TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
        /// <summary>
        /// EnumBox is static, so these boxes can be built in the field initializers, before the
        /// constructor adds them to the table.
        /// </summary>
        private readonly ComboBox qcTemplateBox = EnumBox(typeof(QcTemplate));
        private readonly ComboBox labelingBox = EnumBox(typeof(Labeling));
        private readonly ComboBox preparationBox = EnumBox(typeof(Preparation));
        private readonly ComboBox startWithBox = EnumBox(typeof(StartWith));
        /// <summary>
        /// Minimum stays at its default of zero, and setting BeadSize or ColumnLength outside a
        /// box's range throws, as NumericUpDown does.
        /// </summary>
        private readonly NumericUpDown beadSizeUpDown = new NumericUpDown { DecimalPlaces = 1, Maximum = 1000 };
        private readonly NumericUpDown columnLengthUpDown = new NumericUpDown { DecimalPlaces = 1, Maximum = 10000 };

        public ExperimentGroupPanel()
        {
            AddRow("QC template", qcTemplateBox);
            AddRow("Labeling", labelingBox);
            AddRow("Preparation", preparationBox);
            AddRow("Start with", startWithBox);
            AddRow("Bead size [µm]", beadSizeUpDown);
            AddRow("Column length [cm]", columnLengthUpDown);
            Controls.Add(table);
        }

        public QcTemplate QcTemplate
        {
            // The items are boxed enum values, so the selected item unboxes straight to the enum,
            // and setting finds its item by value equality.
            get { return (QcTemplate) qcTemplateBox.SelectedItem; }
            set { qcTemplateBox.SelectedItem = value; }
        }

        public Labeling Labeling
        {
            get { return (Labeling) labelingBox.SelectedItem; }
            set { labelingBox.SelectedItem = value; }
        }

        public Preparation Preparation
        {
            get { return (Preparation) preparationBox.SelectedItem; }
            set { preparationBox.SelectedItem = value; }
        }

        public StartWith StartWith
        {
            get { return (StartWith) startWithBox.SelectedItem; }
            set { startWithBox.SelectedItem = value; }
        }

        public double BeadSize
        {
            get { return (double) beadSizeUpDown.Value; }
            set { beadSizeUpDown.Value = (decimal) value; }
        }

        public double ColumnLength
        {
            get { return (double) columnLengthUpDown.Value; }
            set { columnLengthUpDown.Value = (decimal) value; }
        }

        public void Enable()
        {
            // Only the table is switched, but it holds every editor, so all of them stop or resume
            // taking input together.
            table.Enabled = true;
        }

        public void Disable()
        {
            table.Enabled = false;
        }

        private void AddRow(string name, Control control)
        {
            table.Controls.Add(new Label { Text = name, AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(control);
        }

        private static ComboBox EnumBox(Type enumType)
        {
            ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
            foreach (object value in Enum.GetValues(enumType))
            {
                box.Items.Add(value);
            }
            // Selecting the first value gives each getter an item to unbox before any setter has
            // run.
            box.SelectedIndex = 0;
            return box;
        }
    }
}
