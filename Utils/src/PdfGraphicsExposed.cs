using BasicLib.Graphic;

namespace Utils
{
    /// <summary>
    /// The PDF drawing surface as the program uses it for exports and printed reports.
    /// </summary>
    public class PdfGraphicsExposed : PdfGraphics
    {
        public PdfGraphicsExposed(string filename, int width, int height) : base(filename, width, height)
        {
        }
    }
}
