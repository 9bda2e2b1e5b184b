/*
 * Wraps an ordered list of MassList objects. It supports indexed access, appending, reordering by
 * average mass, filtering out lists with one element, and removing lists by index.
 */
using System;
using System.Collections.Generic;
using BasicLib.Util;

namespace MaxQuant2.Matching
{
    public class MassListSet
    {
        private List<MassList> massLists = new List<MassList>();

        /// <summary>
        /// The given list is used directly as the backing store, not copied.
        /// </summary>
        private MassListSet(List<MassList> massLists)
        {
            this.massLists = massLists;
        }

        internal MassListSet()
        {
        }

        internal int Count
        {
            get { return this.massLists.Count; }
        }

        internal void Add(MassList list)
        {
            this.massLists.Add(list);
        }

        internal MassList this[int i]
        {
            get { return this.massLists[i]; }
        }

        private MassListSet SubList(int[] indices)
        {
            return new MassListSet(ArrayUtils.SubList(this.massLists, indices));
        }

        /// <summary>
        /// The average masses and the lists are reordered by the same index permutation from
        /// ArrayUtils.Order, so masses[i] stays the AvMass of the returned set's element i. This
        /// set is emptied, so afterwards only the returned set holds the lists.
        /// </summary>
        internal MassListSet Sort(out double[] masses)
        {            
            masses = new double[this.massLists.Count];
            for (int i = 0; i < masses.Length; i++)
            {
                masses[i] = this.massLists[i].AvMass;
            }

            int[] indices = ArrayUtils.Order(masses);

            masses = ArrayUtils.SubArray(masses, indices);

            List<MassList> sortedLists = ArrayUtils.SubList(massLists, indices);
            massLists.Clear();

            return new MassListSet(sortedLists);
        }

        internal void AddRange(MassListSet lists)
        {
            for (int i = 0; i < lists.Count; i++)
            {
                this.massLists.Add(lists[i]);
            }
        }

        /// <summary>
        /// Keeps lists whose Count is above 1 and returns them as a new set, leaving this set
        /// unchanged.
        /// </summary>
        internal MassListSet RemoveSingletons()
        {
            List<int> nonSingletons = new List<int>();
            for (int i = 0; i < this.massLists.Count; i++)
            {
                if (this.massLists[i].Count > 1) nonSingletons.Add(i);
            }
            return this.SubList(nonSingletons.ToArray());
        }

        /// <summary>
        /// After this the backing list is null, so any further member call on this set throws
        /// NullReferenceException.
        /// </summary>
        internal void Dispose()
        {
            this.massLists.Clear();
            this.massLists = null;
        }

        /// <summary>
        /// The caller's array is sorted in place so that BinarySearch can test membership.
        /// Duplicate or out-of-range indices have no effect; for example, removing {3,1} from five
        /// lists keeps the lists at indices 0, 2 and 4 in their order.
        /// </summary>
        internal void Remove(int[] ints)
        {
            Array.Sort(ints);

            List<MassList> survivingLists = new List<MassList>();
            for (int i = 0; i < this.massLists.Count; i++)
            {
                if (Array.BinarySearch(ints, i) < 0)
                {
                    survivingLists.Add(this.massLists[i]);
                }
            }

            this.massLists.Clear();
            this.massLists = survivingLists;
        }
    }
}
