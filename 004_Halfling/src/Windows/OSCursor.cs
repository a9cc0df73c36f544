namespace Halfling.Windows;

/// <summary>
/// The stock cursors of the operating system.
/// </summary>
public enum OSCursor
{
	Default,
	AppStarting,
	Arrow,
	Cross,
	Hand,
	Help,
	HSplit,
	IBeam,
	No,
	NoMove2D,
	NoMoveHoriz,
	NoMoveVert,
	PanEast,
	PanNE,
	PanNorth,
	PanNW,
	PanSE,
	PanSouth,
	PanSW,
	PanWest,
	SizeAll,
	SizeNESW,
	SizeNS,
	SizeNWSE,
	SizeWE,
	UpArrow,
	VSplit,
	WaitCursor,
}
