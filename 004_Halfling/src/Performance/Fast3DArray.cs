using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Halfling.Performance
{
    /// <summary>
    /// A 3D grid stored in one managed array: cell (x, y, z) is item (z * Height + y) * Width + x.
    /// The indexer returns a reference, so cells can be changed in place.
    /// </summary>
    public class Fast3DArray<T> : IEnumerable<T>
    {
        private readonly int _width;
        private readonly int _height;
        private readonly int _depth;
        private readonly T[] _array;

        /// <summary>
        /// Constructs a grid of default items.
        /// </summary>
        public Fast3DArray(int width, int height, int depth)
        {
            if (width < 0)
                throw new ArgumentOutOfRangeException(nameof(width));

            if (height < 0)
                throw new ArgumentOutOfRangeException(nameof(height));

            if (depth < 0)
                throw new ArgumentOutOfRangeException(nameof(depth));

            _width = width;
            _height = height;
            _depth = depth;
            _array = new T[checked(width * height * depth)];
        }

        /// <summary>
        /// The size along x.
        /// </summary>
        public int Width
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _width; }
        }

        /// <summary>
        /// The size along y.
        /// </summary>
        public int Height
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _height; }
        }

        /// <summary>
        /// The size along z.
        /// </summary>
        public int Depth
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _depth; }
        }

        /// <summary>
        /// The cell at (x, y, z). Throws <see cref="IndexOutOfRangeException"/> outside the grid.
        /// </summary>
        public ref T this[int x, int y, int z]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if ((uint)x >= (uint)_width || (uint)y >= (uint)_height || (uint)z >= (uint)_depth)
                    throw new IndexOutOfRangeException($"Cell ({x}, {y}, {z}) is outside the {_width} x {_height} x {_depth} grid.");

                return ref _array[(z * _height + y) * _width + x];
            }
        }

        /// <summary>
        /// Sets every cell to default.
        /// </summary>
        public void Clear()
        {
            Array.Clear(_array);
        }

        /// <summary>
        /// Enumerates the cells with x changing fastest, then y, then z.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)_array).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
