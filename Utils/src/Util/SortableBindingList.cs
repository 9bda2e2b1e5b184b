using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Utils.Util {
    /// <summary>
    /// A binding list that a grid can sort by clicking a column, and that can be sorted by the
    /// name of a property. Sorting keeps equal items in their order.
    /// </summary>
    public class SortableBindingList<T> : BindingList<T> {
        private bool isSorted;
        private ListSortDirection sortDirection;
        private PropertyDescriptor sortProperty;

        public SortableBindingList() {}

        public SortableBindingList(IEnumerable<T> items) : base(items.ToList()) {}

        /// <summary>
        /// Sorts ascending by the property of the given name declared on the given type.
        /// </summary>
        public void Sort(string propertyName, Type type) {
            PropertyDescriptor prop = TypeDescriptor.GetProperties(type)[propertyName];
            if (prop == null) throw new ArgumentException("No property " + propertyName + " in " + type.Name);
            ApplySortCore(prop, ListSortDirection.Ascending);
        }

        protected override bool SupportsSortingCore => true;
        protected override bool IsSortedCore => isSorted;
        protected override ListSortDirection SortDirectionCore => sortDirection;
        protected override PropertyDescriptor SortPropertyCore => sortProperty;

        protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction) {
            List<T> items = (List<T>) Items;
            List<T> sorted = direction == ListSortDirection.Ascending
                ? items.OrderBy(x => prop.GetValue(x), new ObjectComparer()).ToList()
                : items.OrderByDescending(x => prop.GetValue(x), new ObjectComparer()).ToList();
            items.Clear();
            items.AddRange(sorted);
            sortProperty = prop;
            sortDirection = direction;
            isSorted = true;
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        protected override void RemoveSortCore() {
            isSorted = false;
            sortProperty = null;
        }

        /// <summary>
        /// Compares values that are comparable, otherwise their texts; nulls come first.
        /// </summary>
        private class ObjectComparer : IComparer<object> {
            public int Compare(object x, object y) {
                if (x == null) return y == null ? 0 : -1;
                if (y == null) return 1;
                if (x is IComparable c && x.GetType() == y.GetType()) return c.CompareTo(y);
                return string.CompareOrdinal(x.ToString(), y.ToString());
            }
        }
    }
}
