using System.Windows.Forms;
using System.Drawing;
using Utils.Num;
using MsLib.Mol;
using System.ComponentModel;

namespace MaxQuant2.Forms {
	public class ElementsForm : Form {
		private System.ComponentModel.IContainer components = null;

		public ElementsForm() {
			InitializeComponent();
		}

		/// <summary>
		/// Closing only hides the window, so this instance can be shown again. A user close never
		/// disposes it.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e) {
			e.Cancel = true;
			Visible = false;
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
			this.SuspendLayout();
			// 
			// ElementsForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(284, 262);
			this.Name = "ElementsForm";
			this.Text = "Elements";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
