/*
 * What a weapon aims at: ship parts, ship centres or bullets.
 */
namespace Garvetix.Ships.Parts.Weapons;

internal enum WeaponTargetType : int
{
    ShipParts = 0, ShipCenters = 1, Bullets = 2
}
