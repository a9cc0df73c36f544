using Halfling.Geometry;
using Halfling.Gui.Animation;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Timing;
using System.Collections.Generic;
using Halfling.Graphics;
using System.Threading.Tasks;
using System;
using System.Linq;

namespace Halfling.Gui.Components.Animation;

/// <summary> Represents a widget component that allows animating
/// or "tweening" parts of a widget's render settings including offset,
/// scale, rotation, or color at any level within the widget tree. </summary>
[ReflectiveSerialization(Explicit = true)]
public partial class WidgetAnimator : WidgetComponent {
    private partial class InfluencerInfo {
        /// <summary>
        /// Pairs an influencer with the source of the task handed back to the caller. The task is
        /// completed only once the influencer reports it is finished.
        /// </summary>
        public InfluencerInfo(IAnimInfluencer influencer) {
            CompletionSource = new TaskCompletionSource<object?>();
            Influencer = influencer;
        }
    }
    private partial class AnimatorPropertyValues {
        /// <summary>
        /// Collects weighted per-property contributions from all influencers during one Animate
        /// pass and applies them together.
        /// </summary>
        public AnimatorPropertyValues(WidgetAnimator animator) {
            _curValues = new Dictionary<IAnimPropertyType, (float, float)>();
            _initialValues = new Dictionary<IAnimPropertyType, float>();
            _toRemove = new List<IAnimPropertyType>();
            _animator = animator;
        }
        public void AddValue(IAnimPropertyType propertyType, float value, float weight) {
            // The base value is captured only the first time a property is touched. Later frames
            // must not re-read it, because by then the widget holds the blended value from the
            // previous frame.
            if (!_initialValues.ContainsKey(propertyType)) {
                _initialValues.Add(propertyType, propertyType.GetCurrentValue(_animator.Widget));
            }
            // Contributions to the same property add up as a value-times-weight sum plus a total
            // weight, which CalculateFinalValue later combines.
            if (_curValues.TryGetValue(propertyType, out var info)) {
                info.Item1 += value * weight;
                info.Item2 += weight;
                _curValues[propertyType] = info;
            } else {
                info = (value * weight, weight);
                _curValues.Add(propertyType, info);
            }
        }
        public void ApplyAndReset() {
            foreach (var (prop, (total, weight)) in _curValues) {
                float finalVal = CalculateFinalValue(total, weight, _initialValues[prop]);
                prop.SetValue(_animator.Widget, finalVal);
            }
            // Any property that had a base value captured but got no contribution this frame is
            // restored to that base and forgotten. The next influencer to touch it will then
            // capture a fresh base.
            foreach (var (prop, initialVal) in _initialValues) {
                if (!_curValues.ContainsKey(prop)) {
                    prop.SetValue(_animator.Widget, initialVal);
                    _toRemove.Add(prop);
                }
            }
            // Removal is deferred to this list because entries cannot be removed from
            // _initialValues while it is being enumerated.
            for (int i = 0; i < _toRemove.Count; i++) {
                _initialValues.Remove(_toRemove[i]);
            }
            _toRemove.Clear();
            _curValues.Clear();
        }
        /// <summary>
        /// Blends the weighted sum against the value the property had before animation. At a total
        /// weight of 1 or more the sum is normalised: two influencers at weight 1 with values 10
        /// and 30 give 40 / 2 = 20. Below 1, the missing weight is filled with the base value: one
        /// influencer at weight 0.25 with value 100 over a base of 20 gives 25 + 0.75 * 20 = 40.
        /// </summary>
        private static float CalculateFinalValue(float totalValue, float totalWeight, float baseValue) {
            if (totalWeight >= 1f) {
                return totalValue / totalWeight;
            }
            float transparentWeight = 1f - totalWeight;
            return totalValue + transparentWeight * baseValue;
        }
    }
    /// <summary> Gets whether this animator has active influencers. </summary>
    public bool HasActiveInfluencers => _activeInfluencers.Count > 0;
    /// <summary> Constructs a new WidgetAnimator. </summary>
    public WidgetAnimator() {
        _activeInfluencers = new List<InfluencerInfo>();
        _propertyValues = new AnimatorPropertyValues(this);
        // Self-activation changes start or stop the per-frame hook when influencers are pending.
        SelfActivated += OnSelfActivated;
        SelfDeactivated += OnSelfDeactivated;
    }
    /// <summary> Adds a new active animation influencer, returning a task that completes once this animation is done. </summary>
    /// <param name="influencer"> The influencer to add. </param>
    /// <returns> A task that completes once this animation is done. </returns>
    public Task AddActiveInfluencer(IAnimInfluencer influencer) {
        // Only the null check happens before the influencer is stored. The returned task completes
        // from a queued callback after the pass that finds the influencer finished.
        if (influencer == null) throw new ArgumentNullException(nameof(influencer));
        InfluencerInfo info = new InfluencerInfo(influencer);
        _activeInfluencers.Add(info);
        // The per-frame hook is attached only when the count goes from zero to one, and only while
        // the widget renders and this component is active. This way it is never subscribed twice.
        if (_activeInfluencers.Count == 1 && Widget != null && Widget.IsRenderingActive && SelfActive) {
            ActivateAnimation();
        }
        return info.CompletionSource.Task;
    }
    /// <summary> Removes an active animation influencer. </summary>
    /// <param name="influencer"> The influencer to remove. </param>
    /// <returns> Whether the influencer was removed successfully. </returns>
    /// <exception cref="ArgumentNullException"> The influencer is null. </exception>
    public bool RemoveActiveInfluencer(IAnimInfluencer influencer) {
        if (influencer == null) throw new ArgumentNullException(nameof(influencer));
        // Matching is by reference, and only the first matching entry is removed. An influencer
        // added twice needs two calls.
        int index = _activeInfluencers.FindIndex(ii => ReferenceEquals(ii.Influencer, influencer));
        if (index >= 0) {
            _activeInfluencers.RemoveAt(index);
            // The hook is detached only on the transition to zero, under the same conditions under
            // which it was attached. The task returned for a removed influencer is not completed
            // here.
            if (_activeInfluencers.Count == 0 && Widget != null && Widget.IsRenderingActive && SelfActive) {
                DeactivateAnimation();
            }
            return true;
        }
        return false;
    }

    /// <summary> Begins an influencer based off the parent widget's offset and returns a task that completes
    /// once the tween is finished. </summary>
    /// <param name="offset"> The offset to animate to. </param>
    /// <param name="duration"> The duration of the animation. </param>
    /// <param name="easing"> The easing function for the tween, between zero and one. </param>
    /// <param name="forceWidgetRendering"> Whether this influencer should force the widget it's attached to to re-render each frame.
    /// This is useful when the widget is backed by a static surface that doesn't re-render every frame. </param>
    /// <param name="dimensions"> A mask indicating which dimensions of the property should be animated. </param>
    /// <param name="clock"> The clock to drive this animator. </param>
    /// <returns> A task that completes once this animation is done. </returns>
    public Task TweenOffsetFrom(Vector2 offset, Time duration, EasingFunc? easing = null, bool forceWidgetRendering = false, DimensionMask dimensions = DimensionMask.All, Clock? clock = null) {
        return AddActiveInfluencer(OffsetInfluencer.TweenFrom(offset, duration, easing, forceWidgetRendering, dimensions, clock));
    }
    /// <summary> Begins an influencer to the specified offset and returns a task that completes once the tween is finished. </summary>
    /// <param name="offset"> The offset to animate to. </param>
    /// <param name="duration"> The duration of the animation. </param>
    /// <param name="easing"> The easing function for the tween, between zero and one. </param>
    /// <param name="forceWidgetRendering"> Whether this influencer should force the widget it's attached to to re-render each frame.
    /// This is useful when the widget is backed by a static surface that doesn't re-render every frame. </param>
    /// <param name="mask"> A mask indicating which dimensions of the property should be animated. </param>
    /// <param name="clock"> The clock to drive this animator. </param>
    /// <returns> A task that completes once this animation is done. </returns>
    public Task TweenOffsetTo(Vector2 offset, Time duration, EasingFunc? easing = null, bool forceWidgetRendering = false, DimensionMask mask = DimensionMask.All, Clock? clock = null) {
        return AddActiveInfluencer(OffsetInfluencer.TweenTo(offset, duration, easing, forceWidgetRendering, mask, clock));
    }
    /// <summary> Begins an influencer based off the parent widget's scale and returns a task that completes
    /// once the tween is done. </summary>
    /// <param name="scale"> The scale to animate to. </param>
    /// <param name="duration"> The duration of the animation. </param>
    /// <param name="easing"> The easing function for the tween, between zero and one. </param>
    /// <param name="forceWidgetRendering"> Whether this influencer should force the widget it's attached to to re-render each frame.
    /// This is useful when the widget is backed by a static surface that doesn't re-render every frame. </param>
    /// <param name="dimensions"> A mask indicating which dimensions of the property should be animated. </param>
    /// <param name="clock"> The clock to drive this animator. </param>
    /// <returns> A task that completes once this animation is done. </returns>
    public Task TweenScaleFrom(Vector2 scale, Time duration, EasingFunc? easing = null, bool forceWidgetRendering = false, DimensionMask dimensions = DimensionMask.All, Clock? clock = null) {
        return AddActiveInfluencer(ScaleInfluencer.TweenFrom(scale, duration, easing, forceWidgetRendering, dimensions, clock));
    }
    /// <summary> Begins an influencer to the specified scale and returns a task that completes once the tween is finished. </summary>
    /// <param name="scale"> The scale to animate to. </param>
    /// <param name="duration"> The duration of the animation. </param>
    /// <param name="easing"> The easing function for the tween, between zero and one. </param>
    /// <param name="forceWidgetRendering"> Whether this influencer should force the widget it's attached to to re-render each frame.
    /// This is useful when the widget is backed by a static surface that doesn't re-render every frame. </param>
    /// <param name="mask"> A mask indicating which dimensions of the property should be animated. </param>
    /// <param name="clock"> The clock to drive this animator. </param>
    /// <returns> A task that completes once this animation is done. </returns>
    public Task TweenScaleTo(Vector2 scale, Time duration, EasingFunc? easing = null, bool forceWidgetRendering = false, DimensionMask mask = DimensionMask.All, Clock? clock = null) {
        return AddActiveInfluencer(ScaleInfluencer.TweenTo(scale, duration, easing, forceWidgetRendering, mask, clock));
    }
    /// <summary> Begins an influencer based off the parent widget's rotation and returns a task that completes once the tween is finished. </summary>
    /// <param name="rotation"> The rotation to animate to. </param>
    /// <param name="duration"> The duration of the animation. </param>
    /// <param name="easing"> The easing function for the tween, between zero and one. </param>
    /// <param name="forceWidgetRendering"> Whether this influencer should force
    /// the widget it's attached to to re-render each frame.
    /// This is useful when the widget is backed by a static surface
    /// that doesn't re-render every frame. </param>
    /// <param name="clock"> The clock to drive this animator. </param>
    /// <returns> A task that completes once this animation is done. </returns>
    public Task TweenRotationFrom(Angle rotation, Time duration, EasingFunc? easing = null, bool forceWidgetRendering = false, Clock? clock = null) {
        return AddActiveInfluencer(RotationInfluencer.TweenFrom(rotation, duration, easing, forceWidgetRendering, clock));
    }
    /// <summary> Begins an influencer to the specified rotation and returns a task that completes once the tween is finished. </summary>
    /// <param name="rotation"> The rotation to animate to. </param>
    /// <param name="duration"> The duration of the animation. </param>
    /// <param name="easing"> The easing function for the tween, between zero and one. </param>
    /// <param name="forceWidgetRendering"> Whether this influencer should force
    /// the widget it's attached to to re-render each frame.
    /// This is useful when the widget is backed by a static surface
    /// that doesn't re-render every frame. </param>
    /// <param name="clock"> The clock to drive this animator. </param>
    /// <returns> A task that completes once this animation is done. </returns>
    public Task TweenRotationTo(Angle rotation, Time duration, EasingFunc? easing = null, bool forceWidgetRendering = false, Clock? clock = null) {
        return AddActiveInfluencer(RotationInfluencer.TweenTo(rotation, duration, easing, forceWidgetRendering, clock));
    }
    /// <summary> Begins an influencer based off the parent widget's color and returns a task that completes once the tween is finished. </summary>
    /// <param name="color"> The color to animate to. </param>
    /// <param name="duration"> The duration of the animation. </param>
    /// <param name="easing"> The easing function for the tween, between zero and one. </param>
    /// <param name="forceWidgetRendering"> Whether this influencer should force
    /// the widget it's attached to to re-render each frame.
    /// This is useful when the widget is backed by a static surface
    /// that doesn't re-render every frame. </param>
    /// <param name="mask"> A mask indicating which color channels
    /// of the property should be animated. </param>
    /// <param name="clock"> The clock to drive this animator. </param>
    /// <returns> A task that completes once this animation is done. </returns>
    public Task TweenColorFrom(Color color, Time duration, EasingFunc? easing = null, bool forceWidgetRendering = false, ColorChannelMask mask = ColorChannelMask.All, Clock? clock = null) {
        return AddActiveInfluencer(ColorInfluencer.TweenFrom(color, duration, easing, forceWidgetRendering, mask, clock));
    }
    /// <summary> Begins an influencer to the specified color and returns a task that completes once the tween is finished. </summary>
    /// <param name="color"> The color to animate to. </param>
    /// <param name="duration"> The duration of the animation. </param>
    /// <param name="easing"> The easing function for the tween, between zero and one. </param>
    /// <param name="forceWidgetRendering"> Whether this influencer should force the widget it's attached to to re-render each frame.
    /// This is useful when the widget is backed by a static surface that doesn't re-render every frame. </param>
    /// <param name="mask"> A mask indicating which color channels
    /// of the property should be animated. </param>
    /// <param name="clock"> The clock to drive this animator. </param>
    /// <returns> A task that completes once this animation is done. </returns>
    public Task TweenColorTo(Color color, Time duration, EasingFunc? easing = null, bool forceWidgetRendering = false, ColorChannelMask mask = ColorChannelMask.All, Clock? clock = null) {
        return AddActiveInfluencer(ColorInfluencer.TweenTo(color, duration, easing, forceWidgetRendering, mask, clock));
    }
    /// <summary> Performs an offset animation on this widget.
    /// </summary>
    /// <param name="keyframes"> The keyframes to animate between.
    /// The frame times should be monotonically ascending,
    /// and a gap will be interpreted as a delay. </param>
    /// <param name="easing"> The easing function for the tween, between zero and one. </param>
    /// <param name="forceWidgetRendering"> Whether this influencer should force the widget it's attached to
    /// to re-render each frame. This is useful when the widget is backed
    /// by a static surface that doesn't re-render every frame. </param>
    /// <param name="mask"> A mask indicating which dimensions of the property
    /// should be animated. </param>
    /// <param name="clock"> The clock to drive this animator. </param>
    /// <returns> A task that completes once this animation is done. </returns>
    /// <exception cref="ArgumentNullException"> The keyframes are null. </exception>
    /// <exception cref="InvalidOperationException"> A keyframe had an earlier time than a previous keyframe. </exception>
    public async Task DoOffsetAnimation(IEnumerable<(Time frameTime, Vector2 offset)> keyframes, EasingFunc? easing = null, bool forceWidgetRendering = false, DimensionMask mask = DimensionMask.All, Clock? clock = null) {
        if (keyframes == null) throw new ArgumentNullException(nameof(keyframes));
        Time prevTime = 0;
        foreach (var (time, offset) in keyframes) {
            // Keyframe times are absolute from the start of the sequence, so each tween lasts the
            // gap to the previous keyframe. Keyframes at 0.5 and 2 give tweens of 0.5 and 1.5.
            // Equal times give a zero-length tween, and an empty sequence completes without
            // changing anything.
            Time dur = time - prevTime;
            // Keyframes before the out-of-order one have already been applied when this throws.
            if (dur < 0) throw new InvalidOperationException($"Keyframe time {time} is less than previous keyframe time {prevTime}.");
            await TweenOffsetTo(offset, dur, easing, forceWidgetRendering, mask, clock);
            // Writes the keyframe value straight into the render settings. Without this, once no
            // influencer drives the property, ApplyAndReset would put back the value captured
            // before the tween and the widget would snap back. It also makes the next
            // TweenOffsetTo start exactly from this keyframe.
            Widget.RenderSettings.LocationOffset = offset;
            prevTime = time;
        }
    }
    /// <summary> Performs a scale animation on this widget. </summary>
    /// <param name="keyframes"> The keyframes to animate between.
    /// The frame times should be monotonically ascending,
    /// and a gap will be interpreted as a delay. </param>
    /// <param name="easing"> The easing function for the tween, between zero and one. </param>
    /// <param name="forceWidgetRendering"> Whether this influencer should force the widget it's attached to
    /// to re-render each frame. This is useful when the widget is backed
    /// by a static surface that doesn't re-render every frame. </param>
    /// <param name="mask"> A mask indicating which dimensions of the property
    /// should be animated. </param>
    /// <param name="clock"> The clock to drive this animator. </param>
    /// <returns> A task that completes once this animation is done. </returns>
    /// <exception cref="ArgumentNullException"> The keyframes are null. </exception>
    /// <exception cref="InvalidOperationException"> A keyframe had an earlier time than a previous keyframe. </exception>
    public async Task DoScaleAnimation(IEnumerable<(Time frameTime, Vector2 scale)> keyframes, EasingFunc? easing = null, bool forceWidgetRendering = false, DimensionMask mask = DimensionMask.All, Clock? clock = null) {
        if (keyframes == null) throw new ArgumentNullException(nameof(keyframes));
        Time prevTime = 0;
        foreach (var (time, scale) in keyframes) {
            Time dur = time - prevTime;
            if (dur < 0) throw new InvalidOperationException($"Keyframe time {time} is less than previous keyframe time {prevTime}.");
            await TweenScaleTo(scale, dur, easing, forceWidgetRendering, mask, clock);
            // Keeps the final keyframe scale after the tween ends, as in DoOffsetAnimation.
            Widget.RenderSettings.ScaleFactor = scale;
            prevTime = time;
        }
    }
    /// <summary> Performs a rotation animation on this widget. </summary>
    /// <param name="keyframes"> The keyframes to animate between.
    /// The frame times should be monotonically ascending,
    /// and a gap will be interpreted as a delay. </param>
    /// <param name="easing"> The easing function for the tween, between zero and one. </param>
    /// <param name="forceWidgetRendering"> Whether this influencer should force the widget it's attached to
    /// to re-render each frame. This is useful when the widget is backed
    /// by a static surface that doesn't re-render every frame. </param>
    /// <param name="clock"> The clock to drive this animator. </param>
    /// <returns> A task that completes once this animation is done. </returns>
    /// <exception cref="ArgumentNullException"> The keyframes are null. </exception>
    /// <exception cref="InvalidOperationException"> A keyframe had an earlier time than a previous keyframe. </exception>
    public async Task DoRotationAnimation(IEnumerable<(Time frameTime, Angle rotation)> keyframes, EasingFunc? easing = null, bool forceWidgetRendering = false, Clock? clock = null) {
        if (keyframes == null) throw new ArgumentNullException(nameof(keyframes));
        Time prevTime = 0;
        foreach (var (time, rot) in keyframes) {
            Time dur = time - prevTime;
            if (dur < 0) throw new InvalidOperationException($"Keyframe time {time} is less than previous keyframe time {prevTime}.");
            await TweenRotationTo(rot, dur, easing, forceWidgetRendering, clock);
            // Keeps the final keyframe rotation after the tween ends, as in DoOffsetAnimation.
            Widget.RenderSettings.Rotation = rot;
            prevTime = time;
        }
    }
    /// <summary> Performs a color animation on this widget. </summary>
    /// <param name="keyframes"> The keyframes to animate between.
    /// The frame times should be monotonically ascending,
    /// and a gap will be interpreted as a delay. </param>
    /// <param name="easing"> The easing function for the tween, between zero and one. </param>
    /// <param name="forceWidgetRendering"> Whether this influencer should force the widget it's attached to
    /// to re-render each frame. This is useful when the widget is backed
    /// by a static surface that doesn't re-render every frame. </param>
    /// <param name="mask"> A mask indicating which color channels
    /// of the property should be animated. </param>
    /// <param name="clock"> The clock to drive this animator. </param>
    /// <returns> A task that completes once this animation is done. </returns>
    /// <exception cref="ArgumentNullException"> The keyframes are null. </exception>
    /// <exception cref="InvalidOperationException"> A keyframe had an earlier time than a previous keyframe. </exception>
    public async Task DoColorAnimation(IEnumerable<(Time frameTime, Color color)> keyframes, EasingFunc? easing = null, bool forceWidgetRendering = false, ColorChannelMask mask = ColorChannelMask.All, Clock? clock = null) {
        if (keyframes == null) throw new ArgumentNullException(nameof(keyframes));
        Time prevTime = 0;
        foreach (var (time, color) in keyframes) {
            Time dur = time - prevTime;
            if (dur < 0) throw new InvalidOperationException($"Keyframe time {time} is less than previous keyframe time {prevTime}.");
            await TweenColorTo(color, dur, easing, forceWidgetRendering, mask, clock);
            // Keeps the final keyframe color after the tween ends, as in DoOffsetAnimation.
            Widget.RenderSettings.ColorScale = color;
            prevTime = time;
        }
    }
    /// @copydoc WidgetComponent.ShouldForceWidgetRenderingWhenInactive
    protected internal override bool ShouldForceWidgetRenderingWhenInactive() {
        // An inactive component never forces rendering, even if one of its influencers asks for
        // it.
        if (!SelfActive) return false;
        // One influencer that asks to force rendering is enough to force it for the whole
        // animator.
        return _activeInfluencers.Any(ii => ii.Influencer.ForceWidgetRendering);
    }
    /// @copydoc WidgetComponent.OnComponentAttached(Widget)
    protected override void OnComponentAttached(Widget widget) {
        Widget.RenderingActivated += OnWidgetRenderingActivated;
        Widget.RenderingDeactivated += OnWidgetRenderingDeactivated;
        // Influencers may be added before the component is attached. In that case the per-frame
        // hook is started here.
        if (Widget.IsRenderingActive && SelfActive && _activeInfluencers.Count > 0) {
            ActivateAnimation();
        }
    }
    /// @copydoc WidgetComponent.OnComponentDetached(Widget)
    protected override void OnComponentDetached(Widget widget) {
        widget.RenderingActivated -= OnWidgetRenderingActivated;
        widget.RenderingDeactivated -= OnWidgetRenderingDeactivated;
        // Deactivation is skipped unless the same conditions that started the animation still
        // hold, keeping subscribe and unsubscribe balanced.
        if (Widget.IsRenderingActive && SelfActive && _activeInfluencers.Count > 0) {
            DeactivateAnimation();
        }
    }
    /// <summary>
    /// Animation runs only while three things hold: the widget renders, this component is
    /// self-active, and there is at least one influencer. Each of these handlers checks the
    /// conditions it was not notified about.
    /// </summary>
    private void OnWidgetRenderingActivated(object? sender, EventArgs e) {
        if (SelfActive && _activeInfluencers.Count > 0) {
            ActivateAnimation();
        }
    }
    private void OnWidgetRenderingDeactivated(object? sender, EventArgs e) {
        if (SelfActive && _activeInfluencers.Count > 0) {
            DeactivateAnimation();
        }
    }
    private void OnSelfActivated(object? sender, EventArgs e) {
        if (Widget != null && Widget.IsRenderingActive && _activeInfluencers.Count > 0) {
            ActivateAnimation();
        }
    }
    private void OnSelfDeactivated(object? sender, EventArgs e) {
        if (Widget != null && Widget.IsRenderingActive && _activeInfluencers.Count > 0) {
            DeactivateAnimation();
        }
    }
    private void ActivateAnimation() {
        // SetNeedsAnimate is also called directly so the first pass runs without waiting for the
        // next BeforeFrameDraw.
        Widget.BeforeFrameDraw += OnBeforeFrameDraw;
        SetNeedsAnimate();
    }
    private void DeactivateAnimation() {
        Widget.BeforeFrameDraw -= OnBeforeFrameDraw;
    }
    private void OnBeforeFrameDraw(object? sender, EventArgs e) {
        SetNeedsAnimate();
    }
    /// <summary>
    /// The flag keeps Animate queued at most once at a time. It is cleared at the start of Animate,
    /// so a request made during or after that pass queues a new one.
    /// </summary>
    private void SetNeedsAnimate() {
        if (!_needsAnimate) {
            _needsAnimate = true;
            AddOneTimePreGuiDrawCallback(Animate, false, 500);
        }
    }
    private void Animate() {
        _needsAnimate = false;
        using (var temp = TempList<InfluencerInfo>.Alloc()) {
            for (int i = 0; i < _activeInfluencers.Count; i++) {
                InfluencerInfo info = _activeInfluencers[i];
                IAnimInfluencer influencer = info.Influencer;
                // Influencers that report they are finished are collected first and removed after
                // the loop, so the list is not changed while it is indexed.
                if (!influencer.AddPropertyValues(_propertyValues)) {
                    temp.Add(info);
                }
            }
            for (int i = 0; i < temp.Count; i++) {
                InfluencerInfo ii = temp[i];
                // Completion is queued as a later callback rather than set here. Continuations of
                // the returned task, such as the keyframe loops adding their next tween, could
                // otherwise run synchronously inside this method while the influencer list is
                // still being changed.
                AddOneTimePreGuiDrawCallback(() => {
                    ii.CompletionSource.SetResult(null);
                }, false, 700);
                _activeInfluencers.Remove(ii);
            }
            // This runs after finished influencers are removed. A property that only a finished
            // influencer drove is therefore reset to its captured base value.
            _propertyValues.ApplyAndReset();
            // This mirrors DeactivateAnimation for the case where the last influencer finishes by
            // itself. The subscription exists only while all of these conditions hold.
            if (_activeInfluencers.Count == 0 && Widget != null && Widget.IsRenderingActive && SelfActive) {
                Widget.BeforeFrameDraw -= OnBeforeFrameDraw;
            }
        }
    }
}
