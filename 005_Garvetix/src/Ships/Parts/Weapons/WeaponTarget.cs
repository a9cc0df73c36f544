/*
 * Holds one explicit target given to a weapon: the target itself, whether friendly targets are
 * allowed, and the command ID that created it. The confirmed and displayed flags are public to
 * read but can be set only through the TargetManager interface. IsValid rechecks the target
 * against the weapon each time, and GetIntegrityHash folds the target's state into the weapon's
 * hash.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Garvetix.Ships.Commands;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

[ReflectiveSerialization(Explicit = true)]
class WeaponTarget : TargetManager.IWeaponTarget
{
    #region Properties

    [Serialize]
    public ITarget Target { get; private set; }
    [Serialize]
    public bool AllowFriendly { get; private set; }
    [Serialize]
    public CommandID UniqueID { get; private set; }
    public Time PlayerTimeGiven { get; set; }
    public bool IsConfirmed { get; private set; }
    /// <summary>
    /// The explicit interface setters make the flags writable only through a
    /// TargetManager.IWeaponTarget reference.
    /// </summary>
    bool TargetManager.IWeaponTarget.IsConfirmed { get => IsConfirmed; set => IsConfirmed = value; }
    public bool IsDisplayed { get; private set; }
    bool TargetManager.IWeaponTarget.IsDisplayed { get => IsDisplayed; set => IsDisplayed = value; }

    #endregion

    #region Construction

    public WeaponTarget(Weapon weapon, ITarget target, CommandID uniqueID, bool? allowFriendly = null)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        ArgumentNullException.ThrowIfNull(target);

        Target = target;
        // Without an explicit value, friendly targets are allowed unless the target's ship is an
        // enemy of the weapon's ship. A shipless target gives null from the ?. chain, and null !=
        // true is true, so friendly targets are allowed.
        AllowFriendly = allowFriendly ?? target.Ship?.IsEnemiesWith(weapon.Ship) != true;
        UniqueID = uniqueID;

        PlayerTimeGiven = -10000f;
    }

    #endregion

    #region Methods

    public void GetIntegrityHash(Weapon weapon, IntegrityHash iHash)
    {
        // A target with no ship hashes the default ID.
        var shipID = Target?.Ship?.UniqueID ?? default;
        shipID.GetIntegrityHash(iHash);
        // A target that no longer exists in the simulation hashes a zero vector instead of its
        // position.
        if (Target.ExistsInSim(weapon.Sim))
        {
            Target.WorldCenter.GetIntegrityHash(iHash);
        }
        else
        {
            Vector2.Zero.GetIntegrityHash(iHash);
        }
        AllowFriendly.GetIntegrityHash(iHash);
        UniqueID.GetIntegrityHash(iHash);
    }

    /// <summary>
    /// Every condition must pass: the target exists, can be attacked (ship-relative points skip
    /// that check), and is seen by the weapon's team. A friendly target that passes these checks is
    /// still valid only when AllowFriendly is set.
    /// </summary>
    public bool IsValid(Weapon weapon)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        if (Target is not null && Target.ExistsInSim(weapon.Sim))
        {
            if (Target is ShipRelativeTarget || Target.CanBeAttackedBy(weapon.Ship, true))
            {
                if (Target.IsWithinSightOfTeam(weapon.Ship.Metadata.Team))
                {
                    return AllowFriendly || Target.IsEnemiesWith(weapon.Ship);
                }
            }
        }
        return false;
    }

    #endregion
}
