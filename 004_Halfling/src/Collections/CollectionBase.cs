using System;
using System.Collections;
using System.Collections.Generic;

namespace Halfling.Collections
{
    /// <summary>
    /// A base for custom collections: a subclass supplies the core members, and the rest of
    /// <see cref="ICollection{T}"/> comes from them.
    /// </summary>
    public abstract class CollectionBase<T> : ICollection<T>, IReadOnlyCollection<T>
    {
        public abstract int Count { get; }

        public virtual bool IsReadOnly => false;

        public abstract void Add(T item);

        public abstract bool Remove(T item);

        public abstract void Clear();

        public abstract bool Contains(T item);

        public abstract IEnumerator<T> GetEnumerator();

        /// <summary>
        /// Adds each item in turn through <see cref="Add"/>.
        /// </summary>
        public virtual void AddRange(IEnumerable<T> items)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            foreach (T item in items)
                Add(item);
        }

        public virtual void CopyTo(T[] array, int arrayIndex)
        {
            if (array == null)
                throw new ArgumentNullException(nameof(array));
            if (arrayIndex < 0 || arrayIndex + Count > array.Length)
                throw new ArgumentOutOfRangeException(nameof(arrayIndex));

            foreach (T item in this)
                array[arrayIndex++] = item;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
