using System;
using System.Collections.Generic;

namespace Halfling.Collections
{
    public static class ExtensionsICollection
    {
        /// <summary>
        /// Adds each item in turn, as the collection's own Add would (a set skips items it holds).
        /// </summary>
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            if (collection == null)
                throw new ArgumentNullException(nameof(collection));
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            foreach (T item in items)
            {
                collection.Add(item);
            }
        }
    }
}
