namespace Halfling.Graphics;

/// <summary>
/// The pixel format of <see cref="TextureData"/>.
/// </summary>
public enum TextureFormat
{
	/// <summary>
	/// 32 bits a pixel, one <see cref="IntColor"/> each.
	/// </summary>
	Color,
	/// <summary>
	/// Block compressed, 4 bits a pixel with one bit of alpha.
	/// </summary>
	Dxt1,
	/// <summary>
	/// Block compressed, 8 bits a pixel with interpolated alpha.
	/// </summary>
	Dxt5,

	/// <summary>
	/// Another name for <see cref="Color"/>.
	/// </summary>
	RGBA = Color,
	/// <summary>
	/// Another name for <see cref="Color"/>, after the device format of its bytes.
	/// </summary>
	B8G8R8A8 = Color,
	/// <summary>
	/// Another name for <see cref="Color"/>, as the Windows platform names it.
	/// </summary>
	R8G8B8A8_UNorm = Color,

	// Other names the game's widgets use for these values.
	Color32888 = Color,
	R8G8B8A8 = Color,
	RGBA32 = Color,
	Rgba8 = Color,
}
