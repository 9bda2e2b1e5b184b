// Stand-in for BasicLib.Forms.Base.BasicMouseEventArgs of the maker's library, which can't be had:
// a mouse event as a BasicView sees it, with the size of the surface it is shown on.
using System;
using System.Windows.Forms;

namespace BasicLib.Forms.Base
{
	public class BasicMouseEventArgs : EventArgs
	{
		private readonly Action<string> showToolTip;

		public BasicMouseEventArgs(int x, int y, MouseButtons buttons, Keys modifiers, int width, int height,
			Action<string> showToolTip)
		{
			X = x;
			Y = y;
			Buttons = buttons;
			Width = width;
			Height = height;
			ControlPressed = (modifiers & Keys.Control) == Keys.Control;
			ShiftPressed = (modifiers & Keys.Shift) == Keys.Shift;
			this.showToolTip = showToolTip;
		}

		public int X { get; private set; }
		public int Y { get; private set; }
		public int Width { get; private set; }
		public int Height { get; private set; }
		public MouseButtons Buttons { get; private set; }
		public bool ControlPressed { get; private set; }
		public bool ShiftPressed { get; private set; }

		public bool IsMainButton
		{
			get { return (Buttons & MouseButtons.Left) == MouseButtons.Left; }
		}

		/// <summary>
		/// Shows the text as a tool tip at the mouse position.
		/// </summary>
		public void ViewToolTip(string text)
		{
			showToolTip?.Invoke(text);
		}
	}
}
