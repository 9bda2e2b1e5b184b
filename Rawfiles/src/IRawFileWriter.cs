using MsLib.Enums;
using MsLib.Fragment;

namespace Rawfiles {
    /// <summary>
    /// IRawFileWriter
    /// </summary>
    public interface IRawFileWriter {
        /// <summary>
        /// InitWriter
        /// </summary>
        /// <param name="filename"></param>
        void InitWriter(string filename);

        /// <summary>
        /// AddSpectrum
        /// </summary>
        /// <param name="scannumber"></param>
        /// <param name="precurosr"></param>
        /// <param name="masses"></param>
        /// <param name="intensities"></param>
        /// <param name="minMass"></param>
        /// <param name="maxMass"></param>
        /// <param name="retentionTime"></param>
        /// <param name="tic"></param>
        /// <param name="parentMz"></param>
        /// <param name="momoMz"></param>
        /// <param name="isMsms"></param>
        /// <param name="isProfile"></param>
        /// <param name="fType"></param>
        /// <param name="ma"></param>
        void AddSpectrum(int scannumber, int precurosr, double[] masses, float[] intensities, double minMass, double maxMass, float retentionTime,
                         float tic, double[] parentMz, double momoMz, bool isMsms, bool isProfile, FragmentationTypeEnum fType, MassAnalyzerEnum ma);

        /// <summary>
        /// FinishWriting
        /// </summary>
        void FinishWriting();
    }
}
