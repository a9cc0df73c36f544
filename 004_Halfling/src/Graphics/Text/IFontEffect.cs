using Halfling.Geometry;

namespace Halfling.Graphics.Text;

/// <summary>
/// An effect drawn onto each glyph of a <see cref="FontRenderPass"/> when the glyph is made, such
/// as an outline.
/// </summary>
public interface IFontEffect
{
	/// <summary>
	/// The room the effect needs around a glyph at a font size.
	/// </summary>
	GlyphPadding GetExtraGlyphPadding(int fontSize);

	/// <summary>
	/// Draws the effect onto a glyph.
	/// </summary>
	/// <param name="data">The image holding the glyph.</param>
	/// <param name="fontSize">The font size of the glyph, in pixels.</param>
	/// <param name="baseGlyphRect">Where the glyph itself lies in <paramref name="data"/>.</param>
	/// <param name="padding">The room around it, the sum of every effect's padding.</param>
	void ApplyEffect(TextureData data, int fontSize, IntRect baseGlyphRect, GlyphPadding padding);
}
