using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Halfling.Geometry;

namespace Halfling.Performance
{
    /// <summary>
    /// A 2D grid stored row-major in one managed array: cell (x, y) is item y * Width + x. The
    /// indexers return references, so struct cells can be changed in place.
    /// </summary>
    public class Fast2DArray<T> : IEnumerable<T>, ICloneable
    {
        private readonly int _width;
        private readonly int _height;
        private readonly T[] _array;

        /// <summary>
        /// Constructs a grid of default items.
        /// </summary>
        public Fast2DArray(int width, int height)
        {
            if (width < 0)
                throw new ArgumentOutOfRangeException(nameof(width));

            if (height < 0)
                throw new ArgumentOutOfRangeException(nameof(height));

            _width = width;
            _height = height;
            _array = new T[checked(width * height)];
        }

        /// <summary>
        /// Constructs a grid holding a copy of another's items. Reference items are shared, not
        /// cloned.
        /// </summary>
        public Fast2DArray(Fast2DArray<T> copyFrom)
        {
            if (copyFrom == null)
                throw new ArgumentNullException(nameof(copyFrom));

            _width = copyFrom._width;
            _height = copyFrom._height;
            _array = (T[])copyFrom._array.Clone();
        }

        /// <summary>
        /// The width of the grid.
        /// </summary>
        public int Width
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _width; }
        }

        /// <summary>
        /// The height of the grid.
        /// </summary>
        public int Height
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _height; }
        }

        /// <summary>
        /// The cell at (x, y). Throws <see cref="IndexOutOfRangeException"/> outside the grid.
        /// </summary>
        public ref T this[int x, int y]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // The row-major index alone would let an x past the width reach the next row.
                if ((uint)x >= (uint)_width || (uint)y >= (uint)_height)
                    throw new IndexOutOfRangeException($"Cell ({x}, {y}) is outside the {_width} x {_height} grid.");

                return ref _array[y * _width + x];
            }
        }

        /// <summary>
        /// The cell at the given position.
        /// </summary>
        public ref T this[IntVector2 cell]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return ref this[cell.X, cell.Y]; }
        }

        /// <summary>
        /// Sets every cell to default.
        /// </summary>
        public void Clear()
        {
            Array.Clear(_array);
        }

        /// <summary>
        /// A grid of the same size with a copy of the items (a shallow copy).
        /// </summary>
        public Fast2DArray<T> Clone()
        {
            return new Fast2DArray<T>(this);
        }

        object ICloneable.Clone() => Clone();

        /// <summary>
        /// Enumerates the cells row by row.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)_array).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
