using System;

using Halfling.Geometry;
using Halfling.IO;

namespace Halfling.Windows;

/// <summary>
/// A mouse cursor made by a <see cref="CursorManager"/>: either one of the operating system's
/// stock cursors or one made from an image.
/// </summary>
public abstract class Cursor : IDisposable
{
	/// <summary>
	/// What a cursor was made from.
	/// </summary>
	public class CreationParameters
	{
		/// <summary>
		/// The image file the cursor was loaded from, or null.
		/// </summary>
		public AbsolutePath? FilePath { get; }
		/// <summary>
		/// The stock cursor this is, or null for an image cursor.
		/// </summary>
		public OSCursor? OSCursor { get; }
		/// <summary>
		/// The pixel of the image that sits on the mouse position.
		/// </summary>
		public IntVector2 HotSpot { get; }
		/// <summary>
		/// The cursor's own scale; the manager's <see cref="CursorManager.CursorScale"/> multiplies it.
		/// </summary>
		public float Scale { get; }

		public CreationParameters(AbsolutePath? filePath, OSCursor? osCursor, IntVector2 hotSpot, float scale)
		{
			FilePath = filePath;
			OSCursor = osCursor;
			HotSpot = hotSpot;
			Scale = scale;
		}
	}

	/// <summary>
	/// The size of the cursor image in pixels, before scaling.
	/// </summary>
	public IntVector2 Size { get; }
	public CreationParameters CreateParams { get; }

	protected Cursor(IntVector2 size, CreationParameters createParams)
	{
		if(createParams is null) throw new ArgumentNullException(nameof(createParams));
		Size = size;
		CreateParams = createParams;
	}

	public void Dispose()
	{
		Dispose(true);
	}

	protected abstract void Dispose(bool disposing);
}
