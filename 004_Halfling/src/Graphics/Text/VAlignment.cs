namespace Halfling.Graphics.Text;

/// <summary>
/// Where text sits down its rectangle.
/// </summary>
public enum VAlignment
{
	Top,
	Center,
	Bottom,

	Middle = Center,
}
