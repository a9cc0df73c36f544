namespace Halfling.Gui.Animation;

/// <summary>
/// Pulls some of a widget's render settings toward values of its own, with a weight, each frame
/// while it is active in a WidgetAnimator.
/// </summary>
public interface IAnimInfluencer {

    /// <summary>
    /// Gets whether the widget must keep rendering while this influencer runs, even when the
    /// widget has been deactivated (a fade-out, for example).
    /// </summary>
    bool ForceWidgetRendering { get; }

    /// <summary>
    /// Adds this frame's values. Returns false once the influencer has finished; the values added
    /// in that call are its last.
    /// </summary>
    bool AddPropertyValues(IAnimPropertyValues values);
}
