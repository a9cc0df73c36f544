using System;
using System.Collections.Generic;
using System.Security;

namespace Halfling.Collections
{
    /// <summary>Utilities for common code in this library.</summary>
    internal static class Util
    {
        /// <summary>Determines whether the given type is cloneable, and whether that clone
        ///     can be created by a simple '<c>object</c>' assignment.</summary>
        /// <param name="type">The type to test.</param>
        /// <param name="isValue">Receives a value indicating if the given type is a value type.</param>
        /// <returns>'true' if <paramref name="type"/> is cloneable, otherwise 'false'.</returns>
        public static bool IsCloneableType(Type type, out bool isValue)
        {
            // isValue is reset first so that every return path leaves it defined, including the
            // ICloneable path.
            isValue = false;

            // ICloneable is tested before IsValueType. A struct that implements ICloneable
            // therefore returns true with isValue still false, and must be cloned rather than
            // copied.
            if (typeof(ICloneable).IsAssignableFrom(type))
            {
                return true;
            }

            // Any other value type counts as cloneable because assigning it copies its contents.
            if (type.IsValueType)
            {
                isValue = true;
                return true;
            }

            return false;
        }


        /// <summary>Gets the simple name of a class, without any generic arguments.</summary>
        /// <param name="type">The type to derive the name from.</param>
        /// <returns>The simple name of <paramref name="type"/>.</returns>
        public static string SimpleClassName(Type type)
        {
            string name = type.Name;
            // Generic type names carry a suffix, so "Dictionary`2" becomes "Dictionary". A name
            // that begins with '<' cuts to an empty string.
            int index = name.IndexOfAny(new char[] { '<', '{', '`' });

            if (index >= 0)
            {
                name = name.Substring(0, index);
            }

            return name;
        }


        /// <summary>Creates an enumerable that only enumerates another enumerable;
        ///     this is mostly useful for wrapping an implementing type.</summary>
        /// <typeparam name="T">The type of item enumerated by the iterator.</typeparam>
        /// <param name="wrapped">The enumerable to wrap.</param>
        /// <returns>An enumerable that wraps the given iterator.</returns>
        public static IEnumerable<T> CreateEnumerableWrapper<T>(IEnumerable<T> wrapped)
        {
            // The wrapper exposes only enumeration. Casting the result back to the wrapped
            // collection type fails.
            return new WrapEnumerable<T>(wrapped);
        }


        /// <summary>An enumerable that wraps another enumerable, allowing use of extension
        ///     methods.</summary>
        [Serializable]
        private class WrapEnumerable<T> : IEnumerable<T>
        {
            public WrapEnumerable(IEnumerable<T> wrapped)
            {
                this.wrapped = wrapped;
            }


            public IEnumerator<T> GetEnumerator()
            {
                return wrapped.GetEnumerator();
            }


            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return ((System.Collections.IEnumerable)wrapped).GetEnumerator();
            }


            /// <summary>The wrapped enumerable.</summary>
            private readonly IEnumerable<T> wrapped;
        }


        /// <summary>Gets a hash value for a particular object, handling <c>null</c> correctly.</summary>
        /// <typeparam name="T">The type of the item to get the hash code for.</typeparam>
        /// <param name="item">The item to get the hash code for.</param>
        /// <param name="equalityComparer">A function to compare equality of items with.</param>
        /// <returns>A hash code for the given item.</returns>
        public static int GetHashCode<T>(T item, IEqualityComparer<T> equalityComparer)
        {
            // For a non-nullable value type this test is always false. The comparer is never
            // called with null.
            if (item == null)
            {
                // Every null shares this one constant, so all nulls hash equal whatever the
                // comparer.
                return null_hash_code;
            }
            else
            {
                return equalityComparer.GetHashCode(item);
            }
        }


        /// <summary>A predefined hash code for a <c>null</c> value.</summary>
        public const int null_hash_code = 394715708;
    }
}
