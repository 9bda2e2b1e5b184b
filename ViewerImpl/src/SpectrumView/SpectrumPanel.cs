/*
 * An empty UserControl that only runs designer setup, which is a component container and
 * font-based auto scaling. Dispose releases that container on managed disposal, then defers to
 * UserControl.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BasicLib.Graphic;
using MaxQuant2.Forms.Ms2;
using Utils;

namespace ViewerImpl.SpectrumView
{
    public class SpectrumPanel : UserControl
    {
        #region APIs relevant
        public SpectrumPanel()
        {
            this.InitializeComponent();
        }
        #endregion
        #region form relevant stuff
        private System.ComponentModel.IContainer components = null;
        /// <summary> 
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The container is released only on the disposing path, as it holds managed
            // components.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Vom Windows Form-Designer generierter Code

        /// <summary> 
        /// Erforderliche Methode für die Designerunterstützung. 
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;

        }
        #endregion
        #endregion
    }
}
