/*
 * Stores up to two de novo candidates per entry as ten parallel arrays: sequence, score,
 * normalized score, N-terminal mass and C-terminal mass, once for each candidate. The arrays are
 * filled either by the sizing constructor or from a binary file at the stored path. Read and Write
 * use the same field order after a leading Int32 count, so the two must change together. Count
 * loads the file on first access when no arrays exist yet.
 */
using System.IO;
using BasicLib.Util;

namespace MaxQuant2.Denovo
{
    public class DenovoIdentifications
    {
        /// <summary>
        /// Location of the binary file that both Read and Write use; Dispose sets it to null.
        /// </summary>
        private string path;
        
        /// <summary>
        /// Index i across all ten arrays describes one entry; the arrays are always allocated
        /// together with the same length.
        /// </summary>
        public string[] Sequence { get; private set; }
        public float[] Score { get; private set; }
        public float[] NormalizedScore { get; private set; }
        public double[] NtermMass { get; private set; }
        public double[] CtermMass { get; private set; }

        /// <summary>
        /// Second candidate for the same entry, kept at the same index as the first set.
        /// </summary>
        public string[] Sequence2 { get; private set; }
        public float[] Score2 { get; private set; }
        public float[] NormalizedScore2 { get; private set; }
        public double[] NtermMass2 { get; private set; }
        public double[] CtermMass2 { get; private set; }

        /// <summary>
        /// Arrays start zero-filled with null strings, so every Sequence and Sequence2 element must
        /// be set before Write, because BinaryWriter.Write rejects a null string.
        /// </summary>
        public DenovoIdentifications(string path, int len)
        {
            this.path = path;
            Score = new float[len];
            NormalizedScore = new float[len];
            Sequence = new string[len];
            NtermMass = new double[len];
            CtermMass = new double[len];
            
            Score2 = new float[len];
            NormalizedScore2 = new float[len];
            Sequence2 = new string[len];
            NtermMass2 = new double[len];
            CtermMass2 = new double[len];
        }

        /// <summary>
        /// Leaves every array null, so the first Count access triggers Read.
        /// </summary>
        public DenovoIdentifications(string path)
        {
            this.path = path;
        }

        public int Count
        {
            get
            {
                // Score doubles as the "already loaded" flag; the other arrays are assumed to be
                // in the same state.
                if (Score == null)
                {
                    Read();
                }
                return Sequence.Length;
            }
        }

        public void Read()
        {
            // With no file at path, returns without allocating, so arrays keep whatever they held
            // before.
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(path);
            // Entry count header, written first by Write; it sizes every array.
            int length = reader.ReadInt32();
            Score = new float[length];
            NormalizedScore = new float[length];
            Sequence = new string[length];
            NtermMass = new double[length];
            CtermMass = new double[length];
            
            Score2 = new float[length];
            NormalizedScore2 = new float[length];
            Sequence2 = new string[length];
            NtermMass2 = new double[length];
            CtermMass2 = new double[length];
            
            // Per candidate: two floats, a length-prefixed string and two doubles. For a
            // 7-character sequence that is 4+4+(1+7)+8+8 = 32 bytes, so one entry with two such
            // candidates takes 64 bytes after the 4-byte header.
            for (int i = 0; i < length; i++)
            {
                Score[i] = reader.ReadSingle();
                NormalizedScore[i] = reader.ReadSingle();
                Sequence[i] = reader.ReadString();
                NtermMass[i] = reader.ReadDouble();
                CtermMass[i] = reader.ReadDouble();
                
                Score2[i] = reader.ReadSingle();
                NormalizedScore2[i] = reader.ReadSingle();
                Sequence2[i] = reader.ReadString();
                NtermMass2[i] = reader.ReadDouble();
                CtermMass2[i] = reader.ReadDouble();
            }
            reader.Close();
        }

        public void Write()
        {
            // An existing file is removed first so the new content fully replaces it.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            BinaryWriter writer = FileUtils.GetBinaryWriter(path);
            // The count comes from Score; all nine other arrays must be at least this long.
            int length = Score.Length;
            writer.Write(length);
            for (int i = 0; i < length; i++)
            {
                writer.Write(Score[i]);
                writer.Write(NormalizedScore[i]);
                writer.Write(Sequence[i]);
                writer.Write(NtermMass[i]);
                writer.Write(CtermMass[i]);
                
                writer.Write(Score2[i]);
                writer.Write(NormalizedScore2[i]);
                writer.Write(Sequence2[i]);
                writer.Write(NtermMass2[i]);
                writer.Write(CtermMass2[i]);
            }
            writer.Close();
        }

        /// <summary>
        /// Drops the path and every array reference; the instance holds no data afterwards.
        /// </summary>
        public void Dispose()
        {
            path = null;
            Score = null;
            NormalizedScore = null;
            Sequence = null;
            NtermMass = null;
            CtermMass = null;
            
            Score2 = null;
            NormalizedScore2 = null;
            Sequence2 = null;
            NtermMass2 = null;
            CtermMass2 = null;
        }
    }
}
