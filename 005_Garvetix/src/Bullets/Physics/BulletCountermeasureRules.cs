using System;
using System.Collections.Generic;
using Garvetix.Bullets.Targetable;
using Garvetix.Ships.Buffs;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Bullets.Physics;

/// <summary>
/// Rules for a bullet that lures other bullets; range and per-tick chance can be buffed.
/// </summary>
[SerialDerivedType(TypeName = "Countermeasure")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class BulletCountermeasureRules : BulletComponentRules
{
    [PortableHash] [Serialize] public BuffableFloat Range;
    /// <summary>
    /// Chance from 0 to 1 checked per bullet per tick; 1 or more captures every eligible bullet at
    /// once.
    /// </summary>
    [PortableHash] [Serialize] public BuffableFloat ChancePerTick;
    [PortableHash] [Serialize(Optional = true)]
    public bool ClearAllegiance;
    [PortableHash] [Serialize(Optional = true)]
    public bool EffectsFriendlies;

    public override void AddComponents(Bullet b, Dictionary<BulletComponentID, IBulletComponent> components,
        BulletParams bp)
    {
        var countermeasure = new BulletCountermeasure(b, this);
        components.Add(ID, countermeasure);
        b.Components.Add(countermeasure);
    }
}
