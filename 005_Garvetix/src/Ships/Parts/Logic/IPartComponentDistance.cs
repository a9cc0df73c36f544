/*
 * Exposes a distance and tries to measure the ship-to-ship distance to a target.
 */
using Halfling.Geometry;

namespace Garvetix.Ships.Parts.Logic;

internal interface IPartComponentDistance
{
    float Distance { get; }

    bool TryGetShipToShipDistance(Ship targetShip, out float distance);
}
