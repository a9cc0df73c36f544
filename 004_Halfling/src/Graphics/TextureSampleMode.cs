namespace Halfling.Graphics;

/// <summary>
/// How a texture is sampled where it is scaled or stretched.
/// </summary>
public enum TextureSampleMode
{
	/// <summary>
	/// Bilinear filtering between pixels and mip levels.
	/// </summary>
	Smooth,
	/// <summary>
	/// The nearest pixel, for pixel art.
	/// </summary>
	Pixel,

	Linear = Smooth,
	LinearNoMips = Smooth,
	Point = Pixel,

	// Other names the game's widgets use for these values.
	Bilinear = Linear,
	LinearClamped = Linear,
	LinearFilteringNoMips = LinearNoMips,
	Nearest = Point,
	Pixelated = Point,
}
