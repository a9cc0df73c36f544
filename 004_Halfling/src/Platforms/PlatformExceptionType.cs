namespace Halfling.Platforms;

/// <summary>
/// What a platform makes of an exception (see <see cref="Platform.GetPlatformExceptionType"/>), so
/// error reports can tell device faults from program faults.
/// </summary>
public enum PlatformExceptionType
{
	/// <summary>
	/// Nothing platform-specific about the exception.
	/// </summary>
	None,
	/// <summary>
	/// The name the Windows platform uses for <see cref="None"/>.
	/// </summary>
	Unspecified = None,
	/// <summary>
	/// The graphics device ran out of memory.
	/// </summary>
	OutOfMemory,
	/// <summary>
	/// The graphics device was removed or reset (driver crash or update).
	/// </summary>
	DeviceRemoved,
}
