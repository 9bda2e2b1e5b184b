// Stand-in for the maker's BasicLib.Data.EquatableArray: an array that is equal to another, and hashes alike,
// when their elements are equal, so that it can be a dictionary key.
using System.Collections.Generic;

namespace BasicLib.Data {
	public class EquatableArray<T> {
		public T[] Array { get; }

		public EquatableArray(T[] array) {
			Array = array;
		}

		public override bool Equals(object obj) {
			EquatableArray<T> other = obj as EquatableArray<T>;
			if (other == null || other.Array.Length != Array.Length) {
				return false;
			}
			EqualityComparer<T> c = EqualityComparer<T>.Default;
			for (int i = 0; i < Array.Length; i++) {
				if (!c.Equals(Array[i], other.Array[i])) {
					return false;
				}
			}
			return true;
		}

		public override int GetHashCode() {
			int h = 17;
			foreach (T t in Array) {
				h = h * 31 + (t == null ? 0 : t.GetHashCode());
			}
			return h;
		}
	}
}
