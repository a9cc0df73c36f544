using Halfling.Gui.Animation;
using Halfling.Gui.Triggers;
using Halfling.Timing;
using System;

namespace Halfling.Gui.Components.Triggers;

/// <summary>
/// A trigger that tweens a weight from 0 to 1 over InTime when its condition starts (StartTween)
/// and back to 0 over OutTime when it ends (StopTween). The influencers the callback adds to the
/// widget's animator read that weight; they are added when a tween starts from rest and dropped
/// (the weight reads null) when it has come back to 0, or reached 1 with DontAnimateAtFull.
/// Tweening in waits InDelay first and hands the weight through InEasingFunc.
/// </summary>
public abstract class BaseWidgetTweenTrigger : BaseWidgetTrigger {

    private readonly AddInfluencersCallback _addInfluencers;

    private bool _tweeningIn;
    private float _weightAtChange;
    private double _changeTime;
    private bool _influencersAdded;

    /// <summary>
    /// Gets or sets how long the weight takes to go from 0 to 1.
    /// </summary>
    public Time InTime { get; set; }

    /// <summary>
    /// Gets or sets how long the weight takes to go from 1 back to 0.
    /// </summary>
    public Time OutTime { get; set; }

    /// <summary>
    /// Gets or sets whether the influencers are dropped once the weight reaches 1, for influences
    /// that do nothing at full weight.
    /// </summary>
    public bool DontAnimateAtFull { get; set; }

    /// <summary>
    /// Gets or sets how long the weight stays where it is before it starts going up to 1.
    /// </summary>
    public Time InDelay { get; set; }

    /// <summary>
    /// Gets or sets the curve the weight follows while it goes up to 1, or null for a straight line.
    /// </summary>
    public EasingFunc? InEasingFunc { get; set; }

    /// <summary>
    /// Gets or sets whether the weight starts at 1 rather than 0, so the first start does not tween
    /// in. Set it before the trigger is attached.
    /// </summary>
    public bool StartAtFull {
        get => p_startAtFull;
        set {
            p_startAtFull = value;
            if (!_influencersAdded) {
                _tweeningIn = value;
                _weightAtChange = value ? 1 : 0;
            }
        }
    }

    private bool p_startAtFull;

    protected BaseWidgetTweenTrigger(AddInfluencersCallback addInfluencers) {
        _addInfluencers = addInfluencers ?? throw new ArgumentNullException(nameof(addInfluencers));
    }

    protected BaseWidgetTweenTrigger(BaseWidgetTweenTrigger copyFrom) {
        if (copyFrom is null) throw new ArgumentNullException(nameof(copyFrom));
        _addInfluencers = copyFrom._addInfluencers;
        InTime = copyFrom.InTime;
        OutTime = copyFrom.OutTime;
        DontAnimateAtFull = copyFrom.DontAnimateAtFull;
        InDelay = copyFrom.InDelay;
        InEasingFunc = copyFrom.InEasingFunc;
        StartAtFull = copyFrom.StartAtFull;
    }

    /// <summary>
    /// Starts tweening the weight up to 1, from where it is now.
    /// </summary>
    protected void StartTween() {
        ChangeDirection(true);
    }

    /// <summary>
    /// Starts tweening the weight down to 0, from where it is now.
    /// </summary>
    protected void StopTween() {
        ChangeDirection(false);
    }

    private void ChangeDirection(bool tweeningIn) {
        float current = GetCurrentWeight();
        _weightAtChange = current;
        _changeTime = Now();
        _tweeningIn = tweeningIn;

        // Influencers are added when a tween leaves its resting weight; a tween towards the weight
        // it already has adds nothing.
        bool atRest = tweeningIn ? (current >= 1 && DontAnimateAtFull) : current <= 0;
        if (!_influencersAdded && !atRest && Widget != null) {
            _influencersAdded = true;
            _addInfluencers(Widget, GetWeight);
        }
    }

    private float? GetWeight() {
        if (!_influencersAdded) {
            return null;
        }
        float weight = GetCurrentWeight();
        if ((!_tweeningIn && weight <= 0) || (_tweeningIn && weight >= 1 && DontAnimateAtFull)) {
            _influencersAdded = false;
            return null;
        }
        return _tweeningIn && InEasingFunc is not null ? InEasingFunc(weight) : weight;
    }

    private float GetCurrentWeight() {
        double elapsed = Now() - _changeTime;
        if (_tweeningIn) {
            elapsed -= InDelay.Seconds;
            if (elapsed < 0) {
                return _weightAtChange;
            }
            double inTime = InTime.Seconds;
            return inTime <= 0 ? 1f : (float)Math.Min(1, _weightAtChange + elapsed / inTime);
        }
        double outTime = OutTime.Seconds;
        return outTime <= 0 ? 0f : (float)Math.Max(0, _weightAtChange - elapsed / outTime);
    }

    private static double Now() {
        return App.Clock?.Time.Seconds ?? 0;
    }
}
