/*
 * Defines the rules and runtime component that show one storage's contents as another resource at
 * a fixed ratio, where FromQuantity source units make ToQuantity output units. The component's
 * only own holding is a converted overflow smaller than one batch. Every amount it reports is the
 * source amount converted by integer division, plus that overflow. AddResources turns requests
 * into whole batches against the source storage. While the component is attached to a part, it
 * links itself to the source and relays the source's change events.
 */
using System;
using Garvetix.Gui;
using Garvetix.Ships.Parts.Logic;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Gui.Quick;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Data;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Resources
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("InlineResourceConverter")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class InlineResourceConverterRules : BaseResourceStorageRules
    {
        [Serialize(Optional = true)]
        [PortableHash]
        public int FromQuantity = 1;
        [Serialize(Optional = true)]
        [PortableHash]
        public int ToQuantity = 1;
        [Serialize]
        [PortableHash]
        public ID<PartComponentRules> FromStorage;

        public override PartComponent CreateComponent() => new InlineResourceConverter(this);
    }

    /// <summary>
    /// For converting one resource into another.
    /// </summary>
    internal class InlineResourceConverter : BaseResourceStorage, IPartComponentTrigger
    {
        /// <summary>
        /// Assigned when the component is added to a part and cleared when it is removed; while it
        /// is null, amounts read as overflow only and AddResources throws.
        /// </summary>
        private IResourceStorage _fromStorage;
        /// <summary>
        /// Output units already converted but not yet a full batch; the value is saved and clamped
        /// to 0..ToQuantity-1 when read.
        /// </summary>
        [Serialize(Optional = true)]
        private int _convertedOverflow;

        public event EventHandler<EventArgs>? Triggered;
        public override event EventHandler<EventArgs>? MaxResourcesChanged;

        /// <summary>
        /// While true, change notifications from _fromStorage are not forwarded, because
        /// AddResources raises its own notification once it has finished.
        /// </summary>
        private bool _updatingResources = false;

        public InlineResourceConverterRules Rules => (InlineResourceConverterRules)base.Rules;
        public override int Resources
        {
            get
            {
                // With source 7, From=3 and To=2, this gives 7/3*2 = 4, and the overflow is added
                // to that.
                int r = (_fromStorage?.Resources ?? 0) / Rules.FromQuantity * Rules.ToQuantity;
                return r + _convertedOverflow;
            }
            // A set goes through AddResources with the difference, so batch rounding and capping
            // apply to it.
            set => AddResources(value - this.Resources);
        }
        public override int MaxResources
        {
            get
            {
                // With source max 7, From=3 and To=2: 4 + 2 - 1 = 5.
                int r = (_fromStorage?.MaxResources ?? 0) / Rules.FromQuantity * Rules.ToQuantity;
                //This is not entirely accurate because conversions must be done in intgular numbers, so if the
                // maximum from resources is 1 then we can still only add up to FromQuantity many converted resources
                //For the sake of simplicity we'll keep it this way
                return r + Rules.ToQuantity - 1;
            }
        }
        public override int AnticipatedResources
        {
            get
            {
                int r = ((_fromStorage?.AnticipatedResources ?? 0) / Rules.FromQuantity * Rules.ToQuantity);
                return r + _convertedOverflow;
            }
        }
        public override int ResourcesReadyToUse
        {
            get
            {
                int r = ((_fromStorage?.ResourcesReadyToUse ?? 0) / Rules.FromQuantity * Rules.ToQuantity);
                return r + _convertedOverflow;
            }
        }
        public override bool HasSaveState => true;

        public InlineResourceConverter(InlineResourceConverterRules rules)
            : base(rules)
        {
        }

        public override void AddResources(int amount)
        {
            // A zero amount does nothing and raises no event.
            if (amount == 0) return;
            if (_fromStorage == null)
            {
                throw new InvalidOperationException("InlineResourceConverter isn't associated with a storage.");
            }

            // Suppresses relaying of the source's change event while the source is being modified
            // here.
            _updatingResources = true;
            if (amount > 0)
            {
                // Overflow plus the request is capped at MaxResources; whole batches go to
                // FromStorage and the remainder stays in overflow. With From=3, To=2, overflow 1
                // and amount 4: extra=5, toAdd=6, overflow=1.
                int extra = Mathx.Min(_convertedOverflow + amount, MaxResources);
                int toAdd = extra / Rules.ToQuantity * Rules.FromQuantity;
                _convertedOverflow = extra % Rules.ToQuantity;
                _fromStorage.AddResources(toAdd);
            }
            else
            {
                // Removal is capped at current Resources. Overflow covers removal first, and the
                // rest is rounded up to whole batches taken from the source. With From=3, To=2,
                // overflow 1 and removal 4: toSubtract=3, two batches, 6 taken from the source,
                // and the overflow stays 1 + 4 - 4 = 1.
                amount = Mathx.Min(-amount, Resources);
                int toSubtract = Mathx.Max(amount - _convertedOverflow, 0);
                int fromStorageToSubtract = 
                    (toSubtract + Rules.ToQuantity - 1) / Rules.ToQuantity * Rules.FromQuantity;
                if (toSubtract > 0)
                {
                    _fromStorage.AddResources(-fromStorageToSubtract);
                    // Raised only when the source was actually drawn from, not when overflow alone
                    // covered the removal.
                    Triggered?.Invoke(this, EventArgs.Empty);
                }
                _convertedOverflow +=
                    fromStorageToSubtract * Rules.ToQuantity / Rules.FromQuantity - amount;
            }
            _updatingResources = false;
            // A single notification goes out after the source and the overflow are both
            // consistent.
            OnResourcesChanged();
        }

        public override int GetAnticipatedResourcesFor(IResourceStorage storage)
        {
            if (storage == null) throw new ArgumentNullException(nameof(storage));
            // Sums the overflow and what each anticipated source expects to send here, then
            // converts the total back to source units in whole batches, rounding down. It returns
            // 0 when there are no sources, even if overflow is present; the storage argument is
            // only null-checked.
            var sources = GetAnticipatedResourceSources();
            if (sources == null || sources.Count == 0) return 0;
            int result = _convertedOverflow;
            for (int i = 0; i < sources.Count; i++)
            {
                result += sources[i].GetAnticipatedResourcesFor(this);
            }
            return result / Rules.ToQuantity * Rules.FromQuantity;
        }
        public override void DoExpandedDebugGui(QuickGui gui)
        {
            base.DoExpandedDebugGui(gui);
            using (gui.InlineLabelLayout($"<white>Converted Overflow:</white> {_convertedOverflow}/{Rules.ToQuantity - 1}"))
            {
                // Debug edits use the same range that ReadFrom enforces.
                int newValue = gui.Int32EditField(_convertedOverflow).ClampedTo(0, Rules.ToQuantity - 1);
                if (newValue != _convertedOverflow)
                {
                    _convertedOverflow = newValue;
                    OnResourcesChanged();
                }
            }

            PartDebugger.DoExpandableComponentGui(gui, _fromStorage, "FromStorage");
        }

        public override void ReadFrom(GenericSerialReader reader)
        {
            base.ReadFrom(reader);
            // Keeps the loaded overflow below one batch for the current rules.
            _convertedOverflow = _convertedOverflow.ClampedTo(0, Rules.ToQuantity - 1);
        }

        protected sealed override void OnAddedToPart2(Part part)
        {
            // After registering as an anticipated source and subscribing, the handlers run once so
            // that listeners see the amounts from the new source.
            _fromStorage = part.GetComponent<IResourceStorage>(Rules.FromStorage);
            
            _fromStorage.AddAnticipatedResourceSource(this);

            _fromStorage.ResourcesChanged += this.OnFromStorageResourcesChanged;
            _fromStorage.MaxResourcesChanged += this.OnFromStorageMaxResourcesChanged;
            OnFromStorageResourcesChanged(null, null);
            OnFromStorageMaxResourcesChanged(null, null);
        }

        protected sealed override void OnRemovedFromPart2(Part part)
        {
            _fromStorage.ResourcesChanged -= this.OnFromStorageResourcesChanged;
            _fromStorage.MaxResourcesChanged -= this.OnFromStorageMaxResourcesChanged;
            
            _fromStorage.RemoveAnticipatedResourceSource(this);
            _fromStorage = null;

            // Overflow is discarded on removal, so the component reports zero until it is attached
            // again.
            _convertedOverflow = 0;
            OnFromStorageResourcesChanged(null, null);
            OnFromStorageMaxResourcesChanged(null, null);
        }

        private void OnFromStorageResourcesChanged(object sender, EventArgs e)
        {
            // Skipped while AddResources runs, since that method raises its own single
            // notification.
            if (!_updatingResources)
            {
                OnResourcesChanged();
            }
        }
        
        private void OnFromStorageMaxResourcesChanged(object sender, EventArgs e)
        {
            MaxResourcesChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
