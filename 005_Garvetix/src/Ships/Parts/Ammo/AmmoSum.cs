/*
 * Combines the ammo counts of several storage components on the same part into a fill ratio and an
 * on/off toggle with separate on and off thresholds. When the component is added to a part, it
 * looks up each storage by ID, subscribes to its AmmoChanged event and evaluates once. Each later
 * change re-sums the ammo, may flip the toggle, then raises ValueChanged.
 */
using Garvetix.Data;
using Garvetix.Ships.Parts.Logic;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts.Ammo
{
    [SerialDerivedType(TypeName = "AmmoSum")]
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    class AmmoSumRules : PartComponentRules
    {
        [Serialize, PortableHash]
        public ID<PartComponentRules>[] AmmoStorages;

        /// <summary>
        /// Ammo needed to enable the toggle (default = 1)
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public int ToggleOnAmmo = 1;
        /// <summary>
        /// Ammo needed to disable the toggle (default = 0)
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public int ToggleOffAmmo;

        public override PartComponent CreateComponent()
        {
            return new AmmoSum(this);
        }
    }

    /// <summary>
    /// Returns the fill ratio of the contained IAmmoStorages.
    /// Also acts as a toggle: depending on ammo count.
    /// </summary>
    class AmmoSum : PartComponent, IPartComponentToggle, IPartComponentValue
    {
        public new AmmoSumRules Rules { get; }

        readonly IAmmoStorage[] _storages;
        bool p_isToggleOn;

        public AmmoSum(AmmoSumRules rules)
            : base(rules)
        {
            Rules = rules;
            // Only sized here; the slots stay null until OnAddedToPart fills them, so the sums
            // below need the component to be on a part.
            _storages = new IAmmoStorage[rules.AmmoStorages.Length];
        }

        protected sealed override void OnAddedToPart(Part part)
        {
            for (int i = 0; i < _storages.Length; i++)
            {
                _storages[i] = part.GetComponent<IAmmoStorage>(Rules.AmmoStorages[i]);
                _storages[i].AmmoChanged += OnAmmoChanged;
            }
            // Evaluates once at attach time, so the toggle and listeners reflect the storages'
            // current ammo before any change occurs.
            OnAmmoChanged(null, null);
        }

        protected override void OnRemovedFromPart(Part part)
        {
            for (int i = 0; i < _storages.Length; i++)
            {
                _storages[i].AmmoChanged -= OnAmmoChanged;
                _storages[i] = null;
            }
        }

        void OnAmmoChanged(object sender, EventArgs e)
        {
            int ammo = 0;
            for (int i = 0; i < _storages.Length; i++)
                ammo += _storages[i].Ammo;
            // With ToggleOnAmmo 5 and ToggleOffAmmo 2, an off toggle stays off at 3 and turns on
            // at 5, then stays on at 3 and turns off only at 2. ValueChanged fires on every ammo
            // change, whether or not the toggle moved.
            if (IsToggleOn && ammo <= Rules.ToggleOffAmmo)
                IsToggleOn = false;
            else if (!IsToggleOn && ammo >= Rules.ToggleOnAmmo)
                IsToggleOn = true;
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<EventArgs> ToggleChanged;
        public event EventHandler<EventArgs> ValueChanged;

        /// <summary>
        /// Serialized so the toggle state persists; the setter raises ToggleChanged only when the
        /// value actually flips.
        /// </summary>
        [Serialize(Optional = true)]
        public bool IsToggleOn
        {
            get
            {
                return p_isToggleOn;
            }
            private set
            {
                if (value != p_isToggleOn)
                {
                    p_isToggleOn = value;
                    ToggleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Applies the same thresholds to AnticipatedAmmo: while on, it stays on at ToggleOffAmmo +
        /// 1 or more, which mirrors the off test above.
        /// </summary>
        public bool IsToggleOnAnticipated
        {
            get
            {
                int ammo = 0;
                for (int i = 0; i < _storages.Length; i++)
                    ammo += _storages[i].AnticipatedAmmo;
                if (IsToggleOn)
                    return ammo >= Rules.ToggleOffAmmo + 1;
                else
                    return ammo >= Rules.ToggleOnAmmo;
            }
        }

        /// <summary>
        /// Total current Ammo over total MaxAmmo, e.g. 30 of 40 plus 10 of 60 gives 40/100 = 0.4.
        /// </summary>
        public float Value
        {
            get
            {
                int anticipated = 0;
                int max = 0;
                for (int i = 0; i < _storages.Length; i++)
                {
                    anticipated += _storages[i].Ammo;
                    max += _storages[i].MaxAmmo;
                }
                return (float)anticipated / (float)max;
            }
        }
    }
}
