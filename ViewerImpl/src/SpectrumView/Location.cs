/*
 * Holds an inclusive integer range given by start and length. It can be written to and read back
 * from a binary stream as three Int32 values in the order start, length, end.
 */
using System.IO;


namespace ViewerImpl.SpectrumView
{
    public class Location
    {
        private readonly int start;
        private readonly int length;
        private readonly int end;
        /// <summary>
        /// Reads end as stored instead of recomputing it, so the read order must match the order
        /// used in Write.
        /// </summary>
        public Location(BinaryReader reader)
        {
            start = reader.ReadInt32();
            length = reader.ReadInt32();
            end = reader.ReadInt32();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(start);
            writer.Write(length);
            writer.Write(end);
        }

        /// <summary>
        /// end is inclusive: start 10 and length 5 give end 14, which ToString prints as "10 ...
        /// 14".
        /// </summary>
        public Location(int start, int length)
        {
            this.start = start;
            this.length = length;
            end = start + length - 1;
        }

        public int Start
        {
            get { return start; }
        }

        public int End
        {
            get { return end; }
        }

        public int Length
        {
            get { return length; }
        }
        public override string ToString()
        {
            return start + " ... " + end;

        }
    }

}
