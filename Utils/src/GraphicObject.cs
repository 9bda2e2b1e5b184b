using System.Drawing;
using System.Drawing.Drawing2D;

namespace Utils
{
    /// <summary>
    /// Something drawn in a plot that the user can point at: it has a pen, an outline path and a
    /// visibility flag.
    /// </summary>
    public abstract class GraphicObject
    {
        protected GraphicObject(Pen pen)
        {
            Pen = pen;
            Path = new GraphicsPath();
            Visible = true;
        }

        public Pen Pen { get; set; }

        public GraphicsPath Path { get; private set; }

        public bool Visible { get; set; }

        /// <summary>
        /// True when the point lies on the path, give or take a few pixels.
        /// </summary>
        public virtual bool Hit(Point point)
        {
            if (!Visible || Path.PointCount == 0) return false;
            using (Pen wide = new Pen(Color.Black, 7))
            {
                return Path.IsOutlineVisible(point, wide) || Path.IsVisible(point);
            }
        }
    }
}
