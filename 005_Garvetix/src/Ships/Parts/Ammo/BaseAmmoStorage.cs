/*
 * Provides the shared behaviour of ammo storages: crew pick-ups, anticipated totals, an on/off
 * toggle with hysteresis, a numeric value, and static lookups by ammo type. Subclasses supply
 * Ammo, MaxAmmo, AmmoReadyToUse and AddAmmo, and must call OnAmmoChanged after each change so the
 * toggle and events stay current. OnAddedToPart resolves sibling toggles and anticipated sources
 * and registers the storage per part and, for suppliers, per contiguous path set;
 * OnRemovedFromPart undoes each step. The lookups use ConditionalWeakTable, so an entry does not
 * keep its part or path set alive. Subclasses hook attach and detach through the protected virtual
 * methods because the overrides here are sealed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Halfling.Gui.Quick;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Parts.Logic;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Ammo
{
    internal abstract class BaseAmmoStorage : PartComponent, IAmmoStorage, IAnticipatedAmmoSource, IPartComponentToggle, IPartComponentValue
    {
        public BaseAmmoStorageRules Rules { get; }
        
        public ID<AmmoRules> AmmoType => Rules.AmmoType;
        public AmmoRules AmmoTypeRules => GameApp.Rules.GetAmmoRules(AmmoType);

        /// <summary>
        /// Space left before the maximum; with 7 of 10 stored this is 3.
        /// </summary>
        public int RemainingCapacity => MaxAmmo - this.Ammo;
        /// <summary>
        /// A per-storage limit in the rules overrides the ammo type's carry limit.
        /// </summary>
        public int MaxPickUp => Rules.MaxAmmoPickUp ?? AmmoTypeRules.MaxCarried;
        public Vector2? PickUpLocation => Rules.PickUpLocation is { } pickUpLocation
            ? this.Part.TransformPointFromRules(pickUpLocation)
            : null;

        /// <summary>
        /// Own ammo plus what each registered source anticipates for this storage; sources come
        /// from AnticipateMoreAmmoFrom and from proxies that connect to this storage.
        /// </summary>
        public virtual int AnticipatedAmmo
        {
            get
            {
                int a = this.Ammo;
                if (_anticipatedAmmoSources != null)
                {
                    for (int i = 0; i < _anticipatedAmmoSources.Count; i++)
                    {
                        a += _anticipatedAmmoSources[i].GetAnticipatedAmmoFor(this);
                    }
                }
                
                return a;
            }
        }

        public bool CanGiveAmmo
        {
            get
            {
                // Gives only when the rules allow supplying, the optional toggle is on, and some
                // ammo is ready now, so AmmoStorage's delay blocks giving.
                if (!Rules.SuppliesAmmo)
                {
                    return false;
                }

                if (_suppliesAmmoToggle != null && !_suppliesAmmoToggle.IsToggleOn)
                {
                    return false;
                }

                return this.AmmoReadyToUse > 0;
            }
        }

        public bool CanGiveAmmoAnticipated
        {
            get
            {
                if (!Rules.SuppliesAmmo)
                {
                    return false;
                }

                // Because && binds tighter than ||, this is true when ammo not yet promised to
                // scheduled pick-ups remains, or when generation is expected and its optional
                // toggle is anticipated on.
                if (_suppliesAmmoToggle == null || _suppliesAmmoToggle.IsToggleOnAnticipated)
                {
                    return
                        this.Ammo - ScheduledAmmoPickUp > 0 ||
                        Rules.ExpectedAmmoGenerationRate.GetValue(this.Part) > 0 &&
                        (_expectedAmmoGenerationToggle == null || _expectedAmmoGenerationToggle.IsToggleOnAnticipated);
                }

                return false;
            }
        }

        public int ScheduledAmmoPickUp
        {
            get => p_scheduledAmmoPickUp;
            set
            {
                // Rejects negatives so the reserved amount never adds ammo in
                // CanGiveAmmoAnticipated or EstimateAmmoReadyTime.
                if (value < 0)
                {
                    throw new InvalidOperationException("ScheduledAmmoPickUp is negative!");
                }

                p_scheduledAmmoPickUp = value;
            }
        }

        [Serialize(Optional = true)]
        public bool IsToggleOn
        {
            get => p_isToggleOn;
            // Set only from OnAmmoChanged; ToggleChanged fires only on a real flip.
            private set
            {
                if (value != p_isToggleOn)
                {
                    p_isToggleOn = value;
                    ToggleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool IsToggleOnAnticipated => AnticipatedAmmo >= MinUsefulAmmo;
        /// <summary>
        /// Hysteresis: with ToggleOffAmmo 2 and ToggleOnAmmo 5, an off storage needs 5 to count as
        /// useful and an on one needs 3, matching the points where OnAmmoChanged flips the toggle.
        /// </summary>
        public int  MinUsefulAmmo         => IsToggleOn ? Rules.ToggleOffAmmo + 1 : Rules.ToggleOnAmmo;

        /// <summary>
        /// Interpolates across ProvidedValueRange by fill fraction, then adds a per-unit term; 5 of
        /// 10 in range 0 to 1 with 0.1 per ammo gives 0.5 + 0.5 = 1.
        /// </summary>
        public float Value =>
            Mathx.Lerp(Rules.ProvidedValueRange, (float)this.Ammo / MaxAmmo)
            + this.Ammo * Rules.ProvidedValuePerAmmo;

        /// <summary>
        /// Forwards subscriptions to both events, so a value listener hears about count and maximum
        /// changes.
        /// </summary>
        public event EventHandler<EventArgs>? ValueChanged
        {
            add
            {
                AmmoChanged += value;
                MaxAmmoChanged += value;
            }
            remove
            {
                AmmoChanged -= value;
                MaxAmmoChanged -= value;
            }
        }

        public event EventHandler<EventArgs>? AmmoChanged;
        public event EventHandler<EventArgs>? ToggleChanged;

        public abstract event EventHandler<EventArgs>? MaxAmmoChanged;
        
        public abstract int Ammo { get; set; }
        public abstract int MaxAmmo { get; }
        public abstract int AmmoReadyToUse { get; }

        private IPartComponentToggle? _suppliesAmmoToggle;
        private IPartComponentToggle? _expectedAmmoGenerationToggle;
        private IAmmoStorage[]? _anticipateMoreAmmoFrom;
        private List<IAnticipatedAmmoSource>? _anticipatedAmmoSources;
        private Dictionary<CrewSoul, int>? _waitingCrewPriorities;

        private int  p_scheduledAmmoPickUp;
        private bool p_isToggleOn;

        /// <summary>
        /// Per ammo type, the storages on each part; filled in OnAddedToPart and emptied in
        /// OnRemovedFromPart.
        /// </summary>
        private static readonly ConcurrentDictionary<ID<AmmoRules>, ConditionalWeakTable<Part, List<BaseAmmoStorage>>> s_partAmmoStorages =
            new ConcurrentDictionary<ID<AmmoRules>, ConditionalWeakTable<Part, List<BaseAmmoStorage>>>();

        private static readonly ConcurrentDictionary<ID<AmmoRules>, ConditionalWeakTable<ContiguousPathSet, List<BaseAmmoStorage>>> s_pathSetSuppliers =
            new ConcurrentDictionary<ID<AmmoRules>, ConditionalWeakTable<ContiguousPathSet, List<BaseAmmoStorage>>>();

        protected BaseAmmoStorage(BaseAmmoStorageRules rules) : base(rules)
        {
            Rules = rules;
        }

        public abstract void AddAmmo(int amount);

        public bool GiveAmmo(CrewSoul crewman, float dt, int maxToGive = int.MaxValue)
        {
            if (crewman == null)
            {
                throw new ArgumentNullException(nameof(crewman));
            }

            if (CanGiveAmmo)
            {
                // Amount is the smallest of the crewman's free carry space, ready ammo and
                // maxToGive; with MaxPickUp 10, carrying 4 and 20 ready, that is 6.
                int carryingAmount = crewman.CarriedAmmo.QuantityOfType(Rules.AmmoType);
                int theoreticalPickUp = MaxPickUp - carryingAmount;
                int amount = Mathx.Min(theoreticalPickUp, Mathx.Min(this.AmmoReadyToUse, maxToGive));

                // An empty-handed crewman takes exactly InitPickUp or nothing: 6 available with
                // InitPickUp 5 gives 5, while 3 available gives 0.
                if (carryingAmount == 0 && Rules.InitPickUp is { } initPickUp)
                {
                    amount = amount < initPickUp ? 0 : initPickUp;
                }
                else
                {
                    // Otherwise the rate caps each step, rounding up; PickUpRate 2 and dt 0.6
                    // allow ceil(1.2) = 2 this call.
                    amount = Mathx.Min(
                        amount,
                        (Rules.PickUpRate is { } pickUpRate
                            ? (int)Mathx.Ceiling(pickUpRate * dt)
                            : int.MaxValue));
                }

                // The storage and the crewman are updated even when amount is 0; the return value
                // reports whether anything moved.
                this.AddAmmo(-amount);
                crewman.CarriedAmmo = crewman.CarriedAmmo.AddOrReplace(amount, Rules.AmmoType);

                return amount > 0;
            }

            return false;
        }

        /// <returns>0 if it is already ready, null if it will never reach it.</returns>
        public float? EstimateAmmoReadyTime(int amount)
        {
            // The test reduces to Ammo > ScheduledAmmoPickUp. Otherwise, with amount 3, scheduled
            // 2 and ammo 1, theoreticalPickUp is 4, and a generation rate of 0.5 gives 8.
            int theoreticalPickUp = amount + this.ScheduledAmmoPickUp - this.Ammo;
            if (theoreticalPickUp <= amount - 1)
            {
                return 0;
            }

            float generationRate = Rules.ExpectedAmmoGenerationRate.GetValue(this.Part);
            // Without positive generation, or with generation anticipated off, the result is null.
            if (generationRate <= 0 || _expectedAmmoGenerationToggle != null && !_expectedAmmoGenerationToggle.IsToggleOnAnticipated)
            {
                return null;
            }

            return theoreticalPickUp / generationRate;
        }

        public void AddOrUpdateWaitingCrew(CrewSoul c, int priority)
        {
            if (c == null)
            {
                throw new ArgumentNullException(nameof(c));
            }

            // The dictionary is created lazily; calling again for the same crewman replaces its
            // priority.
            _waitingCrewPriorities ??= new Dictionary<CrewSoul, int>();
            _waitingCrewPriorities[c] = priority;
        }

        public void RemoveWaitingCrew(CrewSoul c)
        {
            if (c == null)
            {
                throw new ArgumentNullException(nameof(c));
            }

            _waitingCrewPriorities?.Remove(c);
        }

        /// <summary>
        /// Subtracts the free carry space of every waiting crewman with strictly higher priority;
        /// with 10 stored, maxPickUp 5 and two such crew carrying 0 and 3, 10 - 5 - 2 = 3 remains,
        /// so the result is true.
        /// </summary>
        public bool CanGiveAmmoToWaitingCrew(int priority, int maxPickUp)
        {
            int a = this.Ammo;
            if (_waitingCrewPriorities != null)
            {
                foreach (var (c, p) in _waitingCrewPriorities)
                {
                    if (p > priority)
                    {
                        a -= maxPickUp - c.CarriedAmmo.QuantityOfType(this.AmmoType);
                    }
                }
            }

            return a > 0;
        }

        public void AddAnticipatedAmmoSource(IAnticipatedAmmoSource source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (_anticipatedAmmoSources == null)
            {
                _anticipatedAmmoSources = new List<IAnticipatedAmmoSource>();
            }

            // Duplicates are allowed, so a source added twice counts twice in AnticipatedAmmo.
            _anticipatedAmmoSources.Add(source);
            OnAnticipatedAmmoSourceAdded(source);
        }

        public void RemoveAnticipatedAmmoSource(IAnticipatedAmmoSource source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            _anticipatedAmmoSources.Remove(source);
            OnAnticipatedAmmoSourceRemoved(source);
        }

        /// <summary>
        /// A plain storage offers its whole anticipated total to any asking storage;
        /// AmmoStorageProxy overrides this.
        /// </summary>
        public virtual int GetAnticipatedAmmoFor(IAmmoStorage storage)
        {
            return this.AnticipatedAmmo;
        }

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            using (gui.InlineLabelLayout($"<white>Ammo:</white> {this.Ammo}/{this.MaxAmmo}"))
            {
                // The field writes back through the Ammo setter each time the GUI runs, so edits
                // are clamped or forwarded as each subclass decides.
                this.Ammo = gui.Int32EditField(this.Ammo);
            }
        }

        public static IEnumerable<BaseAmmoStorage> GetAllOfTypeOnPart(ID<AmmoRules> ammoType, Part part)
        {
            if (part == null)
            {
                throw new ArgumentNullException(nameof(part));
            }

            // Returns the live registration list, so the caller sees later additions and removals.
            if (s_partAmmoStorages.TryGetValue(ammoType, out var ammoStorages) &&
                ammoStorages.TryGetValue(part, out var list))
            {
                return list;
            }

            return Enumerable.Empty<BaseAmmoStorage>();
        }

        /// <remarks>Supplying ammo also means crewmen can pick up ammo from it.</remarks>
        public static IEnumerable<BaseAmmoStorage> GetAllSuppliersOfTypeInSet(ID<AmmoRules> ammoType, ContiguousPathSet set)
        {
            if (set == null)
            {
                throw new ArgumentNullException(nameof(set));
            }

            if (s_pathSetSuppliers.TryGetValue(ammoType, out var psSuppliers) &&
                psSuppliers.TryGetValue(set, out var list))
            {
                return list;
            }

            return Enumerable.Empty<BaseAmmoStorage>();
        }

        protected sealed override void OnAddedToPart(Part part)
        {
            // Toggles are resolved before the sources and registrations so CanGiveAmmo and the
            // anticipation checks can use them once the storage is findable.
            if (Rules.SuppliesAmmoToggle is { } suppliesAmmoToggle)
            {
                _suppliesAmmoToggle = part.GetComponent<IPartComponentToggle>(suppliesAmmoToggle);
            }
            if (Rules.ExpectedAmmoGenerationToggle is { } expectedAmmoGenerationToggle)
            {
                _expectedAmmoGenerationToggle = part.GetComponent<IPartComponentToggle>(expectedAmmoGenerationToggle);
            }

            if (Rules.AnticipateMoreAmmoFrom != null)
            {
                _anticipateMoreAmmoFrom = new IAmmoStorage[Rules.AnticipateMoreAmmoFrom.Length];
                for (int i = 0; i < Rules.AnticipateMoreAmmoFrom.Length; i++)
                {
                    _anticipateMoreAmmoFrom[i] = part.GetComponent<IAmmoStorage>(Rules.AnticipateMoreAmmoFrom[i]);
                    // Each sibling named in the rules becomes an anticipated source whose total
                    // adds to this storage's AnticipatedAmmo.
                    AddAnticipatedAmmoSource(_anticipateMoreAmmoFrom[i]);
                }
            }

            var partAmmos = s_partAmmoStorages.GetOrAdd(this.AmmoType, _ => new ConditionalWeakTable<Part, List<BaseAmmoStorage>>());
            var partStorages = partAmmos.GetValue(part, _ => new List<BaseAmmoStorage>());
            partStorages.Add(this);

            // Path set events are subscribed, and sets the part already belongs to are registered
            // now, because the events only report later changes.
            if (Rules.SuppliesAmmo)
            {
                part.AddedToContiguousPathSet += OnAddedToPathSet;
                part.RemovedFromContiguousPathSet += OnRemovedFromPathSet;
                foreach (var (ps, subPart) in part.ContiguousPathSets)
                {
                    this.OnAddedToPathSet(ps, subPart);
                }
            }

            // Runs last so subclasses see the storage fully registered.
            this.OnAddedToPart2(part);
        }
        
        protected virtual void OnAddedToPart2(Part part) {}

        protected sealed override void OnRemovedFromPart(Part part)
        {
            // Mirrors the supplier registration; OnRemovedFromPathSet throws if any set was not
            // registered.
            if (Rules.SuppliesAmmo)
            {
                part.AddedToContiguousPathSet -= OnAddedToPathSet;
                part.RemovedFromContiguousPathSet -= OnRemovedFromPathSet;
                foreach (var (ps, subPart) in part.ContiguousPathSets)
                {
                    this.OnRemovedFromPathSet(ps, subPart);
                }
            }

            // Throws when the storage was never registered on this part, such as when removed
            // twice.
            if (!s_partAmmoStorages.TryGetValue(this.AmmoType, out var partAmmos) ||
                !partAmmos.TryGetValue(part, out var partStorages) ||
                !partStorages.Remove(this))
            {
                throw new InvalidOperationException("Was not associated with part.");
            }

            _suppliesAmmoToggle = null;
            _expectedAmmoGenerationToggle = null;
            // The same sibling list is walked, so each source added on attach is removed again.
            if (_anticipateMoreAmmoFrom != null)
            {
                for (int i = 0; i < _anticipateMoreAmmoFrom.Length; i++)
                {
                    this.RemoveAnticipatedAmmoSource(_anticipateMoreAmmoFrom[i]);
                }
                _anticipateMoreAmmoFrom = null;
            }

            OnRemovedFromPart2(part);
        }

        protected virtual void OnRemovedFromPart2(Part part) {}

        protected void OnAmmoChanged()
        {
            int a = this.Ammo;
            // Equal thresholds still work: the checks are on a flipped state, so one change flips
            // the toggle at most once.
            if (this.IsToggleOn && a <= Rules.ToggleOffAmmo)
            {
                this.IsToggleOn = false;
            }
            else if (!this.IsToggleOn && a >= Rules.ToggleOnAmmo)
            {
                this.IsToggleOn = true;
            }

            // Fires after the toggle update, so AmmoChanged handlers see the new toggle state and
            // ToggleChanged has already fired.
            AmmoChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnAddedToPathSet(ContiguousPathSet set, IntRect subPart)
        {
            // The set key and list are created on first use for each ammo type and set.
            var psSuppliers = s_pathSetSuppliers.GetOrAdd(AmmoType, _ => new ConditionalWeakTable<ContiguousPathSet, List<BaseAmmoStorage>>());
            var list = psSuppliers.GetValue(set, _ => new List<BaseAmmoStorage>());
            list.Add(this);
        }

        private void OnRemovedFromPathSet(ContiguousPathSet set, IntRect subPart)
        {
            // Throws when this supplier is not registered for the set, keeping registration and
            // removal paired.
            if (!s_pathSetSuppliers.TryGetValue(this.AmmoType, out var psSuppliers) ||
                !psSuppliers.TryGetValue(set, out var list) ||
                !list.Remove(this))
            {
                throw new InvalidOperationException("Was not associated with a ContiguousPathSet.");
            }
        }

        protected virtual void OnAnticipatedAmmoSourceAdded(IAnticipatedAmmoSource source) {}

        protected virtual void OnAnticipatedAmmoSourceRemoved(IAnticipatedAmmoSource source) {}

        /// <summary>
        /// Exposes the live list, or null when no source was ever added, to subclasses such as
        /// AmmoStorageProxy.
        /// </summary>
        protected IReadOnlyList<IAnticipatedAmmoSource>? GetAnticipatedAmmoSources()
        {
            return _anticipatedAmmoSources;
        }
    }
}
