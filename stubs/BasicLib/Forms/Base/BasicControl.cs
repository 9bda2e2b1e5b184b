// Stand-in for BasicLib.Forms.Base.BasicControl of the maker's library, which can't be had: the
// double-buffered control that shows one BasicView, paints it at the control's size and hands it
// the mouse events.
using System;
using System.Windows.Forms;
using BasicLib.Graphic;

namespace BasicLib.Forms.Base
{
	public class BasicControl : BasicUserControl
	{
		private BasicView view;
		private readonly ToolTip toolTip = new ToolTip();
		private bool buttonDown;

		public BasicControl()
		{
			ResizeRedraw = true;
		}

		public BasicControl(BasicView view) : this()
		{
			View = view;
		}

		public BasicView View
		{
			get { return view; }
			set
			{
				if (view != null) view.Host = null;
				view = value;
				if (view != null) view.Host = this;
				Invalidate();
			}
		}

		/// <summary>
		/// The view paints its own background.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}

		public override void DoPaint(IGraphics g)
		{
			if (view != null) view.Print(g, Width, Height);
		}

		private BasicMouseEventArgs Args(MouseEventArgs e)
		{
			return new BasicMouseEventArgs(e.X, e.Y, e.Button, ModifierKeys, Width, Height,
				s => toolTip.Show(s, this, e.X + 12, e.Y + 12, 3000));
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			buttonDown = true;
			view?.Dispatch(0, Args(e));
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			buttonDown = false;
			view?.Dispatch(1, Args(e));
		}

		protected override void OnMouseClick(MouseEventArgs e)
		{
			base.OnMouseClick(e);
			view?.Dispatch(2, Args(e));
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			view?.Dispatch(3, Args(e));
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			view?.Dispatch(buttonDown ? 4 : 5, Args(e));
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			toolTip.Hide(this);
			view?.Leave();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				toolTip.Dispose();
				view?.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
