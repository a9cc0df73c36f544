/*
 * Settings for speed death, serialized as DeathBySpeed, which attach a BulletDeathBySpeed to each
 * bullet.
 */
using Garvetix.Ships.Buffs;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Garvetix.Simulation;
using System.Collections.Generic;
using Garvetix.Data;

namespace Garvetix.Bullets.Death;
[ReflectivePortableHashing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DeathBySpeed")]
internal class BulletDeathBySpeedRules : BaseBulletDeathRules
{
    /// <summary>
    /// Both limits are nullable, so either bound can be left unset in data.
    /// </summary>
    [PortableHash]
    [Serialize(Optional = true)]
    public BuffableFloat? MinSpeed;

    [PortableHash]
    [Serialize(Optional = true)]
    public BuffableFloat? MaxSpeed;

    /// <summary>
    /// Selects whether speed is measured relative to the bullet's frame of reference; defaults to
    /// false.
    /// </summary>
    [PortableHash]
    [Serialize(Optional = true)]
    public bool RelativeToFrameOfReference;

    public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
    {
        BulletDeathBySpeed bulletDeathByTargetProximity = new BulletDeathBySpeed(b, this);
        components.Add(ID, bulletDeathByTargetProximity);
        b.Components.Add(bulletDeathByTargetProximity);
    }
}
