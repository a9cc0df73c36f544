namespace Garvetix;

/// <summary>
/// How the camera pans when the cursor touches a screen edge: not at all, in one of eight fixed
/// directions, or in the cursor's exact direction at a speed that grows toward the edge.
/// </summary>
internal enum EdgePanMode
{
	None, EightWay, Analog
}
