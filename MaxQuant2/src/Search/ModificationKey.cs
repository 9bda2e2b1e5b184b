/*
 * Turns a dictionary from (ushort, char) pairs to integer counts into a key with value equality,
 * so two dictionaries with the same entries compare equal and hash alike. The constructor sorts
 * the pairs and stores the counts in matching order, which makes the dictionary's own enumeration
 * order irrelevant. Equals compares both arrays, and GetHashCode caches its result.
 */
using System;
using System.Collections.Generic;
using BasicLib.Util;
using Utils.Util;

namespace MaxQuant2.Search
{
    public class ModificationKey
    {
        private readonly Tuple<ushort, char>[] q1;
        private readonly int[] q2;
        private int hash;

        public ModificationKey(IDictionary<Tuple<ushort, char>, int> dict)
        {
            q1 = ArrayUtils.GetKeys(dict);
            // Sorting fixes a canonical order: Tuple compares by the ushort first, then by the
            // char, so q2[i] always belongs to q1[i].
            Array.Sort(q1);
            q2 = new int[q1.Length];
            for (var index = 0; index < q2.Length; index++)
            {
                q2[index] = dict[q1[index]];
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            return obj.GetType() == typeof (ModificationKey) && Equals((ModificationKey) obj);
        }

        public bool Equals(ModificationKey other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return ArrayUtils.EqualArrays(other.q1, q1) && ArrayUtils.EqualArrays(other.q2, q2);
        }

        public override int GetHashCode()
        {
            // Zero marks a hash not yet computed; a real result of zero is simply recomputed each
            // call, giving the same value because the arrays are readonly.
            if (hash == 0)
            {
                hash = ((q1 != null ? ArrayUtil.GetArrayHashCode(q1) : 0)*397) ^ (q2 != null ? ArrayUtil.GetArrayHashCode(q2) : 0);
            }
            return hash;
        }
    }
}
