namespace Halfling.Application;

/// <summary>
/// What the director overlays on each frame for debugging.
/// </summary>
public enum DebugMode
{
    ShowNone,
    ShowFpsInCorner,
    ShowFpsFollowsCursor,
}
