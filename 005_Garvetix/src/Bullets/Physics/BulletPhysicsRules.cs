/*
 * Holds the base rules that every bullet body shape shares. Each field is optional, so a shape
 * only needs its size and density.
 */
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Bullets.Physics
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal abstract class BulletPhysicsRules : BulletComponentRules
    {
        [Serialize(Optional = true)]
        [PortableHash]
        public BuffableFloat LinearDamping;
        [Serialize(Optional = true)]
        [PortableHash]
        public BuffableFloat AngularDamping;
        [Serialize(Optional = true)]
        [PortableHash]
        public bool CollidesWithBullets;
        [Serialize(Optional = true)]
        [PortableHash]
        public Range<BuffableFloat> RandomExtraSpeed;
        [Serialize(Optional = true)]
        [PortableHash]
        public BuffableTime FrameOfReferenceDuration = Time.PositiveInfinity;
    }
}
