namespace Halfling.Windows;

/// <summary>
/// How a <see cref="Window"/> is shown on its monitor.
/// </summary>
public enum WindowMode
{
	/// <summary>
	/// A framed window of fixed size.
	/// </summary>
	Windowed,
	/// <summary>
	/// A framed window that the user can resize.
	/// </summary>
	Resizable,
	/// <summary>
	/// A borderless window covering the whole monitor at the desktop resolution.
	/// </summary>
	BorderlessFullScreen,
	/// <summary>
	/// Exclusive full screen, at the resolution and refresh rate of <see cref="Window.FullScreenMode"/>.
	/// </summary>
	ExclusiveFullScreen,

	/// <summary>
	/// The name the engine's platform layer uses for <see cref="Resizable"/>.
	/// </summary>
	ResizableWindow = Resizable,
}
