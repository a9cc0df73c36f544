namespace Halfling.Graphics;

/// <summary>
/// How <see cref="TextureData.Resize(Geometry.IntVector2, ResizeMode)"/> computes the new pixels.
/// </summary>
public enum ResizeMode
{
	/// <summary>
	/// Each new pixel interpolates the four source pixels around its center.
	/// </summary>
	Bilinear,
	/// <summary>
	/// Each new pixel averages the source pixels it covers; good for shrinking by large factors.
	/// </summary>
	BoxFilter,

	// Other names the game's widgets use for these values.
	Linear = Bilinear,
	Max = BoxFilter,
	SquarePad = BoxFilter,
}
