/*
 * Holds a multiplet evidence from an MS/MS event together with two reporter intensity arrays and
 * two reporter scalars, written and read after the base multiplet data.
 */
using System.IO;
using BasicLib.Util;
using MaxQuant2.Features;

namespace MaxQuant2.Evidence
{
    public class MultipletMsmsEvidence : MultipletEvidence, IMsmsEvidence
    {
        private float[] reporterIntensities;
        private float[] reporterIntensitiesNoCorrection;
        private float reporterPif;
        private float reporterFraction;

        public float[] ReporterIntensities { get { return reporterIntensities; } set { reporterIntensities = value; } }
        public float[] ReporterIntensitiesNoCorrection { get { return reporterIntensitiesNoCorrection; } set { reporterIntensitiesNoCorrection = value; } }
        public float ReporterPif { get { return reporterPif; } set { reporterPif = value; } }
        public float ReporterFraction { get { return reporterFraction; } set { reporterFraction = value; } }

        public MultipletMsmsEvidence(BinaryReader reader) : base(reader)
        {
            ReporterPif = reader.ReadSingle();
            ReporterFraction = reader.ReadSingle();
            // Both arrays exist in the stream only when ReporterPif is positive; otherwise they
            // stay null, even if they held values when written.
            if (ReporterPif > 0)
            {
                ReporterIntensities = FileUtils.ReadFloatArray(reader);
                ReporterIntensitiesNoCorrection = FileUtils.ReadFloatArray(reader);
            }
        }

        public MultipletMsmsEvidence(int silacId, int rawFileIndex, Multiplet silacCluster, int charge, float calibRt) : base(silacId, rawFileIndex, silacCluster, charge, calibRt)
        {
        }

        public override void Write(BinaryWriter writer)
        {
            // Tag 0 comes before the base data and is not read back by the binary constructor, so
            // it must be consumed before that constructor is called.
            writer.Write(0);
            base.Write(writer);
            writer.Write(ReporterPif);
            writer.Write(ReporterFraction);
            // This is the same gate the reader uses: a ReporterPif of zero or below drops both
            // arrays from the stream.
            if (ReporterPif > 0)
            {
                FileUtils.Write(ReporterIntensities, writer);
                FileUtils.Write(ReporterIntensitiesNoCorrection, writer);
            }
        }

        public override string Type { get { return "MULTI-MSMS"; } }
    }
}
