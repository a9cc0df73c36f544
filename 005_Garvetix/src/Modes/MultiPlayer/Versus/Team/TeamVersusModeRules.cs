/*
 * Data-driven tuning for the team mode, loaded by serialization. It holds ship and player spacing,
 * spawn patterns, and the lobby's option lists for perimeter radius and fleet distance. Everything
 * except the icon is part of the portable hash.
 */
using Halfling.Serialization;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.PortableHashing;

namespace Garvetix.Modes.MultiPlayer.Versus.Team
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    class TeamVersusModeRules : VersusModeRules
    {
        [Serialize] public ISprite Icon;
        [Serialize, PortableHash] public float DistBetweenShips;
        /// <summary>
        /// Vertical gap between stacked fleets of the same team.
        /// </summary>
        [Serialize, PortableHash] public float DistBetweenPlayers;
        [Serialize, PortableHash] public PerimeterDistance[] PerimeterDistances;
        [Serialize, PortableHash] public Vector2D[][] SpawnPatterns;
        [Serialize, PortableHash] public FleetDistance[] FleetDistances;
    }
}
