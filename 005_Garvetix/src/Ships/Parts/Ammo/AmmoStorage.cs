/*
 * Implements ammo storage as a part component in two forms: a storage that keeps its own clamped
 * count from serialized rules, and a proxy that mirrors an IAmmoStorage reached through a
 * ProxyHandler. Each rules class builds its component in CreateComponent. The storage calls the
 * base OnAmmoChanged whenever its count changes, holds back newly added ammo until a delay from
 * its rules has passed, and can empty itself before the ship's FTL jump. The proxy caches the
 * remote count and maximum, refreshes them from the remote component's events, and forwards writes
 * and additions to it.
 */
#nullable enable

using System;
using Garvetix.Data;
using Garvetix.Ships.Crew;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Ammo
{
    /// <summary>
    /// Data for a self-contained storage. MaxAmmo bounds every count. StartingAmmo goes through the
    /// clamping Ammo setter, so a value above MaxAmmo starts the storage full.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "AmmoStorage")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class AmmoStorageRules : BaseAmmoStorageRules
    {
        [Serialize, PortableHash]
        public int MaxAmmo;
        [Serialize(Optional = true), PortableHash]
        public int StartingAmmo;
        /// <summary>
        /// Optional targets for InitializeToMax; when one is null, that method falls back to the
        /// next value.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public int? InitToMaxAmmo;
        [Serialize(Optional = true), PortableHash]
        public int? InitToMaxAmmoPVP;

        /// <summary>
        /// Time after any increase during which AmmoReadyToUse reports 0.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public Time DelayBeforeReadyToUse;

        [Serialize(Optional = true), PortableHash]
        public bool DrainOnFtlJump;

        public AmmoStorageRules()
        {
            IsDrainable = true;
        }

        public override PartComponent CreateComponent()
        {
            return new AmmoStorage(this);
        }
    }

    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "AmmoStorageProxy")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class AmmoStorageProxyRules : BaseAmmoStorageRules
    {
        [Serialize(Alias = "")]
        public Logic.ProxyRules ProxyRules;

        public override PartComponent CreateComponent()
        {
            return new AmmoStorageProxy(this);
        }
    }

    internal class AmmoStorage : BaseAmmoStorage
    {
        /// <summary>
        /// The maximum comes from the rules, so handlers are discarded and never raised; anything
        /// subscribed through ValueChanged is notified only by AmmoChanged.
        /// </summary>
        public override event EventHandler<EventArgs>? MaxAmmoChanged
        {
            add { }
            remove { }
        }

        public AmmoStorageRules Rules { get; }

        [Serialize]
        public override int Ammo
        {
            get => p_ammo;
            set
            {
                // Clamps to [0, MaxAmmo]; with MaxAmmo 10 a value of 14 stores 10, so AddAmmo and
                // GiveAmmo can't push the count out of range.
                value = Mathx.Clamp(value, 0, Rules.MaxAmmo);

                if (value != p_ammo)
                {
                    int old = p_ammo;
                    p_ammo = value;
                    if (p_ammo > old)
                    {
                        // Only increases restart the delay; with no Sim the stamp is
                        // Time.MinValue, so the ammo counts as ready at once.
                        _readyDelayedSince = Sim?.LogicalTime ?? Time.MinValue;
                    }

                    OnAmmoChanged();
                }
            }
        }

        public override int MaxAmmo => Rules.MaxAmmo;

        public override bool HasSaveState => true;

        public override int AmmoReadyToUse
        {
            get
            {
                // Readiness is all-or-nothing: during the delay every unit is withheld, older ones
                // included, so 5 stored plus 1 added makes 0 ready until the delay ends.
                if (Sim.LogicalTime < _readyDelayedSince + Rules.DelayBeforeReadyToUse)
                {
                    return 0;
                }

                return this.Ammo;
            }
        }

        private int p_ammo;
        private Time _readyDelayedSince = Time.MinValue;

        public AmmoStorage(AmmoStorageRules rules)
            : base(rules)
        {
            Rules = rules;

            this.Ammo = rules.StartingAmmo;
        }

        public override void GetIntegrityHash(Game.Multiplayer.IntegrityHash iHash)
        {
            // Only the count is hashed; the readiness timestamp is not part of the integrity
            // check.
            this.Ammo.GetIntegrityHash(iHash);
        }

        public override void AddAmmo(int amount)
        {
            this.Ammo += amount;
        }

        public void InitializeToMax(bool isPvp)
        {
            // The PVP value is used only when isPvp is true and it is set, then InitToMaxAmmo,
            // then MaxAmmo; isPvp with PVP null and InitToMaxAmmo 8 gives 8. The setter still
            // clamps the result.
            Ammo = (isPvp ? Rules.InitToMaxAmmoPVP : null) ?? Rules.InitToMaxAmmo ?? Rules.MaxAmmo;
        }

        protected sealed override void OnPartAttached()
        {
            // Detaching checks the same flag, so the handler added here is the one removed there.
            if (Rules.DrainOnFtlJump)
            {
                this.Ship.BeforeFtlJump += OnBeforeFtlJump;
            }
        }

        protected sealed override void OnPartDetaching()
        {
            if (Rules.DrainOnFtlJump)
            {
                this.Ship.BeforeFtlJump -= OnBeforeFtlJump;
            }
        }

        private void OnBeforeFtlJump(object? sender, EventArgs e)
        {
            this.Ammo = 0;
        }
    }

    /// <summary>
    /// Mirrors a proxied IAmmoStorage; while none is connected, writes and additions are dropped
    /// and anticipated and ready ammo read as 0.
    /// </summary>
    internal class AmmoStorageProxy : BaseAmmoStorage
    {
        public override event EventHandler<EventArgs>? MaxAmmoChanged;

        public override int Ammo
        {
            // Returns the cached copy refreshed by OnAmmoChanged, not a live read; the setter
            // forwards to the proxied component, and the cache updates when that component raises
            // AmmoChanged.
            get => _ammo;
            set
            {
                if (_proxy.ProxiedComponent != null)
                {
                    _proxy.ProxiedComponent.Ammo = value;
                }
            }
        }

        public override int MaxAmmo => _maxAmmo;

        public override int AnticipatedAmmo => _proxy.ProxiedComponent?.AnticipatedAmmo ?? 0;

        public override int AmmoReadyToUse => _proxy.ProxiedComponent?.AmmoReadyToUse ?? 0;

        private readonly Logic.ProxyHandler<IAmmoStorage> _proxy;

        private int _ammo;
        private int _maxAmmo;

        public AmmoStorageProxy(AmmoStorageProxyRules rules)
            : base(rules)
        {
            _proxy = new Logic.ProxyHandler<IAmmoStorage>(
                rules.ProxyRules,
                OnConnected,
                OnDisconnected);
        }

        public override void AddAmmo(int amount)
        {
            _proxy.ProxiedComponent?.AddAmmo(amount);
        }

        /// <summary>
        /// Sums what the proxy's own sources anticipate for it, without adding its mirrored Ammo.
        /// The proxied component lists this proxy as a source, so its anticipated total gains the
        /// proxy-side sources without counting its own ammo twice. The storage argument is only
        /// null-checked.
        /// </summary>
        public override int GetAnticipatedAmmoFor(IAmmoStorage storage)
        {
            if (storage == null)
            {
                throw new ArgumentNullException(nameof(storage));
            }

            var sources = GetAnticipatedAmmoSources();
            if (sources == null || sources.Count == 0)
            {
                return 0;
            }

            int a = 0;
            for (int i = 0; i < sources.Count; i++)
            {
                a += sources[i].GetAnticipatedAmmoFor(this);
            }
            return a;
        }

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            base.DoExpandedDebugGui(gui);
            PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_proxy.ProxiedComponent, "Proxy");
        }

        protected sealed override void OnPartAttached()
        {
            _proxy.OnPartAttached(this.Part);
        }

        protected sealed override void OnPartDetaching()
        {
            _proxy.OnPartDetaching(this.Part);
        }

        private void OnConnected(IAmmoStorage component)
        {
            // Registering as a source lets the proxied storage include ammo anticipated on the
            // proxy's side. The caches start at 0, so a refresh is needed only for non-zero
            // values; subscribing afterwards carries later changes.
            component.AddAnticipatedAmmoSource(this);
            if (component.Ammo > 0)
            {
                OnAmmoChanged(null, null);
            }
            if (component.MaxAmmo > 0)
            {
                OnMaxAmmoChanged(null, null);
            }

            component.AmmoChanged += OnAmmoChanged;
            component.MaxAmmoChanged += OnMaxAmmoChanged;
        }

        private void OnDisconnected(IAmmoStorage component)
        {
            // Undoes OnConnected in reverse order, then refreshes the caches for non-zero values
            // so listeners see the proxy's reading after the link changes.
            component.AmmoChanged -= OnAmmoChanged;
            component.MaxAmmoChanged -= OnMaxAmmoChanged;
            component.RemoveAnticipatedAmmoSource(this);
            if (component.MaxAmmo > 0)
            {
                OnMaxAmmoChanged(null, null);
            }
            if (component.Ammo > 0)
            {
                OnAmmoChanged(null, null);
            }
        }

        private void OnAmmoChanged(object? sender, EventArgs? e)
        {
            // Re-reads through the handler rather than using the sender, so the null sender and
            // args passed from OnConnected and OnDisconnected work; the event fires only on a real
            // change.
            int a = _proxy.ProxiedComponent?.Ammo ?? 0;

            if (a != _ammo)
            {
                _ammo = a;
                OnAmmoChanged();
            }
        }

        private void OnMaxAmmoChanged(object? sender, EventArgs? e)
        {
            int a = _proxy.ProxiedComponent?.MaxAmmo ?? 0;
            if (a != _maxAmmo)
            {
                _maxAmmo = a;
                MaxAmmoChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
