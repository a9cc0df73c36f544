using System;
using System.Collections.Generic;

using Halfling.Geometry;

namespace Halfling.Graphics.Text;

/// <summary>
/// A typeface whose glyphs are drawn into a texture as they are needed, at any pixel size and
/// style. Made by a <see cref="FontFactory"/>.
/// </summary>
public abstract class Font : IDisposable
{
	/// <summary>
	/// The font text uses when none is given.
	/// </summary>
	public static Font? Default { get; set; }

	/// <summary>
	/// The texture the glyphs are in.
	/// </summary>
	public virtual Texture Texture { get; protected set; } = null!;

	/// <summary>
	/// Characters measured as another character, such as every digit as '0', so numbers keep their
	/// width as they change.
	/// </summary>
	public Dictionary<char, char> ForceSameWidths { get; } = new();

	/// <summary>
	/// The layers of the glyphs. With none, the glyphs are drawn once, plain.
	/// </summary>
	public List<FontRenderPass> Passes { get; } = new();

	/// <summary>
	/// The number of times each glyph is drawn: the number of <see cref="Passes"/>, at least one.
	/// </summary>
	public int PassCount => Passes.Count == 0 ? 1 : Passes.Count;

	protected Font()
	{}

	/// <summary>
	/// Draws the glyphs of characters into the texture ahead of their use.
	/// </summary>
	public abstract void PreloadCharacters(IEnumerable<char> chars, int pixelSize, FontStyle style);

	/// <summary>
	/// Where a glyph is in the texture and how large it is.
	/// </summary>
	/// <param name="uvRect">The glyph's part of <see cref="Texture"/>, padding included.</param>
	/// <param name="baseSize">The size of the glyph in pixels, padding not included.</param>
	/// <param name="effectPadding">The room the pass's effects add around the glyph.</param>
	/// <param name="offset">Where the glyph is drawn relative to the pen position.</param>
	public abstract void GetCharacterInfo(int pass, char c, out Rect uvRect, out IntVector2 baseSize, out GlyphPadding effectPadding, out IntVector2 offset,
		int pixelSize = 16, FontStyle style = FontStyle.Regular);

	/// <summary>
	/// The pixels to add to the advance between two characters (negative moves them together).
	/// </summary>
	public abstract int GetKerningValue(int pass, char? c1, char c2, int pixelSize = 16, FontStyle style = FontStyle.Regular);

	/// <summary>
	/// The distance between lines, in pixels.
	/// </summary>
	public abstract int GetLineHeight(int pixelSize = 16, FontStyle style = FontStyle.Regular);

	public void Dispose()
	{
		Dispose(true);
	}

	protected abstract void Dispose(bool disposing);
}
