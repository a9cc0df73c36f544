using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;

using Halfling.Geometry;
using Halfling.Graphics.Atlasing;

namespace Halfling.Graphics.Text.Win32
{
	/// <summary>
	/// A font loaded through Windows.
	/// </summary>
	internal partial class Win32Font : Font
	{
		/// <summary>
		/// Cached per atlas key. BaseSize excludes the effect padding, which is stored separately.
		/// </summary>
		private class GlyphInfo
		{
			public readonly Rect UVRect;
			public readonly IntVector2 BaseSize;
			public readonly GlyphPadding EffectPadding;

			public GlyphInfo(Rect uvRect, IntVector2 baseSize, GlyphPadding effectPadding)
			{
				UVRect = uvRect;
				BaseSize = baseSize;
				EffectPadding = effectPadding;
			}
		}

		private class FontInfo
		{
			public System.Drawing.Font Font { get; }
			public int LineHeight { get; }
			public Dictionary<(char, char), int> KerningPairs { get; } = new Dictionary<(char, char), int>();

			public FontInfo(System.Drawing.Font font)
			{
				Font = font;
				// Rounded up so that stacked lines never overlap. For example, a height of 18.4
				// gives 19.
				LineHeight = (int)Mathx.Ceiling(font.GetHeight());
			}
		}

		/// <summary>
		/// Each atlas entry is distinct per character, render pass, font, pixel size and style.
		/// </summary>
		public readonly struct AtlasKey : IEquatable<AtlasKey>
		{
			public readonly char Char;
			public readonly int Pass;
			public readonly Win32Font font;
			public readonly int PixelSize;
			public readonly FontStyle Style;

			public AtlasKey(char chr, int pass, Win32Font font, int pixelSize, FontStyle style)
			{
				Char = chr;
				Pass = pass;
				this.font = font;
				PixelSize = pixelSize;
				Style = style;
			}

			public override bool Equals(object? other)
			{
				return other is AtlasKey ? Equals((AtlasKey)other) : false;
			}

			public bool Equals(AtlasKey other)
			{
				return Char == other.Char && Pass == other.Pass && font == other.font && PixelSize == other.PixelSize && Style == other.Style;
			}

			public override int GetHashCode()
			{
				// Standard 17/23 hash combining. Overflow wraps silently in the default unchecked
				// context.
				int hashCode = 17;
				hashCode = hashCode * 23 + Char.GetHashCode();
				hashCode = hashCode * 23 + Pass.GetHashCode();
				hashCode = hashCode * 23 + (font?.GetHashCode() ?? 0);
				hashCode = hashCode * 23 + PixelSize.GetHashCode();
				hashCode = hashCode * 23 + ((int)Style).GetHashCode();

				return hashCode;
			}

			public static bool operator ==(AtlasKey left, AtlasKey right)
			{
				return left.Equals(right);
			}

			public static bool operator !=(AtlasKey left, AtlasKey right)
			{
				return !left.Equals(right);
			}
		}

		/// <summary>
		/// The atlas size is fixed. Once it is full, adding a glyph throws.
		/// </summary>
		private const int DEFAULT_ATLAS_WIDTH = 2048;
		private const int DEFAULT_ATLAS_HEIGHT = 2048;
		private const int DEFAULT_ATLAS_PADDING = 1;

		private readonly DynamicTextureAtlas<AtlasKey> _atlas;
		private readonly Dictionary<AtlasKey, GlyphInfo> _glyphs = new Dictionary<AtlasKey, GlyphInfo>();
		private readonly Dictionary<(int, FontStyle), FontInfo> _sysFonts = new Dictionary<(int, FontStyle), FontInfo>();

		private readonly PrivateFontCollection _fontCollection;

		private readonly FontFamily _family;
		private readonly bool _leaveFamilyUndisposed;

		public override Texture Texture => _atlas.Texture;

		/// <summary>
		/// Creates a new Win32 font.
		/// </summary>
		/// <param name="filepath">The filepath.</param>
		/// <param name="gfx">The graphics manager.</param>
		public Win32Font(string filepath, GraphicsManager gfx)
		{
			_atlas = new DynamicTextureAtlas<AtlasKey>(gfx, new IntVector2(DEFAULT_ATLAS_WIDTH, DEFAULT_ATLAS_HEIGHT), DEFAULT_ATLAS_PADDING);
			_fontCollection = new PrivateFontCollection();
			_fontCollection.AddFontFile(filepath);
			// Only the first family found in the font file is used.
			_family = _fontCollection.Families[0];
		}

		/// <summary>
		/// Creates a new Win32 font.
		/// </summary>
		/// <param name="family">The font family to use.</param>
		/// <param name="leaveFamilyUndisposed">If the provided font family should be disposed along with this font.</param>
		/// <param name="gfx">The graphics manager.</param>
		public Win32Font(System.Drawing.FontFamily family, bool leaveFamilyUndisposed, GraphicsManager gfx)
		{
			_atlas = new DynamicTextureAtlas<AtlasKey>(gfx, new IntVector2(DEFAULT_ATLAS_WIDTH, DEFAULT_ATLAS_HEIGHT), DEFAULT_ATLAS_PADDING);
			_family = family;
			_leaveFamilyUndisposed = leaveFamilyUndisposed;
		}

		/// <inheritdoc/>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The family is disposed unless the flag is set.
				if (!_leaveFamilyUndisposed)
					_family.Dispose();

				// _fontCollection is null when the font was built from an existing family.
				_fontCollection?.Dispose();
				_atlas.Texture.Dispose();
			}
		}

		/// <inheritdoc/>
		public override void PreloadCharacters(IEnumerable<char>? chars, int pixelSize, FontStyle style)
		{
			if (chars == null)
				throw new ArgumentNullException(nameof(chars));

			// Computes every ordered pair for each pass, which also renders each glyph into the
			// atlas. The cost is PassCount × n². For example, 95 characters over 2 passes give
			// 18,050 lookups. The sequence is enumerated repeatedly, so it must be re-enumerable.
			for (int pass = 0; pass < PassCount; ++pass)
				foreach (char c in chars)
					foreach (char c2 in chars)
						GetKerningValue(pass, c, c2, pixelSize, style);
		}

		/// <inheritdoc/>
		public override int GetKerningValue(int pass, char? c1, char c2, int pixelSize = 16, FontStyle style = FontStyle.Regular)
		{
			// A null first character or any whitespace gives 0 and is not cached.
			if (c1 == null || char.IsWhiteSpace(c1.Value) || char.IsWhiteSpace(c2))
				return 0;

			// Width equivalents are applied first, so equivalent characters share one cache entry.
			if (ForceSameWidths.TryGetValue(c1.Value, out char c1_equiv))
				c1 = c1_equiv;

			if (ForceSameWidths.TryGetValue(c2, out char c2_equiv))
				c2 = c2_equiv;

			ReplaceProblematicChars(ref c1);
			ReplaceProblematicChars(ref c2);
			FontInfo fontInfo = GetFontInfo(pixelSize, style);
			(char, char) pair = (c1.Value, c2);
			if (!fontInfo.KerningPairs.TryGetValue(pair, out int kerning))
			{
				GetCharacterInfo(pass, c1.Value, out _, out IntVector2 baseSize1, out _, out _, pixelSize, style);
				GetCharacterInfo(pass, c2, out _, out IntVector2 baseSize2, out _, out _, pixelSize, style);

				int extended = baseSize1.X + baseSize2.X;
				int actual = MeasureTotalCharacterPairWidth(style, pixelSize, c1.Value, c2);

				// Kerning is the measured pair width minus the sum of the single widths. For
				// example, widths of 10 and 9 with a pair measured at 17 give -2.
				kerning = actual - extended;
				fontInfo.KerningPairs.Add(pair, kerning);
			}

			return kerning;
		}

		/// <inheritdoc/>
		public override int GetLineHeight(int pixelSize = 16, FontStyle style = FontStyle.Regular)
		{
			return GetFontInfo(pixelSize, style).LineHeight;
		}

		private void AddCharacterToAtlas(char c, int pixelSize, FontStyle style, int pass, out Rect uvRect, out IntVector2 baseSize, out GlyphPadding effectPadding)
		{
			// When no passes are defined, no effects apply. Otherwise, pass must be a valid index
			// into Passes.
			FontRenderPass? passInfo = Passes.Count == 0 ? null : Passes[pass];
			effectPadding = GlyphPadding.Zero;

			// Accumulate padding based on font effects.
			if (passInfo is not null)
			{
				for (int i = 0; i < passInfo.Effects.Count; ++i)
				{
					IFontEffect effect = passInfo.Effects[i];
					effectPadding += effect.GetExtraGlyphPadding(pixelSize);
				}
			}

			// Bold and italic glyphs are rendered without antialiasing.
			bool nonAntialiasing = (style & (FontStyle.Bold | FontStyle.Italic)) != 0;

			// Render the character within an area of the size of the atlas cell
			// (specified padding already accounted for).
			TextureData cellTexData = RenderCharacter(style, pixelSize, c, out baseSize, nonAntialiasing, effectPadding);

			// If the character should have the same width as another character,
			// then we need to resolve the width of the other character as well, as
			// it may not have been resolved yet.
			if (ForceSameWidths.TryGetValue(c, out char equivalence))
				GetCharacterInfo(pass, equivalence, out _, out baseSize, out _, out _, pixelSize, style);

			// The cell dimensions now become the base size of the char, plus the effect padding.
			var cellSize = baseSize;
			// For example, a base size of 8x12 with a padding of 2 on every side gives a 12x16
			// cell.
			cellSize.X += effectPadding.Left + effectPadding.Right;
			cellSize.Y += effectPadding.Top + effectPadding.Bottom;

			// Turn the greyscale rendering into white with a matching alpha gradient.
			ProcessRenderedCharAlpha(cellTexData, cellSize);

			// Rectangle of the actual character, excluding the effect padding.
			IntRect cellRect = new IntRect(effectPadding.Left, effectPadding.Top, baseSize.X, baseSize.Y);

			// Process rendering effect passes.
			if (passInfo is not null)
			{
				for (int i = 0; i < passInfo.Effects.Count; ++i)
				{
					IFontEffect effect = passInfo.Effects[i];

					// Apply effect to existing texdata.
					GlyphPadding padding = effect.GetExtraGlyphPadding(pixelSize);
					// Each effect sees the rectangle grown by the effects before it, so their
					// order matters. The paddings add up to the total effectPadding computed
					// above.
					effect.ApplyEffect(cellTexData, pixelSize, cellRect, padding);

					// Add padding to the cell size.
					cellRect = padding.ExtendRect(cellRect);
				}
			}

			// Add to atlas.
			// We do not add a border here, as all characters will have one based padding defined in the font atlas constructor.
			var key = new AtlasKey(c, pass, this, pixelSize, style);
			// AddImage returns false when the glyph no longer fits in the fixed-size atlas.
			if (!_atlas.AddImage(key, cellTexData, cellRect))
				throw new InvalidOperationException("Unable to add character to the font atlas. The atlas is probably full.");

			cellTexData.Dispose();
			uvRect = _atlas.GetUVRect(key);
		}

		private static void ProcessRenderedCharAlpha(TextureData data, IntVector2 pixelSize)
		{
			for (int y = 0; y < pixelSize.Y; ++y)
				for (int x = 0; x < pixelSize.X; ++x)
				{
					IntColor color = data[x, y];
					// For example, (90, 120, 150) gives an alpha of 120. The color is set to white
					// so that tinting can multiply it.
					int value = (color.R + color.G + color.B) / 3; // Average of R, G, B channels.
					data[x, y] = new IntColor(255, 255, 255, (byte)value);
				}
		}

		private static int MeasureCharWidth(TextureData td, GlyphPadding padding)
		{
			// Scans columns from right to left inside the unpadded area and returns the rightmost
			// non-black column + 1, minus the left padding. An all-black glyph gives 0.
			int maxX = td.PixelSize.X - padding.Right;
			int maxY = td.PixelSize.Y - padding.Bottom;

			for (int x = maxX - 1; x >= 0; --x)
				for (int y = 0; y < maxY; ++y)
					if (td[x, y] != IntColor.Black)
						return x + 1 - padding.Left;

			return 0;
		}

		private static int MeasureCharHeight(TextureData td, GlyphPadding padding)
		{
			int maxX = td.PixelSize.X - padding.Right;
			int maxY = td.PixelSize.Y - padding.Bottom;

			// Same scan as MeasureCharWidth, but by rows from the bottom up, minus the top
			// padding.
			for (int y = maxY - 1; y >= 0; --y)
				for (int x = 0; x < maxX; ++x)
					if (td[x, y] != IntColor.Black)
						return y + 1 - padding.Top;

			return 0;
		}

		private FontInfo GetFontInfo(int pixelSize, FontStyle style)
		{
			(int, FontStyle) pair = (pixelSize, style);
			if (!_sysFonts.TryGetValue(pair, out FontInfo? fontInfo))
			{
				// GraphicsUnit.Pixel makes the size count in pixels, not points. One font is
				// created and cached per size and style.
				var font = new System.Drawing.Font(_family, pixelSize, (System.Drawing.FontStyle)style, GraphicsUnit.Pixel);
				fontInfo = new FontInfo(font);
				_sysFonts.Add(pair, fontInfo);
			}

			return fontInfo;
		}
	}
}
