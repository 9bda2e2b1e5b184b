// Stand-in for the maker's BasicLib.Data.Cache: a dictionary that holds at most MaxEntries items and
// drops the oldest ones when more are added.
using System.Collections.Generic;

namespace BasicLib.Data {
	public class Cache<TKey, TValue> : Dictionary<TKey, TValue> {
		private readonly Queue<TKey> order = new Queue<TKey>();

		/// <summary>The largest number of entries kept; 0 or less means no limit.</summary>
		public int MaxEntries { get; set; }

		public new void Add(TKey key, TValue value) {
			base.Add(key, value);
			order.Enqueue(key);
			while (MaxEntries > 0 && Count > MaxEntries) {
				Remove(order.Dequeue());
			}
		}

		public new void Clear() {
			base.Clear();
			order.Clear();
		}
	}
}
