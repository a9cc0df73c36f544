using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using Halfling.Geometry;

namespace Halfling.Graphics.Text;

/// <summary>
/// Lays text out in a rectangle with a <see cref="Text.Font"/>: breaks it into lines, aligns them,
/// and gives the quad and material of every glyph (<see cref="BuildTextGeometry"/>).
/// <para>With <see cref="XmlFormatting"/> the text may hold markup: <c>&lt;color r="255" g="0"
/// b="0" a="255"&gt;...&lt;/color&gt;</c> (byte channels), <c>&lt;b&gt;</c>, <c>&lt;i&gt;</c>,
/// <c>&lt;u&gt;</c>, <c>&lt;s&gt;</c>, <c>&lt;br/&gt;</c>, <c>&lt;img name='...' colored='true'/&gt;</c>
/// (see <see cref="TextAssetLibrary"/>) and the entities <c>&amp;lt; &amp;gt; &amp;amp;
/// &amp;quot; &amp;apos;</c>. Unknown tags are left out.</para>
/// </summary>
public class TextBuilder
{
	/// <summary>
	/// One piece of laid-out text: a character (or inline image) of one pass of the font.
	/// </summary>
	public class TextGeometry
	{
		/// <summary>
		/// The font pass (see <see cref="Font.Passes"/>). Pass 0 has one entry per character of
		/// the shown text, newlines included, in order; background quads come first with pass -1.
		/// </summary>
		public int Pass { get; }
		/// <summary>
		/// The character, or <c>'\uFFFC'</c> for an inline image.
		/// </summary>
		public char Char { get; }
		/// <summary>
		/// Where the character is: its cell, without effect padding.
		/// </summary>
		public Rect Position { get; }
		/// <summary>
		/// The quad to draw, or null when nothing is drawn (whitespace, masked characters).
		/// </summary>
		public Quad? Quad { get; }
		public IMaterial Material { get; }

		public TextGeometry(int pass, char c, Rect position, Quad? quad, IMaterial material)
		{
			Pass = pass;
			Char = c;
			Position = position;
			Quad = quad;
			Material = material;
		}
	}

	private const char IMAGE_CHAR = '\uFFFC';

	private struct StyledChar
	{
		public char Char;
		public Color Color;
		public FontStyle Style;
		public TextAssetLibrary.TextImage? Image;
		public bool ImageColored;
	}

	private struct PlacedChar
	{
		public int Line;
		public float X;
		public float Width;
	}

	public string Text { get; set; }
	public bool XmlFormatting { get; set; }
	/// <summary>
	/// The rectangle the text is laid out in. A width of 0 or less means no width limit.
	/// </summary>
	public IntRect Rect { get; set; }
	/// <summary>
	/// The font; null uses <see cref="Text.Font.Default"/>.
	/// </summary>
	public Font? Font { get; set; }
	public float ZDepth { get; set; }
	public Color Color { get; set; } = Color.White;
	/// <summary>
	/// The color drawn behind each line; transparent draws nothing.
	/// </summary>
	public Color BackgroundColor { get; set; } = Color.Zero;
	/// <summary>
	/// The font size in pixels, before <see cref="FontScale"/>.
	/// </summary>
	public int FontSize { get; set; } = 16;
	public float FontScale { get; set; } = 1;
	public FontStyle FontStyle { get; set; }
	public HAlignment HAlignment { get; set; }
	public VAlignment VAlignment { get; set; }
	/// <summary>
	/// Where glyphs shorter than the line sit in it.
	/// </summary>
	public VAlignment InternalLineAlignment { get; set; } = VAlignment.Bottom;
	public OversizeMode OversizeMode { get; set; }
	public CharacterMask CharacterMask { get; set; }

	public TextBuilder(string text, IntRect rect)
	{
		Text = text ?? "";
		Rect = rect;
	}

	/// <summary>
	/// Text from a point, with no width or height limit.
	/// </summary>
	public TextBuilder(string text, IntVector2 location)
		: this(text, new IntRect(location, IntVector2.Zero))
	{}

	/// <summary>
	/// Lays the text out and gives its geometry: background quads (pass -1), then every
	/// character of pass 0, then of each further pass of the font. Nothing without a font.
	/// </summary>
	public IEnumerable<TextGeometry> BuildTextGeometry()
	{
		var font = Font ?? global::Halfling.Graphics.Text.Font.Default;
		if(font is null || string.IsNullOrEmpty(Text)) yield break;

		var chars = Parse();
		int pixelSize = Math.Max(1, (int)MathF.Round(FontSize * FontScale));
		var placed = LayOut(font, chars, pixelSize, out int lineCount, out float[] lineWidths, out float width);
		int lineHeight = font.GetLineHeight(pixelSize, FontStyle);

		// Shrinking lowers the pixel size until the text fits the rectangle, down to 1.
		if(OversizeMode == OversizeMode.Shrink && Rect.Width > 0 && Rect.Height > 0)
		{
			while(pixelSize > 1 && (width > Rect.Width || lineCount * lineHeight > Rect.Height))
			{
				float scale = MathF.Min(Rect.Width / MathF.Max(width, 1), Rect.Height / (float)MathF.Max(lineCount * lineHeight, 1));
				pixelSize = Math.Max(1, Math.Min(pixelSize - 1, (int)(pixelSize * scale)));
				placed = LayOut(font, chars, pixelSize, out lineCount, out lineWidths, out width);
				lineHeight = font.GetLineHeight(pixelSize, FontStyle);
			}
		}

		float height = lineCount * lineHeight;
		float top = VAlignment switch
		{
			VAlignment.Center => Rect.Y + (Rect.Height - height) / 2,
			VAlignment.Bottom => Rect.Bottom - height,
			_ => Rect.Y,
		};
		var lineLefts = new float[lineCount];
		for(int i = 0; i < lineCount; i++)
		{
			lineLefts[i] = HAlignment switch
			{
				HAlignment.Center => Rect.X + (Rect.Width - lineWidths[i]) / 2,
				HAlignment.Right => Rect.Right - lineWidths[i],
				_ => Rect.X,
			};
		}

		if(BackgroundColor.A > 0)
		{
			var backMaterial = new Material(null, null, Color.White);
			for(int i = 0; i < lineCount; i++)
			{
				var lineRect = new Rect(lineLefts[i], top + i * lineHeight, lineWidths[i], lineHeight);
				var quad = new Quad(lineRect, BackgroundColor);
				quad.SetZ(ZDepth);
				yield return new TextGeometry(-1, ' ', lineRect, quad, backMaterial);
			}
		}

		var fontMaterial = new Material(null, font.Texture, Color.White);
		for(int pass = 0; pass < font.PassCount; pass++)
		{
			for(int i = 0; i < chars.Count; i++)
			{
				var sc = chars[i];
				var pc = placed[i];
				float x = lineLefts[pc.Line] + pc.X;
				float lineTop = top + pc.Line * lineHeight;
				bool shown = CharacterMask.Shows(i);

				if(sc.Image is TextAssetLibrary.TextImage image)
				{
					// An image is one line high times its size, on every pass only once (pass 0).
					if(pass != 0) continue;
					var size = new Vector2(image.Sprite.Size.X * lineHeight, image.Sprite.Size.Y * lineHeight);
					var imageRect = new Rect(x, lineTop + AlignInLine(lineHeight, size.Y), size.X, size.Y);
					Quad? imageQuad = null;
					if(shown)
					{
						var q = new Quad(imageRect, sc.ImageColored ? sc.Color * Color : image.Sprite.VertexColor, image.Sprite.UVRect);
						q.SetZ(ZDepth);
						imageQuad = q;
					}

					yield return new TextGeometry(pass, IMAGE_CHAR, imageRect, imageQuad, image.Sprite);
					continue;
				}

				if(sc.Char == '\n')
				{
					if(pass == 0) yield return new TextGeometry(pass, sc.Char, new Rect(x, lineTop, 0, lineHeight), null, fontMaterial);
					continue;
				}

				font.GetCharacterInfo(pass, sc.Char, out var uvRect, out var baseSize, out var padding, out var offset, pixelSize, sc.Style);
				var position = new Rect(x + offset.X, lineTop + offset.Y + AlignInLine(lineHeight, baseSize.Y), baseSize.X, baseSize.Y);
				Quad? glyphQuad = null;
				if(shown && !char.IsWhiteSpace(sc.Char))
				{
					var quadRect = new Rect(position.X - padding.Left, position.Y - padding.Top,
						position.Width + padding.Left + padding.Right, position.Height + padding.Top + padding.Bottom);
					var q = new Quad(quadRect, sc.Color * Color, uvRect);
					q.SetZ(ZDepth);
					glyphQuad = q;
				}

				yield return new TextGeometry(pass, sc.Char, position, glyphQuad, fontMaterial);
			}
		}
	}

	private float AlignInLine(float lineHeight, float itemHeight) => InternalLineAlignment switch
	{
		VAlignment.Top => 0,
		VAlignment.Center => (lineHeight - itemHeight) / 2,
		_ => lineHeight - itemHeight,
	};

	/// <summary>
	/// Places each character on a line: at newlines, and with <see cref="OversizeMode.Wrap"/>
	/// before a word that would pass the rectangle's width (a word longer than the width is split).
	/// </summary>
	private PlacedChar[] LayOut(Font font, List<StyledChar> chars, int pixelSize, out int lineCount, out float[] lineWidths, out float width)
	{
		var placed = new PlacedChar[chars.Count];
		var widths = new List<float>();
		int lineHeight = font.GetLineHeight(pixelSize, FontStyle);
		bool wrap = OversizeMode == OversizeMode.Wrap && Rect.Width > 0;

		int line = 0;
		float x = 0;
		float lineWidth = 0;
		char? prev = null;
		int i = 0;
		while(i < chars.Count)
		{
			if(chars[i].Char == '\n' && chars[i].Image is null)
			{
				placed[i] = new PlacedChar { Line = line, X = x };
				widths.Add(lineWidth);
				line++;
				x = 0;
				lineWidth = 0;
				prev = null;
				i++;
				continue;
			}

			// A word runs to the next whitespace; the whitespace after it stays on its line.
			int end = i;
			while(end < chars.Count && !IsBreak(chars[end])) end++;
			if(end == i) end = i + 1;

			float wordWidth = 0;
			char? p = prev;
			for(int k = i; k < end; k++)
			{
				wordWidth += Advance(font, chars[k], p, pixelSize, lineHeight);
				p = chars[k].Image is null ? chars[k].Char : null;
			}

			bool isSpace = end == i + 1 && chars[i].Image is null && char.IsWhiteSpace(chars[i].Char);
			if(wrap && !isSpace && x > 0 && x + wordWidth > Rect.Width)
			{
				widths.Add(lineWidth);
				line++;
				x = 0;
				lineWidth = 0;
				prev = null;
			}

			for(int k = i; k < end; k++)
			{
				float advance = Advance(font, chars[k], prev, pixelSize, lineHeight);
				// A word longer than the whole width is split where it passes it.
				if(wrap && x > 0 && x + advance > Rect.Width && !(chars[k].Image is null && char.IsWhiteSpace(chars[k].Char)))
				{
					widths.Add(lineWidth);
					line++;
					x = 0;
					lineWidth = 0;
					prev = null;
					advance = Advance(font, chars[k], null, pixelSize, lineHeight);
				}

				placed[k] = new PlacedChar { Line = line, X = x, Width = advance };
				x += advance;
				// Trailing whitespace does not count towards the width used for alignment.
				if(chars[k].Image is not null || !char.IsWhiteSpace(chars[k].Char)) lineWidth = x;
				prev = chars[k].Image is null ? chars[k].Char : null;
			}

			i = end;
		}

		widths.Add(lineWidth);
		lineCount = line + 1;
		lineWidths = widths.ToArray();
		width = 0;
		foreach(var w in lineWidths) width = MathF.Max(width, w);
		return placed;
	}

	private static bool IsBreak(in StyledChar c) => c.Image is null && char.IsWhiteSpace(c.Char);

	private float Advance(Font font, in StyledChar c, char? prev, int pixelSize, int lineHeight)
	{
		if(c.Image is TextAssetLibrary.TextImage image) return image.Sprite.Size.X * lineHeight;
		font.GetCharacterInfo(0, c.Char, out _, out var baseSize, out _, out _, pixelSize, c.Style);
		return baseSize.X + font.GetKerningValue(0, prev, c.Char, pixelSize, c.Style);
	}

	/// <summary>
	/// The characters of the text with their color (to be multiplied by <see cref="Color"/>) and style.
	/// </summary>
	private List<StyledChar> Parse()
	{
		var result = new List<StyledChar>(Text.Length);
		if(!XmlFormatting)
		{
			foreach(char c in Text)
			{
				if(c == '\r') continue;
				result.Add(new StyledChar { Char = c, Color = Color.White, Style = FontStyle });
			}

			return result;
		}

		var stack = new List<(string Tag, Color Color, FontStyle Style)>();
		var color = Color.White;
		var style = FontStyle;
		int i = 0;
		while(i < Text.Length)
		{
			char c = Text[i];
			if(c == '<')
			{
				int close = Text.IndexOf('>', i + 1);
				if(close < 0)
				{
					result.Add(new StyledChar { Char = c, Color = color, Style = style });
					i++;
					continue;
				}

				string tag = Text.Substring(i + 1, close - i - 1).Trim();
				i = close + 1;
				if(tag.StartsWith('/'))
				{
					// Closing a tag restores what was in effect before it was opened.
					string name = tag.Substring(1).Trim().ToLowerInvariant();
					int at = stack.FindLastIndex(s => s.Tag == name);
					if(at >= 0)
					{
						color = stack[at].Color;
						style = stack[at].Style;
						stack.RemoveRange(at, stack.Count - at);
					}

					continue;
				}

				bool selfClosing = tag.EndsWith('/');
				if(selfClosing) tag = tag.Substring(0, tag.Length - 1).Trim();
				ParseTag(tag, out string tagName, out var attributes);
				switch(tagName)
				{
					case "br":
						result.Add(new StyledChar { Char = '\n', Color = color, Style = style });
						break;
					case "img":
						if(attributes.TryGetValue("name", out var imageName) && TextAssetLibrary.TryGetImage(imageName, out var image))
						{
							bool colored = attributes.TryGetValue("colored", out var coloredText) ? bool.TryParse(coloredText, out var b) && b : image.Colored;
							result.Add(new StyledChar { Char = IMAGE_CHAR, Color = color, Style = style, Image = image, ImageColored = colored });
						}
						break;
					case "color":
					case "b":
					case "i":
					case "u":
					case "s":
						if(selfClosing) break;
						stack.Add((tagName, color, style));
						if(tagName == "color") color = ReadColor(attributes, color);
						else if(tagName == "b") style |= FontStyle.Bold;
						else if(tagName == "i") style |= FontStyle.Italic;
						else if(tagName == "u") style |= FontStyle.Underline;
						else style |= FontStyle.Strikethrough;
						break;
				}

				continue;
			}

			if(c == '&')
			{
				int semi = Text.IndexOf(';', i + 1);
				if(semi > i)
				{
					char? entity = Text.Substring(i + 1, semi - i - 1) switch
					{
						"lt" => '<',
						"gt" => '>',
						"amp" => '&',
						"quot" => '"',
						"apos" => '\'',
						_ => null,
					};
					if(entity is char e)
					{
						result.Add(new StyledChar { Char = e, Color = color, Style = style });
						i = semi + 1;
						continue;
					}
				}
			}

			if(c != '\r') result.Add(new StyledChar { Char = c, Color = color, Style = style });
			i++;
		}

		return result;
	}

	private static void ParseTag(string tag, out string name, out Dictionary<string, string> attributes)
	{
		attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		int i = 0;
		while(i < tag.Length && !char.IsWhiteSpace(tag[i])) i++;
		name = tag.Substring(0, i).ToLowerInvariant();

		while(i < tag.Length)
		{
			while(i < tag.Length && char.IsWhiteSpace(tag[i])) i++;
			int eq = tag.IndexOf('=', i);
			if(eq < 0) break;
			string key = tag.Substring(i, eq - i).Trim();
			i = eq + 1;
			while(i < tag.Length && char.IsWhiteSpace(tag[i])) i++;
			if(i >= tag.Length) break;

			var value = new StringBuilder();
			char quote = tag[i];
			if(quote == '"' || quote == '\'')
			{
				i++;
				while(i < tag.Length && tag[i] != quote) value.Append(tag[i++]);
				i++;
			}
			else
			{
				while(i < tag.Length && !char.IsWhiteSpace(tag[i])) value.Append(tag[i++]);
			}

			attributes[key] = value.ToString();
		}
	}

	/// <summary>
	/// A color from byte channel attributes r, g, b, a; channels left out keep their value.
	/// </summary>
	private static Color ReadColor(Dictionary<string, string> attributes, Color current)
	{
		static float Channel(Dictionary<string, string> attributes, string key, float current)
			=> attributes.TryGetValue(key, out var text) && byte.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var b) ? b / 255f : current;

		return new Color(Channel(attributes, "r", current.R), Channel(attributes, "g", current.G), Channel(attributes, "b", current.B), Channel(attributes, "a", current.A));
	}
}
