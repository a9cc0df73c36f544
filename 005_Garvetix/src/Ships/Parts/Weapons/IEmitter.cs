using System.Collections.Generic;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

/// <summary>
/// usedAmmo tallies ammo already counted, so storages are not counted twice.
/// </summary>
internal interface IEmitter
{
    bool HasAmmo(bool useAnticipated, IDictionary<IAmmoStorage, int> usedAmmo = null);

    float GetStandardRange();

    /// <summary>
    /// Ideal ranges depend on the target's radius.
    /// </summary>
    float GetStandardIdealRange(float targetRadius);

    float GetCurrentRange();

    float GetCurrentIdealRange(float targetRadius);

    /// <summary>
    /// Null when there is no emitted thickness.
    /// </summary>
    float? GetEmittedThickness();

    Vector2 GetLocalSpawnLoc();

    Direction GetLocalSpawnDir();

    Vector2 GetWorldSpawnLoc();

    Direction GetWorldSpawnDir();

    Time GetFireDelay();

    /// <summary>
    /// Attempts to get a location to aim at a target. If <paramref name="considerDelay"/>
    /// is false, this method should produce the most logical location to aim at the target.
    /// Otherwise, this target location will be along the targetAndVelocity's velocity
    /// for enough time to reach the weapon, and for the bullets to fly their distance.
    /// </summary>
    bool TryGetAimLocation(ITarget target, bool considerDelay, out Vector2 aimLoc);
}
