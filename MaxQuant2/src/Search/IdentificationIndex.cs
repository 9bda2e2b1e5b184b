/*
 * Identifies a spectrum identification by scan number and precursor byte. The binary form is an
 * Int32 followed by one byte, written and read in that order.
 */
using System;
using System.IO;

namespace MaxQuant2.Search
{
    public class IdentificationIndex : IComparable<IdentificationIndex>
    {
        private readonly int scanNumber;
        private readonly byte precursor;

        public IdentificationIndex(int scanNumber, byte precursor)
        {
            this.scanNumber = scanNumber;
            this.precursor = precursor;
        }

        public IdentificationIndex(BinaryReader reader)
        {
            scanNumber = reader.ReadInt32();
            precursor = reader.ReadByte();
        }

        public int ScanNumber
        {
            get { return scanNumber; }
        }

        public byte Precursor
        {
            get { return precursor; }
        }

        public int CompareTo(IdentificationIndex other)
        {
            // Sorts by scan, then by precursor, e.g. (5,1) < (5,2) < (6,0).
            return scanNumber != other.scanNumber ? scanNumber.CompareTo(other.scanNumber) : precursor.CompareTo(other.precursor);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact type, so an instance of a subclass never equals this type.
            return obj.GetType() == typeof (IdentificationIndex) && Equals((IdentificationIndex) obj);
        }

        public bool Equals(IdentificationIndex other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return other.scanNumber == scanNumber && other.precursor == precursor;
        }

        public override int GetHashCode()
        {
            // Multiplication binds before XOR, e.g. scan 2 and precursor 1 give 794 ^ 1 = 795.
            // Equal indices always get equal hashes.
            return scanNumber * 397 ^ precursor;
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(scanNumber);
            writer.Write(precursor);
        }
    }
}
