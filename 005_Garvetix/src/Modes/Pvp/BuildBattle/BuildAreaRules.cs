/*
 * Serializable build-area settings: the gameplay distances and the targeting asteroid rule ID are
 * both serialized and portable-hashed, while the circle renderer and minimap thickness scale are
 * only serialized.
 */
using Garvetix.Data;
using Garvetix.Graphics;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.Doodads;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Modes.Pvp.BuildBattle
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    class BuildAreaRules
    {
        [Serialize]
        [PortableHash]
        public float Radius;

        [Serialize]
        [PortableHash]
        public float SightRadius;

        [Serialize]
        [PortableHash]
        public float TargetingAsteroidDistance;

        [Serialize]
        [PortableHash]
        public ID<DoodadRules> TargetingAsteroidRules;

        [Serialize]
        [PortableHash]
        public float MinDistanceBuffer;

        [Serialize]
        [PortableHash]
        public float AreaExpand;

        /// <summary>
        /// No [PortableHash] here, and the class opts in explicitly, so this and the next field
        /// stay out of the hashed state.
        /// </summary>
        [Serialize]
        public CircleRenderer Circle;

        [Serialize]
        public float MinimapThicknessScale;
    }
}
