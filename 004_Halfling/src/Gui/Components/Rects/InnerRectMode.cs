namespace Halfling.Gui.Components.Rects
{
/// <summary>
/// Where InnerRectProvider places its inner rect within the outer rect: at a corner or the middle
/// of an edge at InnerRectSize, centered, stretched along an edge, or filling it.
/// </summary>
public enum InnerRectMode
	{
	Fill,
	TopLeft,
	Top,
	TopRight,
	Left,
	Center,
	Right,
	BottomLeft,
	Bottom,
	BottomRight,
	LeftStretch,
	RightStretch,
	TopStretch,
	BottomStretch
	}
}
