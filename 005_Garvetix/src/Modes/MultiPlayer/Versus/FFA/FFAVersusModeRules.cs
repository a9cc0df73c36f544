/*
 * Data-driven tuning for free-for-all, loaded by serialization. Every field except the icon is
 * part of the portable hash, so differing spacing, perimeter or spawn-pattern values give a
 * different hash.
 */
using Halfling.Serialization;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.PortableHashing;

namespace Garvetix.Modes.MultiPlayer.Versus.FFA
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    class FFAVersusModeRules : VersusModeRules
    {
        [Serialize] public ISprite Icon;
        [Serialize, PortableHash] public float DistBetweenShips;
        [Serialize, PortableHash] public float CircularDistBetweenPlayers;
        [Serialize, PortableHash] public float PerimeterDistanceFromShips;
        /// <summary>
        /// Passed whole to PositionShipsInPattern for each player's fleet.
        /// </summary>
        [Serialize, PortableHash] public Vector2D[][] SpawnPatterns;
    }
}
