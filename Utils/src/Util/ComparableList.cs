/*
 * Wraps a list so it can serve as a dictionary or set key, with element-wise equality and a
 * matching hash.
 */
using System.Collections.Generic;
using BasicLib.Util;

namespace Utils.Util {
    public class ComparableList<T>
    {
        private readonly IList<T> list;

        public ComparableList(IList<T> list)
        {
            // Keeps the caller's reference, so changing that list later changes equality and hash
            // while the wrapper is in use as a key.
            this.list = list;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (!(obj is ComparableList<T>)) return false;

            return this.Equals((ComparableList<T>)obj);
        }

        public bool Equals(ComparableList<T> other)
        {
            if (ReferenceEquals(null, other)) return false;
            return ReferenceEquals(this, other) || other.list.EqualArrays(this.list);
        }

        public override int GetHashCode()
        {
            int hash = 0;
            // Amounts to hash = 28 * hash + h, so order matters: element hashes 1 and 2 give 30.
            // Null elements throw.
            foreach (T t in this.list) hash += 27 * hash + t.GetHashCode();

            return hash;
        }

        public IList<T> GetList()
        {
            return this.list;
        }
    }
}
