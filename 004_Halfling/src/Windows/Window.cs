using System;
using System.Collections.Generic;

using Halfling.Geometry;

namespace Halfling.Windows;

/// <summary>
/// The window the application draws into. A platform makes it (see
/// <see cref="Platforms.Platform.CreateWindow"/>); the graphics and input managers are made for it.
/// </summary>
public abstract class Window
{
	/// <summary>
	/// The cursors of this window and the one currently shown.
	/// </summary>
	public abstract CursorManager Cursors { get; }

	/// <summary>
	/// The size of the drawing area, in pixels.
	/// </summary>
	public abstract IntVector2 Size { get; }
	/// <summary>
	/// The smallest size of the whole window (frame included) the window allows, in pixels.
	/// </summary>
	public abstract IntVector2 MinWholeWindowSize { get; }
	public abstract bool IsFocused { get; }
	public abstract bool IsMinimized { get; }

	public abstract WindowMode WindowMode { get; set; }
	/// <summary>
	/// The resolution and refresh rate used in <see cref="Windows.WindowMode.ExclusiveFullScreen"/>.
	/// </summary>
	public abstract ScreenMode FullScreenMode { get; set; }
	/// <summary>
	/// The monitor the window goes full screen on.
	/// </summary>
	public abstract int MonitorIndex { get; set; }
	public abstract int MonitorCount { get; }
	public abstract VSyncMode VSync { get; set; }

	/// <summary>
	/// The most frames a second the application loop runs at; 0 means no limit.
	/// </summary>
	public float FpsLimit { get; set; }

	/// <summary>
	/// Raised when the window loses the focus.
	/// </summary>
	public event EventHandler? Deactivated;
	/// <summary>
	/// Raised when something is dragged onto the window.
	/// </summary>
	public event EventHandler<DragEventArgs>? DragEnter;
	/// <summary>
	/// Raised when the user asks to close the window (its close button, Alt+F4...).
	/// </summary>
	public event EventHandler? CloseRequested;
	/// <summary>
	/// Raised when the drawing area's size or the window mode changes (full-window GUI rects and
	/// the settings' display lists follow it, through weak subscriptions by name).
	/// </summary>
	public event EventHandler<EventArgs>? ResizedOrModeChanged;

	/// <summary>
	/// The area of a monitor's desktop, in desktop coordinates.
	/// </summary>
	public abstract IntRect GetMonitorDesktopBounds(int monitorIndex);
	/// <summary>
	/// The display modes a monitor supports.
	/// </summary>
	public abstract IEnumerable<ScreenMode> GetMonitorScreenModes(int monitorIndex);
	/// <summary>
	/// The monitors, in the order of their index.
	/// </summary>
	public IEnumerable<MonitorInfo> GetAvailableMonitors()
	{
		for(int i = 0; i < MonitorCount; i++)
		{
			yield return new MonitorInfo(i, GetMonitorDesktopBounds(i));
		}
	}

	/// <summary>
	/// Called by the application loop before a frame: handles the window's pending messages.
	/// </summary>
	public abstract void BeginFrame();
	/// <summary>
	/// Called by the application loop after a frame is drawn: shows it.
	/// </summary>
	public abstract void EndFrame();

	/// <summary>
	/// Closes the window and releases its cursors.
	/// </summary>
	public abstract void Close();

	protected virtual void OnDeactivated()
	{
		Deactivated?.Invoke(this, EventArgs.Empty);
	}

	protected virtual void OnDragEnter(DragEventArgs e)
	{
		DragEnter?.Invoke(this, e);
	}

	protected virtual void OnCloseRequested()
	{
		CloseRequested?.Invoke(this, EventArgs.Empty);
	}

	protected virtual void OnResizedOrModeChanged()
	{
		ResizedOrModeChanged?.Invoke(this, EventArgs.Empty);
	}
}
