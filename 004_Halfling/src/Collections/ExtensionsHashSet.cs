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
    }
}
