/*
 * Defines an empty Windows Forms user control laid out by designer code, with disposal that
 * releases its designer component container before the base control.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace MaxQuant2.Matching
{
    public class LibraryBrowser : UserControl
    {
        private IContainer components = null;

        public LibraryBrowser()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            // components stays null unless designer code assigns it.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // LibraryBrowser
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "LibraryBrowser";
            this.Size = new System.Drawing.Size(1087, 846);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
