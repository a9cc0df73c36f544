using System.Collections.Generic;

namespace Halfling.Graphics.Text;

/// <summary>
/// One layer of a <see cref="Font"/>'s glyphs, with the effects drawn onto it. Passes are drawn
/// in order, so an outline pass goes under the plain glyphs.
/// </summary>
public class FontRenderPass
{
	public List<IFontEffect> Effects { get; } = new();
}
