/*
 * Defines an ammo store that raises events on changes, exposes its current, maximum and usable
 * amounts, and keeps anticipated sources. RemainingCapacity is derived as MaxAmmo minus Ammo.
 */
using Garvetix.Data;
using System;

namespace Garvetix.Ships.Parts.Ammo
{
    internal interface IAmmoStorage : IAnticipatedAmmoSource
    {
        event EventHandler<EventArgs> AmmoChanged;
        event EventHandler<EventArgs> MaxAmmoChanged;

        ID<AmmoRules> AmmoType { get; }
        int Ammo { get; set; }
        int MaxAmmo { get; }
        int RemainingCapacity => MaxAmmo - Ammo;
        int AnticipatedAmmo { get; }
        int AmmoReadyToUse { get; }

        void AddAmmo(int amount);

        void AddAnticipatedAmmoSource(IAnticipatedAmmoSource source);
        void RemoveAnticipatedAmmoSource(IAnticipatedAmmoSource source);
    }
}
