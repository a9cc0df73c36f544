/*
 * Defines the rules and component for an energy store with no capacity limit that keeps each
 * addition as a separate entry. The total is found by walking the entries from largest to
 * smallest, scaling the running sum by ReductionFactorPerBeam before adding the next entry, and
 * stopping once the sum no longer grows. Any removal collapses the list into a single entry
 * holding the new total. Deactivating the part empties the store.
 */
using System;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Parts.Logic;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Collections.Generic;
using System.Linq;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Resources
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("IonEnergyStorage")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class IonEnergyStorageRules : BaseResourceStorageRules
    {
        [Serialize(Optional = true)]
        [PortableHash]
        public float ReductionFactorPerBeam = 1.0f;

        public override PartComponent CreateComponent() => new IonEnergyStorage(this);
    }

    internal class IonEnergyStorage : BaseResourceStorage
    {
        /// <summary>
        /// Kept in ascending order by DoAddResources. Only this list is serialized, and
        /// _totalResources is recomputed from it on read.
        /// </summary>
        [Serialize(Optional = true)]
        private readonly List<int> _resourceAdditions = new();
        private int _totalResources;

        public IonEnergyStorageRules Rules => (IonEnergyStorageRules)base.Rules;

        public IonEnergyStorage(IonEnergyStorageRules rules) : base(rules)
        {
        }

        public override int Resources
        {
            get { return _totalResources; }
            set
            {
                // Setting replaces all entries with a single one, so no reduction applies to the
                // new value.
                if (value < 0) throw new System.ArgumentOutOfRangeException(nameof(value));
                _resourceAdditions.Clear();
                if (value > 0) _resourceAdditions.Add(value);
                _totalResources = value;
            }
        }

        public override int MaxResources
        {
            get { return int.MaxValue; }
        }

        /// <summary>
        /// Subscriptions are discarded because the maximum is the constant int.MaxValue.
        /// </summary>
        public override event EventHandler<EventArgs> MaxResourcesChanged
        {
            //Doesn't change
            add { }
            remove { }
        }

        public override bool HasSaveState => true;

        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            //Count and the first and last entries are hashed rather than the whole list
            _resourceAdditions.Count.GetIntegrityHash(iHash);
            if (_resourceAdditions.Count > 0)
            {
                _resourceAdditions[0].GetIntegrityHash(iHash);
                _resourceAdditions[^1].GetIntegrityHash(iHash);
            }
        }

        public override void AddResources(int amount)
        {
            if (amount > 0) DoAddResources(amount);
            else if (amount < 0) DoSubtractResources(-amount);
        }

        public override void ReadFrom(GenericSerialReader reader)
        {
            base.ReadFrom(reader);
            _totalResources = CalculateTotalResources();
        }

        protected sealed override void OnAddedToPart2(Part part)
        {
            part.Deactivated += this.OnPartDeactivated;
        }
        protected override void OnRemovedFromPart2(Part part)
        {
            part.Deactivated -= this.OnPartDeactivated;
        }

        private void DoAddResources(int amount)
        {
            // BinarySearch returns the bitwise complement of the insertion index when the value is
            // absent, so the inverted index keeps the list ascending.
            int i = _resourceAdditions.BinarySearch(amount);
            //Generally that won't find the exact amount, complimentary number means it's inserted here
            if (i < 0) i = ~i;
            _resourceAdditions.Insert(i, amount);
            _totalResources = CalculateTotalResources();
            OnResourcesChanged();
        }

        private void DoSubtractResources(int amount)
        {
            int prevTotalResources = CalculateTotalResources();

            // The total is floored at 0, and the remainder becomes the only entry.
            int newTotalResources = Mathx.Max(prevTotalResources - amount, 0);
            _totalResources = newTotalResources;
            _resourceAdditions.Clear();
            if (newTotalResources > 0) _resourceAdditions.Add(newTotalResources);

            OnResourcesChanged();
        }
        private int CalculateTotalResources()
        {
            // With factor 0.5 and entries [2,4]: the sum is 4, then 4*0.5+2 = 4, which is not
            // greater, so it stops at 4. Entries [3,4] give 4 and then 5. The float result is
            // truncated to an int.
            float last = 0;
            for (int i = _resourceAdditions.Count - 1; i >= 0; i--)
            {
                int ai = _resourceAdditions[i];
                float newLast = last * Rules.ReductionFactorPerBeam + ai;
                if (!(newLast > last)) break;
                last = newLast;
            }

            return (int)last;
        }

        private void OnPartDeactivated(object? sender, EventArgs e)
        {
            // Deactivation drains the whole stored amount through the same collapse path, raising
            // one change event.
            if (HasResources) DoSubtractResources(Resources);
        }
    }
}
