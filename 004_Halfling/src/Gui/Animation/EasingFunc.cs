namespace Halfling.Gui.Animation;

/// <summary>
/// Maps a tween's progress (0 to 1) to its eased progress, as Mathx.EaseIn does.
/// </summary>
public delegate float EasingFunc(float t);
