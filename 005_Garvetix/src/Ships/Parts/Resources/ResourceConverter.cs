/*
 * Periodically moves fixed quantities of resources out of the "From" storages and into the "To"
 * storages on the same part. While operational, each converter stores an absolute due time; while
 * not operational, it stores the time remaining. A per-ship manager component keeps converters in
 * a min-queue ordered by due time, and on each fixed update it pops due converters and runs
 * OnConversionTick, which transfers, updates the toggle and reschedules. The manager is created
 * lazily, and it is added to the ship and enabled or disabled only through deterministic enqueues
 * keyed by the ship's ID. An optional trigger on the part can push the next conversion back.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Resources;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Resources
{
    class ResourceConverter : OperationalPartComponent, IPartComponentToggle, IPartComponentTrigger, IPartComponentValue
    {
        /// <summary>
        /// One manager per ship; weak keys do not keep ships alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Ship, ResourceConverterManager> s_managers = new();

        public new ResourceConverterRules Rules => Unsafe.As<ResourceConverterRules>(base.Rules);

        private readonly IResourceStorage[] _fromStorages;
        private readonly IResourceStorage[] _toStorages;

        /// <summary>
        /// Holds absolute logical time while operational and remaining time otherwise;
        /// NegativeInfinity means nothing is scheduled.
        /// </summary>
        private Time _convertTime = Time.NegativeInfinity;
        private IPartComponentTrigger _delayTrigger;
        /// <summary>
        /// Set and cleared only around queue operations so a converter never sits in the queue
        /// twice.
        /// </summary>
        private bool _inQueue;
        private bool p_isToggledOn;

        public override bool HasSaveState => true;

        public event EventHandler<EventArgs> ToggleChanged;
        public event EventHandler<EventArgs> Triggered;

        public bool IsToggleOn
        {
            get => p_isToggledOn;
            private set
            {
                if (value != p_isToggledOn)
                {
                    p_isToggledOn = value;
                    ToggleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        bool IPartComponentToggle.IsToggleOnAnticipated => this.IsToggleOn;

        /// <summary>
        /// While operational, returns the fraction of the interval that has elapsed: with interval
        /// 10, due time 25 and now 20, start is 15, giving 0.5. Otherwise the field holds remaining
        /// time, so 4 remaining of 10 gives 0.6.
        /// </summary>
        float IPartComponentValue.Value
        {
            get
            {
                if (IsOperational)
                {
                    var start = _convertTime - Rules.Interval.GetValue(Part);
                    return Mathx.InverseLerp((float)start, (float)_convertTime, (float)Sim.LogicalTime);
                }
                else
                {
                    return 1 - _convertTime / Rules.Interval.GetValue(Part);
                }
            }
        }
        /// <summary>
        /// This event is not supported, and any subscribe or unsubscribe throws.
        /// </summary>
        event EventHandler<EventArgs> IPartComponentValue.ValueChanged
        {
            add => throw new NotSupportedException("Cannot register/unregister for the ResourceConverter.ValueChanged event.");
            remove => throw new NotSupportedException("Cannot register/unregister for the ResourceConverter.ValueChanged event.");
        }

        public ResourceConverter(ResourceConverterRules rules)
            : base(rules)
        {
            // Sized to the rule lists here and filled in OnAddedToPart2.
            _fromStorages = new IResourceStorage[rules.From.Count];
            _toStorages = new IResourceStorage[rules.To.Count];
        }

        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            // Only the conversion time feeds the integrity hash.
            _convertTime.GetIntegrityHash(iHash);
        }

        public override void WriteTo(GenericSerialWriter writer)
        {
            base.WriteTo(writer);
            // Saves remaining time so the data does not depend on the clock: due time 120 at now
            // 100 saves 20, and ReadFrom adds the new current time back if the converter is
            // operational.
            Time convertTime = IsOperational ? _convertTime - Sim.LogicalTime : _convertTime;
            writer.WriteToPath("RemainingConvertTime", convertTime);
        }
        public override void ReadFrom(GenericSerialReader reader)
        {
            base.ReadFrom(reader);
            Time convertTime = reader.ReadOptionalFromPath("RemainingConvertTime", Time.NegativeInfinity);
            _convertTime = IsOperational ? Sim.LogicalTime + convertTime : convertTime;
        }

        protected sealed override void OnAddedToPart2(Part part)
        {
            for (int i = 0; i < _fromStorages.Length; ++i)
            {
                // Index i of each array matches index i of Rules.From or Rules.To, which the
                // conversion loops rely on.
                _fromStorages[i] = part.GetComponent<IResourceStorage>(Rules.From[i].Storage);
            }
            for (int i = 0; i < _toStorages.Length; ++i)
            {
                _toStorages[i] = part.GetComponent<IResourceStorage>(Rules.To[i].Storage);
            }
            if (Rules.DelayTrigger.HasValue)
            {
                _delayTrigger = part.GetComponent<IPartComponentTrigger>(Rules.DelayTrigger.Value);
                // Each trigger on the delay component reschedules the next conversion.
                _delayTrigger.Triggered += OnDelayTriggered;
            }
        }

        protected sealed override void OnRemovedFromPart2(Part part)
        {
            for (int i = 0; i < _fromStorages.Length; ++i)
            {
                _fromStorages[i] = null;
            }
            for (int i = 0; i < _toStorages.Length; ++i)
            {
                _toStorages[i] = null;
            }
            if (_delayTrigger != null)
            {
                _delayTrigger.Triggered -= OnDelayTriggered;
                _delayTrigger = null;
            }
        }

        protected sealed override void OnOperational()
        {
            // With no remaining time (never scheduled, or zero or negative), it starts fresh with
            // InitialDelay if set, otherwise Interval. The result is then made absolute, so 3
            // remaining at now 50 becomes 53.
            if (_convertTime <= Time.Zero)
            {
                _convertTime = Rules.InitialDelay?.GetValue(Part) ?? Rules.Interval.GetValue(Part);
            }
            _convertTime += Sim.LogicalTime;

            {
                var manager = GetManager();
                manager.EnqueueConversion(this);
                // The toggle reflects conditions immediately instead of waiting for the first
                // tick.
                IsToggleOn = WantsResourceConversion();
            }
        }

        protected sealed override void OnNonOperational()
        {
            IsToggleOn = false;
            // Converts back to remaining time, so a due time of 53 at now 51 becomes 2.
            _convertTime -= Sim.LogicalTime;

            {
                var manager = GetManager();
                manager.RemoveQueuedConversion(this);
            }
        }

        /// <summary>
        /// Runs in two phases: a tick that finds conditions met but the toggle off only switches
        /// the toggle on, so the first transfer happens one interval later. Each transfer subtracts
        /// every From quantity, adds every To quantity, raises Triggered, and re-checks conditions
        /// only while still operational.
        /// </summary>
        private void OnConversionTick(ResourceConverterManager manager)
        {
            if (this.WantsResourceConversion())
            {
                if (this.IsToggleOn)
                {
                    for (int i = 0; i < _fromStorages.Length; ++i)
                        _fromStorages[i].AddResources(-Rules.From[i].Quantity.GetValue(Part));
                    for (int i = 0; i < _toStorages.Length; ++i)
                        _toStorages[i].AddResources(Rules.To[i].Quantity.GetValue(Part));
                    this.Triggered?.Invoke(this, EventArgs.Empty);

                    if (this.IsOperational)
                    {
                        this.IsToggleOn = this.WantsResourceConversion();
                    }
                }
                else
                {
                    this.IsToggleOn = true;
                }
            }
            else
            {
                this.IsToggleOn = false;
            }

            // Advances from the previous due time, not from now, so late updates do not push the
            // schedule back; only operational converters are re-queued.
            _convertTime += Rules.Interval.GetValue(Part);
            if (IsOperational)
            {
                manager.EnqueueConversion(this);
            }
        }
        /// <summary>
        /// Each From storage needs ready-to-use resources of at least its minimum, which defaults
        /// to its quantity. Each To storage needs room for its minimum, which defaults to 1: with
        /// max 10, 9 passes and 10 fails. CheckResourceLimits applies the same test to ship-wide
        /// totals, and empty lists pass.
        /// </summary>
        private bool WantsResourceConversion()
        {
            for (int i = 0; i < _fromStorages.Length; ++i)
            {
                int minQuantity = Rules.From[i].MinQuantityForConversion?.GetValue(Part) ?? Rules.From[i].Quantity.GetValue(Part);
                if (_fromStorages[i].ResourcesReadyToUse < minQuantity)
                    return false;
            }
            for (int i = 0; i < _toStorages.Length; ++i)
            {
                int minQuantity = Rules.To[i].MinQuantityForConversion?.GetValue(Part) ?? 1;
                var storage = _toStorages[i];
                int resources = Rules.To[i].CheckAnticipatedCapacity ? storage.AnticipatedResources : storage.Resources;
                if (resources > storage.MaxResources - minQuantity)
                    return false;
                if (Rules.CheckResourceLimits)
                {
                    int totalResources = Ship.Resources.GetResourceTotal(storage.ResourceType, true, true, false, true, false);
                    int totalCapacity = Ship.Resources.GetCapacityTotal(storage.ResourceType, true, true, true);
                    if (totalResources > totalCapacity - minQuantity)
                        return false;
                }
            }
            return true;
        }

        private void OnDelayTriggered(object sender, EventArgs e)
        {
            if (this.IsOperational)
            {
                // Replaces the due time with now plus the delay, then re-queues the converter so
                // it sits at its new position.
                _convertTime = Sim.LogicalTime + Rules.DelayAfterTrigger.GetValue(Part);
                var manager = GetManager();
                manager.RemoveQueuedConversion(this);
                manager.EnqueueConversion(this);
            }
        }

        private ResourceConverterManager GetManager()
        {
            if (!s_managers.TryGetValue(Ship, out var manager))
            {
                // The table entry is added at once so later calls reuse this manager, while adding
                // it to the ship is deferred to the deterministic queue.
                manager = new ResourceConverterManager(Ship);
                // Important that managers are always added in a deterministic sequence.
                Sim.EnqueueDeterministic(Ship.UniqueID, () => Ship.Components.Add(manager));
                s_managers.Add(Ship, manager);
            }
            return manager;
        }

        /// <summary>
        /// Orders converters by due time through its own comparer and processes them in fixed
        /// updates.
        /// </summary>
        private class ResourceConverterManager : ShipComponent, IComparer<ResourceConverter>
        {
            private readonly MinQueue<ResourceConverter> _convertQueue;

            public ResourceConverterManager(Ship ship) : base()
            {
                _convertQueue = new MinQueue<ResourceConverter>(this);
                this.FixedUpdateBucket = -24;
            }

            public void EnqueueConversion(ResourceConverter converter)
            {
                if (!converter._inQueue)
                {
                    // The _inQueue check above prevents duplicate entries for one converter.
                    _convertQueue.Enqueue(converter);
                    converter._inQueue = true;

                    // Updating may end up being disabled if all of the converters were deconstructed on
                    // the previous frame.
                    if (!this.FixedUpdatingEnabled)
                    {
                        // Re-enabling goes through the deterministic queue rather than happening
                        // inside this call.
                        Sim.EnqueueDeterministic(converter.Ship.UniqueID, this, static self => self.FixedUpdatingEnabled = true);
                    }
                }
            }
            public void RemoveQueuedConversion(ResourceConverter converter)
            {
                _convertQueue.Remove(converter);
                // Cleared even when the converter was not queued.
                converter._inQueue = false;
            }

            int IComparer<ResourceConverter>.Compare(ResourceConverter x, ResourceConverter y)
            {
                // The earliest due time is dequeued first.
                return x._convertTime.CompareTo(y._convertTime);
            }

            protected sealed override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
            {
                var now = Sim.LogicalTime;
                // Handles every due converter in due order. A converter whose next due time is
                // still not later than now is popped again in the same call, so a late update
                // catches up.
                while (_convertQueue.TryPeek(out ResourceConverter converter) && now >= converter._convertTime)
                {
                    converter = _convertQueue.Dequeue();
                    converter._inQueue = false;
                    converter.OnConversionTick(this);
                }

                if (_convertQueue.Count == 0)
                {
                    // Trying to optimize things by disabling updating at this point may seem innocent, but it is actually a trap.
                    // Remote clients are receiving their updates in bundles, so there can be enough time for multiple resource
                    // converters to `EnqueueConversion` all at once. This could then trigger an enable + disable + enable of
                    // updates. Disabling/enabling causes reallocation of memory in the scenarios so it should be avoided if possible.
                    Sim.EnqueueDeterministic(Ship.UniqueID, this, static self => self.FixedUpdatingEnabled = false);
                }
            }
        }
    }
}
