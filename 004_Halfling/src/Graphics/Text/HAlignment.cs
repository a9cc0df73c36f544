namespace Halfling.Graphics.Text;

/// <summary>
/// Where text sits across its rectangle.
/// </summary>
public enum HAlignment
{
	Left,
	Center,
	Right,

	Middle = Center,

	// Other names the game's widgets use for these values.
	Stretch = Center,
}
