namespace Halfling.Application;

/// <summary>
/// What the director overlays on each frame for debugging.
/// </summary>
public enum DebugMode
{
    ShowNone,
    ShowFpsInCorner,
    ShowFpsFollowsCursor,

    // Other names the game's widgets use for these values.
    All = ShowFpsFollowsCursor,
    OneCorner = ShowFpsInCorner,
    Off = ShowNone,
}
