/*
 * Groups fragments under a relation-type label and a validity flag, and serialises the group. Each
 * record holds relationType, then valid, then a count-prefixed fragment array delegated to
 * PseudoMs3Fragment, and ReadElement reads these parts in that same order.
 */
using System.IO;
using Utils.Util;

namespace MaxQuant2.Data
{
    public class PseudoMs3FragmentSet
    {
        public bool valid;
        public string relationType;
        public PseudoMs3Fragment[] fragments;

        /// <summary>
        /// Only valid is set here. relationType and fragments stay null until they are assigned or
        /// read, and Write on such an instance throws, because a null string is rejected and the
        /// fragment array's Length is read.
        /// </summary>
        public PseudoMs3FragmentSet()
        {
            this.valid = false;
        }

        /// <summary>
        /// Count-prefixed like PseudoMs3Fragment.ReadArray, with each set also carrying its own
        /// nested fragment count.
        /// </summary>
        public static PseudoMs3FragmentSet[] ReadArray(BinaryReader reader)
        {
            int num = reader.ReadInt32();
            PseudoMs3FragmentSet[] array = new PseudoMs3FragmentSet[num];
            for (int i = 0; i < num; i++)
            {
                array[i] = PseudoMs3FragmentSet.ReadElement(reader);
            }

            return array;
        }

        public static PseudoMs3FragmentSet ReadElement(BinaryReader reader)
        {
            PseudoMs3FragmentSet element = new PseudoMs3FragmentSet();
            // relationType is read before valid because Write emits them in that order.
            element.relationType = reader.ReadString();
            element.valid = reader.ReadBoolean();
            element.fragments = PseudoMs3Fragment.ReadArray(reader);
            return element;
        }

        public static void Write(PseudoMs3FragmentSet[] fragmentSets, BinaryWriter writer)
        {
            writer.Write(fragmentSets.Length);

            foreach(var fragmentSet in fragmentSets)
            {
                Write(fragmentSet, writer);
            }
        }

        public static void Write(PseudoMs3FragmentSet fragmentSet, BinaryWriter writer)
        {
            writer.Write(fragmentSet.relationType);
            writer.Write(fragmentSet.valid);
            PseudoMs3Fragment.Write(fragmentSet.fragments, writer);
        }
    }
}
