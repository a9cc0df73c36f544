using Halfling.Geometry;
using Halfling.Timing;
using Halfling.Gui.Triggers.TweenTriggers;
using System;

namespace Halfling.Gui.Animation;

/// <summary>
/// Pulls the widget's render rotation toward Rotation.
/// </summary>
public class RotationInfluencer : AnimInfluencer {

    public Angle Rotation { get; }

    public RotationInfluencer(Angle rotation, InfluencerWeightFunc weightFunc, bool forceWidgetRendering = false)
        : base(weightFunc, forceWidgetRendering) {
        Rotation = rotation;
    }

    private RotationInfluencer(Angle rotation, (InfluencerWeightFunc weight, Func<bool> isFinished) tween, bool forceWidgetRendering)
        : base(tween.weight, tween.isFinished, forceWidgetRendering) {
        Rotation = rotation;
    }

    /// <summary>Starts at the rotation and eases back to the widget's own over the duration.</summary>
    public static RotationInfluencer TweenFrom(Angle rotation, Time duration, EasingFunc? easing, bool forceWidgetRendering, Clock? clock) =>
        new RotationInfluencer(rotation, Tween(duration, easing, true, clock), forceWidgetRendering);

    /// <summary>Eases from the widget's own rotation to the rotation over the duration.</summary>
    public static RotationInfluencer TweenTo(Angle rotation, Time duration, EasingFunc? easing, bool forceWidgetRendering, Clock? clock) =>
        new RotationInfluencer(rotation, Tween(duration, easing, false, clock), forceWidgetRendering);

    protected override void AddValues(IAnimPropertyValues values, float weight) {
        values.AddValue(AnimPropertyTypes.Rotation, Rotation.ToRadians(), weight);
    }
}
