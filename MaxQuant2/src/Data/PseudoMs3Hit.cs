/*
 * Ties a link index and two isotope indices to a list of loose fragments and a list of fragment
 * sets, and serialises that whole tree. Write emits the three ints, then the fragment array, then
 * the set array, each array with its own count prefix. ReadElement consumes them in the same
 * order, delegating the nested arrays to the ReadArray methods of the other two types.
 */
using System.IO;
using Utils.Util;

namespace MaxQuant2.Data
{
    public class PseudoMs3Hit
    {
        int linkIndex;
        int aifIsotopeIndex;
        int fullIsotopeIndex;
        /// <summary>
        /// No constructor initialises these arrays, so both are null on a new instance and must be
        /// assigned before Write, which reads their Length.
        /// </summary>
        public PseudoMs3Fragment[] fragments;
        public PseudoMs3FragmentSet[] fragmentSets;

        public int LinkIndex { get { return linkIndex; } set { linkIndex = value; } }
        public int AifIsotopeIndex { get { return aifIsotopeIndex; } set { aifIsotopeIndex = value; } }
        public int FullIsotopeIndex { get { return fullIsotopeIndex; } set { fullIsotopeIndex = value; } }

        public static PseudoMs3Hit[] ReadArray(BinaryReader reader)
        {
            int num = reader.ReadInt32();
            PseudoMs3Hit[] array = new PseudoMs3Hit[num];
            for (int i = 0; i < num; i++)
            {
                array[i] = PseudoMs3Hit.ReadElement(reader);
            }

            return array;
        }

        public static PseudoMs3Hit ReadElement(BinaryReader reader)
        {
            PseudoMs3Hit element = new PseudoMs3Hit();
            element.LinkIndex = reader.ReadInt32();
            element.AifIsotopeIndex = reader.ReadInt32();
            element.FullIsotopeIndex = reader.ReadInt32();
            element.fragments = PseudoMs3Fragment.ReadArray(reader);
            // The fragment sets follow the loose fragments in the stream. Swapping these two reads
            // would parse a set's relationType string as fragment fields.
            element.fragmentSets = PseudoMs3FragmentSet.ReadArray(reader);
            return element;
        }

        public static void Write(PseudoMs3Hit[] hits, BinaryWriter writer)
        {
            // The Int32 count lets ReadArray size its array before reading any hit.
            writer.Write(hits.Length);

            foreach (var hit in hits)
            {
                Write(hit, writer);
            }
        }

        public static void Write(PseudoMs3Hit hit, BinaryWriter writer)
        {
            writer.Write(hit.LinkIndex);
            writer.Write(hit.AifIsotopeIndex);
            writer.Write(hit.FullIsotopeIndex);
            PseudoMs3Fragment.Write(hit.fragments, writer);
            PseudoMs3FragmentSet.Write(hit.fragmentSets, writer);
        }
    }
}
