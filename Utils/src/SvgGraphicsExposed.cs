using BasicLib.Graphic;

namespace Utils
{
    /// <summary>
    /// The SVG drawing surface as the program uses it for exports.
    /// </summary>
    public class SvgGraphicsExposed : SvgGraphics
    {
        public SvgGraphicsExposed(string filename, int width, int height) : base(filename, width, height)
        {
        }
    }
}
