namespace Halfling.Platforms;

/// <summary>
/// Multisampling of the back buffer. The value is the number of samples per pixel.
/// </summary>
public enum AntialiasMode
{
	/// <summary>
	/// One sample per pixel: no antialiasing.
	/// </summary>
	Off = 1,
	/// <summary>
	/// The name the engine's platform layer uses for <see cref="Off"/>.
	/// </summary>
	Disable = Off,
}
