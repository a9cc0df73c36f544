using System;

namespace Halfling
{
    public static partial class Util
    {
        /// <summary>
        /// Exchanges the two values.
        /// </summary>
        public static void Swap<T>(ref T a, ref T b)
        {
            (a, b) = (b, a);
        }

        /// <summary>
        /// Makes <paramref name="array"/> hold at least <paramref name="capacity"/> items. A
        /// shorter (or null) array is replaced by one of
        /// max(<paramref name="capacity"/>, old length × <paramref name="growthFactor"/>) items, so
        /// repeated small growth does not reallocate each time; with
        /// <paramref name="keepContents"/> the old items are copied over. A long enough array is
        /// left alone.
        /// </summary>
        public static void EnsureCapacity<T>(ref T[] array, int capacity, bool keepContents = true, float growthFactor = 2f)
        {
            if (capacity < 0)
                throw new ArgumentOutOfRangeException(nameof(capacity));

            int oldLength = array?.Length ?? 0;
            if (oldLength >= capacity && array != null)
                return;

            int grown = (int)Math.Min(int.MaxValue, oldLength * (double)growthFactor);
            var newArray = new T[Math.Max(capacity, grown)];
            if (keepContents && array != null)
                Array.Copy(array, newArray, oldLength);
            array = newArray;
        }
    }
}
