/*
 * Pulls chosen channels of a widget's render color scale toward a fixed Color, with a weight given
 * each frame. The public constructor accepts any weight function, and the influencer runs until it
 * is removed or the function returns null. TweenFrom and TweenTo build their weight and finish
 * functions with the base Tween method; reversed for TweenFrom, so its weight falls from 1 to 0.
 * Each influencer ends once its duration has passed.
 */
using Halfling.Graphics;
using Halfling.Timing;
using Halfling.Gui.Triggers.TweenTriggers;
using System;

namespace Halfling.Gui.Animation;

/// <summary>
/// Pulls the widget's render color scale toward Color.
/// </summary>
public class ColorInfluencer : AnimInfluencer {

    public Color Color { get; }

    /// <summary>
    /// The default is All. With None the influencer adds no values, but it keeps running until it
    /// finishes.
    /// </summary>
    public ColorChannelMask Mask { get; }

    public ColorInfluencer(Color color, InfluencerWeightFunc weightFunc, bool forceWidgetRendering = false, ColorChannelMask mask = ColorChannelMask.All)
        : base(weightFunc, forceWidgetRendering) {
        Color = color;
        Mask = mask;
    }

    /// <summary>
    /// Passes the tween's finish function to the base constructor, so tweens end once their
    /// duration is over.
    /// </summary>
    private ColorInfluencer(Color color, (InfluencerWeightFunc weight, Func<bool> isFinished) tween, bool forceWidgetRendering, ColorChannelMask mask)
        : base(tween.weight, tween.isFinished, forceWidgetRendering) {
        Color = color;
        Mask = mask;
    }

    /// <summary>Starts at the color and eases back to the widget's own over the duration.</summary>
    public static ColorInfluencer TweenFrom(Color color, Time duration, EasingFunc? easing, bool forceWidgetRendering, ColorChannelMask mask, Clock? clock) =>
        new ColorInfluencer(color, Tween(duration, easing, true, clock), forceWidgetRendering, mask);

    /// <summary>Eases from the widget's own color to the color over the duration.</summary>
    public static ColorInfluencer TweenTo(Color color, Time duration, EasingFunc? easing, bool forceWidgetRendering, ColorChannelMask mask, Clock? clock) =>
        new ColorInfluencer(color, Tween(duration, easing, false, clock), forceWidgetRendering, mask);

    /// <summary>
    /// The base class has already clamped the weight to 0 to 1. For example, with Mask RGB, Color
    /// (1, 0, 0, 1) and weight 0.25, it adds ColorR 1, ColorG 0 and ColorB 0, each at 0.25, and no
    /// alpha.
    /// </summary>
    protected override void AddValues(IAnimPropertyValues values, float weight) {
        if ((Mask & ColorChannelMask.R) != 0) values.AddValue(AnimPropertyTypes.ColorR, Color.R, weight);
        if ((Mask & ColorChannelMask.G) != 0) values.AddValue(AnimPropertyTypes.ColorG, Color.G, weight);
        if ((Mask & ColorChannelMask.B) != 0) values.AddValue(AnimPropertyTypes.ColorB, Color.B, weight);
        if ((Mask & ColorChannelMask.A) != 0) values.AddValue(AnimPropertyTypes.ColorA, Color.A, weight);
    }
}
