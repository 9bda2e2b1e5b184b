// Stand-in for BasicLib.Forms.Scroll.CompoundScrollableControl of the maker's library, which
// can't be had: a scrollable view of a large area (TotalWidth x TotalHeight) with a column header
// above and a row header to the left that scroll along with it. Subclasses paint the regions; each
// region paints from its own top left corner, given the visible offset into the area.
using System;
using System.Windows.Forms;
using BasicLib.Forms.Base;
using BasicLib.Graphic;

namespace BasicLib.Forms.Scroll
{
	public class CompoundScrollableControl : UserControl
	{
		private readonly TableLayoutPanel layout;
		private readonly Region corner, columnHeader, rowHeader, main;
		private readonly HScrollBar hScroll = new HScrollBar { Dock = DockStyle.Fill };
		private readonly VScrollBar vScroll = new VScrollBar { Dock = DockStyle.Fill };
		private int visibleX, visibleY;

		public CompoundScrollableControl()
		{
			layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, Margin = new Padding(0) };
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, SystemInformation.VerticalScrollBarWidth));
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
			layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, SystemInformation.HorizontalScrollBarHeight));
			corner = new Region(this, 0);
			columnHeader = new Region(this, 1);
			rowHeader = new Region(this, 2);
			main = new Region(this, 3);
			layout.Controls.Add(corner, 0, 0);
			layout.Controls.Add(columnHeader, 1, 0);
			layout.Controls.Add(rowHeader, 0, 1);
			layout.Controls.Add(main, 1, 1);
			layout.Controls.Add(vScroll, 2, 1);
			layout.Controls.Add(hScroll, 1, 2);
			hScroll.Scroll += (s, e) => VisibleX = e.NewValue;
			vScroll.Scroll += (s, e) => VisibleY = e.NewValue;
			main.MouseWheel += (s, e) => VisibleY -= e.Delta;
			main.Resize += (s, e) => UpdateScrollBars();
			Controls.Add(layout);
		}

		public virtual int TotalWidth
		{
			get { return 0; }
		}

		public virtual int TotalHeight
		{
			get { return 0; }
		}

		public int ColumnHeaderHeight
		{
			get { return (int)layout.RowStyles[0].Height; }
			set { layout.RowStyles[0].Height = value; }
		}

		public int RowHeaderWidth
		{
			get { return (int)layout.ColumnStyles[0].Width; }
			set { layout.ColumnStyles[0].Width = value; }
		}

		/// <summary>
		/// The left edge of the visible part of the area, kept inside it.
		/// </summary>
		public int VisibleX
		{
			get { return visibleX; }
			set
			{
				visibleX = Math.Max(0, Math.Min(value, TotalWidth - main.Width));
				UpdateScrollBars();
				main.Invalidate();
				columnHeader.Invalidate();
			}
		}

		public int VisibleY
		{
			get { return visibleY; }
			set
			{
				visibleY = Math.Max(0, Math.Min(value, TotalHeight - main.Height));
				UpdateScrollBars();
				main.Invalidate();
				rowHeader.Invalidate();
			}
		}

		private void UpdateScrollBars()
		{
			hScroll.Maximum = Math.Max(0, TotalWidth);
			hScroll.LargeChange = Math.Max(1, main.Width);
			hScroll.Value = Math.Max(0, Math.Min(visibleX, hScroll.Maximum));
			vScroll.Maximum = Math.Max(0, TotalHeight);
			vScroll.LargeChange = Math.Max(1, main.Height);
			vScroll.Value = Math.Max(0, Math.Min(visibleY, vScroll.Maximum));
		}

		protected virtual void OnPaintCornerView(IGraphics g)
		{
		}

		protected virtual void OnPaintColumnHeaderView(IGraphics g, int x, int width)
		{
		}

		protected virtual void OnPaintRowHeaderView(IGraphics g, int y, int height)
		{
		}

		protected virtual void OnPaintMainView(IGraphics g, int x, int y, int width, int height)
		{
		}

		/// <summary>
		/// One of the four regions; it paints itself through its owner.
		/// </summary>
		private class Region : BasicUserControl
		{
			private readonly CompoundScrollableControl owner;
			private readonly int kind;

			public Region(CompoundScrollableControl owner, int kind)
			{
				this.owner = owner;
				this.kind = kind;
				Dock = DockStyle.Fill;
				Margin = new Padding(0);
				ResizeRedraw = true;
			}

			public override void DoPaint(IGraphics g)
			{
				DoPaintBackground(g);
				switch (kind)
				{
					case 0: owner.OnPaintCornerView(g); break;
					case 1: owner.OnPaintColumnHeaderView(g, owner.VisibleX, Width); break;
					case 2: owner.OnPaintRowHeaderView(g, owner.VisibleY, Height); break;
					default: owner.OnPaintMainView(g, owner.VisibleX, owner.VisibleY, Width, Height); break;
				}
			}
		}
	}
}
