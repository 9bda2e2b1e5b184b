/*
 * Declares CompareMode, whose options are none, percent and value.
 */
namespace MaxQuant2.QcModel.Intrument
{
    public enum CompareMode
    {
        none,
        percent,
        value
    }
}
