using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using Halfling.Geometry;

namespace Halfling.Graphics {
	/// <summary>
	/// Used to read and write image data from a Bitmap.
	/// </summary>
	public class BitmapLock : IDisposable {
		/// <summary>
		/// The width of the locked bitmap.
		/// </summary>
		public int Width {
			// After Unlock, the bitmap field is null, so this property and Height throw.
			get { return _bmp.Width; }
		}
		/// <summary>
		/// The height of the locked bitmap.
		/// </summary>
		public int Height {
			get { return _bmp.Height; }
		}
		/// <summary>
		/// Gets or sets the pixel color at the specified x and y values.
		/// </summary>
		public unsafe IntColor this[int x, int y] {
			// There is no bounds check. x must be in [0, Width) and y in [0, Height), or the
			// access reads or writes outside the locked buffer.
			get { return *GetPointer(x, y); }
			set { *GetPointer(x, y) = value; }
		}
		/// <summary>
		/// Gets or sets the pixel color at the specified pixel location.
		/// </summary>
		public unsafe IntColor this[IntVector2D pixel] {
			get { return *GetPointer(pixel); }
			set { *GetPointer(pixel) = value; }
		}
		/// <summary>
		/// Gets a pointer to the left-most pixel on the top row of the locked bitmap.
		/// </summary>
		public IntPtr Pointer {
			get { return _data.Scan0; }
		}
		/// <summary>
		/// Gets the distance in bytes from one scanline to the next.
		/// </summary>
		public int Stride {
			get { return _data.Stride; }
		}
		//Private fields
		private Bitmap _bmp;
		private BitmapData _data;
		//Constructor
		private BitmapLock(Bitmap bmp, ImageLockMode flags) {
			this._bmp = bmp;
			// The whole bitmap is locked as 32bpp ARGB, whatever its own format is. The pointer
			// math below treats each pixel as one IntColor, so it relies on IntColor matching this
			// 4-byte layout.
			this._data = this._bmp.LockBits(new Rectangle(0, 0, this._bmp.Width, this._bmp.Height), flags, PixelFormat.Format32bppArgb);
		}
		/// <summary>
		/// Gets a pointer to the pixel at the specified x and y values.
		/// </summary>
		public unsafe IntColor* GetPointer(int x, int y) {
			// Stride is in bytes and x is in pixels. For example, with a stride of 400, y = 2 and
			// x = 3 gives Scan0 + 800 bytes + 3 IntColors.
			return (IntColor*)(this._data.Scan0 + (this._data.Stride * y)) + x;
		}
		/// <summary>
		/// Gets a pixel to the pixel at the specified pixel location.
		/// </summary>
		public unsafe IntColor* GetPointer(IntVector2D pixel) {
			return (IntColor*)(this._data.Scan0 + (this._data.Stride * pixel.Y)) + pixel.X;
		}
		/// <summary>
		/// Copies the entire bitmap lock to the specified destination.
		/// </summary>
		public void CopyTo(BitmapLock dest, IntVector2D destLocation = default(IntVector2D)) {
			CopyTo(new IntRect(0, 0, this.Width, this.Height), dest, destLocation);
		}
		/// <summary>
		/// Copies the specified rectangle to the specified destination.
		/// </summary>
		public unsafe void CopyTo(IntRect sourceRect, BitmapLock dest, IntVector2D destLocation) {
			if(dest == null) { throw new ArgumentNullException(nameof(dest)); }
			// The whole source rectangle must lie inside this bitmap, and the whole target area
			// must lie inside dest.
			if(!new IntRect(0, 0, this.Width, this.Height).Contains(sourceRect)) { throw new ArgumentOutOfRangeException(nameof(sourceRect)); }
			if(!new IntRect(0, 0, dest.Width, dest.Height).Contains(new IntRect(destLocation.X, destLocation.Y, sourceRect.Width, sourceRect.Height))) { throw new ArgumentOutOfRangeException(nameof(destLocation)); }
			//Check for a fast option - copying the whole thing at once
			if(sourceRect.X == 0 && sourceRect.Width == this.Width && destLocation.X == 0 && this.Width == dest.Width && this.Stride == dest.Stride) {
				// The rows are full width and the strides match, so the rows are contiguous and
				// one block of Stride * Height bytes covers them, padding included. For example, a
				// stride of 256 and a height of 10 copies 2560 bytes. CopyBlock takes the
				// destination first.
				Unsafe.CopyBlock(dest.GetPointer(destLocation), this.GetPointer(sourceRect.Location), (uint)(this.Stride * sourceRect.Height));
			} else {
				//Copy the rows of data
				for(int y = 0; y < sourceRect.Height; y++) {
					int sourceRowY = y + sourceRect.Y;
					int destRowY = y + destLocation.Y;
					// Only the pixels of the row are copied, not the padding. A width of 5 copies
					// 5 * sizeof(IntColor) bytes per row.
					Unsafe.CopyBlock(dest.GetPointer(destLocation.X, destRowY), this.GetPointer(sourceRect.X, sourceRowY), (uint)(sourceRect.Width * sizeof(IntColor)));
				}
			}
		}
		/// <summary>
		/// Unlocks the underlying Bitmap object and allows it to be manipulated again.
		/// After calling this method, this BitmapLock object should be discarded.
		/// </summary>
		public void Unlock() {
			// Pointers taken earlier become invalid here. The fields are cleared, so a second
			// Unlock or Dispose throws.
			this._bmp.UnlockBits(this._data);
			this._bmp = null;
			this._data = null;
		}
		//IDispose methods
		void IDisposable.Dispose() {
			// This is implemented explicitly, so it works with using, but a direct call needs a
			// cast to IDisposable.
			Unlock();
		}

		/// <summary>
		/// Locks the specified bitmap for reading or writing, or both.
		/// </summary>
		/// <param name="bmp">The Bitmap object to lock.</param>
		/// <param name="flags">How the bitmap should be locked (read-only, write-only, or read/write).</param>
		/// <returns>A BitmapLock object that can be used to access the Bitmap.</returns>
		public static BitmapLock LockBitmap(Bitmap bmp, ImageLockMode flags) {
			if(bmp == null) { throw new ArgumentNullException(nameof(bmp)); }
			// The constructor is private, so this is the only way to create a lock.
			return new BitmapLock(bmp, flags);
		}
	}
}
