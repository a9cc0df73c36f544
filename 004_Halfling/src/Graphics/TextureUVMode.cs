namespace Halfling.Graphics;

/// <summary>
/// What a texture gives for texture coordinates outside 0 to 1.
/// </summary>
public enum TextureUVMode
{
	/// <summary>
	/// The edge pixel.
	/// </summary>
	Clamp,
	/// <summary>
	/// The texture again, tiled.
	/// </summary>
	Repeat,

	Wrap = Repeat,

	// Other names the game's widgets use for these values.
	ClampToBorder = Clamp,
	Rewrap = Repeat,
}
