using System.IO;

namespace MaxQuant2.Parser
{
    /// <summary>
    /// A predicted secondary structure: one letter per residue (H helix, E strand, C coil).
    /// </summary>
    public class SecondaryStructure
    {
        private readonly string prediction;

        public SecondaryStructure(string prediction)
        {
            this.prediction = prediction;
        }

        /// <summary>
        /// Reads the prediction stored as one string.
        /// </summary>
        public static SecondaryStructure Read(BinaryReader reader)
        {
            return new SecondaryStructure(reader.ReadString());
        }

        public override string ToString()
        {
            return prediction;
        }
    }
}
