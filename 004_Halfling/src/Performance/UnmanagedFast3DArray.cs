using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.PortableHashing;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace Halfling.Performance;

/// <summary>
/// A 3D array-like object using unmanaged memory that works in a zero-index manner.
/// </summary>
public partial class UnmanagedFast3DArray<T> : IDisposable, IEnumerable<T>, ICloneable, IGenericSerializable, IGenericContentDeserializable where T : unmanaged
{

    #region Properties


    /// <summary>
    /// The width of this array.
    /// </summary>
    public int Width
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
            return _width;
        }
    }

    /// <summary>
    /// The height of this array.
    /// </summary>
    public int Height
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
            return _height;
        }
    }

    /// <summary>
    /// The depth of this array.
    /// </summary>
    public int Depth
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
            return _depth;
        }
    }

    #endregion

    #region Indexers

    public unsafe ref T this[int x, int y, int z]
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
            if ((uint)x >= (uint)_width || (uint)y >= (uint)_height || (uint)z >= (uint)_depth)
                throw new IndexOutOfRangeException($"Cell ({x}, {y}, {z}) is outside the {_width} x {_height} x {_depth} grid.");

            return ref _array[(z * _height + y) * _width + x];
        }
    }

    public ref T this[IntVector3 cell]
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
            // Returns a reference, so writes through it change the stored cell.
            return ref this[cell.X, cell.Y, cell.Z];
        }
    }


    #endregion

    #region Public Properties

    /// <summary>
    /// Gets the internal array of data in row-major order.
    /// </summary>
    public unsafe T* InternalArray
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {

            // The pointer is owned by this instance and becomes null after Dispose; callers must
            // not keep it past that point. Index it with XYZToInternalIndex.
            return _array;
        }
    }

    #endregion


    #region Construction


    /// <summary>
    /// Creates a new array with the specified dimensions.
    /// </summary>
    public unsafe UnmanagedFast3DArray(int width, int height, int depth)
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

        // Checked so an oversized grid throws OverflowException before any allocation; for example
        // 1024 x 1024 x 1024 cells of a 4-byte T need 2^32 bytes, which does not fit in an int.
        int totalBytesNum = checked(width * height * depth * sizeof(T));

        // AlignedAlloc requires the alignment to be a power of two, so the largest power of two
        // dividing the element size is used (4 for a 12-byte struct). A zero-sized grid still
        // passes through this call with a byte count of 0.
        _array = (T*)NativeMemory.AlignedAlloc((UIntPtr)(totalBytesNum), (UIntPtr)(sizeof(T) & -sizeof(T)));
    }

    /// <summary>
    /// Creates a new array and copies the specified array's data.
    /// </summary>
    /// <param name="copyFrom">The slow array to copy from. It is assumed that the values are in [z,y,x] order.</param>
    /// <param name="swapMajorOrder">When set true, the values are assumed to be in [x,y,z] order.</param>
    public unsafe UnmanagedFast3DArray(T[,,] copyFrom, bool swapMajorOrder)
    {
        if (copyFrom == null)
            throw new ArgumentNullException(nameof(copyFrom));

        int totalBytesNum;

        // With swapMajorOrder false the source is indexed [z,y,x], so dimension 0 is the depth and
        // dimension 2 the width. Either way the loops keep x innermost, so the native block is
        // written sequentially.
        if (swapMajorOrder)
        {
            _width = copyFrom.GetLength(0);
            _height = copyFrom.GetLength(1);
            _depth = copyFrom.GetLength(2);
            totalBytesNum = checked(_width * _height * _depth * sizeof(T));

            _array = (T*)NativeMemory.AlignedAlloc((UIntPtr)(totalBytesNum), (UIntPtr)(sizeof(T) & -sizeof(T)));

            for (int z = 0; z < _depth; z++)
                for (int y = 0; y < _height; y++)
                    for (int x = 0; x < _width; x++)
                        this[x, y, z] = copyFrom[x, y, z];
        }
        else
        {
            // [z,y,x] order: GetLength(2) is the x extent.
            _width = copyFrom.GetLength(2);
            _height = copyFrom.GetLength(1);
            _depth = copyFrom.GetLength(0);

            totalBytesNum = checked(_width * _height * _depth * sizeof(T));

            _array = (T*)NativeMemory.AlignedAlloc((UIntPtr)(totalBytesNum), (UIntPtr)(sizeof(T) & -sizeof(T)));

            for (int z = 0; z < _depth; z++)
                for (int y = 0; y < _height; y++)
                    for (int x = 0; x < _width; x++)
                        this[x, y, z] = copyFrom[z, y, x];
        }
    }

    /// <summary>
    /// Creates a new array and copies the specified array.
    /// </summary>
    /// <param name="copyFrom">The array to copy from.</param>
    public unsafe UnmanagedFast3DArray(UnmanagedFast3DArray<T> copyFrom)
    {
        if (copyFrom == null)
            throw new ArgumentNullException(nameof(copyFrom));

        _width = copyFrom._width;
        _height = copyFrom._height;
        _depth = copyFrom._depth;

        int totalBytesNum = checked(_width * _height * _depth * sizeof(T));

        _array = (T*)NativeMemory.AlignedAlloc((UIntPtr)(totalBytesNum), (UIntPtr)(sizeof(T) & -sizeof(T)));

        // Both arrays share dimensions and therefore layout, and T is unmanaged, so a raw byte
        // copy reproduces every cell.
        Unsafe.CopyBlock(_array, copyFrom._array, (uint)totalBytesNum);
    }

    /// <summary>
    /// Serialization constructor.
    /// </summary>
    [GenericConstructor]
    protected UnmanagedFast3DArray(GenericSerialReader reader, MemberInfo member, ProgressTracker pt) : this(reader.Read<T[,,]>(ReadFlags.None, pt, member), false)
    {

    }

    #endregion



    #region Private methods

    /// <summary>
    /// Physically deletes this array.
    /// </summary>
    ~UnmanagedFast3DArray()
    {
        // Frees the native block if Dispose was never called, since the garbage collector does not
        // track it.
        Dispose();
    }


    #endregion



    #region Public Methods

    /// <summary>
    /// Irreversibly destroys the contents of this array to save memory for subsequent reconstruction.
    /// </summary>
    public unsafe void Dispose()
    {
        if (_array != null)
        {
            NativeMemory.AlignedFree(_array);
            // Nulling the pointer makes a second Dispose, or the finalizer running after an
            // explicit Dispose, skip the free instead of releasing the block twice.
            _array = null;
        }
    }

    /// <summary>
    /// Clears this array, ie turns all values to 0.
    /// </summary>
    public unsafe void Clear()
    {
        // Not checked, because the constructors already proved with checked arithmetic that this
        // product fits in an int.
        int totalBytesNum = _width * _height * _depth * sizeof(T);

        Unsafe.InitBlock(_array, 0, (uint)totalBytesNum);
    }

    /// <summary>
    /// Gets the enumerator for this array. This will enumerate all values, in XYZ order.
    /// </summary>
    public IEnumerator<T> GetEnumerator()
    {
        // Yields copies of the values lazily in memory order, x fastest; later writes to the array
        // show up in an enumeration that is still in progress.
        for (int z = 0; z < _depth; z++)
        {
            for (int y = 0; y < _height; y++)
            {
                for (int x = 0; x < _width; x++)
                    yield return this[x, y, z];
            }
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    /// <summary>
    /// Copies the specified arrays values into this one. 
    /// </summary>
    /// <param name="sourceArray">The X/Y/Z size of the array to copy must be the same size as the internal array.</param>
    public unsafe void CopyFrom(UnmanagedFast3DArray<T> sourceArray)
    {
        if (sourceArray == null)
            throw (new ArgumentNullException(nameof(sourceArray)));

        if (sourceArray._width != _width || sourceArray._height != _height || sourceArray._depth != _depth)
            throw (new ArgumentException("The width, height, and depth of the specified array must be identical to this Fast2DArray."));

        // Not checked; the dimensions were validated by a checked multiply when this instance was
        // allocated.
        int totalBytesNum = _width * _height * _depth * sizeof(T);

        Unsafe.CopyBlock((void*)_array, (void*)sourceArray._array, (uint)totalBytesNum);
    }

    /// <summary>
    /// Copies the source (X/Y/Z) to the destination X/Y/Z for the specified number of X/Y/Z units. The same data layout must be present. 
    /// </summary>
    public unsafe void CopyFrom(UnmanagedFast3DArray<T> sourceArray, int sourceX, int sourceY, int sourceZ, int destX, int destY, int destZ, int width, int height, int depth)
    {
        if (sourceArray == null)
            throw (new ArgumentNullException(nameof(sourceArray)));

        // When the region covers the whole of both arrays at the origin, the layouts are identical
        // and a single block copy replaces the per-row loop. The bounds checks below are then
        // already met.
        if (sourceX == 0 && sourceY == 0 && sourceZ == 0 && destX == 0 && destY == 0 && destZ == 0 && width == _width && width == sourceArray._width && height == _height && height == sourceArray._height && depth == _depth && depth == sourceArray._depth)
        {
            int totalBytesNum = width * height * depth * sizeof(T);

            Unsafe.CopyBlock(_array, sourceArray._array, (uint)totalBytesNum);
            return;
        }

        if (destX < 0 || destY < 0 || destZ < 0 || destX + width > _width || destY + height > _height || destZ + depth > _depth)
            throw (new ArgumentException("Dest coordinates are out of bounds."));

        if (sourceX < 0 || sourceY < 0 || sourceZ < 0 || sourceX + width > sourceArray._width || sourceY + height > sourceArray._height || sourceZ + depth > sourceArray._depth)
            throw (new ArgumentException("Source coordinates are out of bounds."));

        // Each run of width cells along x is contiguous in both arrays, so one block copy is made
        // per (z, y) row. The base offsets count elements, because pointer arithmetic on T* scales
        // by sizeof(T), while count is in bytes.
        for (int z = 0; z < depth; z++)
        {
            int sourceBaseZ = (sourceZ + z) * sourceArray._height;
            int destBaseZ = (destZ + z) * _height;

            for (int y = 0; y < height; y++)
            {
                int sourceBaseY = (sourceBaseZ + (sourceY + y)) * sourceArray._width + sourceX;
                int destBaseY = (destBaseZ + (destY + y)) * _width + destX;

                int count = width * sizeof(T);

                Unsafe.CopyBlock(_array + destBaseY, sourceArray._array + sourceBaseY, (uint)count);
            }
        }
    }

    /// <summary>
    /// Copies the specified arrays values into this one. 
    /// </summary>
    /// <param name="sourceArray">The X/Y/Z size of the array to copy must be the same size as the internal array.</param>
    /// <param name="swapMajorOrder">When false, the array is enumerated in [z,y,x] order; otherwise, [x,y,z].</param>
    public void CopyFrom(T[,,] sourceArray, bool swapMajorOrder)
    {
        if (sourceArray == null)
            throw (new ArgumentNullException(nameof(sourceArray)));

        if (swapMajorOrder)
        {
            // The source must match this array in every dimension; there is no partial or resizing
            // copy here.
            int xSize = sourceArray.GetLength(0), ySize = sourceArray.GetLength(1), zSize = sourceArray.GetLength(2);

            if (xSize != _width || ySize != _height || zSize != _depth)
                throw (new ArgumentException("The width, height, and depth of the specified array must be identical to this Fast2DArray."));

            for (int z = 0; z < _depth; z++)
                for (int y = 0; y < _height; y++)
                    for (int x = 0; x < _width; x++)
                        this[x, y, z] = sourceArray[x, y, z];

        }
        else
        {
            int xSize = sourceArray.GetLength(2), ySize = sourceArray.GetLength(1), zSize = sourceArray.GetLength(0);

            if (xSize != _width || ySize != _height || zSize != _depth)
                throw (new ArgumentException("The width, height, and depth of the specified array must be identical to this Fast2DArray."));

            for (int z = 0; z < _depth; z++)
                for (int y = 0; y < _height; y++)
                    for (int x = 0; x < _width; x++)
                        this[x, y, z] = sourceArray[z, y, x];
        }
    }

    /// <summary>
    /// Copies a chunk of the specified dimensions from 
    /// the specified array to this one.
    /// </summary>
    public void CopyFrom(T[,,] sourceArray, int sourceX, int sourceY, int sourceZ, int destX, int destY, int destZ, int width, int height, int depth, bool swapMajorOrder)
    {
        if (sourceArray == null)
            throw (new ArgumentNullException(nameof(sourceArray)));

        // The destination is checked before the source so that, for an out-of-range region on both
        // sides, the destination error is the one reported.
        if (destX < 0 || destY < 0 || destZ < 0 || destX + width > _width || destY + height > _height || destZ + depth > _depth)
            throw (new ArgumentException("Dest coordinates are out of bounds."));

        if (swapMajorOrder)
        {
            int xMax = sourceArray.GetLength(0), yMax = sourceArray.GetLength(1), zMax = sourceArray.GetLength(2);

            if (sourceX < 0 || sourceY < 0 || sourceZ < 0 || sourceX + width > xMax || sourceY + height > yMax || sourceZ + depth > zMax)
                throw (new ArgumentException("Source coordinates are out of bounds."));

            for (int zsrc1 = 0; zsrc1 < depth; zsrc1++)
            {
                int zsrc = zsrc1 + sourceZ;
                int zdest = zsrc1 + destZ;

                for (int ysrc1 = 0; ysrc1 < height; ysrc1++)
                {
                    int ysrc = ysrc1 + sourceY;
                    int ydest = ysrc1 + destY;

                    for (int xsrc1 = 0; xsrc1 < width; xsrc1++)
                    {
                        int xsrc = xsrc1 + sourceX;
                        int xdest = xsrc1 + destX;

                        this[xdest, ydest, zdest] = sourceArray[xsrc, ysrc, zsrc];
                    }
                }
            }
        }
        else
        {
            int xMax = sourceArray.GetLength(2), yMax = sourceArray.GetLength(1), zMax = sourceArray.GetLength(0);

            if (sourceX < 0 || sourceY < 0 || sourceZ < 0 || sourceX + width > xMax || sourceY + height > yMax || sourceZ + depth > zMax)
                throw (new ArgumentException("Source coordinates are out of bounds."));

            for (int zsrc1 = 0; zsrc1 < depth; zsrc1++)
            {
                int zsrc = zsrc1 + sourceZ;
                int zdest = zsrc1 + destZ;

                for (int ysrc1 = 0; ysrc1 < height; ysrc1++)
                {
                    int ysrc = ysrc1 + sourceY;
                    int ydest = ysrc1 + destY;

                    for (int xsrc1 = 0; xsrc1 < width; xsrc1++)
                    {
                        int xsrc = xsrc1 + sourceX;
                        int xdest = xsrc1 + destX;

                        this[xdest, ydest, zdest] = sourceArray[zsrc, ysrc, xsrc];
                    }
                }
            }
        }


    }


    /// <summary>
    /// Copies this array to the specified array.
    /// </summary>
    /// <param name="swapMajorOrder">When false, the array is enumerated in [z,y,x] order; otherwise, [x,y,z].</param>
    public void CopyTo(T[,,] destArray, bool swapMajorOrder)
    {
        if (destArray == null)
            throw (new ArgumentNullException(nameof(destArray)));

        if (swapMajorOrder)
        {
            int xSize = destArray.GetLength(0), ySize = destArray.GetLength(1), zSize = destArray.GetLength(2);

            if (xSize != _width || ySize != _height || zSize != _depth)
                throw (new ArgumentException("The width, height, and depth of the specified array must be identical to this Fast2DArray."));

            for (int z = 0; z < _depth; z++)
                for (int y = 0; y < _height; y++)
                    for (int x = 0; x < _width; x++)
                        destArray[x, y, z] = this[x, y, z];
        }
        else
        {
            int xSize = destArray.GetLength(2), ySize = destArray.GetLength(1), zSize = destArray.GetLength(0);

            if (xSize != _width || ySize != _height || zSize != _depth)
                throw (new ArgumentException("The width, height, and depth of the specified array must be identical to this Fast2DArray."));

            for (int z = 0; z < _depth; z++)
                for (int y = 0; y < _height; y++)
                    for (int x = 0; x < _width; x++)
                        destArray[z, y, x] = this[x, y, z];
        }
    }

    /// <summary>
    /// Copies the specified source chunk of this array to the specified destination chunk of the destination array.
    /// </summary>
    /// <param name="swapMajorOrder">When false, the array is enumerated in [z,y,x] order; otherwise, [x,y,z].</param>
    public void CopyTo(T[,,] destArray, int sourceX, int sourceY, int sourceZ, int destX, int destY, int destZ, int width, int height, int depth, bool swapMajorOrder)
    {
        if (destArray == null)
            throw (new ArgumentNullException(nameof(destArray)));

        if (sourceX < 0 || sourceY < 0 || sourceZ < 0 || sourceX + width > _width || sourceY + height > _height || sourceZ + depth > _depth)
            throw (new ArgumentException("Source coordinates are out of bounds."));

        if (swapMajorOrder)
        {
            int xMax = destArray.GetLength(0), yMax = destArray.GetLength(1), zMax = destArray.GetLength(2);

            if (destX < 0 || destY < 0 || destZ < 0 || destX + width > xMax || destY + height > yMax || destZ + depth > zMax)
                throw (new ArgumentException("Dest coordinates are out of bounds."));

            for (int zsrc1 = 0; zsrc1 < depth; zsrc1++)
            {
                int zsrc = zsrc1 + sourceZ;
                int zdest = zsrc1 + destZ;

                for (int ysrc1 = 0; ysrc1 < height; ysrc1++)
                {
                    int ysrc = ysrc1 + sourceY;
                    int ydest = ysrc1 + destY;

                    for (int xsrc1 = 0; xsrc1 < width; xsrc1++)
                    {
                        int xsrc = xsrc1 + sourceX;
                        int xdest = xsrc1 + destX;

                        destArray[xdest, ydest, zdest] = this[xsrc, ysrc, zsrc];
                    }
                }
            }
        }
        else
        {
            // These names are crossed, but the check pairs them correctly: GetLength(2) is the x
            // extent for a [z,y,x] array and is compared with destX + width.
            int zMax = destArray.GetLength(2), yMax = destArray.GetLength(1), xMax = destArray.GetLength(0);

            if (destX < 0 || destY < 0 || destZ < 0 || destX + width > zMax || destY + height > yMax || destZ + depth > xMax)
                throw (new ArgumentException("Dest coordinates are out of bounds."));

            for (int zsrc1 = 0; zsrc1 < depth; zsrc1++)
            {
                int zsrc = zsrc1 + sourceZ;
                int zdest = zsrc1 + destZ;

                for (int ysrc1 = 0; ysrc1 < height; ysrc1++)
                {
                    int ysrc = ysrc1 + sourceY;
                    int ydest = ysrc1 + destY;

                    for (int xsrc1 = 0; xsrc1 < width; xsrc1++)
                    {
                        int xsrc = xsrc1 + sourceX;
                        int xdest = xsrc1 + destX;

                        destArray[zdest, ydest, xdest] = this[xsrc, ysrc, zsrc];
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns a copy of this array in slow-array form.
    /// </summary>
    /// <param name="swapMajorOrder">When false, the array is enumerated in [z,y,x] order; otherwise, [x,y,z].</param>
    public T[,,] ToSlowArray(bool swapMajorOrder)
    {
        if (swapMajorOrder)
        {
            // The slow array is laid out [x,y,z] here and [z,y,x] in the other branch; the
            // dimensions passed to new must follow the same order as the indexing.
            var retval = new T[_width, _height, _depth];

            for (int z = 0; z < _depth; z++)
                for (int y = 0; y < _height; y++)
                    for (int x = 0; x < _width; x++)
                        retval[x, y, z] = this[x, y, z];


            return retval;
        }
        else
        {
            var retval = new T[_depth, _height, _width];

            for (int z = 0; z < _depth; z++)
                for (int y = 0; y < _height; y++)
                    for (int x = 0; x < _width; x++)
                        retval[z, y, x] = this[x, y, z];

            return retval;
        }
    }

    /// <summary>
    /// Returns an exact deep copy of this array.
    /// </summary>
    /// <returns>A deep copy.</returns>
    public UnmanagedFast3DArray<T> Clone()
    {
        // Deep copy: the clone gets its own native block, so disposing either array leaves the
        // other intact.
        return new UnmanagedFast3DArray<T>(this);
    }

    object ICloneable.Clone()
    {
        return Clone();
    }

    /// <summary>
    /// Gets the internal index from the XYZ coordinates of this array. This result can then be used with the 
    /// unsafe internal array.
    /// </summary>
    public int XYZToInternalIndex(int x, int y, int z)
    {
        // Layout puts x fastest, then y, then z. With width 4 and height 3, cell (3, 1, 2) is at
        // (2 * 3 + 1) * 4 + 3 = 31.
        return (z * _height + y) * _width + x;
    }

    /// <summary>
    /// Gets the corresponding X, Y, and Z coordinates from the specified internal index.
    /// </summary>
    public void InternalIndexToXYZ(int internalIndex, out int x, out int y, out int z)
    {
        // Exact inverse of XYZToInternalIndex: 31 % 4 = 3, 31 / 4 = 7, 7 % 3 = 1, 7 / 3 = 2 gives
        // (3, 1, 2). A width or height of 0 makes this divide by zero.
        x = (internalIndex % _width);
        internalIndex /= _width;
        y = internalIndex % _height;
        z = internalIndex / _height;
    }

    /// <summary>
    /// Returns the XYZ coordinate of the specified value in this array. 
    /// </summary>
    public bool XYZOf(T value, out int x, out int y, out int z)
    {
        for (int z1 = 0; z1 < _depth; z1++)
        {
            for (int y1 = 0; y1 < _height; y1++)
            {
                for (int x1 = 0; x1 < _width; x1++)
                {
                    // EqualityComparer<T>.Default uses T's own equality, which is IEquatable<T>
                    // when implemented. The scan runs in memory order, so the first hit has the
                    // lowest internal index.
                    if (EqualityComparer<T>.Default.Equals(this[x1, y1, z1], value))
                    {
                        x = x1;
                        y = y1;
                        z = z1;

                        return true;
                    }
                }
            }
        }

        // On a miss all three outputs are -1, which no valid coordinate can be.
        x = -1;
        y = -1;
        z = -1;

        return false;
    }

    /// <summary>
    /// Returns the XYZ coordinate of the specified value in this array. 
    /// </summary>
    public bool LastXYZOf(T value, out int x, out int y, out int z)
    {
        // Scans backward in memory order, so the first hit has the highest internal index.
        for (int z1 = _depth - 1; z1 >= 0; z1--)
        {
            for (int y1 = _height - 1; y1 >= 0; y1--)
            {
                for (int x1 = _width - 1; x1 >= 0; x1--)
                {
                    if (EqualityComparer<T>.Default.Equals(this[x1, y1, z1], value))
                    {
                        x = x1;
                        y = y1;
                        z = z1;

                        return true;
                    }
                }
            }
        }

        x = -1;
        y = -1;
        z = -1;

        return false;
    }

    /// <summary>
    /// Finds the XYZ coordinate of the element using the specified matching function.
    /// </summary>
    public bool FindXYZ(Predicate<T> match, out int x, out int y, out int z)
    {
        if (match == null)
            throw (new ArgumentNullException(nameof(match)));

        for (int z1 = 0; z1 < _depth; z1++)
        {
            for (int y1 = 0; y1 < _height; y1++)
            {
                for (int x1 = 0; x1 < _width; x1++)
                {
                    // The predicate is called once per cell up to the first match; exceptions from
                    // it propagate unchanged.
                    if (match(this[x1, y1, z1]))
                    {
                        x = x1;
                        y = y1;
                        z = z1;

                        return true;
                    }
                }
            }
        }

        x = -1;
        y = -1;
        z = -1;

        return false;
    }

    /// <summary>
    /// Finds the last XYZ coordinate of the element using the specified matching function.
    /// </summary>
    public bool FindLastXYZ(Predicate<T> match, out int x, out int y, out int z)
    {
        if (match == null)
            throw (new ArgumentNullException(nameof(match)));

        for (int z1 = _depth - 1; z1 >= 0; z1--)
        {
            for (int y1 = _height - 1; y1 >= 0; y1--)
            {
                for (int x1 = _width - 1; x1 >= 0; x1--)
                {
                    if (match(this[x1, y1, z1]))
                    {
                        x = x1;
                        y = y1;
                        z = z1;

                        return true;
                    }
                }
            }
        }

        x = -1;
        y = -1;
        z = -1;

        return false;
    }


    /// <summary>
    /// Returns the portable hash of this array.
    /// </summary>
    public int GetPortableHash(PortableHasher hasher, MemberInfo? member = null)
    {
        if (hasher == null)
            throw (new ArgumentNullException(nameof(hasher)));

        // Values are folded in memory order, so the result depends on that order. Dimensions are
        // not mixed in, so two arrays shaped differently but holding the same sequence hash
        // equally. An empty array returns 17. Overflow wraps under the default unchecked context.
        int hash = 17;

        //Not very fast but ok.
        for (int z = 0; z < _depth; z++)
            for (int y = 0; y < _height; y++)
                for (int x = 0; x < _width; x++)
                    hash = hash * 23 + hasher.GetPortableHash(this[x, y, z], member);

        return hash;
    }

    #endregion

    #region Serialization Methods

    void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker pt, MemberInfo? member)
    {
        // Always written in [z,y,x] order; the serialization constructor and ReadContentFrom both
        // read back with swapMajorOrder false, so the three must stay in step.
        writer.Write(ToSlowArray(false), WriteFlags.None, pt, member);
    }

    void IGenericContentDeserializable.ReadContentFrom(GenericSerialReader reader, ProgressTracker progressTracker, MemberInfo? member)
    {
        // The buffer is sized from this instance's current dimensions, so they must already match
        // the stored data; CopyFrom throws if the content read has a different shape.
        T[,,] array = new T[_depth, _height, _width];

        reader.ReadContent(array, ReadFlags.None, progressTracker, member);

        CopyFrom(array, false);
    }

    #endregion
}
