/*
 * Builds a table with one column per label state, a caption in the top row and a multi-select list
 * box below it, each list holding the same values in the same order. SelectedIndices reads and
 * writes the selection as one array of item positions per state, so a position names the same
 * label in every column.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace MaxQuant2.Basic
{
    /// <summary>
    /// Picks the labels of each of the multiplicity label states: one list of all labels per
    /// state, side by side, in which several labels can be selected.
    /// </summary>
    public class Ms1LabelPanel : UserControl
    {
        private readonly ListBox[] lists;

        public Ms1LabelPanel(int multiplicity, IList<string> values)
        {
            // Each column gets an equal share of the width, e.g. 33.3% each for multiplicity 3.
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = multiplicity, RowCount = 2 };
            lists = new ListBox[multiplicity];
            for (int i = 0; i < multiplicity; i++)
            {
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / multiplicity));
                table.Controls.Add(new Label { Text = multiplicity == 1 ? "Labels" : GetStateName(i, multiplicity), AutoSize = true }, i, 0);
                lists[i] = new ListBox { Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended, IntegralHeight = false };
                // A null value list leaves the list boxes empty instead of throwing.
                foreach (string value in values ?? new string[0])
                {
                    lists[i].Items.Add(value);
                }
                table.Controls.Add(lists[i], i, 1);
            }
            Controls.Add(table);
        }

        /// <summary>
        /// Called only for multiplicity above 1: 2 and 3 get light, medium and heavy names, and any
        /// other count gets numbered names from "Labels 1".
        /// </summary>
        private static string GetStateName(int i, int multiplicity)
        {
            if (multiplicity == 2)
            {
                return i == 0 ? "Light labels" : "Heavy labels";
            }
            if (multiplicity == 3)
            {
                return new[] { "Light labels", "Medium labels", "Heavy labels" }[i];
            }
            return "Labels " + (i + 1);
        }

        /// <summary>For each label state, the indices of the selected labels.</summary>
        public int[][] SelectedIndices
        {
            get { return lists.Select(l => l.SelectedIndices.Cast<int>().ToArray()).ToArray(); }
            set
            {
                for (int i = 0; i < lists.Length; i++)
                {
                    // Clearing first makes the setter replace the selection rather than add to it;
                    // a state with no entry (null value, shorter array or null row) ends with
                    // nothing selected.
                    lists[i].ClearSelected();
                    if (value == null || i >= value.Length || value[i] == null)
                    {
                        continue;
                    }
                    foreach (int j in value[i])
                    {
                        // Positions outside the list are skipped, e.g. index 5 on a list of 4
                        // labels.
                        if (j >= 0 && j < lists[i].Items.Count)
                        {
                            lists[i].SetSelected(j, true);
                        }
                    }
                }
            }
        }
    }
}
