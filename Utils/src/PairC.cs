using System;
using System.Collections.Generic;

namespace Utils
{
    /// <summary>
    /// A pair of two values that compares by the first value, then by the second, so arrays of
    /// pairs can be sorted and binary searched.
    /// </summary>
    [Serializable]
    public class PairC<T1, T2> : IComparable<PairC<T1, T2>>
    {
        public PairC(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }

        public T1 First { get; set; }
        public T2 Second { get; set; }

        public int CompareTo(PairC<T1, T2> other)
        {
            int c = Comparer<T1>.Default.Compare(First, other.First);
            return c != 0 ? c : Comparer<T2>.Default.Compare(Second, other.Second);
        }

        public override bool Equals(object obj)
        {
            PairC<T1, T2> other = obj as PairC<T1, T2>;
            return other != null && EqualityComparer<T1>.Default.Equals(First, other.First) &&
                   EqualityComparer<T2>.Default.Equals(Second, other.Second);
        }

        public override int GetHashCode()
        {
            return EqualityComparer<T1>.Default.GetHashCode(First) * 31 + EqualityComparer<T2>.Default.GetHashCode(Second);
        }
    }
}
