/*
 * Shows ten experiment-group panels, one per tab, and lets callers read or write each group's
 * settings by group number. The constructor collects the designer-built panels and tab pages into
 * two parallel arrays, and every other method works through them. SetGroups only adds or removes
 * tab pages, so a panel whose tab is hidden keeps its values, and the getters and SetSettings
 * still reach it. Enable and Disable forward the call to each panel in turn.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace MaxQuant2.Forms {
	public class ExperimentPanel : UserControl {
		/// <summary>
		/// Both arrays are filled once in the constructor and never reassigned, and their order
		/// defines the group numbering used by every method below.
		/// </summary>
		private readonly ExperimentGroupPanel[] experimentGroupPanels;
		private readonly TabPage[] tabPages;
		private TabControl tabControl;
		private TabPage GroupA;
		private TabPage GroupB;
		private TabPage GroupC;
		private TabPage GroupD;
		private TabPage GroupE;
		private TabPage GroupF;
		private TabPage GroupG;
		private TabPage GroupH;
		private TabPage GroupI;
		private TabPage GroupJ;
		private ExperimentGroupPanel experimentGroupPanel1;
		private ExperimentGroupPanel experimentGroupPanel2;
		private ExperimentGroupPanel experimentGroupPanel3;
		private ExperimentGroupPanel experimentGroupPanel4;
		private ExperimentGroupPanel experimentGroupPanel5;
		private ExperimentGroupPanel experimentGroupPanel6;
		private ExperimentGroupPanel experimentGroupPanel7;
		private ExperimentGroupPanel experimentGroupPanel8;
		private ExperimentGroupPanel experimentGroupPanel9;
		private ExperimentGroupPanel experimentGroupPanel10;
		private System.ComponentModel.IContainer components = null;

		public ExperimentPanel() {
			// This must run first because it creates the panels and tab pages that the arrays
			// below collect. Before it runs, those fields are null.
			InitializeComponent();
			// Index i in both arrays is the same group: panel i+1 sits on tab GroupA + i.
			experimentGroupPanels = new[]{
				experimentGroupPanel1,
				experimentGroupPanel2,
				experimentGroupPanel3,
				experimentGroupPanel4,
				experimentGroupPanel5,
				experimentGroupPanel6,
				experimentGroupPanel7,
				experimentGroupPanel8,
				experimentGroupPanel9,
				experimentGroupPanel10
			};
			tabPages = new[]{GroupA, GroupB, GroupC, GroupD, GroupE, GroupF, GroupG, GroupH, GroupI, GroupJ};
		}

		/// <summary>
		/// ginds holds 0-based group indices and must be sorted ascending, because BinarySearch
		/// gives undefined results on unsorted input. Groups not listed lose their tab. Newly shown
		/// tabs are appended at the end, so tab order follows the order of calls, not group order.
		/// </summary>
		public void SetGroups(int[] ginds) {
			// The loop bound comes from the panel array, so all ten groups are checked on every
			// call. For example, ginds = {0, 2} shows Group A and Group C and removes the other
			// eight tabs.
			for (int i = 0; i < experimentGroupPanels.Length; i++) {
				// BinarySearch returns a non-negative index only when i is present in ginds. A
				// null array throws ArgumentNullException.
				bool isActiveGroup = Array.BinarySearch(ginds, i) >= 0;
				if (isActiveGroup) {
					// This check makes a repeated call leave an already shown tab in place rather
					// than adding it again or moving it.
					if (!tabControl.TabPages.Contains(tabPages[i])) {
						tabControl.TabPages.Add(tabPages[i]);
					}
				} else {
					// Removing a tab only takes the page out of the tab control. The panel object
					// and its values stay reachable through experimentGroupPanels.
					if (tabControl.TabPages.Contains(tabPages[i])) {
						tabControl.TabPages.Remove(tabPages[i]);
					}
				}
			}
		}

		/// <summary>
		/// This acts on all ten panels, including those whose tab is currently hidden.
		/// </summary>
		public void Disable() {
			foreach (var experimentGroupPanel in experimentGroupPanels) {
				experimentGroupPanel.Disable();
			}
		}

		public void Enable() {
			foreach (var experimentGroupPanel in experimentGroupPanels) {
				experimentGroupPanel.Enable();
			}
		}

		/// <summary>
		/// gr is 1-based, unlike the 0-based indices passed to SetGroups. gr = 1 reads Group A, and
		/// any value outside 1..10 throws IndexOutOfRangeException.
		/// </summary>
		public QcModel.QcTemplate GetQcTemplate(int gr) {
			return experimentGroupPanels[gr - 1].QcTemplate;
		}

		/// <summary>
		/// Same 1-based indexing as GetQcTemplate. For example, gr = 10 reads index 9, which is the
		/// panel on Group J.
		/// </summary>
		public QcModel.Chromatography.StartWith GetStartWith(int gr) {
			return experimentGroupPanels[gr - 1].StartWith;
		}

		public double GetBeadsize(int gr) {
			return experimentGroupPanels[gr - 1].BeadSize;
		}

		public double GetColumnLength(int gr) {
			return experimentGroupPanels[gr - 1].ColumnLength;
		}

		public QcModel.Labeling GetLabeling(int gr) {
			return experimentGroupPanels[gr - 1].Labeling;
		}

		public QcModel.Preparation GetPreparation(int gr) {
			return experimentGroupPanels[gr - 1].Preparation;
		}

		/// <summary>
		/// Shows the settings in the panel of group gr, 1-based like the getters.
		/// </summary>
		public void SetSettings(int gr, Basic.ExperimentSetting setting) {
			// A null setting throws NullReferenceException on the first property read, before any
			// field of the panel has been changed.
			ExperimentGroupPanel panel = experimentGroupPanels[gr - 1];
			panel.QcTemplate = setting.QcTemplate;
			panel.Preparation = setting.preparation;
			panel.Labeling = setting.labeling;
			panel.ColumnLength = setting.columnlength;
			panel.BeadSize = setting.beadsize;
			panel.StartWith = setting.startWith;
		}

		protected override void Dispose(bool disposing) {
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent() {
			this.tabControl = new System.Windows.Forms.TabControl();
			this.GroupA = new System.Windows.Forms.TabPage();
			this.GroupB = new System.Windows.Forms.TabPage();
			this.GroupC = new System.Windows.Forms.TabPage();
			this.GroupD = new System.Windows.Forms.TabPage();
			this.GroupE = new System.Windows.Forms.TabPage();
			this.GroupF = new System.Windows.Forms.TabPage();
			this.GroupG = new System.Windows.Forms.TabPage();
			this.GroupH = new System.Windows.Forms.TabPage();
			this.GroupI = new System.Windows.Forms.TabPage();
			this.GroupJ = new System.Windows.Forms.TabPage();
			this.experimentGroupPanel1 = new MaxQuant2.Forms.ExperimentGroupPanel();
			this.experimentGroupPanel2 = new MaxQuant2.Forms.ExperimentGroupPanel();
			this.experimentGroupPanel3 = new MaxQuant2.Forms.ExperimentGroupPanel();
			this.experimentGroupPanel4 = new MaxQuant2.Forms.ExperimentGroupPanel();
			this.experimentGroupPanel5 = new MaxQuant2.Forms.ExperimentGroupPanel();
			this.experimentGroupPanel6 = new MaxQuant2.Forms.ExperimentGroupPanel();
			this.experimentGroupPanel7 = new MaxQuant2.Forms.ExperimentGroupPanel();
			this.experimentGroupPanel8 = new MaxQuant2.Forms.ExperimentGroupPanel();
			this.experimentGroupPanel9 = new MaxQuant2.Forms.ExperimentGroupPanel();
			this.experimentGroupPanel10 = new MaxQuant2.Forms.ExperimentGroupPanel();
			this.tabControl.SuspendLayout();
			this.GroupA.SuspendLayout();
			this.GroupB.SuspendLayout();
			this.GroupC.SuspendLayout();
			this.GroupD.SuspendLayout();
			this.GroupE.SuspendLayout();
			this.GroupF.SuspendLayout();
			this.GroupG.SuspendLayout();
			this.GroupH.SuspendLayout();
			this.GroupI.SuspendLayout();
			this.GroupJ.SuspendLayout();
			this.SuspendLayout();
			// 
			// tabControl
			// 
			this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControl.Location = new System.Drawing.Point(0, 0);
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 0;
			this.tabControl.Size = new System.Drawing.Size(576, 537);
			this.tabControl.TabIndex = 0;
			// 
			// GroupA
			// 
			this.GroupA.Controls.Add(this.experimentGroupPanel1);
			this.GroupA.Location = new System.Drawing.Point(4, 22);
			this.GroupA.Name = "GroupA";
			this.GroupA.Padding = new System.Windows.Forms.Padding(3);
			this.GroupA.Size = new System.Drawing.Size(568, 511);
			this.GroupA.TabIndex = 0;
			this.GroupA.Text = "Group A";
			this.GroupA.UseVisualStyleBackColor = true;
			// 
			// GroupB
			// 
			this.GroupB.Controls.Add(this.experimentGroupPanel2);
			this.GroupB.Location = new System.Drawing.Point(4, 22);
			this.GroupB.Name = "GroupB";
			this.GroupB.Padding = new System.Windows.Forms.Padding(3);
			this.GroupB.Size = new System.Drawing.Size(568, 511);
			this.GroupB.TabIndex = 1;
			this.GroupB.Text = "Group B";
			this.GroupB.UseVisualStyleBackColor = true;
			// 
			// GroupC
			// 
			this.GroupC.Controls.Add(this.experimentGroupPanel3);
			this.GroupC.Location = new System.Drawing.Point(4, 22);
			this.GroupC.Name = "GroupC";
			this.GroupC.Padding = new System.Windows.Forms.Padding(3);
			this.GroupC.Size = new System.Drawing.Size(568, 511);
			this.GroupC.TabIndex = 2;
			this.GroupC.Text = "Group C";
			this.GroupC.UseVisualStyleBackColor = true;
			// 
			// GroupD
			// 
			this.GroupD.Controls.Add(this.experimentGroupPanel4);
			this.GroupD.Location = new System.Drawing.Point(4, 22);
			this.GroupD.Name = "GroupD";
			this.GroupD.Padding = new System.Windows.Forms.Padding(3);
			this.GroupD.Size = new System.Drawing.Size(568, 511);
			this.GroupD.TabIndex = 3;
			this.GroupD.Text = "Group D";
			this.GroupD.UseVisualStyleBackColor = true;
			// 
			// GroupE
			// 
			this.GroupE.Controls.Add(this.experimentGroupPanel5);
			this.GroupE.Location = new System.Drawing.Point(4, 22);
			this.GroupE.Name = "GroupE";
			this.GroupE.Padding = new System.Windows.Forms.Padding(3);
			this.GroupE.Size = new System.Drawing.Size(568, 511);
			this.GroupE.TabIndex = 4;
			this.GroupE.Text = "Group E";
			this.GroupE.UseVisualStyleBackColor = true;
			// 
			// GroupF
			// 
			this.GroupF.Controls.Add(this.experimentGroupPanel6);
			this.GroupF.Location = new System.Drawing.Point(4, 22);
			this.GroupF.Name = "GroupF";
			this.GroupF.Padding = new System.Windows.Forms.Padding(3);
			this.GroupF.Size = new System.Drawing.Size(568, 511);
			this.GroupF.TabIndex = 5;
			this.GroupF.Text = "Group F";
			this.GroupF.UseVisualStyleBackColor = true;
			// 
			// GroupG
			// 
			this.GroupG.Controls.Add(this.experimentGroupPanel7);
			this.GroupG.Location = new System.Drawing.Point(4, 22);
			this.GroupG.Name = "GroupG";
			this.GroupG.Padding = new System.Windows.Forms.Padding(3);
			this.GroupG.Size = new System.Drawing.Size(568, 511);
			this.GroupG.TabIndex = 6;
			this.GroupG.Text = "Group G";
			this.GroupG.UseVisualStyleBackColor = true;
			// 
			// GroupH
			// 
			this.GroupH.Controls.Add(this.experimentGroupPanel8);
			this.GroupH.Location = new System.Drawing.Point(4, 22);
			this.GroupH.Name = "GroupH";
			this.GroupH.Padding = new System.Windows.Forms.Padding(3);
			this.GroupH.Size = new System.Drawing.Size(568, 511);
			this.GroupH.TabIndex = 7;
			this.GroupH.Text = "Group H";
			this.GroupH.UseVisualStyleBackColor = true;
			// 
			// GroupI
			// 
			this.GroupI.Controls.Add(this.experimentGroupPanel9);
			this.GroupI.Location = new System.Drawing.Point(4, 22);
			this.GroupI.Name = "GroupI";
			this.GroupI.Padding = new System.Windows.Forms.Padding(3);
			this.GroupI.Size = new System.Drawing.Size(568, 511);
			this.GroupI.TabIndex = 8;
			this.GroupI.Text = "GroupI";
			this.GroupI.UseVisualStyleBackColor = true;
			// 
			// GroupJ
			// 
			this.GroupJ.Controls.Add(this.experimentGroupPanel10);
			this.GroupJ.Location = new System.Drawing.Point(4, 22);
			this.GroupJ.Name = "GroupJ";
			this.GroupJ.Padding = new System.Windows.Forms.Padding(3);
			this.GroupJ.Size = new System.Drawing.Size(568, 511);
			this.GroupJ.TabIndex = 9;
			this.GroupJ.Text = "Group J";
			this.GroupJ.UseVisualStyleBackColor = true;
			// 
			// experimentGroupPanel1
			// 
			this.experimentGroupPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.experimentGroupPanel1.Location = new System.Drawing.Point(3, 3);
			this.experimentGroupPanel1.Name = "experimentGroupPanel1";
			this.experimentGroupPanel1.Size = new System.Drawing.Size(562, 505);
			this.experimentGroupPanel1.TabIndex = 0;
			// 
			// experimentGroupPanel2
			// 
			this.experimentGroupPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.experimentGroupPanel2.Location = new System.Drawing.Point(3, 3);
			this.experimentGroupPanel2.Name = "experimentGroupPanel2";
			this.experimentGroupPanel2.Size = new System.Drawing.Size(562, 505);
			this.experimentGroupPanel2.TabIndex = 0;
			// 
			// experimentGroupPanel3
			// 
			this.experimentGroupPanel3.Dock = System.Windows.Forms.DockStyle.Fill;
			this.experimentGroupPanel3.Location = new System.Drawing.Point(3, 3);
			this.experimentGroupPanel3.Name = "experimentGroupPanel3";
			this.experimentGroupPanel3.Size = new System.Drawing.Size(562, 505);
			this.experimentGroupPanel3.TabIndex = 0;
			// 
			// experimentGroupPanel4
			// 
			this.experimentGroupPanel4.Dock = System.Windows.Forms.DockStyle.Fill;
			this.experimentGroupPanel4.Location = new System.Drawing.Point(3, 3);
			this.experimentGroupPanel4.Name = "experimentGroupPanel4";
			this.experimentGroupPanel4.Size = new System.Drawing.Size(562, 505);
			this.experimentGroupPanel4.TabIndex = 0;
			// 
			// experimentGroupPanel5
			// 
			this.experimentGroupPanel5.Dock = System.Windows.Forms.DockStyle.Fill;
			this.experimentGroupPanel5.Location = new System.Drawing.Point(3, 3);
			this.experimentGroupPanel5.Name = "experimentGroupPanel5";
			this.experimentGroupPanel5.Size = new System.Drawing.Size(562, 505);
			this.experimentGroupPanel5.TabIndex = 0;
			// 
			// experimentGroupPanel6
			// 
			this.experimentGroupPanel6.Dock = System.Windows.Forms.DockStyle.Fill;
			this.experimentGroupPanel6.Location = new System.Drawing.Point(3, 3);
			this.experimentGroupPanel6.Name = "experimentGroupPanel6";
			this.experimentGroupPanel6.Size = new System.Drawing.Size(562, 505);
			this.experimentGroupPanel6.TabIndex = 0;
			// 
			// experimentGroupPanel7
			// 
			this.experimentGroupPanel7.Dock = System.Windows.Forms.DockStyle.Fill;
			this.experimentGroupPanel7.Location = new System.Drawing.Point(3, 3);
			this.experimentGroupPanel7.Name = "experimentGroupPanel7";
			this.experimentGroupPanel7.Size = new System.Drawing.Size(562, 505);
			this.experimentGroupPanel7.TabIndex = 0;
			// 
			// experimentGroupPanel8
			// 
			this.experimentGroupPanel8.Dock = System.Windows.Forms.DockStyle.Fill;
			this.experimentGroupPanel8.Location = new System.Drawing.Point(3, 3);
			this.experimentGroupPanel8.Name = "experimentGroupPanel8";
			this.experimentGroupPanel8.Size = new System.Drawing.Size(562, 505);
			this.experimentGroupPanel8.TabIndex = 0;
			// 
			// experimentGroupPanel9
			// 
			this.experimentGroupPanel9.Dock = System.Windows.Forms.DockStyle.Fill;
			this.experimentGroupPanel9.Location = new System.Drawing.Point(3, 3);
			this.experimentGroupPanel9.Name = "experimentGroupPanel9";
			this.experimentGroupPanel9.Size = new System.Drawing.Size(562, 505);
			this.experimentGroupPanel9.TabIndex = 0;
			// 
			// experimentGroupPanel10
			// 
			this.experimentGroupPanel10.Dock = System.Windows.Forms.DockStyle.Fill;
			this.experimentGroupPanel10.Location = new System.Drawing.Point(3, 3);
			this.experimentGroupPanel10.Name = "experimentGroupPanel10";
			this.experimentGroupPanel10.Size = new System.Drawing.Size(562, 505);
			this.experimentGroupPanel10.TabIndex = 0;
			// 
			// ExperimentPanel
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.tabControl);
			this.Name = "ExperimentPanel";
			this.Size = new System.Drawing.Size(576, 537);
			this.tabControl.ResumeLayout(false);
			this.GroupA.ResumeLayout(false);
			this.GroupB.ResumeLayout(false);
			this.GroupC.ResumeLayout(false);
			this.GroupD.ResumeLayout(false);
			this.GroupE.ResumeLayout(false);
			this.GroupF.ResumeLayout(false);
			this.GroupG.ResumeLayout(false);
			this.GroupH.ResumeLayout(false);
			this.GroupI.ResumeLayout(false);
			this.GroupJ.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
