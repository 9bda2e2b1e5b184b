using System;
using System.Drawing;
using System.Windows.Forms;

namespace Utils.Forms
{
    /// <summary>
    /// A tool tip that can show an image above its text.
    /// </summary>
    public class ImageToolTip : ToolTip
    {
        private Image image;

        public ImageToolTip()
        {
            OwnerDraw = true;
            Popup += OnPopup;
            Draw += OnDraw;
        }

        /// <summary>
        /// Shows the text, with the image above it when one is given, at x, y of the window.
        /// </summary>
        public void Show(string text, Image image, IWin32Window window, int x, int y)
        {
            this.image = image;
            Show(text, window, x, y);
        }

        private void OnPopup(object sender, PopupEventArgs e)
        {
            if (image != null)
            {
                e.ToolTipSize = new Size(Math.Max(e.ToolTipSize.Width, image.Width + 6), e.ToolTipSize.Height + image.Height + 3);
            }
        }

        private void OnDraw(object sender, DrawToolTipEventArgs e)
        {
            e.DrawBackground();
            e.DrawBorder();
            int top = 3;
            if (image != null)
            {
                e.Graphics.DrawImage(image, 3, 3, image.Width, image.Height);
                top += image.Height;
            }
            e.Graphics.DrawString(e.ToolTipText, e.Font, SystemBrushes.InfoText, 3, top);
        }
    }
}
