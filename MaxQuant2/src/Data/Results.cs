/*
 * Stores four MS/MS count values in a small binary file at the given path and loads them on
 * demand. int.MaxValue marks a count that is not yet known: a getter that still sees it calls
 * Read, which fills all four counts at once from the file.
 */
using System.IO;
using BasicLib.Util;

namespace MaxQuant2.Data
{
    /// <summary>
    /// Contains MaxQuant counts of data.
    /// </summary>
    public class Results
    {

        private readonly string path;
        /// <summary>
        /// The path-only constructor leaves all four counts at int.MaxValue, so the first getter
        /// reads the file.
        /// </summary>
        private int msmsMultiCount = int.MaxValue, msmsIsoCount = int.MaxValue,
            msmsPeakCount = int.MaxValue, msmsPolyCount = int.MaxValue;


        public Results(string path)
        {
            this.path = path;
        }

        public Results(string path, int msmsMultiCount, int msmsIsoCount, int msmsPeakCount, int msmsPolyCount)
        {
            this.path = path;
            this.msmsMultiCount = msmsMultiCount;
            this.msmsIsoCount = msmsIsoCount;
            this.msmsPeakCount = msmsPeakCount;
            this.msmsPolyCount = msmsPolyCount;
        }

        public int MsmsMultipletCount
        {
            get
            {
                // If the file is absent, Read changes nothing, so the getter returns int.MaxValue
                // and checks the file again on every later call.
                if (msmsMultiCount == int.MaxValue)
                {
                    Read();
                }
                return msmsMultiCount;
            }
        }

        public int MsmsIsoCount
        {
            get
            {
                if (msmsIsoCount == int.MaxValue)
                {
                    Read();
                }
                return msmsIsoCount;
            }
        }

        public int MsmsPeakCount
        {
            get
            {
                if (msmsPeakCount == int.MaxValue)
                {
                    Read();
                }
                return msmsPeakCount;
            }
        }

        public int MsmsPolyCount
        {
            get
            {
                if (msmsPolyCount == int.MaxValue)
                {
                    Read();
                }
                return msmsPolyCount;
            }
        }

        public void Write()
        {
            // Replaces any existing file, then writes the four counts as Int32 in the order
            // multiplet, iso, peak, poly; a count never set is written as int.MaxValue.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            var writer = FileUtils.GetBinaryWriter(path);
            writer.Write(msmsMultiCount);
            writer.Write(msmsIsoCount);
            writer.Write(msmsPeakCount);
            writer.Write(msmsPolyCount);
            writer.Close();
        }

        public void Read()
        {
            if (!File.Exists(path))
            {
                return;
            }
            var reader = FileUtils.GetBinaryReader(path);
            // Must follow the same order as Write, because the file is read value by value with no
            // header.
            msmsMultiCount = reader.ReadInt32();
            msmsIsoCount = reader.ReadInt32();
            msmsPeakCount = reader.ReadInt32();
            msmsPolyCount = reader.ReadInt32();
            reader.Close();
        }

        public void Dispose()
        {
        }
    }
}
