using Halfling.Geometry;
using Halfling.Performance;
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Halfling.Graphics
{
    /// <summary>
    /// Provides direct, but safe, memory access to a <see cref="Bitmap"/>'s data.
    /// </summary>
    public partial class BitmapLock : IDisposable, IAllocTracker
    {
        private Bitmap _bmp;
        private BitmapData _data;

        /// <summary>
        /// Gets the width of the bitmap in pixels.
        /// </summary>
        public int Width => _bmp.Width;

        /// <summary>
        /// Gets the height of the bitmap in pixels.
        /// </summary>
        public int Height => _bmp.Height;
        
        /// <summary>
        /// Gets or sets the <see cref="IntColor"/> of the pixel at the specified position.
        /// </summary>
        /// <param name="x">The X-coord of the pixel</param>
        /// <param name="y">The Y-coord of the pixel</param>
        /// <returns>The color of the pixel.</returns>
        public IntColor this[int x, int y]
        {
            get => GetSafePtr(x, y).Deref();
            set => GetSafePtr(x, y).Deref() = value;
        }

        /// <summary>
        /// Gets or sets the <see cref="IntColor"/> of the pixel at the specified position.
        /// </summary>
        /// <param name="pixel">The location of the pixel</param>
        /// <returns>The color of the pixel.</returns>
        public IntColor this[IntVector2D pixel]
        {
            get => GetSafePtr(pixel).Deref();
            set => GetSafePtr(pixel).Deref() = value; 
        }

        /// <summary>
        /// Gets the number of bytes that represent a single scan-line, or row of pixels.
        /// </summary>
        /// <remarks>
        /// Because bitmap data is stored in rows, where the end of each row (called the
        /// "stride" or "pitch") is padded to a multiple of 4-bytes, this number will
        /// typically be the width of a scan-line plus however many extra bytes are needed
        /// for each row to have a stride which is a multiple of 4.
        /// </remarks>
        public int ByteStride => _data.Stride;

        /// <summary>
        /// Private Ctor.
        /// </summary>
        private unsafe BitmapLock(Bitmap bmp, ImageLockMode flags)
        {
            _bmp = bmp;
            // The whole bitmap is locked as 32bpp ARGB whatever its stored format, so the buffer
            // layout is the same for every source bitmap.
            _data = _bmp.LockBits(new Rectangle(0, 0, _bmp.Width, _bmp.Height), flags, PixelFormat.Format32bppArgb);
            // The pointer spans Stride * Height bytes and names this lock as its allocation
            // tracker.
            SafePtr = new SafePtr<IntColor>(_data.Scan0, _data.Stride * _bmp.Height, 0, this);
            // Stride is in bytes, so this is the row step in IntColor units. For example, a
            // 400-byte stride with 4-byte pixels gives 100.
            PixelStride = _data.Stride / sizeof(IntColor);
        }

        /// <summary>
        /// Gets the <see cref="SafePtr{T}"/> to the pixel at the specified position.
        /// </summary>
        /// <param name="x">The X-coord of the pixel</param>
        /// <param name="y">The Y-coord of the pixel</param>
        /// <returns>Pointer to the specified pixel.</returns>
        public SafePtr<IntColor> GetSafePtr(int x, int y)
        {
            // x and y are folded into one offset, so callers must keep x below Width. A larger x
            // addresses a pixel on a following row rather than failing.
            return SafePtr + PixelStride * y + x;
        }

        /// <summary>
        /// Gets the <see cref="SafePtr{T}"/> to the pixel at the specified position.
        /// </summary>
        /// <param name="pixel">The location of the pixel</param>
        /// <returns>Pointer to the specified pixel.</returns>
        public SafePtr<IntColor> GetSafePtr(IntVector2D pixel)
        {
            return SafePtr + PixelStride * pixel.Y + pixel.X;
        }
        
        /// <summary>
        /// Copies data from this bitmap to another.
        /// </summary>
        /// <param name="dest">Destination bitmap lock</param>
        /// <param name="destLocation">Location where this bitmap's data will be copied to in the <paramref name="dest"/> bitmap</param>
        public void CopyTo(BitmapLock dest, IntVector2D destLocation = new IntVector2D())
        {
            CopyTo(new IntRect(0, 0, Width, Height), dest, destLocation);
        }

        /// <summary>
        /// Copies data from this bitmap to another.
        /// </summary>
        /// <param name="sourceRect">Area of the source (this) bitmap to copy.</param>
        /// <param name="dest">Destination bitmap lock</param>
        /// <param name="destLocation">Location where this bitmap's data will be copied to in the <paramref name="dest"/> bitmap</param>
        public void CopyTo(IntRect sourceRect, BitmapLock dest, IntVector2D destLocation)
        {
            if (dest == null)
            {
                throw new ArgumentNullException(nameof(dest));
            }

            if (!new IntRect(0, 0, Width, Height).Contains(sourceRect))
            {
                throw new ArgumentOutOfRangeException(nameof(sourceRect));
            }

            // The destination area is sourceRect's size placed at destLocation, and it must fit
            // inside dest.
            if (!new IntRect(0, 0, dest.Width, dest.Height).Contains(new IntRect(destLocation.X, destLocation.Y, sourceRect.Width, sourceRect.Height)))
            {
                throw new ArgumentOutOfRangeException(nameof(destLocation));
            }

            // Fast path: when whole rows are copied between bitmaps of equal width and stride,
            // both sides are contiguous. A single block of PixelStride * Height pixels, row
            // padding included, then replaces the per-row loop.
            if (sourceRect.X == 0 && sourceRect.Width == Width &&
                destLocation.X == 0 && Width == dest.Width &&
                PixelStride == dest.PixelStride)
            {
                SafePtr<IntColor>.CopyBlock(dest.GetSafePtr(destLocation),
                                            GetSafePtr(sourceRect.Location),
                                            PixelStride * sourceRect.Height);
                return;
            }
            else
            {
                // Otherwise the rows are not contiguous on at least one side. Each row of
                // sourceRect.Width pixels is copied on its own, and each bitmap steps by its own
                // PixelStride.
                for (int y = 0; y < sourceRect.Height; y++)
                {
                    int sy = y + sourceRect.Y;
                    int dy = y + destLocation.Y;
                    SafePtr<IntColor>.CopyBlock(dest.GetSafePtr(destLocation.X, dy),
                                                GetSafePtr(sourceRect.X, sy), sourceRect.Width);
                }
            }
        }

        /// <summary>
        /// Unlock/Release the <see cref="Bitmap"/> that is currently being memory-locked by this object.
        /// </summary>
        public void Unlock()
        {
            // After this, Width, Height, ByteStride and pixel access read cleared fields, so the
            // lock cannot be used again.
            _bmp.UnlockBits(_data);
            _bmp = null;
            _data = null;
            SafePtr = SafePtr<IntColor>.Null;
            PixelStride = 0;
        }

        /// <summary>
        /// Releases all resources and stops memory access with this object.
        /// </summary>
        void IDisposable.Dispose()
        {
            Unlock();
        }

        bool IAllocTracker.IsAllocated(IntPtr basePtr, int length)
        {
            // Only the exact buffer and byte length this lock mapped count as allocated, and
            // nothing does once Unlock has cleared _data.
            return _data != null &&
                   _data.Scan0 == basePtr && length == _data.Height * _data.Stride;
        }

        /// <summary>
        /// Gets the contents of a bitmap in memory. 
        /// </summary>
        /// <param name="bmp">The Bitmap object to lock.</param>
        /// <param name="flags">Determines the amount of access for the <see cref="BitmapLock"/> to the <see cref="Bitmap"/> object.</param>
        public static BitmapLock LockBitmap(Bitmap bmp, ImageLockMode flags)
        {
            if (bmp == null)
            {
                throw new ArgumentNullException(nameof(bmp));
            }

            return new BitmapLock(bmp, flags);
        }
    }
}
