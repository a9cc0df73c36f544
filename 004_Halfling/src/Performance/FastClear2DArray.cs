using System;
using System.Collections;

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Halfling.Geometry;

using Halfling.PortableHashing;
using Halfling.Serialization;

using Halfling.Serialization.Generic;

namespace Halfling.Performance
{
    /// <summary>
    /// A fast, clearable 2d array that clears in O(1) time.
    /// </summary>
    /// <typeparam name="T">The element type in the array.</typeparam>
    /// <remarks>
    /// <para>This class is for tasks that require repeatedly clearing a large 2d array (such as a map of tiles), 
    /// such that clearing the array is unusually slow.  Instead of clearing each element in the array, each element has a 
    /// "ClearCount".  Each time the array is cleared, the current ClearCount increments.  When any item in the array is accessed, a check is made for whether adding the element to the array 
    /// would require the array to be cleared (allocated / filled with zeroes).  If the ClearCount stored for the element is 
    /// less than the current ClearCount, the element's data is considered cleared and the value isn't accessible.
    /// </para>
    /// <para>The array doesn't actually have a way to clear all elements.  Instead, a call to <see cref="Clear"/> increments the current clear by one.  This is an O(1) operation.
    /// When the clear count hits uint.MaxValue, all elements are actually cleared, and the process starts over again.  This only occurs once every 
    /// uint.MaxValue clears, so this is an acceptable penalty.
    /// </para>
    /// </remarks>
    public class FastClear2DArray<T> : IEnumerable<T>, ICloneable, IGenericSerializable, IGenericContentDeserializable
    {

        private int _width;
        /// <summary>
        /// Gets the width of the array.
        /// </summary>
        public int Width { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _width; } }

        private int _height;
        /// <summary>
        /// Gets the height of the array.
        /// </summary>
        public int Height { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _height; } }

        /// <summary>
        /// Row-major backing store of Width * Height elements, each holding a value and the clear
        /// count at which it was last set.
        /// </summary>
        private Element[] _array;

        /// <summary>
        /// Starts at 0, the same value a zeroed stamp holds. That is why unset cells in a new array
        /// read as default.
        /// </summary>
        private uint _curClearCount;

        /// <summary>
        /// Struct that holds an element, plus its clear count.
        /// </summary>
        public struct Element
        {
            public T Value;//the value of the element
            /// <summary>
            /// For a new or really-cleared array this is 0, equal to the starting count, which is
            /// harmless because Value is also default then.
            /// </summary>
            public uint ClearCount;//the count of the clear that last cleared the Value.  If ClearCount < _curClearCount, the element is not accessible through the indexer / XYOf / FindXY until it is set
        }

        /// <summary>
        /// Gets or sets an item at the specified cell. 
        /// </summary>
        /// <param name="x">The x position of the cell.</param>
        /// <param name="y">The y position of the cell.</param>
        /// <returns>The cell requested.</returns>
        public T this[int x, int y]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                // Row-major flat index: with a width of 10, cell (3,2) is at 23. Only the flat
                // index is checked, against the backing array, so callers must keep x within
                // 0..Width-1 themselves.
                int elementIndex = y * _width + x;
                ref Element element = ref _array[elementIndex];
                // A cell counts as live only when its stamp is at least the current count. Fresh
                // or really-cleared cells have stamp 0 and a zeroed Value, so with a count of 0
                // they still read as default.
                if (element.ClearCount < _curClearCount)
                    return default;
                return element.Value;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                int elementIndex = y * _width + x;
                ref Element element = ref _array[elementIndex];
                element.Value = value;
                // Stamping with the current count makes the value visible until the next Clear.
                element.ClearCount = _curClearCount;
            }
        }

        /// <summary>
        /// Gets or sets the element at the specified cell.
        /// </summary>
        public T this[IntVector2 cell]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this[cell.X, cell.Y]; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { this[cell.X, cell.Y] = value; }
        }

        /// <summary>
        /// Gets a raw pointer to the internal representation of this array.  Intended for interoperability cases such as serialization, not for normal use.
        /// </summary>
        public Element[] InternalArray { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return _array; } }

        /// <summary>
        /// Creates a new instance of this object with the specified width and height.
        /// </summary>
        /// <param name="width">The width of the array.</param>
        /// <param name="height">The height of the array.</param>
        public FastClear2DArray(int width, int height)
        {
            if (width < 0)
                throw new ArgumentOutOfRangeException("width");
            if (height < 0)
                throw new ArgumentOutOfRangeException("height");
            checked
            {
                // The product is taken in long, so a large width times height cannot wrap to a
                // small positive size before the array is allocated.
                long elementCount = (long)width * (long)height;
                _width = width;
                _height = height;
                _array = new Element[elementCount];
            }
        }

        /// <summary>
        /// Creates a new instance of this object with the specified width and height plus filled with the specified array.
        /// </summary>
        /// <param name="copyFrom">The 2D array to create this instance from.  The values will be copied.</param>
        /// <param name="swapXYOrder">True to swap the X/Y order of the specified array.</param>
        public FastClear2DArray(T[,] copyFrom, bool swapMajorOrder)
        {
            checked
            {
                if (copyFrom == null)
                    throw new ArgumentNullException("copyFrom");

                // With swap set, dimension 0 of the source is x (width). Otherwise the source is
                // [y, x]: a T[3,5] gives width 5 and height 3.
                if (swapMajorOrder)
                {
                    _width = copyFrom.GetLength(0);
                    _height = copyFrom.GetLength(1);
                    long elementCount = (long)_width * (long)_height;
                    _array = new Element[elementCount];
                    for (int y = 0; y < _height; y++)
                        for (int x = 0; x < _width; x++)
                            this[x, y] = copyFrom[x, y];
                }
                else
                {
                    _width = copyFrom.GetLength(1);
                    _height = copyFrom.GetLength(0);
                    long elementCount = (long)_width * (long)_height;
                    _array = new Element[elementCount];

                    for (int y = 0; y < _height; y++)
                        for (int x = 0; x < _width; x++)
                            this[x, y] = copyFrom[y, x];
                }
            }
        }

        /// <summary>
        /// Creates a new instance of this object, initializing it with the specified parameters.
        /// </summary>
        /// <param name="copyFrom">The object to make a copy of.</param>
        /// <param name="copyFrom">The clear instances of each element is also copied.</param>
        public FastClear2DArray(FastClear2DArray<T> copyFrom)
        {
            if (copyFrom == null)
                throw new ArgumentNullException("copyFrom");
            _width = copyFrom._width;
            _height = copyFrom._height;
            // Element is a struct, so this copies each value and its stamp. Reference-type values
            // are shared with the source, not cloned.
            _array = new Element[copyFrom._array.Length];
            copyFrom._array.CopyTo(_array, 0);
            // The count is copied along with the stamps, so cells cleared in the source stay
            // hidden in the copy.
            _curClearCount = copyFrom._curClearCount;
        }


        /// <summary>
        /// Reads the same [height, width] layout that WriteTo produces, and builds the instance
        /// through the non-swapped array constructor.
        /// </summary>
        [GenericConstructor]
        protected FastClear2DArray(GenericSerialReader reader, System.Reflection.MemberInfo? member, ProgressTracker pt) : this(reader.Read<T[,]>(ReadFlags.None, pt, member), false) { /* implemented IGenericContentDeserializable instead */ }

        #region Public Members

        /// <summary>
        /// Clears the contents of this array, plus all associated tags.
        /// </summary>
        public void Clear()
        {
            // Once the count reaches uint.MaxValue it cannot advance, so every cell is really
            // zeroed. Zeroing the stamps is what allows the count to go back to 0: stamps of up to
            // uint.MaxValue against a count of 0 would otherwise make every old cell readable
            // again. Keep this order.
            if (_curClearCount < uint.MaxValue)
            {
                _curClearCount++;
            }
            else
            {
                //technically, i could have a property here to detect when this has happened.  If this array is being used as a "last visited" array, such as that in env performance,
                //it's necessary for correctness.  But it's also bad for performance as an O(n) operation - so you should try to avoid it.
                Array.Clear(_array, 0, _array.Length);
                _curClearCount = 0;
            }
        }

        #region IEnumerable<T> Members

        public IEnumerator<T> GetEnumerator()
        {
            // The enumeration is lazy and row-major, and cleared cells come out as default(T). A
            // Clear or a set made during enumeration affects the cells not yet yielded.
            for (int y = 0; y < _height; y++)
                for (int x = 0; x < _width; x++)
                    yield return this[x, y];
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Copies from the specified array into this array.
        /// </summary>
        /// <param name="sourceArray">Indicates the source array to copy from.</param>
        public void CopyFrom(FastClear2DArray<T> sourceArray)
        {
            if (sourceArray == null)
                throw new ArgumentNullException("sourceArray");
            if (sourceArray._width != _width || sourceArray._height != _height)
                throw new ArgumentException("The width and height of the specified array must be identical to this FastClear2DArray.");

            // Sizes match, so the raw elements and their stamps are copied wholesale. Any cell set
            // here after the source's last clear is overwritten with the source's state.
            sourceArray._array.CopyTo(_array, 0);
            // The count has to travel with the stamps, or the copied cells would be judged against
            // an unrelated count.
            _curClearCount = sourceArray._curClearCount;
        }

        /// <summary>
        /// Copies from the specified array into this array.
        /// </summary>
        /// <param name="sourceArray">Indicates the source array to copy from.</param>
        /// <param name="sourceX">Indicates the X position in the source to begin copying.</param>
        /// <param name="sourceY">Indicates the Y position in the source to begin copying.</param>
        /// <param name="destX">Indicates the X position in the destination to begin copying.</param>
        /// <param name="destY">Indicates the Y position in the destination to begin copying.</param>
        /// <param name="width">Indicates the number of columns in the rectangular region.</param>
        /// <param name="height">Indicates the number of rows in the rectangular region.</param>
        public void CopyFrom(FastClear2DArray<T> sourceArray, int sourceX, int sourceY, int destX, int destY, int width, int height)
        {
            if (sourceArray == null)
                throw new ArgumentNullException("sourceArray");

            //fastpath - full width and set the arrays
            if (sourceX == 0 && sourceY == 0 && destX == 0 && destY == 0 && width == _width && width == sourceArray._width && height == _height && height == sourceArray._height)
            {
                sourceArray._array.CopyTo(_array, 0);
                _curClearCount = sourceArray._curClearCount;
            }
            else
            {
                // These bounds are checked only on the general path. A zero or negative width or
                // height passes them and copies nothing.
                if (destX < 0 || destY < 0 || destX + width > _width || destY + height > _height)
                    throw new ArgumentException("Dest coordinates are out of bounds.");		//DEVNOTE: Removed localized string usage for perf.

                if (sourceX < 0 || sourceY < 0 || sourceX + width > sourceArray._width || sourceY + height > sourceArray._height)
                    throw new ArgumentException("Source coordinates are out of bounds.");		//DEVNOTE: Removed localized string usage for perf.

                // The general path goes through both indexers. A cleared source cell therefore
                // arrives as default(T), stamped with this array's count, and counts as a set cell
                // here.
                for (int j = 0; j < height; j++)
                    for (int i = 0; i < width; i++)
                        this[i + destX, j + destY] = sourceArray[i + sourceX, j + sourceY];
            }
        }

        /// <summary>
        /// Copies from the specified array into this array.
        /// </summary>
        /// <param name="sourceArray">Indicates the source array to copy from.</param>
        /// <param name="swapXYOrder">True to swap the X/Y order of the specified array.</param>
        public void CopyFrom(T[,] sourceArray, bool swapMajorOrder)
        {
            if (sourceArray == null)
                throw new ArgumentNullException("sourceArray");

            if (swapMajorOrder)
            {
                int width = sourceArray.GetLength(0);
                int height = sourceArray.GetLength(1);
                if (width != _width || height != _height)
                    throw new ArgumentException("The width and height of the specified array must be identical to this FastClear2DArray.");		//DEVNOTE: Removed localized string usage for perf.

                // Every cell is rewritten and stamped live, including cells the source holds as
                // default. Nothing is left cleared afterwards.
                for (int y = 0; y < _height; y++)
                    for (int x = 0; x < _width; x++)
                        this[x, y] = sourceArray[x, y];
            }
            else
            {
                int width = sourceArray.GetLength(1);
                int height = sourceArray.GetLength(0);
                if (width != _width || height != _height)
                    throw new ArgumentException("The width and height of the specified array must be identical to this FastClear2DArray.");		//DEVNOTE: Removed localized string usage for perf.

                for (int y = 0; y < _height; y++)
                    for (int x = 0; x < _width; x++)
                        this[x, y] = sourceArray[y, x];
            }
        }

        /// <summary>
        /// Copies from the specified array into this array.
        /// </summary>
        /// <param name="sourceArray">Indicates the source array to copy from.</param>
        /// <param name="sourceX">Indicates the X position in the source to begin copying.</param>
        /// <param name="sourceY">Indicates the Y position in the source to begin copying.</param>
        /// <param name="destX">Indicates the X position in the destination to begin copying.</param>
        /// <param name="destY">Indicates the Y position in the destination to begin copying.</param>
        /// <param name="width">Indicates the number of columns in the rectangular region.</param>
        /// <param name="height">Indicates the number of rows in the rectangular region.</param>
        /// <param name="swapXYOrder">True to swap the X/Y order of the specified array.</param>
        public void CopyFrom(T[,] sourceArray, int sourceX, int sourceY, int destX, int destY, int width, int height, bool swapMajorOrder)
        {
            if (sourceArray == null)
                throw new ArgumentNullException("sourceArray");

            // The destination is checked before the source, against this array's own size.
            if (destX < 0 || destY < 0 || destX + width > _width || destY + height > _height)
                throw new ArgumentException("Dest coordinates are out of bounds.");		//DEVNOTE: Removed localized string usage for perf.

            // With swap set, the source is indexed [x, y]. Otherwise it is [y, x], so dimension 1
            // gives the source width.
            if (swapMajorOrder)
            {
                int sw = sourceArray.GetLength(0);
                int sh = sourceArray.GetLength(1);
                if (sourceX < 0 || sourceY < 0 || sourceX + width > sw || sourceY + height > sh)
                    throw new ArgumentException("Source coordinates are out of bounds.");		//DEVNOTE: Removed localized string usage for perf.

                for (int j = 0; j < height; j++)
                {
                    int sy = j + sourceY;
                    int dy = j + destY;
                    for (int i = 0; i < width; i++)
                    {
                        int sx = i + sourceX;
                        int dx = i + destX;
                        this[dx, dy] = sourceArray[sx, sy];
                    }
                }
            }
            else
            {
                int sw = sourceArray.GetLength(1);
                int sh = sourceArray.GetLength(0);
                if (sourceX < 0 || sourceY < 0 || sourceX + width > sw || sourceY + height > sh)
                    throw new ArgumentException("Source coordinates are out of bounds.");		//DEVNOTE: Removed localized string usage for perf.

                for (int j = 0; j < height; j++)
                {
                    int sy = j + sourceY;
                    int dy = j + destY;
                    for (int i = 0; i < width; i++)
                    {
                        int sx = i + sourceX;
                        int dx = i + destX;
                        this[dx, dy] = sourceArray[sy, sx];
                    }
                }
            }
        }

        /// <summary>
        /// Copies from this array into the specified array.
        /// </summary>
        /// <param name="destArray">Indicates the destination array to copy to.</param>
        /// <param name="swapXYOrder">True to swap the X/Y order of the specified array.</param>
        public void CopyTo(T[,] destArray, bool swapMajorOrder)
        {
            if (destArray == null)
                throw new ArgumentNullException("destArray");

            if (swapMajorOrder)
            {
                int width = destArray.GetLength(0);
                int height = destArray.GetLength(1);
                if (width != _width || height != _height)
                    throw new ArgumentException("The width and height of the specified array must be identical to this FastClear2DArray.");		//DEVNOTE: Removed localized string usage for perf.

                // Cleared cells are written out as default(T). The destination receives values
                // only, not stamps.
                for (int y = 0; y < _height; y++)
                    for (int x = 0; x < _width; x++)
                        destArray[x, y] = this[x, y];
            }
            else
            {
                int width = destArray.GetLength(1);
                int height = destArray.GetLength(0);
                if (width != _width || height != _height)
                    throw new ArgumentException("The width and height of the specified array must be identical to this FastClear2DArray.");		//DEVNOTE: Removed localized string usage for perf.

                for (int y = 0; y < _height; y++)
                    for (int x = 0; x < _width; x++)
                        destArray[y, x] = this[x, y];
            }
        }

        /// <summary>
        /// Copies from this array into the specified array.
        /// </summary>
        /// <param name="destArray">Indicates the destination array to copy to.</param>
        /// <param name="sourceX">Indicates the X position in this array to begin copying.</param>
        /// <param name="sourceY">Indicates the Y position in this array to begin copying.</param>
        /// <param name="destX">Indicates the X position in the destination to begin copying.</param>
        /// <param name="destY">Indicates the Y position in the destination to begin copying.</param>
        /// <param name="width">Indicates the number of columns in the rectangular region.</param>
        /// <param name="height">Indicates the number of rows in the rectangular region.</param>
        /// <param name="swapXYOrder">True to swap the X/Y order of the specified array.</param>
        public void CopyTo(T[,] destArray, int sourceX, int sourceY, int destX, int destY, int width, int height, bool swapMajorOrder)
        {
            if (destArray == null)
                throw new ArgumentNullException("destArray");

            //ensure our coordinates lie in bounds
            if (sourceX < 0 || sourceY < 0 || sourceX + width > _width || sourceY + height > _height)
                throw new ArgumentException("Source coordinates are out of bounds.");		//DEVNOTE: Removed localized string usage for perf.

            if (swapMajorOrder)
            {
                int dw = destArray.GetLength(0);
                int dh = destArray.GetLength(1);
                if (destX < 0 || destY < 0 || destX + width > dw || destY + height > dh)
                    throw new ArgumentException("Dest coordinates are out of bounds.");		//DEVNOTE: Removed localized string usage for perf.

                for (int j = 0; j < height; j++)
                {
                    int sy = j + sourceY;
                    int dy = j + destY;
                    for (int i = 0; i < width; i++)
                    {
                        int sx = i + sourceX;
                        int dx = i + destX;
                        // Reading through the indexer turns cleared cells into default(T) in the
                        // destination.
                        destArray[dx, dy] = this[sx, sy];
                    }
                }
            }
            else
            {
                int dw = destArray.GetLength(1);
                int dh = destArray.GetLength(0);
                if (destX < 0 || destY < 0 || destX + width > dw || destY + height > dh)
                    throw new ArgumentException("Dest coordinates are out of bounds.");		//DEVNOTE: Removed localized string usage for perf.

                for (int j = 0; j < height; j++)
                {
                    int sy = j + sourceY;
                    int dy = j + destY;
                    for (int i = 0; i < width; i++)
                    {
                        int sx = i + sourceX;
                        int dx = i + destX;
                        destArray[dy, dx] = this[sx, sy];
                    }
                }
            }
        }

        /// <summary>
        /// Converts this object into a "slow" normal 2d array.  Intended for special cases where a caller needs an array, not for normal use.
        /// </summary>
        /// <param name="swapMajorOrder">If true, the x/y order is swapped.</param>
        public T[,] ToSlowArray(bool swapMajorOrder)
        {
            if (swapMajorOrder)
            {
                // With swap set, the result is [width, height]. Otherwise it is [height, width],
                // the layout WriteTo uses.
                T[,] retval = new T[_width, _height];

                for (int y = 0; y < _height; y++)
                    for (int x = 0; x < _width; x++)
                        retval[x, y] = this[x, y];

                return retval;
            }
            else
            {
                T[,] retval = new T[_height, _width];

                for (int y = 0; y < _height; y++)
                    for (int x = 0; x < _width; x++)
                        retval[y, x] = this[x, y];

                return retval;
            }
        }

        #endregion

        #region ICloneable Members/Functions

        /// <summary>
        /// Clones this instance.
        /// </summary>
        public FastClear2DArray<T> Clone()
        {
            // The clone carries the stamps and the clear count, so cleared cells stay hidden in
            // it.
            return new FastClear2DArray<T>(this);
        }

        #endregion

        #region ICloneable Members

        object ICloneable.Clone()
        {
            return Clone();
        }

        #endregion

        #region Misc Methods

        /// <summary>
        /// Converts the specified position in x,y position to internal format.
        /// </summary>
        /// <param name="x">The X position to convert.</param>
        /// <param name="y">The Y position to convert.</param>
        /// <returns>The internal representation of the specified location.</returns>
        public int XYToInternalIndex(int x, int y)
        {
            // Width 10: (3,2) maps to 23. There are no bounds checks, so an x past the row end
            // maps into the next row.
            return y * _width + x;
        }

        /// <summary>
        /// Converts the specified position in internal format to a regular x / y position.
        /// </summary>
        /// <param name="internalIndex">The index.</param>
        /// <param name="x">The X component.</param>
        /// <param name="y">The Y component.</param>
        public void InternalIndexToXY(int internalIndex, out int x, out int y)
        {
            // Inverse of XYToInternalIndex: with a width of 10, index 23 gives y = 2, x = 3. A
            // width of 0 makes this divide by zero.
            y = internalIndex / _width;
            x = internalIndex - y * _width;
        }

        /// <summary>
        /// Obtains the first XY coordinate of the specified value in this array.
        /// </summary>
        /// <param name="value">The value to compare.</param>
        /// <param name="x">The X component.  Set to -1 if the object is not found.</param>
        /// <param name="y">The Y component.  Set to -1 if the object is not found.</param>
        /// <returns>True indicates that the object is found.</returns>
        public bool XYOf(T value, out int x, out int y)
        {
            int IndexOfValue()
            {
                for (int i = 0; i < _array.Length; i++)
                {
                    ref Element element = ref _array[i];
                    // This uses the same test as the indexer, so a cleared cell compares as
                    // default(T). Searching for the default value can therefore find a cleared
                    // cell.
                    T item = element.ClearCount >= _curClearCount ? element.Value : default;
                    // object.Equals boxes value types and accepts nulls on either side. The scan
                    // is row by row, so the first hit is the lowest y, then the lowest x.
                    if (object.Equals(item, value))
                        return i;
                }
                return -1;
            }

            int index = IndexOfValue();
            if (index >= 0)
            {
                // The index comes from a scan of a non-empty array, so the width is not 0 and the
                // division inside cannot fail.
                this.InternalIndexToXY(index, out x, out y);
                return true;
            }
            else
            {
                x = -1;
                y = -1;
                return false;
            }
        }

        /// <summary>
        /// Obtains the last XY coordinate of the specified value in this array.
        /// </summary>
        /// <param name="value">The value to compare.</param>
        /// <param name="x">The X component.  Set to -1 if the object is not found.</param>
        /// <param name="y">The Y component.  Set to -1 if the object is not found.</param>
        /// <returns>True indicates that the object is found.</returns>
        public bool LastXYOf(T value, out int x, out int y)
        {
            int LastIndexOfValue()
            {
                for (int i = _array.Length - 1; i >= 0; i--)
                {
                    ref Element element = ref _array[i];
                    T item = element.ClearCount >= _curClearCount ? element.Value : default;
                    // This scans from the end, so the hit is the highest y, then the highest x.
                    if (object.Equals(item, value))
                        return i;
                }
                return -1;
            }

            int index = LastIndexOfValue();
            if (index >= 0)
            {
                this.InternalIndexToXY(index, out x, out y);
                return true;
            }
            else
            {
                x = -1;
                y = -1;
                return false;
            }
        }

        /// <summary>
        /// Obtains the first XY coordinate of the specified predicate in this array.
        /// </summary>
        /// <param name="match">The callback to compare.</param>
        /// <param name="x">The X component.  Set to -1 if the object is not found.</param>
        /// <param name="y">The Y component.  Set to -1 if the object is not found.</param>
        /// <returns>True indicates that the object is found.</returns>
        public bool FindXY(Predicate<T> match, out int x, out int y)
        {
            int IndexOfMatch()
            {
                for (int i = 0; i < _array.Length; i++)
                {
                    ref Element element = ref _array[i];
                    T item = element.ClearCount >= _curClearCount ? element.Value : default;
                    // The predicate sees default(T) for cleared cells, so it must accept that
                    // value, including null for reference types.
                    if (match(item))
                        return i;
                }
                return -1;
            }

            int index = IndexOfMatch();
            if (index >= 0)
            {
                this.InternalIndexToXY(index, out x, out y);
                return true;
            }
            else
            {
                x = -1;
                y = -1;
                return false;
            }
        }

        /// <summary>
        /// Obtains the last XY coordinate of the specified predicate in this array.
        /// </summary>
        /// <param name="match">The callback to compare.</param>
        /// <param name="x">The X component.  Set to -1 if the object is not found.</param>
        /// <param name="y">The Y component.  Set to -1 if the object is not found.</param>
        /// <returns>True indicates that the object is found.</returns>
        public bool FindLastXY(Predicate<T> match, out int x, out int y)
        {
            int LastIndexOfMatch()
            {
                for (int i = _array.Length - 1; i >= 0; i--)
                {
                    ref Element element = ref _array[i];
                    T item = element.ClearCount >= _curClearCount ? element.Value : default;
                    if (match(item))
                        return i;
                }
                return -1;
            }

            int index = LastIndexOfMatch();
            if (index >= 0)
            {
                this.InternalIndexToXY(index, out x, out y);
                return true;
            }
            else
            {
                x = -1;
                y = -1;
                return false;
            }
        }
        #endregion

        #region IPortableHashable Members

        /// <summary>
        /// Gets the portable hash for this object.
        /// </summary>
        /// <param name="hasher">Indicates a callback that can be used to help generate the hash.</param>
        /// <returns>Returns a portable hash unique to this instance, consistently and accurately, based on all IPortableHashable members of the object.</returns>
        public int GetPortableHash(PortableHasher hasher, System.Reflection.MemberInfo? member = null)
        {
            if (hasher == null)
                throw new ArgumentNullException("hasher");
            // The hash is built from visible values, row by row, so arrays with equal visible
            // contents hash alike whatever their clear counts. Multiplying by 23 before each add
            // makes the position of each value matter.
            int hash = 17;
            for (int y = 0; y < _height; y++)
                for (int x = 0; x < _width; x++)
                    hash = hash * 23 + hasher.GetPortableHash(this[x, y], member);
            return hash;
        }

        #endregion

        #region IGenericSerializable Members

        void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker pt, System.Reflection.MemberInfo? member)
        {
            // Only visible values are written, in [height, width] order. Cleared cells are written
            // as default(T), and neither the stamps nor the count are kept.
            writer.Write(ToSlowArray(false), WriteFlags.None, pt, member);
        }

        #endregion

        #region IGenericContentDeserializable Members

        void IGenericContentDeserializable.ReadContentFrom(GenericSerialReader reader, ProgressTracker progressTracker, System.Reflection.MemberInfo? member)
        {
            // The buffer is sized from this instance's current dimensions, so the stored array
            // must have the same height and width. Otherwise the read or the CopyFrom below fails.
            T[,] val = new T[_height, _width];
            reader.ReadContent(val, ReadFlags.None, progressTracker, member);
            // Every value read is stamped with the current count. Stamps are not stored, so cells
            // that were cleared before writing come back as live default values.
            CopyFrom(val, swapMajorOrder: false);
        }

        #endregion
    }

}
