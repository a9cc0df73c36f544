/*
 * Presents several ammo stores on one part as a single store: it reports their summed ammo and
 * capacity, and splits each addition or removal among them. Members come from the component IDs in
 * the rules when the component is added to a part, and from buffs through a proxy handler while
 * the part is attached. Each member is subscribed to for ammo and max-ammo changes and registered
 * as an anticipated-ammo source. Adding or removing first builds a map of per-member deltas
 * according to the configured mode, then applies it while member change events are muted, and
 * finally calls OnAmmoChanged once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Serialization;
using Halfling.PortableHashing;
using Halfling.Pooling;
using Halfling.Random;

namespace Garvetix.Ships.Parts.Ammo
{
    /// <summary>
    /// Serialized and hashed rules for the aggregating store; CreateComponent builds a
    /// MultiAmmoStorage that keeps a reference to this instance.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "MultiAmmoStorage")]
    [ReflectivePortableHashing(Explicit = true)]
    class MultiAmmoStorageRules : BaseAmmoStorageRules
    {
        /// <summary>
        /// IDs of components on the same part that become members, in this order, when the
        /// component is added to a part; null adds none.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public ID<PartComponentRules>[] AmmoStorages;

        /// <summary>
        /// When set, storages supplied by buffs join and leave the member list at run time.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public BuffMultiProxyRules ViaBuffs;

        /// <summary>
        /// Chooses how positive amounts and anticipated ammo are split among members; left unset,
        /// it holds the enum's default value.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public MultiAmmoStorageMode AddMode;

        /// <summary>
        /// Defaults to InReverseOrder, so unless configured, removal drains the last member in the
        /// list first.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public MultiAmmoStorageMode RemoveMode = MultiAmmoStorageMode.InReverseOrder;

        public override PartComponent CreateComponent() => new MultiAmmoStorage(this);
    }

    class MultiAmmoStorage : BaseAmmoStorage
    {
        /// <summary>
        /// Raised from OnStorageMaxAmmoChanged each time any member reports a max-ammo change.
        /// </summary>
        public override event EventHandler<EventArgs> MaxAmmoChanged;

        public new MultiAmmoStorageRules Rules { get; }

        /// <summary>
        /// The getter returns the cached sum of member ammo; the setter turns the target into a
        /// delta, so with Ammo 30, setting 50 calls AddAmmo(20) and setting 10 calls AddAmmo(-20).
        /// </summary>
        public override int Ammo
        {
            get
            {
                // Null marks the sum as stale; member ammo events and buff membership changes
                // reset it.
                if (_cachedAmmo == null)
                {
                    var total = 0;
                    for (var i = 0; i < _storages.Count; ++i)
                        total += _storages[i].Ammo;

                    _cachedAmmo = total;
                }

                return _cachedAmmo.Value;
            }
            set => AddAmmo(value - Ammo);
        }

        /// <summary>
        /// Cached like Ammo, but reset by max-ammo events and buff membership changes instead.
        /// </summary>
        public override int MaxAmmo
        {
            get
            {
                if (_cachedMaxAmmo == null)
                {
                    var total = 0;
                    for (var i = 0; i < _storages.Count; ++i)
                        total += _storages[i].MaxAmmo;

                    _cachedMaxAmmo = total;
                }

                return _cachedMaxAmmo.Value;
            }
        }

        /// <summary>
        /// Not cached: it is summed from the members on every read.
        /// </summary>
        public override int AnticipatedAmmo
        {
            get
            {
                var total = 0;
                for (var i = 0; i < _storages.Count; ++i)
                    total += _storages[i].AnticipatedAmmo;

                return total;
            }
        }

        public override int AmmoReadyToUse
        {
            get
            {
                var total = 0;
                for (var i = 0; i < _storages.Count; ++i)
                    total += _storages[i].AmmoReadyToUse;

                return total;
            }
        }

        /// <summary>
        /// Member order drives the InOrder and InReverseOrder modes and decides which stores
        /// receive the leftover units in DistributeEvenly; buff members are appended at the end.
        /// </summary>
        readonly List<IAmmoStorage> _storages = new List<IAmmoStorage>();
        /// <summary>
        /// Null when the rules have no ViaBuffs, which is why every use is null-conditional.
        /// </summary>
        private readonly BuffMultiProxyHandler<IAmmoStorage> _viaBuffs;
        int? _cachedAmmo;
        int? _cachedMaxAmmo;
        /// <summary>
        /// Anticipated total that _cachedAnticipatedAmmoDeltas was computed for; null forces the
        /// next query to recompute.
        /// </summary>
        int? _cachedTotalAnticipatedAmmo;
        /// <summary>
        /// True while deltas are being applied, so each member's change event does not trigger its
        /// own OnAmmoChanged.
        /// </summary>
        bool _suppressAmmoChanged;
        /// <summary>
        /// Last split of the anticipated total across members, read and rebuilt under a lock on
        /// itself.
        /// </summary>
        readonly Dictionary<IAmmoStorage, int> _cachedAnticipatedAmmoDeltas = new Dictionary<IAmmoStorage, int>();


        public MultiAmmoStorage(MultiAmmoStorageRules rules) : base(rules)
        {
            Rules = rules;
            if (Rules.ViaBuffs != null)
                _viaBuffs = new (Rules.ViaBuffs, OnViaBuffStorageAdded, OnViaBuffStorageRemoved);
        }

        /// <summary>
        /// Zero does nothing; a negative amount is passed to the subtract path as a positive count.
        /// Any part that no member can take or give is dropped.
        /// </summary>
        public override void AddAmmo(int amount)
        {
            if (amount > 0)
                DoAddAmmo(amount);
            else if (amount < 0)
                DoSubtractAmmo(-amount);
        }

        /// <summary>
        /// Sums what this store's own sources anticipate for it and splits that total with the add
        /// rules. The asking member then receives its share. Example: 10 anticipated, InOrder,
        /// members with free room 6 and 8 give deltas 6 and 4, so the second member gets 4.
        /// </summary>
        public override int GetAnticipatedAmmoFor(IAmmoStorage storage)
        {
            var sources = GetAnticipatedAmmoSources();
            // With no sources, returns 0 without touching the cached split.
            if (sources == null || sources.Count == 0)
                return 0;

            var total = 0;
            for (var i = 0; i < sources.Count; i++)
                total += sources[i].GetAnticipatedAmmoFor(this);

            lock (_cachedAnticipatedAmmoDeltas)
            {
                // The split is reused while the total is unchanged; member change events clear it
                // because it depends on their current free room.
                if (total != _cachedTotalAnticipatedAmmo)
                {
                    _cachedAnticipatedAmmoDeltas.Clear();
                    CalculateAddAmmoDeltas(total, _cachedAnticipatedAmmoDeltas);
                    _cachedTotalAnticipatedAmmo = total;
                }

                // A storage that received nothing, or is not a member, gets 0.
                return _cachedAnticipatedAmmoDeltas.GetValueOrDefault(storage);
            }
        }

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            base.DoExpandedDebugGui(gui);

            if (_storages != null)
            {
                for (var i = 0; i < _storages.Count; i++)
                    PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_storages[i], $"#{i}");
            }

            if (_viaBuffs != null)
            {
                for (var i = 0; i < _viaBuffs.ProxiedComponents.Count; i++)
                    PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_viaBuffs.ProxiedComponents[i], "via buff");
            }
        }

        /// <summary>
        /// Resolves each configured ID on the part, subscribes to its events, registers this store
        /// as its anticipated-ammo source, and appends it to the member list.
        /// </summary>
        protected sealed override void OnAddedToPart2(Part part)
        {
            if (Rules.AmmoStorages != null)
            {
                for (var i = 0; i < Rules.AmmoStorages.Length; i++)
                {
                    var storage = part.GetComponent<IAmmoStorage>(Rules.AmmoStorages[i]);
                    storage.AmmoChanged += OnStorageAmmoChanged;
                    storage.MaxAmmoChanged += OnStorageMaxAmmoChanged;
                    storage.AddAnticipatedAmmoSource(this);

                    _storages.Add(storage);
                }
            }

            // Calling both handlers with null arguments resets every cache and announces the new
            // totals once.
            OnStorageAmmoChanged(null, null);
            OnStorageMaxAmmoChanged(null, null);
        }

        /// <summary>
        /// Detaches the buff handler first, then unsubscribes and unregisters from every remaining
        /// member before emptying the list.
        /// </summary>
        protected sealed override void OnRemovedFromPart2(Part part)
        {
            _viaBuffs?.OnPartDetaching(part);

            for (var i = 0; i < _storages.Count; i++)
            {
                var storage = _storages[i];
                storage.AmmoChanged -= OnStorageAmmoChanged;
                storage.MaxAmmoChanged -= OnStorageMaxAmmoChanged;
                storage.RemoveAnticipatedAmmoSource(this);
            }
            
            _storages.Clear();
        }

        /// <summary>
        /// The handler was built with OnViaBuffStorageAdded and OnViaBuffStorageRemoved as its
        /// callbacks.
        /// </summary>
        protected sealed override void OnPartAttached()
        {
            _viaBuffs?.OnPartAttached(Part);
        }

        protected sealed override void OnPartDetaching()
        {
            _viaBuffs?.OnPartDetaching(Part);
        }

        private void DoAddAmmo(int total)
        {
            using (var ammoDeltas = TempDictionary<IAmmoStorage, int>.Alloc())
            {
                // The returned remainder is not used; whatever no member could take is discarded.
                total = CalculateAddAmmoDeltas(total, ammoDeltas);

                if (ammoDeltas.Count > 0)
                {
                    // Muting member events here means one add results in a single OnAmmoChanged
                    // call instead of one per member.
                    _suppressAmmoChanged = true;
                    foreach (var pair in ammoDeltas)
                        pair.Key.AddAmmo(pair.Value);

                    _suppressAmmoChanged = false;
                    OnAmmoChanged();
                }
            }
        }

        /// <summary>
        /// Fills ammoDeltas with how much each member should receive and returns the amount left
        /// unplaced. The local helper adds to any existing entry, so a member can gain from several
        /// passes.
        /// </summary>
        private int CalculateAddAmmoDeltas(int total, Dictionary<IAmmoStorage, int> ammoDeltas)
        {
            void _AddAmmo(IAmmoStorage storage, int ammo)
            {
                var currentAmmo = ammoDeltas.GetValueOrDefault(storage);
                currentAmmo += ammo;
                ammoDeltas[storage] = currentAmmo;
                total -= ammo;
            }

            switch (Rules.AddMode)
            {
                case MultiAmmoStorageMode.InOrder:
                {
                    // Fills members one after another, each up to its free room, until the amount
                    // runs out.
                    for (var i = 0; i < _storages.Count && total > 0; i++)
                        _AddAmmo(_storages[i], Mathx.Min(total, _storages[i].RemainingCapacity));

                    break;
                }
                case MultiAmmoStorageMode.InReverseOrder:
                {
                    for (var i = _storages.Count - 1; i >= 0 && total > 0; i--)
                        _AddAmmo(_storages[i], Mathx.Min(total, _storages[i].RemainingCapacity));

                    break;
                }
                // Levels free room: each time the sorted capacity drops, the stores ahead are
                // filled until they match it. Example: room 10, 6, 2 with 6 units gives the first
                // store 4, then the remaining 2 go one each to the first two, so the deltas are 5
                // and 1.
                case MultiAmmoStorageMode.PrioritizeMostEmptyCapacity:
                {
                    using var orderedStorages = GetTempOrderedByMostEmptyCapacity();
                    // Starting at int.MaxValue makes the first index call DistributeEvenly with
                    // count 0, which returns at once.
                    var highestCapacity = int.MaxValue;
                    for (var i = 0; i < orderedStorages.Count; i++)
                    {
                        var capacity = orderedStorages[i].RemainingCapacity;

                        if (capacity < highestCapacity)
                        {
                            DistributeEvenly(orderedStorages, i, ammoDeltas, ref total, highestCapacity - capacity);
                            highestCapacity = capacity;
                        }
                    }

                    // The final call has no cap and spreads any remainder over every member.
                    DistributeEvenly(orderedStorages, orderedStorages.Count, ammoDeltas, ref total);
                    break;
                }
                case MultiAmmoStorageMode.PrioritizeLeastEmptyCapacity:
                {
                    using var orderedStorages = GetTempOrderedByLeaseEmptyCapacity();
                    for (var i = 0; i < orderedStorages.Count && total > 0; i++)
                        _AddAmmo(orderedStorages[i], Mathx.Min(total, orderedStorages[i].RemainingCapacity));

                    break;
                }
                case MultiAmmoStorageMode.PrioritizeMostAmmo:
                {
                    using var orderedStorages = GetTempOrderedByMostAmmo();
                    for (var i = 0; i < orderedStorages.Count && total > 0; i++)
                        _AddAmmo(orderedStorages[i], Mathx.Min(total, orderedStorages[i].RemainingCapacity));

                    break;
                }
                // Levels ammo upward. Example: ammo 2, 5, 9 with 5 units gives the first store 3
                // so it reaches 5, then the remaining 2 go one each to the first two stores.
                case MultiAmmoStorageMode.PrioritizeLeastAmmo:
                {
                    using var orderedStorages = GetTempOrderedByLeastAmmo();
                    // Starting at -1 makes the first index a no-op pass, as count is 0 there.
                    var lowestAmmo = -1;
                    for (var i = 0; i < orderedStorages.Count; i++)
                    {
                        var storageAmmo = orderedStorages[i].Ammo;

                        if (storageAmmo > lowestAmmo)
                        {
                            DistributeEvenly(orderedStorages, i, ammoDeltas, ref total, storageAmmo - lowestAmmo);
                            lowestAmmo = storageAmmo;
                        }
                    }

                    DistributeEvenly(orderedStorages, orderedStorages.Count, ammoDeltas, ref total);
                    break;
                }
                case MultiAmmoStorageMode.DistributeEvenly:
                {
                    // Spreads the amount across all members in list order, with no cap beyond free
                    // room.
                    DistributeEvenly(_storages, _storages.Count, ammoDeltas, ref total);
                    break;
                }
                case MultiAmmoStorageMode.DistributeRandomly:
                {
                    // Shuffles a pooled copy with the ship's random source, so the member list
                    // itself keeps its order.
                    using var randomizedOrder = TempList<IAmmoStorage>.Alloc(_storages);
                    Ship.Rand.RandomizeOrder(randomizedOrder);
                    for (var i = 0; i < randomizedOrder.Count && total > 0; i++)
                        _AddAmmo(randomizedOrder[i], Mathx.Min(total, randomizedOrder[i].RemainingCapacity));

                    break;
                }
                // Any value outside the listed modes throws.
                default: throw new ArgumentOutOfRangeException();
            }

            return total;
        }

        /// <summary>
        /// Deltas here are positive amounts to remove; they are negated when applied to each
        /// member.
        /// </summary>
        private void DoSubtractAmmo(int total)
        {
            using (var ammoDeltas = TempDictionary<IAmmoStorage, int>.Alloc())
            {
                total = CalculateSubtractAmmoDeltas(total, ammoDeltas);

                if (ammoDeltas.Count > 0)
                {
                    _suppressAmmoChanged = true;
                    foreach (var pair in ammoDeltas)
                        pair.Key.AddAmmo(-pair.Value);

                    _suppressAmmoChanged = false;
                    OnAmmoChanged();
                }
            }
        }

        /// <summary>
        /// Mirrors the add calculation, but a member's current ammo is the limit instead of its
        /// free room.
        /// </summary>
        private int CalculateSubtractAmmoDeltas(int total, TempDictionary<IAmmoStorage, int> ammoDeltas)
        {
            void _RemoveAmmo(IAmmoStorage storage, int ammo)
            {
                ammoDeltas.TryGetValue(storage, out var currentAmmo);
                currentAmmo += ammo;
                ammoDeltas[storage] = currentAmmo;
                total -= ammo;
            }

            switch (Rules.RemoveMode)
            {
                case MultiAmmoStorageMode.InOrder:
                {
                    for (var i = 0; i < _storages.Count && total > 0; i++)
                        _RemoveAmmo(_storages[i], Mathx.Min(total, _storages[i].Ammo));

                    break;
                }
                case MultiAmmoStorageMode.InReverseOrder:
                {
                    for (var i = _storages.Count - 1; i >= 0 && total > 0; i--)
                        _RemoveAmmo(_storages[i], Mathx.Min(total, _storages[i].Ammo));

                    break;
                }
                // Drains the store with the most free room first, moving on in sorted order.
                case MultiAmmoStorageMode.PrioritizeMostEmptyCapacity:
                {
                    using var orderedStorages = GetTempOrderedByMostEmptyCapacity();
                    for (var i = 0; i < orderedStorages.Count && total > 0; i++)
                        _RemoveAmmo(orderedStorages[i], Mathx.Min(total, orderedStorages[i].Ammo));

                    break;
                }
                // Levels free room upward by taking from the stores with the least room until they
                // match the next one. Example: room 1, 4, 7 takes up to 3 from the first store,
                // then up to 3 more from each of the first two.
                case MultiAmmoStorageMode.PrioritizeLeastEmptyCapacity:
                {
                    using var orderedStorages = GetTempOrderedByLeaseEmptyCapacity();
                    var lowestCapacity = -1;
                    for (var i = 0; i < orderedStorages.Count; i++)
                    {
                        var capacity = orderedStorages[i].RemainingCapacity;

                        if (capacity > lowestCapacity)
                        {
                            DistributeEvenly(orderedStorages, i, ammoDeltas, ref total, capacity - lowestCapacity, true);
                            lowestCapacity = capacity;
                        }
                    }

                    DistributeEvenly(orderedStorages, orderedStorages.Count, ammoDeltas, ref total, useAmmoAsCapacity: true);
                    break;
                }
                // Levels ammo downward. Example: ammo 9, 5, 2 with 6 units takes 4 from the first
                // store, then 1 from each of the first two, leaving both at 4.
                case MultiAmmoStorageMode.PrioritizeMostAmmo:
                {
                    using var orderedStorages = GetTempOrderedByMostAmmo();
                    var highestAmmo = int.MaxValue;
                    for (var i = 0; i < orderedStorages.Count; i++)
                    {
                        var storageAmmo = orderedStorages[i].Ammo;

                        if (storageAmmo < highestAmmo)
                        {
                            DistributeEvenly(orderedStorages, i, ammoDeltas, ref total, highestAmmo - storageAmmo, true);
                            highestAmmo = storageAmmo;
                        }
                    }

                    DistributeEvenly(orderedStorages, orderedStorages.Count, ammoDeltas, ref total, useAmmoAsCapacity: true);
                    break;
                }
                case MultiAmmoStorageMode.PrioritizeLeastAmmo:
                {
                    using var orderedStorages = GetTempOrderedByLeastAmmo();
                    for (var i = 0; i < orderedStorages.Count && total > 0; i++)
                        _RemoveAmmo(orderedStorages[i], Mathx.Min(total, orderedStorages[i].Ammo));

                    break;
                }
                case MultiAmmoStorageMode.DistributeEvenly:
                {
                    DistributeEvenly(_storages, _storages.Count, ammoDeltas, ref total, useAmmoAsCapacity: true);
                    break;
                }
                case MultiAmmoStorageMode.DistributeRandomly:
                {
                    using var randomizedOrder = TempList<IAmmoStorage>.Alloc(_storages);
                    Ship.Rand.RandomizeOrder(randomizedOrder);
                    for (var i = 0; i < randomizedOrder.Count && total > 0; i++)
                        _RemoveAmmo(randomizedOrder[i], Mathx.Min(total, randomizedOrder[i].Ammo));

                    break;
                }
                default: throw new ArgumentOutOfRangeException();
            }

            return total;
        }

        /// <summary>
        /// Spreads total over the first count entries of storages, writing into deltas and reducing
        /// total by what was placed. maxPerStorage limits what this call adds to each store's delta
        /// in deltas. With useAmmoAsCapacity, a store's ammo is its limit instead of its free room.
        /// </summary>
        private static void DistributeEvenly(IList<IAmmoStorage> storages, int count,
            Dictionary<IAmmoStorage, int> deltas, ref int total, int maxPerStorage = int.MaxValue, bool useAmmoAsCapacity = false)
        {
            // Limit used for each store: remaining ammo when removing, free room when adding.
            int _GetCapacity(IAmmoStorage storage)
            {
                if (useAmmoAsCapacity)
                    return storage.Ammo;

                return storage.RemainingCapacity;
            }

            // Count 0 is the no-op first pass of the levelling loops.
            if (count <= 0)
                return;

            // Get a temp list of valid storages (ones with capacity, or ammo if we're subtracting).
            using var validStorages = TempList<IAmmoStorage>.Alloc();
            // Deltas before this call, so maxPerStorage caps only what this call adds. Example: a
            // start delta of 4 with cap 4 allows a delta of up to 8.
            using var startDeltas = TempDictionary<IAmmoStorage, int>.Alloc();
            for (var i = 0; i < count; i++)
            {
                var storage = storages[i];
                startDeltas[storage] = deltas.GetValueOrDefault(storage);
                if (_GetCapacity(storage) > 0)
                    validStorages.Add(storage);
            }

            // Each pass either places at least one unit or removes a store that has reached its
            // limit, so the loop ends.
            while (total > 0 && validStorages.Count > 0)
            {
                // Only if there are more ammo than valid storages: we'll evenly distribute it.
                if (total > validStorages.Count)
                {
                    // Integer division; the remainder carries into the next pass. Example: 7 units
                    // over 3 stores gives 2 each and leaves 1.
                    var perStorage = total / validStorages.Count;
                    for (var i = 0; i < validStorages.Count; i++)
                    {
                        var storage = validStorages[i];
                        var currentAmmo = deltas.GetValueOrDefault(storage);

                        // Added in long, because the default cap of int.MaxValue plus a positive
                        // start delta would overflow int.
                        var capacity = Mathx.Min((int)Math.Min((long)startDeltas[storage] + maxPerStorage, int.MaxValue), _GetCapacity(storage));
                        var amount = Mathx.Min(perStorage, capacity - currentAmmo);

                        currentAmmo += amount;
                        total -= amount;
                        deltas[storage] = currentAmmo;

                        // A store at its cap leaves the list, and i is stepped back so the next
                        // store is not skipped.
                        if (currentAmmo >= capacity)
                        {
                            validStorages.RemoveAt(i);
                            i--;
                        }
                    }
                }
                else // but if there are fewer ammo than valid storages, we just give it to the first X storages
                {
                    // Hands one unit each to the first valid stores in list order, which is why
                    // list order decides who gets the remainder.
                    for (var i = 0; i < storages.Count && total > 0; i++)
                    {
                        var storage = validStorages[i];
                        var currentAmmo = deltas.GetValueOrDefault(storage);

                        deltas[storage] = currentAmmo + 1;
                        total--;
                    }
                }
            }
        }

        /// <summary>
        /// Each ordering helper returns a pooled, sorted copy of the members, which the caller
        /// disposes through using.
        /// </summary>
        private TempList<IAmmoStorage> GetTempOrderedByMostEmptyCapacity()
        {
            var list = TempList<IAmmoStorage>.Alloc(_storages);
            list.Sort((s1, s2) => s2.RemainingCapacity.CompareTo(s1.RemainingCapacity));
            return list;
        }

        private TempList<IAmmoStorage> GetTempOrderedByLeaseEmptyCapacity()
        {
            var list = TempList<IAmmoStorage>.Alloc(_storages);
            list.Sort((s1, s2) => s1.RemainingCapacity.CompareTo(s2.RemainingCapacity));
            return list;
        }

        private TempList<IAmmoStorage> GetTempOrderedByMostAmmo()
        {
            var list = TempList<IAmmoStorage>.Alloc(_storages);
            list.Sort((s1, s2) => s2.Ammo.CompareTo(s1.Ammo));
            return list;
        }

        private TempList<IAmmoStorage> GetTempOrderedByLeastAmmo()
        {
            var list = TempList<IAmmoStorage>.Alloc(_storages);
            list.Sort((s1, s2) => s1.Ammo.CompareTo(s2.Ammo));
            return list;
        }

        /// <summary>
        /// Subscribes and registers like the configured members, appends the store at the end, and
        /// resets every cache because all totals change.
        /// </summary>
        private void OnViaBuffStorageAdded(IAmmoStorage storage)
        {
            storage.AmmoChanged += OnStorageAmmoChanged;
            storage.MaxAmmoChanged += OnStorageMaxAmmoChanged;
            storage.AddAnticipatedAmmoSource(this);

            _storages.Add(storage);
            _cachedAmmo = null;
            _cachedMaxAmmo = null;
            _cachedTotalAnticipatedAmmo = null;
            _cachedAnticipatedAmmoDeltas.Clear();
        }

        /// <summary>
        /// Reverses OnViaBuffStorageAdded for one store and resets every cache.
        /// </summary>
        private void OnViaBuffStorageRemoved(IAmmoStorage storage)
        {
            storage.AmmoChanged -= OnStorageAmmoChanged;
            storage.MaxAmmoChanged -= OnStorageMaxAmmoChanged;
            storage.RemoveAnticipatedAmmoSource(this);

            _storages.Remove(storage);
            _cachedAmmo = null;
            _cachedMaxAmmo = null;
            _cachedTotalAnticipatedAmmo = null;
            _cachedAnticipatedAmmoDeltas.Clear();
        }

        /// <summary>
        /// Clears the anticipated split as well, since it was computed from members' free room; the
        /// notification is forwarded unless deltas are being applied.
        /// </summary>
        private void OnStorageAmmoChanged(object sender, EventArgs e)
        {
            _cachedAmmo = null;
            _cachedTotalAnticipatedAmmo = null;
            _cachedAnticipatedAmmoDeltas.Clear();

            if (!_suppressAmmoChanged)
                OnAmmoChanged();
        }

        /// <summary>
        /// Forwarded every time, since max-ammo changes are never muted.
        /// </summary>
        private void OnStorageMaxAmmoChanged(object sender, EventArgs e)
        {
            _cachedMaxAmmo = null;
            _cachedTotalAnticipatedAmmo = null;
            _cachedAnticipatedAmmoDeltas.Clear();

            MaxAmmoChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
