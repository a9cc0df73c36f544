/*
 * Data-driven settings for a countermeasure, serialized and portable-hashed field by field.
 * AddComponents builds one BulletCountermeasure that reads these rules live through the bullet's
 * buffs. The optional flags may be missing from data.
 */
using System;
using System.Collections.Generic;
using Garvetix.Bullets.Targeting;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Bullets.Physics;

[SerialDerivedType(TypeName = "Countermeasure")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class BulletCountermeasureRules : BulletComponentRules
{
    [PortableHash] [Serialize] public BuffableFloat Range;
    [PortableHash] [Serialize] public BuffableFloat ChancePerTick;
    [PortableHash] [Serialize(Optional = true)]
    public bool ClearAllegiance;
    [PortableHash] [Serialize(Optional = true)]
    public bool EffectsFriendlies;

    /// <summary>
    /// Registers the component under this rule's ID and in the bullet's component list;
    /// Dictionary.Add throws if the ID is already present.
    /// </summary>
    public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components,
        BulletParams bp)
    {
        var countermeasure = new BulletCountermeasure(b, this);
        components.Add(ID, countermeasure);
        b.Components.Add(countermeasure);
    }
}
