using System;
using System.Collections;
using System.Collections.Generic;

namespace Halfling.Collections
{
    /// <summary>
    /// A set that keeps its items in the order they were added and can be indexed. Removing an item
    /// keeps the order of the rest, so iteration order never depends on hashing; that makes it safe
    /// where every machine must walk the items in the same order.
    /// </summary>
    public class OrderedSet<T> : IReadOnlyList<T>, ICollection<T> where T : notnull
    {
        private readonly List<T> _items = new List<T>();
        private readonly Dictionary<T, int> _indices;

        public OrderedSet()
        {
            _indices = new Dictionary<T, int>();
        }

        public OrderedSet(IEqualityComparer<T>? comparer)
        {
            _indices = new Dictionary<T, int>(comparer);
        }

        public int Count => _items.Count;

        bool ICollection<T>.IsReadOnly => false;

        /// <summary>
        /// The item at the given place in adding order.
        /// </summary>
        public T this[int index] => _items[index];

        /// <summary>
        /// Adds the item at the end. Returns false, changing nothing, if it is already here.
        /// </summary>
        public bool Add(T item)
        {
            if (!_indices.TryAdd(item, _items.Count))
                return false;

            _items.Add(item);
            return true;
        }

        void ICollection<T>.Add(T item) => Add(item);

        /// <summary>
        /// Adds each item in turn; items already here are skipped.
        /// </summary>
        public void AddMany(IEnumerable<T> items)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            foreach (T item in items)
                Add(item);
        }

        public bool Contains(T item) => _indices.ContainsKey(item);

        public int IndexOf(T item) => _indices.TryGetValue(item, out int index) ? index : -1;

        /// <summary>
        /// Removes the item; the items after it move down one place, keeping their order.
        /// </summary>
        public bool Remove(T item)
        {
            if (!_indices.Remove(item, out int index))
                return false;

            _items.RemoveAt(index);
            for (int i = index; i < _items.Count; i++)
                _indices[_items[i]] = i;
            return true;
        }

        public void Clear()
        {
            _items.Clear();
            _indices.Clear();
        }

        public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

        public List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
