/*
 * Stores energy as a sorted list of separate additions instead of one count. The total comes from
 * combining the additions with a per-beam reduction factor. Adding inserts into the list and
 * clears the cached total. Subtracting, setting, or deactivation of the part or ship collapses the
 * list to at most one entry holding the new total. Capacity is unbounded, so MaxAmmoChanged has no
 * subscribers to notify.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts.Sensors;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Garvetix.Ships.Buffs;

namespace Garvetix.Ships.Parts.Ammo
{
    internal class IonEnergyStorage : BaseAmmoStorage
    {
        public IonEnergyStorageRules Rules { get; }

        /// <summary>
        /// DoAddAmmo keeps this list in ascending order, and CalculateTotalAmmo depends on that
        /// order.
        /// </summary>
        [Serialize(Optional = true, ReadContentOnly = true)]
        private readonly List<int> _ammoAdditions = new List<int>();
        
        /// <summary>
        /// Null means the total must be recalculated from _ammoAdditions.
        /// </summary>
        private int? _cachedTotalAmmo;

        public override int Ammo
        {
            get
            {
                return _cachedTotalAmmo ??= CalculateTotalAmmo();
            }
            set
            {
                _ammoAdditions.Clear();
                _ammoAdditions.Add(value);
                _cachedTotalAmmo = value;
            }
        }
        /// <summary>
        /// Because capacity is unbounded, RemainingCapacity is int.MaxValue minus Ammo.
        /// </summary>
        public override int MaxAmmo => int.MaxValue;
        public override int AmmoReadyToUse => Ammo;
        public override bool HasSaveState => true;

        public IonEnergyStorage(IonEnergyStorageRules rules) : base(rules)
        {
            Rules = rules;
        }

        // Ignore changes to the cached count
        // Instead, record when we added/removed ammo

        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            // Only the count and the smallest and largest additions go into the integrity hash,
            // not the cached total.
            _ammoAdditions.Count.GetIntegrityHash(iHash);
            if (_ammoAdditions.Count > 0)
            {
                _ammoAdditions[0].GetIntegrityHash(iHash);
                _ammoAdditions[^1].GetIntegrityHash(iHash);
            }
        }

        public override event EventHandler<EventArgs> MaxAmmoChanged
        {
            add { }
            remove { }
        }

        public override void AddAmmo(int amount)
        {
            // A zero amount changes nothing and raises no AmmoChanged.
            if (amount > 0)
            {
                DoAddAmmo(amount);
            }
            else if (amount < 0)
            {
                DoSubtractAmmo(-amount);
            }
        }
        
        protected sealed override void OnAddedToPart2(Part part)
        {
            part.Deactivated += OnPartOrShipDeactivated;
        }
        
        protected override void OnRemovedFromPart2(Part part)
        {
            part.Deactivated -= OnPartOrShipDeactivated;
        }

        /// <summary>
        /// The ship subscription lasts only while the part is attached, and deactivation of either
        /// the part or the ship drains the store.
        /// </summary>
        protected sealed override void OnPartAttached()
        {
            Ship.Deactivated += OnPartOrShipDeactivated;
        }

        protected sealed override void OnPartDetaching()
        {
            Ship.Deactivated -= OnPartOrShipDeactivated;
        }

        private void DoAddAmmo(int amount)
        {
            // The complement of a negative BinarySearch result is the insertion point that keeps
            // the list ascending. An equal value is inserted next to its match.
            int index = _ammoAdditions.BinarySearch(amount);
            if (index < 0)
            {
                index = ~index;
            }
            _ammoAdditions.Insert(index, amount);
            _cachedTotalAmmo = null;
            OnAmmoChanged();
        }

        private void DoSubtractAmmo(int amount)
        {
            // Example: with additions [10, 10] and a factor of 0.5, the total is 10, then
            // 10*0.5+10 = 15. Subtracting 5 leaves the list as [10].
            int currentAmmo = CalculateTotalAmmo();
            int newAmmo = Mathx.Max(currentAmmo - amount, 0);
            _cachedTotalAmmo = newAmmo;
            
            _ammoAdditions.Clear();
            if (newAmmo > 0)
            {
                _ammoAdditions.Add(newAmmo);
            }

            OnAmmoChanged();
        }

        private int CalculateTotalAmmo()
        {
            float ammo = 0;
            // loop backwards, from largest addition to smallest
            for (int i = _ammoAdditions.Count - 1; i >= 0; i--)
            {
                // ammo is [existing ammo]*[factor] + [addition]
                // So first addition will always apply, but second addition will only
                // apply if factor is less than 1, etc.
                int addition = _ammoAdditions[i];
                // Example: with a factor of 0.5 and additions [4, 10], the total is 10, then 5+4 =
                // 9, which is not larger, so the loop stops at 10. With [8, 10] the total becomes
                // 13.
                float newAmmo = ammo*Rules.ReductionFactorPerBeam + addition;
                if (newAmmo > ammo)
                {
                    ammo = newAmmo;
                }
                else // if we have a big enough factor, then once one beam doesn't apply, none of them will
                {
                    break;
                }
            }
            // The float total is truncated toward zero.
            return (int)ammo;
        }

        private void OnPartOrShipDeactivated(object sender, EventArgs e)
        {
            // Deactivation removes all stored energy and raises AmmoChanged.
            if (Ammo > 0)
            {
                DoSubtractAmmo(Ammo);
            }
        }
    }
}
