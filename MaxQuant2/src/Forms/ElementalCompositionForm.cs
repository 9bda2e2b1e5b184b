using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using MsLib.Mol;

namespace MaxQuant2.Forms
{
    /// <summary>
    /// Lists the elemental compositions (of C, H, N, O and S) of the molecule whose singly
    /// protonated ion has the given m/z, within a tolerance in ppm, closest first, as
    /// ElementalComposition computes them.
    /// </summary>
    public class ElementalCompositionForm : Form
    {
        private readonly NumericUpDown massBox = new NumericUpDown
        {
            DecimalPlaces = 5, Maximum = 100000, Width = 100
        };
        private readonly NumericUpDown toleranceBox = new NumericUpDown
        {
            DecimalPlaces = 1, Minimum = 0.1M, Maximum = 1000, Value = 5, Width = 60
        };
        private readonly ListBox results = new ListBox { Dock = DockStyle.Fill };

        public ElementalCompositionForm()
        {
            Text = "Elemental composition";
            ClientSize = new Size(360, 320);
            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30 };
            top.Controls.Add(new Label { Text = "m/z", AutoSize = true });
            top.Controls.Add(massBox);
            top.Controls.Add(new Label { Text = "ppm", AutoSize = true });
            top.Controls.Add(toleranceBox);
            Button calc = new Button { Text = "Calculate" };
            calc.Click += (s, e) => Calculate();
            top.Controls.Add(calc);
            Controls.Add(results);
            Controls.Add(top);
        }

        /// <summary>
        /// The m/z to explain; setting it shows its compositions.
        /// </summary>
        public double Mass
        {
            get { return (double)massBox.Value; }
            set
            {
                massBox.Value = (decimal)value;
                Calculate();
            }
        }

        private void Calculate()
        {
            results.Items.Clear();
            // An m/z up to the proton's mass leaves no molecule to explain.
            if (Mass <= MolUtil.MassProton)
            {
                return;
            }
            // ElementalComposition lists every combination of counts, so the counts are bounded
            // as for fragment ions of up to about 600 Da.
            int[] max = { 40, 80, 8, 8, 1 };
            string[] symbols = { "C", "H", "N", "O", "S" };
            // The valences give the ring and double bond count of each composition.
            int[] valences = { 4, 1, 3, 2, 2 };
            List<Element> elements = symbols.Select((s, i) => new Element
            {
                Symbol = s, Check = true, Min = 0, Max = max[i], Valence = valences[i]
            }).ToList();
            // The molecule is sought at the neutral mass, so its formula and RDB are those of the
            // molecule and not of the protonated ion.
            ElementalComposition calc = new ElementalComposition(elements, (double)toleranceBox.Value, BoundUnit.ppm,
                NitrogenRule.none, new[] { 0.0, 100.0 }, 0);
            calc.Calc(Mass - MolUtil.MassProton);
            foreach (Composition c in calc.Results.OrderBy(x => System.Math.Abs(x.Diff)))
            {
                results.Items.Add(c.Name + "  " + c.Diff.ToString("G3", CultureInfo.InvariantCulture) + "  RDB " +
                                  c.Unsaturation.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
