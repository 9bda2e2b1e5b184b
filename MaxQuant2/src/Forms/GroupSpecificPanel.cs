using System.Collections.Generic;
using System.Windows.Forms;
using BasicLib.Param;
using BasicLib.Util;

namespace MaxQuant2.Forms
{
    /// <summary>
    /// One tab for each parameter group in use, "Group N", showing that group's parameters. A
    /// group's parameters are made by the model the first time the group is shown and kept while
    /// the panel lives.
    /// </summary>
    public class GroupSpecificPanel : UserControl
    {
        private readonly TabControl tabControl = new TabControl { Dock = DockStyle.Fill };
        private readonly Dictionary<int, Parameters> groupParameters = new Dictionary<int, Parameters>();
        private IWorkflowModel model;

        /// <summary>
        /// Raised by SetGroups with the groups shown, in ascending order.
        /// </summary>
        public event System.Action<int[]> GroupsChanged;

        public GroupSpecificPanel()
        {
            Controls.Add(tabControl);
        }

        public void InitParameters(IWorkflowModel model)
        {
            this.model = model;
            groupParameters.Clear();
            tabControl.TabPages.Clear();
        }

        /// <summary>
        /// Shows a tab for each of the given groups, in ascending order.
        /// </summary>
        public void SetGroups(int[] groups)
        {
            SortedSet<int> sorted = new SortedSet<int>(groups);
            tabControl.TabPages.Clear();
            foreach (int group in sorted)
            {
                ParameterPanel panel = new ParameterPanel { Dock = DockStyle.Fill, AutoScroll = true };
                panel.Init(GetParameters(group));
                TabPage page = new TabPage("Group " + group);
                page.Controls.Add(panel);
                tabControl.TabPages.Add(page);
            }
            GroupsChanged?.Invoke(new List<int>(sorted).ToArray());
        }

        /// <summary>
        /// The parameters of the group, made by the model the first time they are asked for.
        /// </summary>
        public Parameters GetParameters(int group)
        {
            if (!groupParameters.ContainsKey(group))
            {
                groupParameters.Add(group, model.GetGroupParameters());
            }
            return groupParameters[group];
        }

        public void Enable()
        {
            tabControl.Enabled = true;
        }

        public void Disable()
        {
            tabControl.Enabled = false;
        }
    }
}
