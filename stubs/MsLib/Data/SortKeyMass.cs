// Stand-in for MsLib.Data.SortKeyMass (maker's library, not available): an MS/MS precursor with
// its m/z, charge, mass and fragmentation, ordered by mass.
using System;
using MsLib.Fragment;

namespace MsLib.Data
{
    public class SortKeyMass : IComparable<SortKeyMass>
    {
        public double Mz;
        public double Mass;
        public int Charge;
        public FragmentationTypeEnum FragType;

        /// <summary>
        /// The MS/MS scan's index.
        /// </summary>
        public int Ind;

        public byte Precursor;

        public int CompareTo(SortKeyMass other)
        {
            return Mass.CompareTo(other.Mass);
        }
    }
}
