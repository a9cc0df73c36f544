/*
 * Settings for target-proximity death, serialized as DeathByTargetProximity, which attach the
 * matching component to each bullet.
 */
using Garvetix.Ships.Buffs;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Garvetix.Simulation;
using System.Collections.Generic;
using Garvetix.Data;

namespace Garvetix.Bullets.Death;
[ReflectivePortableHashing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DeathByTargetProximity")]
internal class BulletDeathByTargetProximityRules : BaseBulletDeathRules
{
    /// <summary>
    /// Optional in data and resolved with the bullet's buffs on every check, so a buff that changes
    /// it takes effect immediately.
    /// </summary>
    [PortableHash]
    [Serialize(Optional = true)]
    public BuffableFloat Proximity;

    public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
    {
        BulletDeathByTargetProximity bulletDeathByTargetProximity = new BulletDeathByTargetProximity(b, this);
        components.Add(ID, bulletDeathByTargetProximity);
        b.Components.Add(bulletDeathByTargetProximity);
    }
}
