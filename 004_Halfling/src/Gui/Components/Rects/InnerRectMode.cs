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
	BottomStretch,

	// Other names the game's widgets use for these values.
	AllButDrawRect = Fill,
	EnforceSizeAlways = Fill,
	InToOut = Fill,
	InnerAll = Fill,
	InnerNineSliceProportional = Fill,
	Contain = Fill,
	Scaled = Fill,
	Aspect = Center,
	AspectFit = Center,
	Fixed = Center,
	FixedSize = Center,
	Inside = Center,
	KeepAspectFit = Center,
}
}
