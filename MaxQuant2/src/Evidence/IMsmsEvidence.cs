/*
 * Declares evidence with settable reporter intensities, with and without correction, reporter PIF
 * and fraction, and a read-only raw-file index.
 */
namespace MaxQuant2.Evidence
{
    public interface IMsmsEvidence
    {
        float[] ReporterIntensities { get; set; }
        float[] ReporterIntensitiesNoCorrection { get; set; }
        float ReporterPif { get; set; }
        float ReporterFraction { get; set; }
        int RawFileIndex { get; }
    }
}
