using Halfling.Geometry;
using Halfling.Timing;
using Halfling.Gui.Triggers.TweenTriggers;
using System;

namespace Halfling.Gui.Animation;

/// <summary>
/// Pulls the widget's render offset toward Offset.
/// </summary>
public class OffsetInfluencer : AnimInfluencer {

    public Vector2 Offset { get; }

    public DimensionMask Mask { get; }

    public OffsetInfluencer(Vector2 offset, InfluencerWeightFunc weightFunc, bool forceWidgetRendering = false, DimensionMask mask = DimensionMask.All)
        : base(weightFunc, forceWidgetRendering) {
        Offset = offset;
        Mask = mask;
    }

    private OffsetInfluencer(Vector2 offset, (InfluencerWeightFunc weight, Func<bool> isFinished) tween, bool forceWidgetRendering, DimensionMask mask)
        : base(tween.weight, tween.isFinished, forceWidgetRendering) {
        Offset = offset;
        Mask = mask;
    }

    /// <summary>Starts at the offset and eases back to the widget's own over the duration.</summary>
    public static OffsetInfluencer TweenFrom(Vector2 offset, Time duration, EasingFunc? easing, bool forceWidgetRendering, DimensionMask mask, Clock? clock) =>
        new OffsetInfluencer(offset, Tween(duration, easing, true, clock), forceWidgetRendering, mask);

    /// <summary>Eases from the widget's own offset to the offset over the duration.</summary>
    public static OffsetInfluencer TweenTo(Vector2 offset, Time duration, EasingFunc? easing, bool forceWidgetRendering, DimensionMask mask, Clock? clock) =>
        new OffsetInfluencer(offset, Tween(duration, easing, false, clock), forceWidgetRendering, mask);

    protected override void AddValues(IAnimPropertyValues values, float weight) {
        if ((Mask & DimensionMask.X) != 0) values.AddValue(AnimPropertyTypes.OffsetX, Offset.X, weight);
        if ((Mask & DimensionMask.Y) != 0) values.AddValue(AnimPropertyTypes.OffsetY, Offset.Y, weight);
    }
}
