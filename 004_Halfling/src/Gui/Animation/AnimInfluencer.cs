using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Timing;
using System;

namespace Halfling.Gui.Animation;

/// <summary>
/// Base of the render-setting influencers. The weight comes from a function each frame; a tween's
/// weight function runs over a duration on a clock, and the tween finishes when the duration is
/// over. An influencer made with a plain weight function runs until it is removed, or until the
/// function returns null (a tween trigger's weight does once its tween is over).
/// </summary>
public abstract class AnimInfluencer : IAnimInfluencer {

    private readonly Func<bool>? _isFinished;

    public bool ForceWidgetRendering { get; }

    /// <summary>
    /// Gets the function that gives the influencer's weight each frame.
    /// </summary>
    public InfluencerWeightFunc WeightFunc { get; }

    protected AnimInfluencer(InfluencerWeightFunc weightFunc, bool forceWidgetRendering) : this(weightFunc, null, forceWidgetRendering) {
    }

    private protected AnimInfluencer(InfluencerWeightFunc weightFunc, Func<bool>? isFinished, bool forceWidgetRendering) {
        WeightFunc = weightFunc ?? throw new ArgumentNullException(nameof(weightFunc));
        _isFinished = isFinished;
        ForceWidgetRendering = forceWidgetRendering;
    }

    public bool AddPropertyValues(IAnimPropertyValues values) {
        // The finish check comes first, so the last frame adds the full end weight. A null weight
        // ends the influencer at once, adding nothing.
        bool finished = _isFinished?.Invoke() ?? false;
        float? weight = WeightFunc();
        if (weight is null) {
            return false;
        }
        AddValues(values, Math.Clamp(weight.Value, 0f, 1f));
        return !finished;
    }

    /// <summary>
    /// Adds this influencer's values with the weight.
    /// </summary>
    protected abstract void AddValues(IAnimPropertyValues values, float weight);

    /// <summary>
    /// Builds the weight and finish functions of a tween: the weight goes from 0 to 1 over the
    /// duration (eased), or from 1 to 0 when reversed. The time starts at the first frame.
    /// </summary>
    private protected static (InfluencerWeightFunc weight, Func<bool> isFinished) Tween(Time duration, EasingFunc? easing, bool reversed, Clock? clock) {
        double? start = null;
        double Progress() {
            double now = (clock ?? App.Clock)?.Time.Seconds ?? 0;
            start ??= now;
            return duration.Seconds <= 0 ? 1 : Math.Clamp((now - start.Value) / duration.Seconds, 0, 1);
        }

        float? Weight() {
            float t = (float)Progress();
            float eased = easing?.Invoke(t) ?? t;
            return reversed ? 1 - eased : eased;
        }

        return (Weight, () => Progress() >= 1);
    }
}
