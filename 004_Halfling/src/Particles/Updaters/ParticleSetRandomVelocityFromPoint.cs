/*
 * Holds the serialized settings of a particle updater. LocationIn names the data it reads,
 * VelocityOut the data it writes, Speed a range of floats and AwayFromPoint a point.
 */
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Serialization;
using System;

namespace Halfling.Particles.Updaters
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetRandomVelocityFromPoint")]
    public class ParticleSetRandomVelocityFromPoint : BaseParticleDataUpdater
    {
        [Serialize(Optional = true)]
        public ParticleDataID LocationIn { get; set; }

        [Serialize(Optional = true)]
        public ParticleDataID VelocityOut { get; set; }

        /// <summary>
        /// Range&lt;float&gt; holds the speed bounds, and the property is optional in serialized
        /// data.
        /// </summary>
        [Serialize(Optional = true)]
        public Range<float> Speed { get; set; }

        [Serialize(Optional = true)]
        public Vector2 AwayFromPoint { get; set; }
    }
}
