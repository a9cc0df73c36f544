/*
 * Links a consumer component to one storage component on the same part and keeps that storage
 * registered as a resource sink on the ship only while the consumer should take deliveries. The
 * rules class reads its settings, builds a priority key and may add a matching priority entry to
 * the part rules. Registration is re-checked whenever the storage's contents or capacity change,
 * the consumption toggle's confirmed value changes, the part attaches, or the operational state
 * changes. Because that check reads Storage, which throws until linked, OnAddedToPart3 has to run
 * before any of these. A weak per-ship table lists attached consumers for GetAllOnShip.
 */
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Roles;
using Halfling.Gui.Components.Text;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Resources
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "ResourceConsumer")]
    [ReflectivePortableHashing(Explicit = true)]
    class ResourceConsumerRules : OperationalPartComponentRules
    {
        /// <summary>
        /// Built in the constructor from the overrides rather than read from data; used to look up
        /// this consumer's priority in role priority tables.
        /// </summary>
        public readonly PriorityKey PriorityKey;

        [Serialize, PortableHash]
        public ID<ResourceRules> ResourceType;
        [Serialize, PortableHash]
        public ID<PartComponentRules> Storage;
        [Serialize, PortableHash]
        public int DefaultPriority;
        /// <summary>
        /// When set, a consumer that is not operational and whose part is queued for
        /// deconstruction asks for nothing.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public bool DisableWhenDeconstructing;

        [GenericConstructor]
        public ResourceConsumerRules(GenericSerialReader reader)
        {
            // Set before ReflectiveRead so the optional field stays true when the data omits it,
            // while an explicit value in the data still replaces it.
            DisableWhenDeconstructing = true;

            reader.ReflectiveRead(this);

            // With no overrides the key is (owning part ID, this component's ID).
            ID<PartRules> overridePriorityPart = OverridePriorityPart ?? PartRules.ID;
            ID<PartComponentRules> overridePriorityKey = OverridePriorityKey ?? ID;
            PriorityKey = new PriorityKey(overridePriorityPart, overridePriorityKey);

            // Only a key owned by this part gets an entry, and only once, so consumers sharing a
            // key add no duplicates; the name falls back to a formatted fetch label built from the
            // resource's name key.
            if (OverridePriorityPart == null && PartRules.PriorityInfos.All(pi => pi.Key != PriorityKey))
            {
                var resource = ResourceType.GetResourceRules();
                PartRules.PriorityInfos.Add(new PriorityInfo(PriorityKey, (ITextProvider)OverridePriorityName ?? Strings.KeyStringFmt("JobNames/ResourceFetchFmt", resource.NameKey), DefaultPriority, 1));
            }
        }

        [Serialize(Optional = true), PortableHash]
        public System.Nullable<ID<PartRules>> OverridePriorityPart;
        [Serialize(Optional = true), PortableHash]
        public System.Nullable<ID<PartComponentRules>> OverridePriorityKey;
        [Serialize(Optional = true)]
        public KeyString OverridePriorityName;
        /// <summary>
        /// Minimum free storage capacity needed for sink registration; with the default of 1, any
        /// free space is enough.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public int ResupplyThreshold = 1;
        [Serialize(Optional = true), PortableHash]
        public ID<PartComponentRules>[] AdditionalStorageForJobPriority;
        [Serialize(Optional = true), PortableHash]
        public bool AllowNonContiguousCrewSearch;
        /// <summary>
        /// When true, sinks follow part attach and detach; when false, they follow operational
        /// state instead.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public bool AllowNonOperationalMinPriorityDelivery = true;
        [Serialize(Optional = true), PortableHash]
        public bool OverrideExclusiveCrewAssignment;
        [Serialize(Optional = true)]
        public System.Nullable<Halfling.Geometry.Vector2> ConsumptionToggleButtonOffset;

        /// <summary>
        /// A toggle exists only when a button offset is given.
        /// </summary>
        [PortableHash]
        public bool HasConsumptionToggle => ConsumptionToggleButtonOffset.HasValue;

        public override bool CanBeCrewSourceTarget => true;
        public override System.Collections.Generic.IEnumerable<ID<ResourceRules>> CanBeResourceSupplierTargetForTypes
        {
            get
            {
                yield return ResourceType;
            }
        }

        public override PartComponent CreateComponent() => new ResourceConsumer(this);
    }

    class ResourceConsumer : BaseResourceConsumer
    {
        /// <summary>
        /// Weak keys keep a ship from being held alive by its consumer list; entries are added on
        /// attach and removed on detach.
        /// </summary>
        private static readonly ConditionalWeakTable<Ship, List<ResourceConsumer>> s_shipConsumers = new();

        /// <summary>
        /// Lets the consumer set the storage's back-reference; the explicit cast throws
        /// InvalidCastException if the storage does not implement this interface.
        /// </summary>
        public interface IBaseResourceStorageMembers
        {
            ResourceConsumer Consumer { get; set; }
        }

        public new ResourceConsumerRules Rules
        {
            // Unsafe.As skips the type check and relies on base.Rules being the
            // ResourceConsumerRules passed to the constructor.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => Unsafe.As<ResourceConsumerRules>(base.Rules);
        }
        public override ID<ResourceRules> ResourceType => Rules.ResourceType;

        /// <summary>
        /// Throws before OnAddedToPart3 and after OnRemovedFromPart3.
        /// </summary>
        public BaseResourceStorage Storage => _storage ?? throw new InvalidOperationException("ResourceConsumer isn't linked to a storage.");

        [Serialize(Optional = true)]
        public MPValue<bool> IsConsumptionEnabled
        {
            get => p_isConsumptionEnabled;
            set
            {
                // Displayed is always copied, but sinks are re-evaluated only when Confirmed
                // actually changes.
                p_isConsumptionEnabled.Displayed = value.Displayed;
                if (value.Confirmed != p_isConsumptionEnabled.Confirmed)
                {
                    p_isConsumptionEnabled.Confirmed = value.Confirmed;
                    UpdateSinkRegistration();
                }
            }
        }

        private MPValue<bool> p_isConsumptionEnabled = new MPValue<bool>(true);

        private IResourceStorage[] _additionalStorageForJobPriority;
        private bool _sinksRegistered;
        private BaseResourceStorage _storage;

        public override bool HasSaveState => true;

        public ResourceConsumer(ResourceConsumerRules rules)
            : base(rules)
        {
        }

        /// <summary>
        /// A priority that is zero or negative yields null. A positive one is returned as is while
        /// operational. Otherwise it is lowered by 1000 (3 becomes -997), unless
        /// DisableWhenDeconstructing is set and the part is queued for deconstruction, which yields
        /// null.
        /// </summary>
        public int? GetBaseRolePriority(Role role, ID<ResourceRules> resourceType)
        {
            // Covers both a null role and a role without this key, which both fall back to
            // DefaultPriority.
            if (role?.Priorities.TryGetValue(Rules.PriorityKey, out int priority) != true)
            {
                priority = Rules.DefaultPriority;
            }

            if (priority > 0)
            {
                if (this.IsOperational)
                {
                    return priority;
                }
                else if (!Rules.DisableWhenDeconstructing || this.Ship?.OptionalConstructionManager?.IsDeconstructionQueued(this.Part, includeUnderlying: false) != true)
                {
                    return priority - 1000;
                }
            }
            return null;
        }

        public static new IEnumerable<ResourceConsumer> GetAllOnShip(Ship ship)
        {
            // Returns the stored list itself, or an empty sequence for a ship with no attached
            // consumers.
            var consumers = s_shipConsumers.TryGetValue(ship, out var list) ? list : Enumerable.Empty<ResourceConsumer>();
            return consumers;
        }

        protected sealed override void OnAddedToPart3(Part part)
        {
            _storage = part.GetComponent<BaseResourceStorage>(Rules.Storage);
            ((IBaseResourceStorageMembers)_storage).Consumer = this;
            // Contents and capacity changes both feed UpdateSinkRegistration.
            _storage.ResourcesChanged += OnStorageResourcesChanged;
            _storage.MaxResourcesChanged += OnStorageMaxResourcesChanged;
            if (Rules.AdditionalStorageForJobPriority != null)
            {
                _additionalStorageForJobPriority = new IResourceStorage[Rules.AdditionalStorageForJobPriority.Length];
                for (var i = 0; i < Rules.AdditionalStorageForJobPriority.Length; ++i)
                {
                    // Entries keep the order of the IDs in the rules.
                    _additionalStorageForJobPriority[i] = Part.GetComponent<IResourceStorage>(Rules.AdditionalStorageForJobPriority[i]);
                }
            }
            // Derived classes hook in here, after the storage is linked.
            OnAddedToPart4(part);
        }
        protected virtual void OnAddedToPart4(Part part)
        {
        }

        protected sealed override void OnRemovedFromPart3(Part part)
        {
            // Undoes OnAddedToPart3 in the same order before the derived hook runs.
            _storage.ResourcesChanged -= OnStorageResourcesChanged;
            _storage.MaxResourcesChanged -= OnStorageMaxResourcesChanged;
            ((IBaseResourceStorageMembers)_storage).Consumer = null;
            _storage = null;
            _additionalStorageForJobPriority = null;
            OnRemovedFromPart4(part);
        }
        protected virtual void OnRemovedFromPart4(Part part)
        {
        }

        protected sealed override void OnPartAttached2()
        {
            // The first consumer on a ship creates its list.
            s_shipConsumers.GetValue(Ship, static _ => new List<ResourceConsumer>()).Add(this);
            if (Rules.HasConsumptionToggle)
            {
                // The toggle state is stored in ship metadata under the part's save data and this
                // rules ID. An existing entry is restored through the setter, which re-checks
                // sinks; otherwise the current confirmed value is recorded.
                var saveData = new PartSaveData(Part);
                var key = (saveData, Rules.ID);
                if (Ship.Metadata.ResourceConsumptionToggles.TryGetValue(key, out bool enabled))
                {
                    IsConsumptionEnabled = new MPValue<bool>(enabled);
                }
                else
                {
                    Ship.Metadata.ResourceConsumptionToggles[key] = this.IsConsumptionEnabled.Confirmed;
                }
            }
            if (Rules.AllowNonOperationalMinPriorityDelivery)
            {
                UpdateSinkRegistration();
            }
        }

        protected sealed override void OnPartDetaching2()
        {
            if (Rules.AllowNonOperationalMinPriorityDelivery)
            {
                UnregisterSinks();
            }
            // Throws if this consumer is not in its ship's list, for example after a second
            // detach.
            if (s_shipConsumers.TryGetValue(this.Ship, out var list) == false || list.Remove(this) == false)
            {
                throw new Exception("Was not associated with the ship.");
            }
        }

        protected sealed override void OnOperational()
        {
            if (!Rules.AllowNonOperationalMinPriorityDelivery)
            {
                UpdateSinkRegistration();
            }
        }

        protected sealed override void OnNonOperational()
        {
            if (!Rules.AllowNonOperationalMinPriorityDelivery)
            {
                UnregisterSinks();
            }
        }

        private void OnStorageResourcesChanged(object sender, EventArgs e) => UpdateSinkRegistration();
        private void OnStorageMaxResourcesChanged(object sender, EventArgs e) => UpdateSinkRegistration();

        private void UpdateSinkRegistration()
        {
            // All four conditions must hold. For example, 3 free capacity with a threshold of 5
            // leaves the sinks unregistered; the Ship null check covers calls while detached.
            bool shouldRegisterSinks = this.Ship != null && this.IsConsumptionEnabled.Confirmed && (Rules.AllowNonOperationalMinPriorityDelivery || this.IsOperational) && this.Storage.RemainingCapacity >= Rules.ResupplyThreshold;
            // Acts only on a change of state, so RegisterSink and UnregisterSink are never called
            // twice in a row.
            if (shouldRegisterSinks != _sinksRegistered)
            {
                if (shouldRegisterSinks)
                {
                    RegisterSinksImpl();
                    _sinksRegistered = true;
                }
                else
                {
                    UnregisterSinksImpl();
                    _sinksRegistered = false;
                }
            }
        }

        /// <summary>
        /// Unregisters regardless of the other conditions and leaves the flag matching the ship.
        /// </summary>
        private void UnregisterSinks()
        {
            if (_sinksRegistered)
            {
                UnregisterSinksImpl();
                _sinksRegistered = false;
            }
        }
        protected bool SinksRegistered() => _sinksRegistered;

        /// <summary>
        /// Virtual so derived consumers can register differently; SinksRegistered exposes the
        /// current state to them.
        /// </summary>
        protected virtual void RegisterSinksImpl() => Ship.Resources.RegisterSink(this.Storage);
        protected virtual void UnregisterSinksImpl() => Ship.Resources.UnregisterSink(this.Storage);
    }
}
