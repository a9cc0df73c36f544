/*
 * Plays a group of media effects from one scene node and releases the node once they are all done.
 * Alloc takes a node from the parent's effect cache when the parent is one, or else builds a new
 * child node. Callers then start it with PlayOneShot or PlayContinuous, and stop continuous play
 * with EndContinuous. Each child effect reports Finished back to the node, which drops it from the
 * playing list; when that list empties, the node resets, detaches or recycles itself, and raises
 * Finished. SetAnchor makes the node follow a ship part, smoothing its pose between physics steps
 * and scaling its intensity.
 */
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Text;

namespace Garvetix.Simulation.MediaEffects;

partial class MultiMediaEffectNode : SceneNode
{
    /// <summary>
    /// Raised once, after the last playing effect has finished and the node has been reset and
    /// released. Reset clears every handler, so subscribers must attach again for each play.
    /// </summary>
    public event EventHandler<EventArgs> Finished;


    public MultiMediaEffectRules Rules { get; }

    public SimRoot Sim => Root as SimRoot;

    public MediaEffectParams Parameters { get; } = new MediaEffectParams();

    public bool IsPlayingContinuously { get; private set; }


    /// <summary>
    /// Holds one effect per entry in Rules.Effects, created once in the constructor and kept for
    /// reuse across plays.
    /// </summary>
    private readonly List<MediaEffect> _allEffects = new List<MediaEffect>();

    /// <summary>
    /// Effects started by the latest play that have not yet reported Finished; when this list
    /// empties, the node is released.
    /// </summary>
    private readonly List<MediaEffect> _playingEffects = new List<MediaEffect>();

    /// <summary>
    /// Set only when the node came from a parent cache. It decides whether finished effects are
    /// disposed and whether the node is detached or handed back for recycling.
    /// </summary>
    private IMediaEffectCache _cache;

    /// <summary>
    /// Created on the first SetAnchor and reused after that.
    /// </summary>
    private EffectAnchor _anchor;


    private MultiMediaEffectNode(MultiMediaEffectRules rules)
        : base("unnamed node")
    {
        CtorHelper.EnsureArgumentNotNull(rules, nameof(rules));

        Rules = rules;

        // All effects share this one delegate instance.
        EventHandler<EventArgs> effectFinished = OnEffectFinished;
        for (int i = 0; i < rules.Effects.Length; i++)
        {
            var eff = rules.Effects[i].CreateEffect(this);
            eff.Finished += effectFinished;
            _allEffects.Add(eff);
        }

        // If the node loses activation during continuous play, every effect is stopped at once
        // (see OnDeactivated).
        Deactivated += OnDeactivated;
    }


    /// <summary>
    /// <see cref="Alloc(MultiMediaEffectRules, SceneNode, Vector2, Direction, bool)"/>, with the
    /// effects' <see cref="MediaEffectParams.Intensity"/> set to <paramref name="intensity"/>.
    /// </summary>
    public static MultiMediaEffectNode Alloc(
        MultiMediaEffectRules rules, SceneNode parent,
        Vector2 loc, Direction rot, float intensity, bool disableCaching = false)
    {
        var result = Alloc(rules, parent, loc, rot, disableCaching);
        result.Parameters.Intensity = intensity;
        return result;
    }

    /// <summary>
    /// A node taken from a cache remembers that cache, so finishing recycles it instead of
    /// detaching it; disableCaching forces a new node even under a caching parent. Location and
    /// rotation are set after allocation on both paths, so a reused node is placed anew.
    /// </summary>
    public static MultiMediaEffectNode Alloc(
        MultiMediaEffectRules rules, SceneNode parent,
        Vector2 loc, Direction rot = default, bool disableCaching = false)
    {
        CtorHelper.EnsureArgumentNotNull(rules, nameof(rules));
        CtorHelper.EnsureArgumentNotNull(parent, nameof(parent));

        MultiMediaEffectNode result;
        if (!disableCaching && parent is IMediaEffectCache cache)
        {
            result = cache.Alloc(rules);
            result._cache = cache;
        }
        else
            result = new MultiMediaEffectNode(rules) { Parent = parent };

        result.Location = loc;
        result.Rotation = rot;

        return result;
    }


    /// <summary>
    /// Starts every effect once and returns true when at least one is playing. When it returns
    /// false, the node has already been reset and detached or recycled.
    /// </summary>
    public bool PlayOneShot()
    {
        for (int i = 0; i < _allEffects.Count; i++)
        {
            MediaEffect eff = _allEffects[i];
            if (eff.PlayOneShot())
            {
                _playingEffects.Add(eff);
            }
            else
            {
                // An effect that declined to play is disposed at once only on an uncached node; a
                // cached node keeps its effects for later reuse.
                if (_cache == null)
                    (eff as IDisposable)?.Dispose();
            }
        }

        if (_playingEffects.Count == 0)
        {
            Reset();

            if (_cache == null)
                Parent = null;
            else
                _cache.Recycle(this);

            return false;
        }

        return true;
    }


    /// <summary>
    /// Every effect is marked as playing before any is started. With zero effects, the node never
    /// counts as playing continuously.
    /// </summary>
    public void PlayContinuous()
    {
        _playingEffects.AddRange(_allEffects);
        for (int i = 0; i < _allEffects.Count; i++)
        {
            MediaEffect eff = _allEffects[i];
            eff.PlayContinuous();
        }
        IsPlayingContinuously = _playingEffects.Count > 0;
    }


    public void EndContinuous(bool immediate = false)
    {
        if (!IsPlayingContinuously)
            return;

        // Ending an effect can remove entries from _playingEffects during the call, so the index
        // steps back by the number removed. For example, with [A, B], ending A at i = 0 drops the
        // count from 2 to 1, i becomes -1, and the loop goes on at 0 with B.
        for (int i = 0; i < _playingEffects.Count; i++)
        {
            var numBefore = _playingEffects.Count;
            _playingEffects[i].EndContinuous(immediate);
            var numAfter = _playingEffects.Count;
            i -= numBefore - numAfter;
        }

        IsPlayingContinuously = false;
    }


    /// <summary>
    /// Makes the node follow the part from now on. The anchor starts with the node's current world
    /// pose as both its previous and current pose, so the node does not jump before the next
    /// physics step. Setting Node attaches the anchor as a component.
    /// </summary>
    public void SetAnchor(
        PartComponent component, Vector2 locOffset = default, Angle rotOffset = default,
        Func<PartComponent, float> intensityFactor = null)
    {
        CtorHelper.EnsureArgumentNotNull(component, nameof(component));

        if (_anchor == null)
            _anchor = new EffectAnchor(this);

        _anchor.Reset(component, WorldLocation, WorldRotation, locOffset, rotOffset, intensityFactor);
        _anchor.Node = this;
    }


    /// <summary>
    /// Detaches and empties the anchor only if it is attached, then restores default parameters and
    /// drops all Finished subscribers, so the node is ready for reuse.
    /// </summary>
    public void Reset()
    {
        if (_anchor?.Node != null)
        {
            _anchor.Node = null;
            _anchor.Clear();
        }

        Parameters.ResetToDefault();
        IsPlayingContinuously = false;
        Finished = null;
    }


    /// <summary>
    /// Lists the playing effects, one per line, after a leading asterisk.
    /// </summary>
    public override string ToString()
    {
        StringBuilder str = new StringBuilder("*");
        for (int i = 0; i < _playingEffects.Count; i++)
            str.Append("\n" + _playingEffects[i]?.ToString());
        return str.ToString();
    }


    private void OnDeactivated(object sender, EventArgs e)
    {
        if (IsPlayingContinuously)
            EndContinuous(immediate: true);
    }


    private void OnEffectFinished(object sender, EventArgs e)
    {
        MediaEffect effect = (MediaEffect)sender;
        // The bookkeeping runs later through the simulation's non-deterministic queue, not inside
        // the effect's own Finished call.
        effect.Sim.EnqueueNonDeterministic(() =>
        {
            _playingEffects.Remove(effect);

            if (_cache == null)
                (effect as IDisposable)?.Dispose();

            if (_playingEffects.Count == 0)
            {
                // Copied before Reset, because Reset clears the event.
                var finished = Finished;
                Reset();

                if (_cache == null)
                {
                    // An uncached node that is no longer active keeps its parent here.
                    if (IsActive)
                        Parent = null;
                }
                else
                    _cache.Recycle(this);

                // Invoked last, after the node has been released.
                finished?.Invoke(this, EventArgs.Empty);
            }
        });
    }


    private partial class EffectAnchor : SceneComponent
    {
        /// <summary>
        /// The node this anchor moves and whose Parameters it writes.
        /// </summary>
        private readonly MultiMediaEffectNode _node;

        /// <summary>
        /// Held weakly, so the anchor does not keep the part alive. When the target is gone, or its
        /// ship is missing or belongs to another scene root, updates stop sampling the ship.
        /// </summary>
        private WeakReference<PartComponent> _component;

        private Func<PartComponent, float> _intensityFactor;

        /// <summary>
        /// Previous and current poses come from the last two fixed updates, and Update blends
        /// between them.
        /// </summary>
        private Vector2 _prevLoc;

        private Vector2 _curLoc;

        private Direction _prevRot;

        private Direction _curRot;

        private Vector2 _locOffset;

        private Angle _rotOffset;

        /// <summary>
        /// The intensity as set by anything other than the anchor; the anchor's own scaled writes
        /// are computed from it.
        /// </summary>
        private float _baseIntensity;

        /// <summary>
        /// True only while the anchor itself writes Intensity, so the IntensityChanged handler does
        /// not take that write as a new base.
        /// </summary>
        private bool _isUpdatingIntensity;


        public EffectAnchor(MultiMediaEffectNode node)
        {
            CtorHelper.EnsureArgumentNotNull(node, nameof(node));

            _node = node;
            UpdateBucket = 4;
            FixedUpdateBucket = 13;
        }


        public void Reset(
            PartComponent component, Vector2 curLoc, Direction curRot, Vector2 locOffset = default,
            Angle rotOffset = default, Func<PartComponent, float> intensityFactor = null)
        {
            CtorHelper.EnsureArgumentNotNull(component, nameof(component));

            _component = new WeakReference<PartComponent>(component);

            _intensityFactor = intensityFactor;

            _curLoc = curLoc;
            _curRot = curRot;
            _prevLoc = curLoc;
            _prevRot = curRot;

            _locOffset = locOffset;
            _rotOffset = rotOffset;
        }


        /// <summary>
        /// Unlinks the part and drops the intensity function. Reset must run before the next use,
        /// since _component is left null.
        /// </summary>
        public void Clear()
        {
            _component.SetTarget(null);
            _component = null;
            _intensityFactor = null;
        }


        /// <summary>
        /// Captures the current intensity as the base, keeps the base in step with outside changes,
        /// and places the node at once.
        /// </summary>
        protected override void OnComponentAttached(SceneNode node)
        {
            _baseIntensity = _node.Parameters.Intensity;
            _node.Parameters.IntensityChanged += (_, _) =>
            {
                if (!_isUpdatingIntensity)
                    _baseIntensity = _node.Parameters.Intensity;
            };

            Update(RootNode);
        }


        protected override void Update(SceneRoot root)
        {
            // TValue is how far time has moved from the previous fixed update toward the next; it
            // is used to blend the two stored poses.
            var t = root.FixedUpdater.TValue;

            // The arc blend uses the turn between the two rotations, so the position follows a
            // curve while the part turns.
            _node.Location = Vector2.ArcLerp(ref _prevLoc, ref _curLoc, _prevRot.AngleTo(_curRot), t);
            _node.Rotation = Direction.Lerp(_prevRot, _curRot, t);

            _component.TryGetTarget(out var comp);
            var ship = comp?.Ship;
            if (ship == null || ship.Root != root)
                return;

            _node.Parameters.RoofOpacity = ship.Renderer.RoofOpacity;

            var factor = _intensityFactor?.Invoke(comp) ?? 1f;
            // Factors below 0.025 become zero, so a part that is nearly off shows nothing.
            if (factor < 0.025)
                factor = 0;

            _isUpdatingIntensity = true;
            // Example: base 0.8, factor 0.5 and dampen factor 1 give 0.4. The base stays at 0.8
            // because of the guard flag.
            _node.Parameters.Intensity = _baseIntensity * factor * ship.Renderer.IntensityDampenFactor;
            _isUpdatingIntensity = false;
        }


        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            // The current pose moves to previous even when the ship can't be sampled, so Update
            // then holds the node still at the last pose.
            _prevLoc = _curLoc;
            _prevRot = _curRot;

            _component.TryGetTarget(out var comp);
            var ship = comp?.Ship;
            if (ship == null || ship.Root != root)
                return;

            _curLoc = GetPhysicsLocation(comp);
            _curRot = GetPhysicsRotation(comp);

            var @params = _node.Parameters;
            // The frame of reference is the body's velocity at the anchor point, which includes
            // its spin as well as its straight-line motion.
            @params.FrameOfReference = ship.Physics.Body.GetLinearVelocityFromWorldPoint(_curLoc);
        }


        /// <summary>
        /// The anchor point in the world as of the ship's physics: the component's location plus
        /// the offset, turned with the component.
        /// </summary>
        private Vector2 GetPhysicsLocation(PartComponent component)
        {
            var body = component.Ship.Physics;
            var loc = component.Location + _locOffset.RotateAroundOrigin(component.Rotation);
            return body.TransformPointToWorld(loc);
        }

        /// <summary>
        /// Adds the rotation offset to the part's rotation, then turns the result into world space
        /// through the ship's body.
        /// </summary>
        private Direction GetPhysicsRotation(PartComponent component)
        {
            var body = component.Ship.Physics;
            var loc = component.Rotation + _rotOffset;
            return body.TransformRotationToWorld(loc);
        }
    }
}
