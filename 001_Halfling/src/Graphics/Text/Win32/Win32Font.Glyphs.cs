using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;

using Halfling.Geometry;

namespace Halfling.Graphics.Text.Win32
{
	internal partial class Win32Font
	{
		/// <summary>
		/// Rendering and measuring share one string format: no extra space before or after the
		/// text, so a glyph starts at its drawing origin and widths add up between single glyphs
		/// and pairs.
		/// </summary>
		private static readonly StringFormat s_format = CreateStringFormat();

		private static StringFormat CreateStringFormat()
		{
			var format = (StringFormat)StringFormat.GenericTypographic.Clone();
			format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
			return format;
		}

		/// <inheritdoc/>
		public override void GetCharacterInfo(int pass, char c, out Rect uvRect, out IntVector2 baseSize, out GlyphPadding effectPadding, out IntVector2 offset,
			int pixelSize = 16, FontStyle style = FontStyle.Regular)
		{
			ReplaceProblematicChars(ref c);

			// Glyphs are drawn into cells a whole line high, from the pen position, so none is
			// offset.
			offset = IntVector2.Zero;

			var key = new AtlasKey(c, pass, this, pixelSize, style);
			if (!_glyphs.TryGetValue(key, out GlyphInfo? info))
			{
				AddCharacterToAtlas(c, pixelSize, style, pass, out Rect newUVRect, out IntVector2 newBaseSize, out GlyphPadding newPadding);
				info = new GlyphInfo(newUVRect, newBaseSize, newPadding);
				_glyphs.Add(key, info);
			}

			uvRect = info.UVRect;
			baseSize = info.BaseSize;
			effectPadding = info.EffectPadding;
		}

		/// <summary>
		/// Renders one character white on black, drawn at the top left corner of the unpadded
		/// area. The result is wider than the glyph (three times the pixel size plus the padding),
		/// so a wider glyph forced to the same width still fits; the part the atlas takes is the
		/// base size plus the padding. The base size is the width up to the glyph's rightmost
		/// inked column (for a blank glyph such as a space, its advance width) by the line height.
		/// </summary>
		private TextureData RenderCharacter(FontStyle style, int pixelSize, char c, out IntVector2 baseSize, bool nonAntialiasing, GlyphPadding effectPadding)
		{
			FontInfo fontInfo = GetFontInfo(pixelSize, style);
			var size = new IntVector2(pixelSize * 3 + effectPadding.Left + effectPadding.Right, fontInfo.LineHeight + effectPadding.Top + effectPadding.Bottom);
			TextureData data = RenderText(c.ToString(), fontInfo, size, new IntVector2(effectPadding.Left, effectPadding.Top), nonAntialiasing);

			int width = MeasureCharWidth(data, effectPadding);
			if (width == 0)
				width = MeasureAdvanceWidth(c.ToString(), fontInfo);

			baseSize = new IntVector2(width, fontInfo.LineHeight);
			return data;
		}

		/// <summary>
		/// The width of the two characters drawn together, up to the rightmost inked column of the
		/// pair; its difference from the two single widths is their kerning.
		/// </summary>
		private int MeasureTotalCharacterPairWidth(FontStyle style, int pixelSize, char c1, char c2)
		{
			FontInfo fontInfo = GetFontInfo(pixelSize, style);
			bool nonAntialiasing = (style & (FontStyle.Bold | FontStyle.Italic)) != 0;
			var size = new IntVector2(pixelSize * 5, fontInfo.LineHeight);
			using (TextureData data = RenderText(new string(new[] { c1, c2 }), fontInfo, size, IntVector2.Zero, nonAntialiasing))
			{
				int width = MeasureCharWidth(data, GlyphPadding.Zero);
				return width == 0 ? MeasureAdvanceWidth(new string(new[] { c1, c2 }), fontInfo) : width;
			}
		}

		/// <summary>
		/// Characters GDI+ draws nothing sensible for are drawn as another: control characters
		/// (tab included) and the no-break space as a plain space.
		/// </summary>
		private static void ReplaceProblematicChars(ref char c)
		{
			if (char.IsControl(c) || c == '\u00A0')
				c = ' ';
		}

		private static void ReplaceProblematicChars(ref char? c)
		{
			if (c is char value)
			{
				ReplaceProblematicChars(ref value);
				c = value;
			}
		}

		/// <summary>
		/// Draws text in white on black into a new texture of the given size, starting at the
		/// given point.
		/// </summary>
		private static TextureData RenderText(string text, FontInfo fontInfo, IntVector2 size, IntVector2 location, bool nonAntialiasing)
		{
			using (var bitmap = new Bitmap(size.X, size.Y, PixelFormat.Format32bppArgb))
			{
				using (var g = System.Drawing.Graphics.FromImage(bitmap))
				{
					g.Clear(System.Drawing.Color.Black);
					g.TextRenderingHint = nonAntialiasing ? TextRenderingHint.SingleBitPerPixelGridFit : TextRenderingHint.AntiAliasGridFit;
					g.DrawString(text, fontInfo.Font, Brushes.White, location.X, location.Y, s_format);
				}

				var data = new TextureData(size, 1, TextureFormat.Color);
				using (var bitmapLock = BitmapLock.LockBitmap(bitmap, ImageLockMode.ReadOnly))
				{
					bitmapLock.CopyTo(data);
				}
				return data;
			}
		}

		/// <summary>
		/// The advance width of text as GDI+ lays it out, rounded up.
		/// </summary>
		private static int MeasureAdvanceWidth(string text, FontInfo fontInfo)
		{
			using (var bitmap = new Bitmap(1, 1))
			using (var g = System.Drawing.Graphics.FromImage(bitmap))
			{
				return (int)Mathx.Ceiling(g.MeasureString(text, fontInfo.Font, PointF.Empty, s_format).Width);
			}
		}
	}
}
