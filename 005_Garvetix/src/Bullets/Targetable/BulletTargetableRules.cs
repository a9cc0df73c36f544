/*
 * Data-driven settings that make a bullet targetable, serialized and portable-hashed field by
 * field. AddComponents builds one BulletTargetable from them.
 */
using System.Collections.Generic;
using Garvetix.Bullets.Hits;
using Garvetix.Ships.Buffs;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Bullets.Targetable;

[SerialDerivedType(TypeName = "Targetable")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class BulletTargetableRules : BulletComponentRules
{
    [PortableHash] [Serialize] public BuffableInt Health;
    [PortableHash] [Serialize] public HitRules OnDeath;
    [PortableHash] [Serialize(Optional = true)] public bool EffectsUseInheritedVelocity;
    /// <summary>
    /// If this is left out, it stays false, and BulletCountermeasure skips bullets with these
    /// rules.
    /// </summary>
    [PortableHash] [Serialize(Optional = true)] public bool CanBeCountermeasured;

    /// <summary>
    /// Adds the component to the ID lookup and to the bullet's list. A second rule with the same ID
    /// makes Dictionary.Add throw.
    /// </summary>
    public override void AddComponents(Bullet b, Dictionary<BulletComponentID, IBulletComponent> components,
        BulletParams bp)
    {
        var targetable = new BulletTargetable(b, this);
        components.Add(ID, targetable);
        b.Components.Add(targetable);
    }
}
