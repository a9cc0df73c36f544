/*
 * Counts elapsed time while the part is operational and exposes it as a float value. Becoming
 * operational registers a fixed-update callback at order -25. Each tick adds the interval times
 * TimeScaleMultiplier and caps the result at Max. Time returns to StartValue when an optional
 * trigger component fires, and on operational transitions when the rules ask for it. ElapsedTime
 * is serialized and HasSaveState is true, so the count is kept in save state.
 */
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Halfling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Logic
{
    internal class PartStopwatch : OperationalPartComponent, IPartComponentValue
    {
        /// <summary>
        /// Forwards the interface's ValueChanged to ElapsedTimeChanged, so interface subscribers
        /// get the same notifications.
        /// </summary>
        event EventHandler<EventArgs> IPartComponentValue.ValueChanged
        {
            add => ElapsedTimeChanged += value;
            remove => ElapsedTimeChanged -= value;
        }

        public event EventHandler<EventArgs> ElapsedTimeChanged;

        private IPartComponentTrigger _resetTrigger;
        private Time p_elapsedTime;

        public PartStopwatchRules Rules
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return Unsafe.As<PartStopwatchRules>(base.Rules);
            }
        }
        float IPartComponentValue.Value
        {
            get
            {
                return (float)ElapsedTime;
            }
        }

        [Serialize(Optional = true)]
        public Time ElapsedTime
        {
            get
            {
                return this.p_elapsedTime;
            }
            private set
            {
                if (this.p_elapsedTime != value)
                {
                    this.p_elapsedTime = value;
                    this.ElapsedTimeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public override bool HasSaveState
        {
            get
            {
                return true;
            }
        }

        public PartStopwatch(PartStopwatchRules rules) : base(rules)
        {
            ElapsedTime = (Time)Rules.StartValue;
        }

        protected override void OnAddedToPart2(Part part)
        {
            if (Rules.ResetTrigger is { } resetTriggerId)
            {
                // If no component with that id implements IPartComponentTrigger, nothing is
                // subscribed. Resets then come only from the operational flags.
                _resetTrigger = part.GetComponent<IPartComponentTrigger>(resetTriggerId);
                if (_resetTrigger != null)
                {
                    _resetTrigger.Triggered += ResetTriggered;
                }
            }
        }

        /// <summary>
        /// Unsubscribes before dropping the reference, so a trigger firing later no longer resets
        /// this stopwatch.
        /// </summary>
        protected override void OnRemovedFromPart2(Part part)
        {
            if (_resetTrigger != null)
            {
                _resetTrigger.Triggered -= ResetTriggered;
                _resetTrigger = null;
            }
        }

        private void TimeHasElapsed(FixedUpdater fixedUpdater, SceneRoot root)
        {
            // Example: an interval of 0.02 with a multiplier of 2 adds 0.04. With Max 10 and
            // elapsed 9.99, the result is capped to 10. Only an upper bound is applied.
            Time nextElapsedTime = ElapsedTime + (Time)((float)fixedUpdater.Interval * Rules.TimeScaleMultiplier);
            ElapsedTime = (Time)Mathx.Min((float)nextElapsedTime, Rules.Max);
        }

        private void ResetTriggered(object sender, EventArgs eventArgs)
        {
            Reset();
        }

        private void Reset()
        {
            ElapsedTime = (Time)Rules.StartValue;
        }

        protected sealed override void OnOperational()
        {
            Ship.Parts.RegisterFixedUpdateCallback(-25, TimeHasElapsed);

            // The reset is skipped while a serial operation is current, so a transition during
            // that operation leaves the stored ElapsedTime as it is.
            if (Rules.ResetOnOperational && SerialState.CurrentOperation == null)
            {
                Reset();
            }
        }

        protected sealed override void OnNonOperational()
        {
            // Unregistering uses the same order value and method as the registration in
            // OnOperational.
            Ship.Parts.UnregisterFixedUpdateCallback(-25, TimeHasElapsed);

            if (Rules.ResetOnNotOperational && SerialState.CurrentOperation == null)
            {
                Reset();
            }
        }
    }
}
