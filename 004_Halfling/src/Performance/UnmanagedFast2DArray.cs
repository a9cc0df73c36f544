using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Halfling.Performance
{
    /// <summary>
    /// A 2-dimensional array backed by an unmanaged array.
    /// </summary>
    public unsafe partial class UnmanagedFast2DArray<T> : IDisposable, IEnumerable<T>, ICloneable, IGenericSerializable, IGenericContentDeserializable where T : unmanaged
    {
        private int _width;
        private int _height;
        private T* _array;

        /// <summary>
        /// The width of the 2D array.
        /// </summary>
        public int Width
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _width; }
        }

        /// <summary>
        /// The height of the 2D array.
        /// </summary>
        public int Height
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _height; }
        }

        /// <summary>
        /// Gets a value in the array. Throws <see cref="IndexOutOfRangeException"/> outside the grid.
        /// </summary>
        public ref T this[int x, int y]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if ((uint)x >= (uint)_width || (uint)y >= (uint)_height)
                    throw new IndexOutOfRangeException($"Cell ({x}, {y}) is outside the {_width} x {_height} grid.");

                return ref _array[y * _width + x];
            }
        }

        /// <summary>
        /// Gets a value in the array.
        /// </summary>
        public ref T this[IntVector2 cell]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return ref this[cell.X, cell.Y]; }
        }

        /// <summary>
        /// A pointer to the beginning of the unmanaged array.
        /// </summary>
        public T* InternalArray
        {
            // The pointer stays valid only until Dispose, and it points at row-major items. Writes
            // through it bypass every bounds check in this class.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _array; }
        }

        /// <summary>
        /// Constructs a new Fast2DArray.
        /// </summary>
        public UnmanagedFast2DArray(int width, int height)
        {
            if (width < 0)
                throw new ArgumentOutOfRangeException(nameof(width));

            if (height < 0)
                throw new ArgumentOutOfRangeException(nameof(height));

            _width = width;
            _height = height;
            // The byte count must fit in an int, or the checked multiply throws OverflowException.
            // For example, a 1000 by 1000 grid of 8-byte items needs 8,000,000 bytes. Every later
            // byte count reuses this same product.
            var lengthInBytes = checked(width * height * sizeof(T));
            // The block is not zeroed, so a grid built by this constructor holds arbitrary items
            // until it is written or Clear is called. Later code treats _array as row-major: cell
            // (x, y) is item y * _width + x.
            _array = (T*)NativeMemory.AlignedAlloc((nuint)lengthInBytes, (nuint)(sizeof(T) & -sizeof(T)));
        }

        /// <summary>
        /// Constructs a new Fast2DArray, copying from a slow array.
        /// </summary>
        public UnmanagedFast2DArray(T[,] copyFrom, bool swapMajorOrder)
        {
            if (copyFrom == null)
                throw new ArgumentNullException(nameof(copyFrom));

            // When swapMajorOrder is true the slow array is indexed [x, y]; otherwise it is [y,
            // x]. For example, with swapMajorOrder false a T[3, 5] gives width 5 and height 3. The
            // same flag meaning holds in every CopyFrom, CopyTo and ToSlowArray overload.
            if (swapMajorOrder)
            {
                _width = copyFrom.GetLength(0);
                _height = copyFrom.GetLength(1);
                
                var lengthInBytes = checked(_width * _height * sizeof(T));
                _array = (T*)NativeMemory.AlignedAlloc((nuint)lengthInBytes, (nuint)(sizeof(T) & -sizeof(T)));

                for (int y = 0; y < _height; ++y)
                {
                    for (int x = 0; x < _width; ++x)
                    {
                        this[x,y] = copyFrom[x,y];
                    }
                }
            }
            else
            {
                _width = copyFrom.GetLength(1);
                _height = copyFrom.GetLength(0);

                var lengthInBytes = checked(_width * _height * sizeof(T));
                _array = (T*)NativeMemory.AlignedAlloc((nuint)lengthInBytes, (nuint)(sizeof(T) & -sizeof(T)));

                for (int y = 0; y < _height; ++y)
                {
                    for (int x = 0; x < _width; ++x)
                    {
                        this[x, y] = copyFrom[y, x];
                    }
                }
            }
        }

        /// <summary>
        /// Constructs a new Fast2DArray, copying from a Fast2DArray.
        /// </summary>
        public UnmanagedFast2DArray(UnmanagedFast2DArray<T> copyFrom)
        {
            if (copyFrom == null)
                throw new ArgumentNullException(nameof(copyFrom));

            // The new grid takes the source's size and a separate buffer, so later writes to
            // either grid do not affect the other.
            _width = copyFrom._width;
            _height = copyFrom._height;

            var lengthInBytes = checked(_width * _height * sizeof(T));
            _array = (T*)NativeMemory.AlignedAlloc((nuint)lengthInBytes, (nuint)(sizeof(T) & -sizeof(T)));

            Unsafe.CopyBlock(_array, copyFrom._array, (uint)lengthInBytes);
        }

        /// <summary>
        /// Constructs a new FastArray2D, deserialising from a serialization reader.
        /// </summary>
        [GenericConstructor]
        protected UnmanagedFast2DArray(GenericSerialReader reader, System.Reflection.MemberInfo? member, ProgressTracker? pt)
            : this(reader.Read<T[,]>(ReadFlags.None, pt, member), false)
        { }

        /// <summary>
        /// Destructs the 2D array.
        /// </summary>
        ~UnmanagedFast2DArray()
        {
            // The unmanaged block is not reclaimed by the garbage collector, so the finalizer
            // frees it if Dispose was never called.
            Dispose();
        }

        /// <summary>
        /// Releases resources used by this Fast2DArray.
        /// </summary>
        public void Dispose()
        {
            // The null check makes Dispose safe to call more than once. A later finalizer call
            // after an explicit Dispose frees nothing.
            if (_array != null)
            {
                NativeMemory.AlignedFree(_array);
                // Clearing the pointer stops a second Dispose from freeing the same block twice.
                // It also makes InternalArray return null from then on.
                _array = null;
            }
        }

        /// <summary>
        /// Sets all elements in the array to 0.
        /// </summary>
        public void Clear()
        {
            var lengthInBytes = _width * _height * sizeof(T);
            // All-zero bytes give default(T) for any unmanaged T, so every item becomes its
            // default value.
            Unsafe.InitBlock(_array, 0, (uint)lengthInBytes);
        }

        /// <summary>
        /// Returns an enumerator that iterates through the items in the 2D array.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            for (int y = 0; y < _height; ++y)
            {
                for (int x = 0; x < _width; ++x)
                {
                    // Items are yielded as copies in row-major order, matching their order in
                    // memory.
                    yield return this[x, y];
                }
            }
        }

        /// <summary>
        /// Returns an enumerator that iterates through the items in the 2D array.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Copies the contents of the specified array into this array.
        /// </summary>
        public void CopyFrom(UnmanagedFast2DArray<T> sourceArray)
        {
            if (sourceArray == null)
                throw new ArgumentNullException(nameof(sourceArray));

            // Only grids of identical size are accepted, because the copy is a single whole-buffer
            // block.
            if (sourceArray._width != _width || sourceArray._height != _height)
                throw new ArgumentException("The width and height of the specified array must be identical to this Fast2DArray.");

            var lengthInBytes = _width * _height * sizeof(T);
            Unsafe.CopyBlock(_array, sourceArray._array, (uint)lengthInBytes);
        }

        /// <summary>
        /// Copies the contents of the specified array into this array.
        /// </summary>
        public void CopyFrom(UnmanagedFast2DArray<T> sourceArray, 
            int sourceX, int sourceY, 
            int destX, int destY,
            int width, int height)
        {
            if (sourceArray == null)
                throw new ArgumentNullException(nameof(sourceArray));

            // Here the block covers both grids entirely and their sizes match, so one whole-buffer
            // copy replaces the row loop. No bounds check is needed because the equal sizes
            // already prove the block fits.
            if (sourceX == 0 && sourceY == 0 &&
                destX == 0 && destY == 0 &&
                width == _width && width == sourceArray._width &&
                height == _height && height == sourceArray._height)
            {
                var lengthInBytes = width * height * sizeof(T);
                Unsafe.CopyBlock(_array, sourceArray._array, (uint)lengthInBytes);
                return;
            }

            // Both bounds checks run before anything is written, so a call that throws leaves this
            // grid unchanged.
            if (destX < 0 || destY < 0 ||
                (destX + width) > _width || (destY + height) > _height)
            {
                throw new ArgumentException("Dest coordinates are out of bounds.");
            }

            if (sourceX < 0 || sourceY < 0 ||
                (sourceX + width) > sourceArray._width || (sourceY + height) > sourceArray._height)
            {
                throw new ArgumentException("Source coordinates are out of bounds.");
            }

            // Each block row is contiguous in both grids, so one CopyBlock per row is enough. For
            // example, a 4 by 2 block at source (1, 3) in a grid of width 10 copies items 31..34
            // and then 41..44.
            for (int y = 0; y < height; y++)
            {
                // The offsets count items, not bytes, because adding them to a T* already scales
                // by sizeof(T). Only the length passed to CopyBlock is multiplied into bytes.
                var sourceOffset = (sourceY + y) * sourceArray._width + sourceX;
                var destOffset = (destY + y) * _width + destX;
                var bytes = width * sizeof(T);
                Unsafe.CopyBlock(_array + destOffset, sourceArray._array + sourceOffset, (uint)bytes);
            }
        }

        /// <summary>
        /// Copies the contents of the specified slow array into this array.
        /// </summary>
        public void CopyFrom(T[,] sourceArray, bool swapMajorOrder)
        {
            if (sourceArray == null)
                throw new ArgumentNullException(nameof(sourceArray));

            if (swapMajorOrder)
            {
                int width = sourceArray.GetLength(0);
                int height = sourceArray.GetLength(1);

                // The size must match exactly after the flag is applied. For a T[4, 2] with
                // swapMajorOrder true the required size is width 4 by height 2.
                if (width != _width || height != _height)
                    throw new ArgumentException("The width and height of the specified array must be identical to this Fast2DArray.");

                for (int y = 0; y < _height; y++)
                {
                    for (int x = 0; x < _width; x++)
                    {
                        this[x,y] = sourceArray[x,y];
                    }
                }
            }
            else
            {
                int width = sourceArray.GetLength(1);
                int height = sourceArray.GetLength(0);

                if (width != _width || height != _height)
                    throw new ArgumentException("The width and height of the specified array must be identical to this Fast2DArray.");

                for (int y = 0; y < _height; y++)
                {
                    for (int x = 0; x < _width; x++)
                    {
                        this[x, y] = sourceArray[y, x];
                    }
                }
            }
        }

        /// <summary>
        /// Copies the contents of the specified slow array into a block of this array.
        /// </summary>
        public void CopyFrom(T[,] sourceArray, 
            int sourceX, int sourceY, 
            int destX, int destY,
            int width, int height,
            bool swapMajorOrder)
        {
            if (sourceArray == null)
                throw new ArgumentNullException(nameof(sourceArray));

            // The destination bounds are checked before the source bounds, and both checks run
            // before any item is written.
            if (destX < 0 || destY < 0 ||
                (destX + width) > _width || (destY + height) > _height)
            {
                throw new ArgumentException("Dest coordinates are out of bounds.");
            }

            if (swapMajorOrder)
            {
                int arrayWidth = sourceArray.GetLength(0);
                int arrayHeight = sourceArray.GetLength(1);

                if (sourceX < 0 || sourceY < 0 ||
                    (sourceX + width) > arrayWidth || (sourceY + height) > arrayHeight)
                {
                    throw new ArgumentException("Source coordinates are out of bounds.");
                }

                for (int y = 0; y < height; y++)
                {
                    int arrayY = y + sourceY;
                    int destY1 = y + destY;

                    for (int x = 0; x < width; x++)
                    {
                        int arrayX = x + sourceX;
                        int destX1 = x + destX;
                        this[destX1,destY1] = sourceArray[arrayX, arrayY];
                    }
                }
            }
            else
            {
                int arrayWidth = sourceArray.GetLength(1);
                int arrayHeight = sourceArray.GetLength(0);

                if (sourceX < 0 || sourceY < 0 ||
                    (sourceX + width) > arrayWidth || (sourceY + height) > arrayHeight)
                {
                    throw new ArgumentException("Source coordinates are out of bounds.");
                }

                for (int y = 0; y < height; y++)
                {
                    int arrayY = y + sourceY;
                    int destY1 = y + destY;

                    for (int x = 0; x < width; x++)
                    {
                        int arrayX = x + sourceX;
                        int destX1 = x + destX;
                        this[destX1, destY1] = sourceArray[arrayY, arrayX];
                    }
                }
            }
        }

        /// <summary>
        /// Copies the contents of this array into the specified slow array.
        /// </summary>
        public void CopyTo(T[,] destArray, bool swapMajorOrder)
        {
            if (destArray == null)
                throw new ArgumentNullException(nameof(destArray));

            if (swapMajorOrder)
            {
                int width = destArray.GetLength(0);
                int height = destArray.GetLength(1);

                if (width != _width || height != _height)
                    throw new ArgumentException("The width and height of the specified array must be identical to this Fast2DArray.");

                for (int y = 0; y < _height; ++y)
                {
                    for (int x = 0; x < _width; ++x)
                    {
                        destArray[x, y] = this[x, y];
                    }
                }
            }
            else
            {
                int width = destArray.GetLength(1);
                int height = destArray.GetLength(0);

                if (width != _width || height != _height)
                    throw new ArgumentException("The width and height of the specified array must be identical to this Fast2DArray.");

                for (int y = 0; y < _height; ++y)
                {
                    for (int x = 0; x < _width; ++x)
                    {
                        destArray[y, x] = this[x, y];
                    }
                }
            }
        }

        /// <summary>
        /// Copies the contents of this array into the specified slow array.
        /// </summary>
        public void CopyTo(T[,] destArray, 
            int sourceX, int sourceY, 
            int destX, int destY,
            int width, int height,
            bool swapMajorOrder)
        {
            if (destArray == null)
                throw new ArgumentNullException(nameof(destArray));

            // The source is this grid, so its bounds are checked first. Both checks finish before
            // destArray is touched.
            if (sourceX < 0 || sourceY < 0 ||
                (sourceX + width) > _width || (sourceY + height) > _height)
            {
                throw new ArgumentException("Source coordinates are out of bounds.");
            }

            if (swapMajorOrder)
            {
                int arrayWidth = destArray.GetLength(0);
                int arrayHeight = destArray.GetLength(1);

                if (destX < 0 || destY < 0 ||
                    (destX + width) > arrayWidth || (destY + height) > arrayHeight)
                {
                    throw new ArgumentException("Dest coordinates are out of bounds.");
                }

                for (int y = 0; y < height; y++)
                {
                    int sourceY1 = y + sourceY;
                    int destY1 = y + destY;

                    for (int x = 0; x < width; x++)
                    {
                        int sourceX1 = x + sourceX;
                        int destX1 = x + destX;
                        destArray[destX1, destY1] = this[sourceX1, sourceY1];
                    }
                }
            }
            else
            {
                int arrayWidth = destArray.GetLength(1);
                int arrayHeight = destArray.GetLength(0);

                if (destX < 0 || destY < 0 ||
                    (destX + width) > arrayWidth || (destY + height) > arrayHeight)
                {
                    throw new ArgumentException("Dest coordinates are out of bounds.");
                }

                for (int y = 0; y < height; y++)
                {
                    int sourceY1 = y + sourceY;
                    int destY1 = y + destY;

                    for (int x = 0; x < width; x++)
                    {
                        int sourceX1 = x + sourceX;
                        int destX1 = x + destX;
                        destArray[destY1, destX1] = this[sourceX1, sourceY1];
                    }
                }
            }
        }

        /// <summary>
        /// Converts this array to a T[,] slow array.
        /// </summary>
        public T[,] ToSlowArray(bool swapMajorOrder)
        {
            if (swapMajorOrder)
            {
                // With swapMajorOrder true the first dimension is x, so the result is indexed [x,
                // y].
                T[,] slowArray = new T[_width, _height];
                for (int y = 0; y < _height; y++)
                {
                    for (int x = 0; x < _width; x++)
                    {
                        slowArray[x, y] = this[x, y];
                    }
                }

                return slowArray;
            }
            else
            {
                // With swapMajorOrder false the first dimension is y, so the result is indexed [y,
                // x]. This is the layout the serializer uses.
                T[,] slowArray = new T[_height, _width];
                for (int y = 0; y < _height; y++)
                {
                    for (int x = 0; x < _width; x++)
                    {
                        slowArray[y, x] = this[x, y];
                    }
                }

                return slowArray;
            }
        }

        /// <summary>
        /// Returns a copy of this array.
        /// </summary>
        public UnmanagedFast2DArray<T> Clone()
        {
            // The clone owns its own unmanaged buffer and must be disposed separately.
            return new UnmanagedFast2DArray<T>(this);
        }

        /// <summary>
        /// Returns a copy of this array.
        /// </summary>
        object System.ICloneable.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// Converts specified x,y coordinates into an internal array index.
        /// </summary>
        public int XYToInternalIndex(int x, int y)
        {
            // This mapping is row-major and does no bounds check. For example, with width 5, cell
            // (2, 3) maps to index 17.
            return y * _width + x;
        }

        /// <summary>
        /// Converts an internal array index to x,y coordinates.
        /// </summary>
        public void InternalIndexToXY(int internalIndex, out int x, out int y)
        {
            // This is the inverse of XYToInternalIndex. With width 5, index 17 gives x 2 and y 3.
            // A grid of width zero makes the division throw DivideByZeroException.
            y = internalIndex / _width;
            x = internalIndex % _width;
        }

        /// <summary>
        /// Searches for an item that is equal to the specified item and returns its x and y coordinate in the array.
        /// </summary>
        /// <param name="x">The matching x coordinate, or -1 if the item is not found.</param>
        /// <param name="y">The matching y coordinate, or -1 if the item is not found.</param>
        /// <returns>True if matching item is found, or false otherwise.</returns>
        public bool XYOf(T value, out int x, out int y)
        {
            // Rows are scanned from y 0 and each row from x 0. The first match therefore has the
            // lowest y, and then the lowest x within that row.
            for (int yy = 0; yy < _height; ++yy)
            {
                for (int xx = 0; xx < _width; ++xx)
                {
                    // EqualityComparer<T>.Default uses IEquatable<T> when T implements it, and
                    // object.Equals otherwise.
                    if (EqualityComparer<T>.Default.Equals(this[xx,yy], value))
                    {
                        x = xx;
                        y = yy;
                        return true;
                    }
                }
            }
            x = -1;
            y = -1;
            return false;
        }

        /// <summary>
        /// Searches for the last item that is equal to the specified item and returns its x and y coordinate in the array.
        /// </summary>
        /// <param name="x">The matching x coordinate, or -1 if the item is not found.</param>
        /// <param name="y">The matching y coordinate, or -1 if the item is not found.</param>
        /// <returns>True if matching item is found, or false otherwise.</returns>
        public bool LastXYOf(T value, out int x, out int y)
        {
            // This scan runs in exactly the reverse order, so the match returned has the highest
            // y, and then the highest x.
            for (int yy = _height - 1; yy >= 0; --yy)
            {
                for (int xx = _width - 1; xx >= 0; --xx)
                {
                    if (EqualityComparer<T>.Default.Equals(this[xx, yy], value))
                    {
                        x = xx;
                        y = yy;
                        return true;
                    }
                }
            }
            x = -1;
            y = -1;
            return false;
        }

        /// <summary>
        /// Returns an x and y coordinate of an item in the array that satisfies the specified condition.
        /// </summary>
        /// <param name="match">A method that determines whether an item satisfies a condition.</param>
        /// <param name="x">The result x coordinate, or -1 if not found.</param>
        /// <param name="y">The result y coordinate, or -1 if not found.</param>
        /// <returns>True if item is found, or false otherwise.</returns>
        public bool FindXY(Predicate<T> match, out int x, out int y)
        {
            if (match == null)
                throw new ArgumentNullException(nameof(match));

            // The scan order and the first-match rule are the same as in XYOf. The predicate runs
            // at most once per item and stops at the first true.
            for (int yy = 0; yy < _height; ++yy)
            {
                for (int xx = 0; xx < _width; ++xx)
                {
                    if (match(this[xx, yy]))
                    {
                        x = xx;
                        y = yy;
                        return true;
                    }
                }
            }
            x = -1;
            y = -1;
            return false;
        }

        /// <summary>
        /// Returns the last x and y coordinate of an item in the array that satisfies the specified condition.
        /// </summary>
        /// <param name="match">A method that determines whether an item satisfies a condition.</param>
        /// <param name="x">The result x coordinate, or -1 if not found.</param>
        /// <param name="y">The result y coordinate, or -1 if not found.</param>
        /// <returns>True if item is found, or false otherwise.</returns>
        public bool FindLastXY(Predicate<T> match, out int x, out int y)
        {
            if (match == null)
                throw new ArgumentNullException(nameof(match));

            // This scan runs in the same reverse order as LastXYOf.
            for (int yy = _height - 1; yy >= 0; --yy)
            {
                for (int xx = _width - 1; xx >= 0; --xx)
                {
                    if (match(this[xx, yy]))
                    {
                        x = xx;
                        y = yy;
                        return true;
                    }
                }
            }
            x = -1;
            y = -1;
            return false;
        }

        /// <summary>
        /// Gets a hash value from this array, independent of runtime or executing system.
        /// </summary>
        public int GetPortableHash(PortableHasher hasher, System.Reflection.MemberInfo? member = null)
        {
            if (hasher == null)
                throw new ArgumentNullException(nameof(hasher));

            // Items are folded in row-major order, so moving an item to another cell changes the
            // hash. Width and height are not hashed themselves. The multiply-add wraps on overflow
            // unless the project enables overflow checking.
            int hash = 17;
            for (int y = 0; y < _height; y++)
            {
                for (int x = 0; x < _width; x++)
                {
                    hash = ((hash * 23) + hasher.GetPortableHash(this[x, y], member));
                }
            }
            return hash;
        }

        void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker pt, System.Reflection.MemberInfo? member)
        {
            // The grid is written as a [y, x] slow array. The deserializing constructor reads it
            // back with swapMajorOrder false, so the two layouts must stay paired.
            writer.Write(ToSlowArray(false), WriteFlags.None, pt, member);
        }

        void IGenericContentDeserializable.ReadContentFrom(GenericSerialReader reader, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
        {
            // The grid keeps its current size. Content is read into a height by width array in the
            // same [y, x] layout WriteTo produces, so the size check in CopyFrom always passes.
            T[,] slowArray = new T[_height, _width];
            reader.ReadContent(slowArray, ReadFlags.None, progressTracker, member);

            CopyFrom(slowArray, false);
        }
    }
}
