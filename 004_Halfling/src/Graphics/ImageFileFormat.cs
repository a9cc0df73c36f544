namespace Halfling.Graphics;

/// <summary>
/// The image file formats <see cref="TextureData"/> saves to.
/// </summary>
public enum ImageFileFormat
{
	Png,
	Jpeg,
	Bmp,

	PNG = Png,
	Jpg = Jpeg,
}
