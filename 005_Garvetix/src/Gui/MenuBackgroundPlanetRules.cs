/*
 * A serialized setting for one planet doodad in a menu background. Only the doodad ID is required;
 * seed, location, rotation and scale are optional, and scale defaults to 1.
 */
using Garvetix.Data;
using Garvetix.Simulation.Doodads;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Gui
{
    [ReflectiveSerialization(Explicit = true)]
    internal class MenuBackgroundPlanetRules
    {
        [Serialize]
        public ID<DoodadRules> DoodadID;

        [Serialize(Optional = true)]
        public uint Seed;

        [Serialize(Optional = true)]
        public Vector2 Location;

        [Serialize(Optional = true)]
        public Direction Rotation;

        [Serialize(Optional = true)]
        public float Scale = 1f;
    }
}
