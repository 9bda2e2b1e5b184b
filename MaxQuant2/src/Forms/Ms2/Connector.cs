using System;
using System.Collections.Generic;
using System.Drawing;
using BasicLib.Graphic;
using Utils;

namespace MaxQuant2.Forms.Ms2
{
    /// <summary>
    /// The line that leads from the top of a peak to the middle of the lower edge of its label.
    /// </summary>
    public class Connector : GraphicObject
    {
        private readonly PointF from;
        private readonly PointF to;

        public Connector(PointF peak, RectangleF label, Pen pen)
            : base(pen)
        {
            from = peak;
            to = new PointF(label.X + label.Width / 2, label.Bottom);
            Path.AddLine(from, to);
        }

        /// <summary>
        /// Small rectangles, about 10 pixels long, that together cover the line.
        /// </summary>
        public List<RectangleF> List
        {
            get
            {
                List<RectangleF> rects = new List<RectangleF>();
                double length = Math.Sqrt((to.X - from.X) * (to.X - from.X) + (to.Y - from.Y) * (to.Y - from.Y));
                int n = Math.Max(1, (int) (length / 10));
                for (int i = 0; i < n; i++)
                {
                    float x1 = from.X + (to.X - from.X) * i / n, y1 = from.Y + (to.Y - from.Y) * i / n;
                    float x2 = from.X + (to.X - from.X) * (i + 1) / n, y2 = from.Y + (to.Y - from.Y) * (i + 1) / n;
                    rects.Add(RectangleF.FromLTRB(Math.Min(x1, x2) - 1, Math.Min(y1, y2) - 1, Math.Max(x1, x2) + 1, Math.Max(y1, y2) + 1));
                }
                return rects;
            }
        }

        public void Draw(IGraphics g)
        {
            if (!Visible) return;
            g.DrawLine(Pen, from.X, from.Y, to.X, to.Y);
        }
    }
}
