using Halfling.Geometry;
using Halfling.Timing;
using Halfling.Gui.Triggers.TweenTriggers;
using System;

namespace Halfling.Gui.Animation;

/// <summary>
/// Pulls the widget's render scale toward Scale.
/// </summary>
public class ScaleInfluencer : AnimInfluencer {

    public Vector2 Scale { get; }

    public DimensionMask Mask { get; }

    public ScaleInfluencer(Vector2 scale, InfluencerWeightFunc weightFunc, bool forceWidgetRendering = false, DimensionMask mask = DimensionMask.All)
        : base(weightFunc, forceWidgetRendering) {
        Scale = scale;
        Mask = mask;
    }

    private ScaleInfluencer(Vector2 scale, (InfluencerWeightFunc weight, Func<bool> isFinished) tween, bool forceWidgetRendering, DimensionMask mask)
        : base(tween.weight, tween.isFinished, forceWidgetRendering) {
        Scale = scale;
        Mask = mask;
    }

    /// <summary>Starts at the scale and eases back to the widget's own over the duration.</summary>
    public static ScaleInfluencer TweenFrom(Vector2 scale, Time duration, EasingFunc? easing, bool forceWidgetRendering, DimensionMask mask, Clock? clock) =>
        new ScaleInfluencer(scale, Tween(duration, easing, true, clock), forceWidgetRendering, mask);

    /// <summary>Eases from the widget's own scale to the scale over the duration.</summary>
    public static ScaleInfluencer TweenTo(Vector2 scale, Time duration, EasingFunc? easing, bool forceWidgetRendering, DimensionMask mask, Clock? clock) =>
        new ScaleInfluencer(scale, Tween(duration, easing, false, clock), forceWidgetRendering, mask);

    protected override void AddValues(IAnimPropertyValues values, float weight) {
        if ((Mask & DimensionMask.X) != 0) values.AddValue(AnimPropertyTypes.ScaleX, Scale.X, weight);
        if ((Mask & DimensionMask.Y) != 0) values.AddValue(AnimPropertyTypes.ScaleY, Scale.Y, weight);
    }
}
