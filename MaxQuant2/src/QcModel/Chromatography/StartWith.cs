/*
 * Declares StartWith, a choice between Gradient and SampleLoad.
 */
namespace MaxQuant2.QcModel.Chromatography
{
    public enum StartWith
    {
        Gradient,
        SampleLoad
    }
}
