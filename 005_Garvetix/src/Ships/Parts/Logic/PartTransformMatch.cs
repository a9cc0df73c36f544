/*
 * While operational, a fixed-update callback at order 18 moves this part's own location and/or
 * rotation toward another component's rules transform at a set speed, with optional clamping. The
 * toggle reports whether the part has arrived within thresholds. A second toggle component can
 * switch the part into a reset mode, where it moves back toward its base transform using the reset
 * speeds. The toggle stays off in reset mode. _rulesLoc and _rulesRot are seeded from the base
 * transform on add and kept across operational changes. Only axes with a speed set use them.
 */
using System.Runtime.CompilerServices;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Logic
{
    internal class PartTransformMatch : OperationalChainablePartComponent, IPartComponentToggle
    {
        /// <summary>
        /// Source of the target transform. It is read only when not in reset mode.
        /// </summary>
        private PartComponent _matchTransformOf;
        /// <summary>
        /// Optional. It stays null when the rules name no reset toggle, and then reset mode never
        /// applies.
        /// </summary>
        private IPartComponentToggle _resetTransformWhen;

        private Vector2 _rulesLoc;
        private Direction _rulesRot;

        private bool p_isToggleOn = false;

        public event EventHandler<EventArgs> ToggleChanged;

        public PartTransformMatchRules Rules
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return Unsafe.As<PartTransformMatchRules>(base.Rules);
            }
        }

        public bool IsToggleOn
        {
            get
            {
                return p_isToggleOn;
            }
            set
            {
                if (p_isToggleOn != value)
                {
                    p_isToggleOn = value;
                    ToggleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;

        public PartTransformMatch(PartTransformMatchRules rules) : base(rules)
        {
        }
        
        public override void DoExpandedDebugGui(QuickGui gui)
        {
            base.DoExpandedDebugGui(gui);

            PartDebugger.DoExpandableComponentGui(gui, _matchTransformOf, "Match Transform Of");
            PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_resetTransformWhen, "Reset Transform When");
        }

        protected sealed override void OnAddedToPart3(Part part)
        {
            // Seeds the tracked transform from the base, so motion starts from the part's own
            // placement.
            _rulesLoc = base.GetRulesLocation();
            _rulesRot = base.GetRulesRotation();
            _matchTransformOf = part.GetComponent<PartComponent>(Rules.MatchTransformOf);

            if (Rules.ResetTransformWhen is { } resetTransformWhen)
            {
                _resetTransformWhen = part.GetComponent<IPartComponentToggle>(resetTransformWhen);
            }
        }

        protected sealed override void OnRemovedFromPart3(Part part)
        {
            _matchTransformOf = null;
            _resetTransformWhen = null;
        }

        protected sealed override void OnOperational()
        {
            Ship.Parts.RegisterFixedUpdateCallback(
                18,
                OnFixedUpdate
            );
        }

        protected sealed override void OnNonOperational()
        {
            Ship.Parts.UnregisterFixedUpdateCallback(
                18,
                OnFixedUpdate
            );
            // The toggle is forced off, but the tracked transform is kept. Motion resumes from
            // there once the part is operational again.
            IsToggleOn = false;
        }

        private void OnFixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            // Reset mode is the toggle state XOR the invert flag. For example, with the toggle off
            // and the invert flag set, the part resets.
            var useResetProperties = _resetTransformWhen != null
                && _resetTransformWhen.IsToggleOn != Rules.InvertResetTransformWhen;

            // Stays true when neither speed is set, since neither axis can veto it.
            var shouldBeToggleOn = true;

            if (Rules.MatchLocationSpeed is { } matchLocationSpeed)
            {
                Vector2 targetLoc;
                float speed;
                if (useResetProperties)
                {
                    targetLoc = base.GetRulesLocation();
                    speed = Rules.ResetLocationSpeed ?? matchLocationSpeed;
                }
                else
                {
                    targetLoc = _matchTransformOf.RulesLocation;
                    speed = matchLocationSpeed;
                }

                // The step length is speed times interval. For example, a speed of 3 with an
                // interval of 0.02 moves at most 0.06 units this tick.
                var newLoc = _rulesLoc.TranslateToward(ref targetLoc, speed * (float)fixedUpdater.Interval);

                // Clamping applies to the new location but not the target. A target outside the
                // clamp can keep the distance above the threshold, and the toggle then never turns
                // on.
                if (Rules.ClampLocationToRect is { } clampLocationToRect)
                {
                    newLoc = clampLocationToRect.ClampPoint(newLoc);
                }

                if (Rules.ClampLocationToCircle is { } clampLocationToCircle)
                {
                    newLoc = clampLocationToCircle.ClampPoint(ref newLoc);
                }

                // The squared distances are compared to avoid a square root. With the default
                // threshold of 0, the toggle turns on only at an exact match.
                if (useResetProperties ||
                    newLoc.DistanceSquaredTo(ref targetLoc) > Rules.ToggleOnLocationThreshold.Squared())
                {
                    shouldBeToggleOn = false;
                }

                // Invalidates only on a real change, so a settled part costs no transform updates.
                if (!newLoc.Equals(ref _rulesLoc))
                {
                    _rulesLoc = newLoc;
                    InvalidateLocation();
                }
            }

            if (Rules.MatchRotationSpeed is { } matchRotationSpeed)
            {
                Angle speed;
                Direction targetRot;
                if (useResetProperties)
                {
                    targetRot = base.GetRulesRotation();
                    speed = Rules.ResetRotationSpeed ?? matchRotationSpeed;
                }
                else
                {
                    targetRot = _matchTransformOf.RulesRotation;
                    speed = matchRotationSpeed;
                }

                // The arc clamp is applied after the rotation step, mirroring the location clamps.
                var newRot = Rules.ClampRotationToArc is { } clampRotationToArc
                    ? clampRotationToArc.ClampDirection(_rulesRot.RotateToward(targetRot, (float)speed * (float)fixedUpdater.Interval))
                    : _rulesRot.RotateToward(targetRot, (float)speed * (float)fixedUpdater.Interval);

                if (useResetProperties ||
                    (float)newRot.AngularDistanceTo(targetRot) > (float)Rules.ToggleOnRotationThreshold)
                {
                    shouldBeToggleOn = false;
                }

                if (!newRot.Equals(_rulesRot))
                {
                    _rulesRot = newRot;
                    InvalidateRotation();
                }
            }

            // The toggle is set once after both axes, so ToggleChanged fires at most once per
            // tick.
            IsToggleOn = shouldBeToggleOn;
        }

        protected override Vector2 GetRulesLocation()
        {
            // Without a location speed, this component leaves location to the base chain.
            return Rules.MatchLocationSpeed.HasValue ? _rulesLoc : base.GetRulesLocation();
        }

        protected override Direction GetRulesRotation()
        {
            return Rules.MatchRotationSpeed.HasValue ? _rulesRot : base.GetRulesRotation();
        }
    }
}
