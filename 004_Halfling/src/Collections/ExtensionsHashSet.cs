using System;
using System.Collections.Generic;

namespace Halfling.Collections
{
    public static class ExtensionsHashSet
    {
        /// <summary>
        /// Returns some item of the set, without saying which; throws if the set is empty. Handy for
        /// a set known to hold exactly one item.
        /// </summary>
        public static T GetAnyItem<T>(this HashSet<T> set)
        {
            if (set == null)
                throw new ArgumentNullException(nameof(set));

            using (var enumerator = set.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                    throw new InvalidOperationException("The set is empty.");

                return enumerator.Current;
            }
        }

        /// <summary>
        /// Removes each of the items that the set holds; returns how many were removed.
        /// </summary>
        public static int RemoveRange<T>(this HashSet<T> set, IEnumerable<T> items)
        {
            if (set == null)
                throw new ArgumentNullException(nameof(set));
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            int removed = 0;
            foreach (T item in items)
            {
                if (set.Remove(item))
                    removed++;
            }
            return removed;
        }
    }
}
