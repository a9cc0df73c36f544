/*
 * Settings for predicted-distance death, serialized as DeathByPredictedTargetDistance, which
 * attach the matching component to each bullet.
 */
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Garvetix.Simulation;
using Garvetix.Data;
using System.Collections.Generic;

namespace Garvetix.Bullets.Death;
[ReflectivePortableHashing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DeathByPredictedTargetDistance")]
internal class BulletDeathByPredictedTargetDistanceRules : BaseBulletDeathRules
{
    /// <summary>
    /// Optional; its buffed Min and Max bound the random offset added to the predicted distance.
    /// </summary>
    [PortableHash]
    [Serialize(Optional = true)]
    public Range<BuffableFloat> RandomOffset;

    public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
    {
        BulletDeathByPredictedTargetDistance bulletDeathByTargetProximity = new BulletDeathByPredictedTargetDistance(b, this);
        components.Add(ID, bulletDeathByTargetProximity);
        b.Components.Add(bulletDeathByTargetProximity);
    }
}
