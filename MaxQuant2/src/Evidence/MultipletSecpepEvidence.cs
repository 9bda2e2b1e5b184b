/*
 * Multiplet evidence with no data of its own; it differs from its base only by its type label and
 * the format tag written first.
 */
using System.IO;
using MaxQuant2.Features;

namespace MaxQuant2.Evidence
{
    public class MultipletSecpepEvidence : MultipletEvidence
    {
        public MultipletSecpepEvidence(BinaryReader reader) : base(reader)
        {
        }

        public MultipletSecpepEvidence(int silacId, int rawFileIndex, Multiplet silacCluster, int charge, float calibRt) : base(silacId, rawFileIndex, silacCluster, charge, calibRt)
        {
        }

        public override void Write(BinaryWriter writer)
        {
            // The binary constructor does not read this tag back.
            const int secondPeakFormat = 7;
            writer.Write(secondPeakFormat);
            base.Write(writer);
        }

        public override string Type { get { return "MULTI-SECPEP"; } }
    }
}
