using System;

namespace Halfling.Graphics.Text;

/// <summary>
/// The style a font's glyphs are drawn in; the flags combine.
/// </summary>
[Flags]
public enum FontStyle
{
	Regular = 0,
	Bold = 1,
	Italic = 2,
	Underline = 4,
	Strikethrough = 8,
}
