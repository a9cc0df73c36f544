/*
 * Windows cursor built from a texture. It creates native cursors for each effective scale and
 * caches them until the mode-change count changes. Each cached entry owns a native icon handle
 * plus a WinForms cursor wrapping it, and both are released on dispose or when the cache is reset.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.IO;

namespace Halfling.Windows.Win32;

public class Win32BitmapCursor : Win32BaseCursor
{
	private readonly TextureData _baseData;
	private readonly bool _ownsData;
	/// <summary>
	/// Keyed by the effective scale, which is matched exactly as a float.
	/// </summary>
	private readonly Dictionary<float, ScaledCursorInfo> _scaledCursors = new Dictionary<float, ScaledCursorInfo>();
	[DllImport("user32.dll")]
	private static extern bool DestroyIcon(IntPtr hIcon);
	[DllImport("user32.dll")]
	private static extern bool GetIconInfo(IntPtr hIcon, out IconInfo pIconInfo);
	[DllImport("user32.dll")]
	private static extern IntPtr CreateIconIndirect(ref IconInfo icon);
	[DllImport("gdi32.dll")]
	private static extern bool DeleteObject(IntPtr hObject);
	private int _lastModeChangeCount;

	public Win32BitmapCursor(TextureData data, bool ownsData, IntVector2 hotspot, float scale, AbsolutePath filepath)
		: base(data.PixelSize, new CreationParameters(filepath, null, hotspot, scale))
	{
		if (data == null) throw new ArgumentNullException(nameof(data));
		_baseData = data;
		_ownsData = ownsData;
	}

	~Win32BitmapCursor() { Dispose(false); }

	protected override void Dispose(bool disposing)
	{
		if (disposing) GC.SuppressFinalize(this);
		if (_ownsData) _baseData.Dispose();
		// The finalizer path also destroys native icons, but it leaves the managed cursor objects
		// alone.
		foreach (var c in _scaledCursors.Values)
		{
			DestroyIcon(c.IconHandle);
			if (disposing) c.SysCursor.Dispose();
		}
	}

	public override System.Windows.Forms.Cursor GetSystemCursorForScale(float scale, int modeChangeCount)
	{
		// The requested scale multiplies the cursor's own scale, e.g. 2 × 1.5 = 3.
		scale *= CreateParams.Scale;

		// A changed mode-change count discards every cached cursor so that each one is rebuilt.
		if (_lastModeChangeCount != modeChangeCount)
		{
			foreach (var c in _scaledCursors.Values)
			{
				c.SysCursor.Dispose();
				DestroyIcon(c.IconHandle);
			}
			_scaledCursors.Clear();
			_lastModeChangeCount = modeChangeCount;
		}

		if (!_scaledCursors.TryGetValue(scale, out var cursor))
		{
			if (scale.Equals(1f))
			{
				cursor = CreateCursor(_baseData, CreateParams.HotSpot);
			}
			else
			{
				// Hotspot and size are truncated. For example, scale 3 turns hotspot (4,6) into
				// (12,18) and a 32x32 size into 96x96.
				var hotSpot = new IntVector2(
					(int)(CreateParams.HotSpot.X * scale),
					(int)(CreateParams.HotSpot.Y * scale));

				var size = new IntVector2(
					(int)(Size.X * scale),
					(int)(Size.Y * scale));

				// Resizing works on a clone, so the base texture keeps its original size.
				using (var texCopy = _baseData.Clone())
				{
					texCopy.Resize(size, ResizeMode.Bilinear);
					cursor = CreateCursor(texCopy, hotSpot);
				}
			}
			_scaledCursors.Add(scale, cursor);
		}

		return cursor.SysCursor;
	}

	private static ScaledCursorInfo CreateCursor(TextureData tex, IntVector2 hotSpot)
	{
		using (var bitmap = tex.ToBitmap())
		{
			var icon = bitmap.GetHicon();
			// GetIconInfo returns copies of the icon's mask and colour bitmaps. This lets the
			// temporary icon be destroyed at once and the bitmaps be deleted after
			// CreateIconIndirect.
			GetIconInfo(icon, out var ii);
			DestroyIcon(icon);
			ii.xHotspot = hotSpot.X;
			ii.yHotspot = hotSpot.Y;
			// With fIcon false, CreateIconIndirect builds a cursor that uses the hotspot fields.
			ii.fIcon = false;
			icon = CreateIconIndirect(ref ii);
			DeleteObject(ii.hbmMask);
			DeleteObject(ii.hbmColor);
			return new ScaledCursorInfo(new System.Windows.Forms.Cursor(icon), icon);
		}
	}

	public readonly struct ScaledCursorInfo
	{
		public readonly System.Windows.Forms.Cursor SysCursor;
		public readonly IntPtr IconHandle;

		public ScaledCursorInfo(System.Windows.Forms.Cursor sysCursor, IntPtr iconHandle)
		{
			SysCursor = sysCursor;
			IconHandle = iconHandle;
		}
	}

	private struct IconInfo
	{
		public bool fIcon;
		public int xHotspot;
		public int yHotspot;
		public IntPtr hbmMask;
		public IntPtr hbmColor;
	}
}
