/*
 * Holds optional defaults for an attack command's follow behaviour: an edge-to-edge follow radius,
 * a rotation and a follow angle. Each is nullable, so an absent value stays distinct from zero.
 * Only the marked properties are serialized, and any of them may be missing from data.
 */
using Garvetix.Data;
using Garvetix.Crew;
using Garvetix.Ships.Parts.Construction;
using Garvetix.Simulation.Overlays;
using Halfling.Input;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Ships.Commands
{
    [ReflectiveSerialization(Explicit = true)]
    public class AttackCommandDefaultInfo
    {
        [Serialize(Optional = true)]
        public float? EdgeToEdgeFollowRadius { get; private set; }

        [Serialize(Optional = true)]
        public Direction? Rotation { get; private set; }

        [Serialize(Optional = true)]
        public Direction? FollowAngle { get; private set; }

        public AttackCommandDefaultInfo(float? edgeToEdgeFollowRadius, Direction? rotation, Direction? followAngle)
        {
            EdgeToEdgeFollowRadius = edgeToEdgeFollowRadius;
            Rotation = rotation;
            FollowAngle = followAngle;
        }
    }
}
