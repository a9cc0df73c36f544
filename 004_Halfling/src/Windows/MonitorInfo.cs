using Halfling.Geometry;

namespace Halfling.Windows;

/// <summary>
/// A monitor a window can go full screen on (see <see cref="Window.GetAvailableMonitors"/>).
/// </summary>
public sealed class MonitorInfo
{
	/// <summary>
	/// The monitor's index, as <see cref="Window.MonitorIndex"/> takes it.
	/// </summary>
	public int MonitorIndex { get; }
	/// <summary>
	/// The area of the monitor's desktop, in desktop coordinates.
	/// </summary>
	public IntRect DesktopBounds { get; }

	public MonitorInfo(int monitorIndex, IntRect desktopBounds)
	{
		MonitorIndex = monitorIndex;
		DesktopBounds = desktopBounds;
	}

	/// <summary>
	/// The monitor's number counted from 1 and its desktop size, as a monitor list shows it.
	/// </summary>
	public override string ToString() => $"{MonitorIndex + 1}: {DesktopBounds.Width}x{DesktopBounds.Height}";
}
