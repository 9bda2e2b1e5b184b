/*
 * Holds a single-peak evidence from an MS/MS event with two reporter intensity arrays and two
 * reporter scalars, serialized after the base evidence data behind a leading format tag.
 */
using System.IO;
using BasicLib.Util;

namespace MaxQuant2.Evidence
{
    public class PeakMsmsEvidence : AbstractEvidence, IMsmsEvidence
    {
        private float[] reporterIntensities;
        private float[] reporterIntensitiesNoCorrection;
        private float reporterPif;
        private float reporterFraction;

        public float[] ReporterIntensities { get { return reporterIntensities; } set { reporterIntensities = value; } }
        public float[] ReporterIntensitiesNoCorrection { get { return reporterIntensitiesNoCorrection; } set { reporterIntensitiesNoCorrection = value; } }
        public float ReporterPif { get { return reporterPif; } set { reporterPif = value; } }
        public float ReporterFraction { get { return reporterFraction; } set { reporterFraction = value; } }

        public PeakMsmsEvidence(BinaryReader reader) : base(reader)
        {
            ReporterPif = reader.ReadSingle();
            ReporterFraction = reader.ReadSingle();
            // The arrays are read only when ReporterPif is positive, mirroring Write; otherwise
            // they remain null.
            if (ReporterPif > 0)
            {
                ReporterIntensities = FileUtils.ReadFloatArray(reader);
                ReporterIntensitiesNoCorrection = FileUtils.ReadFloatArray(reader);
            }
        }

        /// <summary>
        /// The base receives retentionTime plus a window of half a unit on each side, so 20.0
        /// yields 19.5 and 20.5; charge and mixtureB are passed in a different order than this
        /// constructor takes them.
        /// </summary>
        public PeakMsmsEvidence(int fileIndex, int charge, float retentionTime, float mixtureB, float calibratedRetentionTime) : base(fileIndex, retentionTime, retentionTime - 0.5f, retentionTime + 0.5f, calibratedRetentionTime, charge, mixtureB)
        {
        }
        

        public override void Write(BinaryWriter writer)
        {
            // Tag 6 comes before the base data, while the binary constructor starts at the base
            // data, so the tag must be consumed before that constructor runs.
            const int newMsFormat = 6;
            writer.Write(newMsFormat);
            base.Write(writer);
            writer.Write(ReporterPif);
            writer.Write(ReporterFraction);
            if (ReporterPif > 0)
            {
                FileUtils.Write(ReporterIntensities, writer);
                FileUtils.Write(ReporterIntensitiesNoCorrection, writer);
            }
        }

        public override string Type { get { return "MSMS"; } }
    }
}
