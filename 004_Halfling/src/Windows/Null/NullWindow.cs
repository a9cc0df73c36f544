using System;
using System.Collections.Generic;

using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.Platforms;

namespace Halfling.Windows.Null;

/// <summary>
/// A window that shows nothing, for running without a display. It keeps the settings given to it
/// and reports one virtual monitor of <see cref="DesktopSize"/>, so code that reads sizes and
/// display modes back gets consistent answers.
/// </summary>
public class NullWindow : Window
{
	#region NullCursor (class)
	private class NullCursor : Cursor
	{
		private readonly TextureData? _data;
		private readonly bool _ownsData;

		public NullCursor(IntVector2 size, CreationParameters createParams, TextureData? data, bool ownsData)
			: base(size, createParams)
		{
			_data = data;
			_ownsData = ownsData;
		}

		protected override void Dispose(bool disposing)
		{
			if(_ownsData) _data?.Dispose();
		}
	}
	#endregion

	#region NullCursorManager (class)
	private class NullCursorManager : CursorManager
	{
		private Cursor _currentCursor;

		public override Cursor CurrentCursor
		{
			get => _currentCursor;
			set => _currentCursor = value ?? throw new ArgumentNullException(nameof(value));
		}

		public override bool ShowCursor { get; set; } = true;
		public override float CursorScale { get; set; } = 1;

		public NullCursorManager()
		{
			_currentCursor = GetOSCursor(OSCursor.Default);
		}

		protected override Cursor CreateCursor(TextureData data, bool ownsData, AbsolutePath filepath, IntVector2 hotSpot, float scale)
			=> new NullCursor(data.PixelSize, new Cursor.CreationParameters(filepath, null, hotSpot, scale), data, ownsData);

		/// <summary>
		/// Stock cursors have no image here, so their size is zero.
		/// </summary>
		protected override Cursor CreateOSCursor(OSCursor osCursor)
			=> new NullCursor(IntVector2.Zero, new Cursor.CreationParameters(null, osCursor, IntVector2.Zero, 1), null, false);
	}
	#endregion

	/// <summary>
	/// The desktop size of the one virtual monitor.
	/// </summary>
	public static readonly IntVector2 DesktopSize = new(1920, 1080);
	/// <summary>
	/// The windowed size used when none is given.
	/// </summary>
	public static readonly IntVector2 DefaultWindowedSize = new(1280, 720);
	private static readonly ScreenMode[] s_screenModes =
	{
		new(1280, 720, 60),
		new(1600, 900, 60),
		new(1920, 1080, 60),
	};

	private readonly NullCursorManager _cursors = new();
	private IntVector2 _windowedSize;
	private int _monitorIndex;

	public override CursorManager Cursors => _cursors;

	/// <summary>
	/// The windowed size in the windowed modes, the desktop in borderless full screen, and the
	/// resolution of <see cref="FullScreenMode"/> (or the desktop, if none was chosen) in exclusive
	/// full screen.
	/// </summary>
	public override IntVector2 Size => WindowMode switch
	{
		WindowMode.BorderlessFullScreen => DesktopSize,
		WindowMode.ExclusiveFullScreen => FullScreenMode.Resolution.X > 0 && FullScreenMode.Resolution.Y > 0 ? FullScreenMode.Resolution : DesktopSize,
		_ => _windowedSize,
	};

	/// <summary>
	/// There is no frame, so there is no lower limit.
	/// </summary>
	public override IntVector2 MinWholeWindowSize => IntVector2.Zero;

	/// <summary>
	/// Always true, so the application behaves as when it is the active window.
	/// </summary>
	public override bool IsFocused => true;
	/// <summary>
	/// Always false, so drawing goes on.
	/// </summary>
	public override bool IsMinimized => false;
	public override WindowMode WindowMode { get; set; }
	public override ScreenMode FullScreenMode { get; set; }

	/// <summary>
	/// Any index past the one virtual monitor falls back to 0, as a real window falls back to the
	/// first monitor when a saved one is gone.
	/// </summary>
	public override int MonitorIndex
	{
		get => _monitorIndex;
		set => _monitorIndex = value >= 0 && value < MonitorCount ? value : 0;
	}

	public override int MonitorCount => 1;
	public override VSyncMode VSync { get; set; }

	public AntialiasMode AntialiasMode { get; }
	public int AdapterIndex { get; }
	public IntVector2 WindowedLocation { get; }
	public bool Maximized { get; }
	public string Caption { get; }

	/// <param name="windowedSize">The size in the windowed modes; zero gives <see cref="DefaultWindowedSize"/>.</param>
	/// <param name="monitorIndex">Any index past the one virtual monitor falls back to 0.</param>
	public NullWindow(WindowMode windowMode, IntVector2 windowedLocation, IntVector2 windowedSize, ScreenMode fullScreenMode, bool maximized,
		VSyncMode vSync, AntialiasMode antialiasMode, int adapterIndex, int monitorIndex, string caption)
	{
		WindowMode = windowMode;
		WindowedLocation = windowedLocation;
		_windowedSize = windowedSize.X > 0 && windowedSize.Y > 0 ? windowedSize : DefaultWindowedSize;
		// A maximized window fills the desktop.
		if(maximized) _windowedSize = DesktopSize;
		FullScreenMode = fullScreenMode;
		Maximized = maximized;
		VSync = vSync;
		AntialiasMode = antialiasMode;
		AdapterIndex = adapterIndex;
		MonitorIndex = monitorIndex;
		Caption = caption;
	}

	public override IntRect GetMonitorDesktopBounds(int monitorIndex)
	{
		if(monitorIndex < 0 || monitorIndex >= MonitorCount) throw new ArgumentOutOfRangeException(nameof(monitorIndex));
		return new IntRect(IntVector2.Zero, DesktopSize);
	}

	public override IEnumerable<ScreenMode> GetMonitorScreenModes(int monitorIndex)
	{
		if(monitorIndex < 0 || monitorIndex >= MonitorCount) throw new ArgumentOutOfRangeException(nameof(monitorIndex));
		return s_screenModes;
	}

	public override void BeginFrame()
	{} //Nothing to do.

	public override void EndFrame()
	{} //Nothing to do.

	public override void Close()
	{
		foreach(var cursor in Cursors)
		{
			cursor.Dispose();
		}
	}
}
