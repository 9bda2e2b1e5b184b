using System.Drawing;
using BasicLib.Graphic;
using Utils;

namespace MaxQuant2.Forms.Ms2
{
    /// <summary>
    /// The line that leads from a peak to its label, along the points of its path.
    /// </summary>
    public class Connector : GraphicObject
    {
        public Connector(Pen pen)
            : base(pen)
        {
        }

        public void Draw(IGraphics g)
        {
            if (!Visible) return;
            PointF[] points = Path.PathPoints;
            for (int i = 1; i < points.Length; i++)
            {
                g.DrawLine(Pen, points[i - 1].X, points[i - 1].Y, points[i].X, points[i].Y);
            }
        }
    }
}
