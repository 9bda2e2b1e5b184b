// Stand-in for BasicLib.Forms.Base.BasicView of the maker's library, which can't be had: the
// content of a control (painting and mouse handling against a width and height), kept apart from
// the control that shows it (BasicControl), so it can be drawn on screen or into an image alike.
using System;
using System.Drawing;
using BasicLib.Graphic;

namespace BasicLib.Forms.Base
{
	public class BasicView : IDisposable
	{
		private Color backColor = Color.White;
		private Color foreColor = Color.Black;
		private Font font = new Font("Microsoft Sans Serif", 8.25f);
		private bool visible = true;

		/// <summary>
		/// The control that shows this view; null while the view stands alone.
		/// </summary>
		public BasicControl Host { get; internal set; }

		public Color BackColor
		{
			get { return Host != null ? Host.BackColor : backColor; }
			set { if (Host != null) Host.BackColor = value; else backColor = value; }
		}

		public Color ForeColor
		{
			get { return Host != null ? Host.ForeColor : foreColor; }
			set { if (Host != null) Host.ForeColor = value; else foreColor = value; }
		}

		public Font Font
		{
			get { return Host != null ? Host.Font : font; }
			set { if (Host != null) Host.Font = value; else font = value; }
		}

		public bool Visible
		{
			get { return Host != null ? Host.Visible : visible; }
			set { if (Host != null) Host.Visible = value; else visible = value; }
		}

		/// <summary>
		/// Asks the showing control, if any, to repaint; from any thread.
		/// </summary>
		public void Invalidate()
		{
			BasicControl host = Host;
			if (host == null || host.IsDisposed) return;
			if (host.InvokeRequired) host.BeginInvoke(new Action(host.Invalidate));
			else host.Invalidate();
		}

		/// <summary>
		/// Paints the whole view, background first, on a surface of the given size.
		/// </summary>
		public void Print(IGraphics g, int width, int height)
		{
			OnPaintBackground(g, width, height);
			OnPaint(g, width, height);
		}

		protected virtual void OnPaint(IGraphics g, int width, int height)
		{
		}

		protected virtual void OnPaintBackground(IGraphics g, int width, int height)
		{
			using (Brush b = new SolidBrush(BackColor))
			{
				g.FillRectangle(b, 0, 0, width, height);
			}
		}

		protected virtual void OnMouseIsDown(BasicMouseEventArgs e)
		{
		}

		protected virtual void OnMouseIsUp(BasicMouseEventArgs e)
		{
		}

		protected virtual void OnMouseClick(BasicMouseEventArgs e)
		{
		}

		protected virtual void OnMouseDoubleClick(BasicMouseEventArgs e)
		{
		}

		/// <summary>
		/// The mouse moves with a button held down.
		/// </summary>
		protected virtual void OnMouseDragged(BasicMouseEventArgs e)
		{
		}

		/// <summary>
		/// The mouse moves with no button held down.
		/// </summary>
		protected virtual void OnMouseMoved(BasicMouseEventArgs e)
		{
		}

		protected virtual void OnMouseLeave(EventArgs e)
		{
		}

		/// <summary>
		/// Hands a mouse event of the showing control to the matching handler.
		/// </summary>
		internal void Dispatch(int kind, BasicMouseEventArgs e)
		{
			switch (kind)
			{
				case 0: OnMouseIsDown(e); break;
				case 1: OnMouseIsUp(e); break;
				case 2: OnMouseClick(e); break;
				case 3: OnMouseDoubleClick(e); break;
				case 4: OnMouseDragged(e); break;
				default: OnMouseMoved(e); break;
			}
		}

		internal void Leave()
		{
			OnMouseLeave(EventArgs.Empty);
		}

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}
}
