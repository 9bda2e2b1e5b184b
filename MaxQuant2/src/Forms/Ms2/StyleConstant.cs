/*
 * Holds one static ViewerStyleSheet; Ms2Peak reads its peptides count.
 */
namespace MaxQuant2.Forms.Ms2
{
    public static class StyleConstant
    {
        public static readonly ViewerStyleSheet stylesheet = new ViewerStyleSheet();
    }
}
