using System;
using System.Collections;
using System.Collections.Generic;

using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.IO;

namespace Halfling.Windows;

/// <summary>
/// Makes and keeps the cursors of a <see cref="Window"/>, and holds which one is shown.
/// Enumerating it gives every cursor it made.
/// </summary>
public abstract class CursorManager : IEnumerable<Cursor>
{
	private readonly List<Cursor> _cursors = new();
	private readonly Dictionary<OSCursor, Cursor> _osCursors = new();

	/// <summary>
	/// The cursor shown while the mouse is over the window.
	/// </summary>
	public abstract Cursor CurrentCursor { get; set; }
	/// <summary>
	/// False hides the cursor while the mouse is over the window.
	/// </summary>
	public abstract bool ShowCursor { get; set; }
	/// <summary>
	/// A scale applied to every image cursor, on top of each cursor's own scale.
	/// </summary>
	public abstract float CursorScale { get; set; }

	/// <summary>
	/// Gets the stock cursor of the operating system. Each stock cursor is made once and shared.
	/// </summary>
	public Cursor GetOSCursor(OSCursor osCursor)
	{
		lock(_cursors)
		{
			if(!_osCursors.TryGetValue(osCursor, out var cursor))
			{
				cursor = CreateOSCursor(osCursor);
				_osCursors.Add(osCursor, cursor);
				_cursors.Add(cursor);
			}

			return cursor;
		}
	}

	/// <summary>
	/// Makes a cursor from pixel data.
	/// </summary>
	/// <param name="data">The cursor image.</param>
	/// <param name="ownsData">True hands <paramref name="data"/> to the cursor, which disposes it.</param>
	/// <param name="hotSpot">The pixel of the image that sits on the mouse position.</param>
	/// <param name="scale">The cursor's own scale.</param>
	public Cursor Create(TextureData data, bool ownsData, IntVector2 hotSpot, float scale = 1)
	{
		if(data is null) throw new ArgumentNullException(nameof(data));
		return Add(CreateCursor(data, ownsData, null!, hotSpot, scale));
	}

	/// <summary>
	/// Loads a cursor from an image file.
	/// </summary>
	public Cursor Load(AbsolutePath filepath, IntVector2 hotSpot, float scale = 1)
	{
		if(filepath is null) throw new ArgumentNullException(nameof(filepath));
		var data = TextureData.LoadFrom(filepath);
		return Add(CreateCursor(data, true, filepath, hotSpot, scale));
	}

	protected abstract Cursor CreateCursor(TextureData data, bool ownsData, AbsolutePath filepath, IntVector2 hotSpot, float scale);
	protected abstract Cursor CreateOSCursor(OSCursor osCursor);

	private Cursor Add(Cursor cursor)
	{
		lock(_cursors)
		{
			_cursors.Add(cursor);
		}

		return cursor;
	}

	/// <summary>
	/// Enumerates a copy, so cursors may be made or disposed while enumerating.
	/// </summary>
	public IEnumerator<Cursor> GetEnumerator()
	{
		Cursor[] copy;
		lock(_cursors)
		{
			copy = _cursors.ToArray();
		}

		return ((IEnumerable<Cursor>)copy).GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
