/*
 * Settings for lifetime death, serialized as DeathByLifetime, which add a lifetime component to a
 * bullet when the optional target condition holds.
 */
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Collections.Immutable;
using Garvetix.Simulation;
using System.Collections.Generic;
using Garvetix.Data;

namespace Garvetix.Bullets.Death;
[ReflectivePortableHashing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DeathByLifetime")]
internal class BulletDeathByLifetimeRules : BaseBulletDeathRules
{
    /// <summary>
    /// Null means the lifetime is derived from the bullet's range divided by its speed.
    /// </summary>
    [PortableHash]
    [Serialize(Optional = true)]
    public Range<BuffableFloat>? Lifetime;

    [PortableHash]
    [Serialize(Optional = true)]
    public bool? HasTarget;

    public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
    {
        // Optional filter: true attaches the component only to bullets fired with a target, false
        // only to bullets without one, and null to all bullets.
        if (this.HasTarget.HasValue && (bp.Target != null) != this.HasTarget.Value)
            return;

        BulletDeathByLifetime lifetimeDeath = new BulletDeathByLifetime(sim, b, this);
        components.Add(this.ID, lifetimeDeath);
        b.Components.Add(lifetimeDeath);
    }
}
