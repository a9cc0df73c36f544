/*
 * Data-driven settings for proximity death, serialized under the name DeathByEnemyProximity and
 * included in the portable hash, plus the factory that attaches the matching component to a
 * bullet. Buffable values are resolved per bullet, so buffs can change them.
 */
using Garvetix.Bullets.Targeting;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Garvetix.Bullets.Death;
[ReflectivePortableHashing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DeathByEnemyProximity")]
internal class BulletDeathByEnemyProximityRules : BaseBulletDeathRules
{
    /// <summary>
    /// With the default of 1 for threshold, accumulate and deaccumulate, a single detecting check
    /// kills the bullet.
    /// </summary>
    [PortableHash]
    [Serialize(Optional = true)]
    public BuffableFloat AccumulateThreshold = 1f;

    [PortableHash]
    [Serialize(Optional = true)]
    public BuffableFloat AccumulateRate = 1f;

    [PortableHash]
    [Serialize(Optional = true)]
    public BuffableFloat DeaccumulateRate = 1f;

    /// <summary>
    /// Interval, Range and StartDelay are required in data; the other fields have defaults.
    /// </summary>
    [PortableHash]
    [Serialize]
    public BuffableTime Interval;

    [PortableHash]
    [Serialize]
    public BuffableFloat Range;

    [PortableHash]
    [Serialize]
    public BuffableFloat StartDelay;

    [PortableHash]
    [Serialize(Optional = true)]
    public bool DetectsShips = true;

    [PortableHash]
    [Serialize(Optional = true)]
    public bool DetectsBullets = false;

    /// <summary>
    /// Null means bullets of any category count.
    /// </summary>
    [PortableHash]
    [Serialize(Optional = true)]
    public ID<BulletTargetableRules>[] DetectsBulletCategories;

    /// <summary>
    /// Defaults to 0 to 1, so the factor equals raw progress toward the threshold.
    /// </summary>
    [PortableHash]
    [Serialize(Optional = true)]
    public Range<float> OutputFactorRange = new Range<float>(0f, 1f);

    public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
    {
        BulletDeathByEnemyProximity bulletDeathByTargetProximity = new BulletDeathByEnemyProximity(b, this);
        // The same component is keyed under this rule's ID and added to the bullet; Dictionary.Add
        // throws if the ID is already present.
        components.Add(ID, bulletDeathByTargetProximity);
        b.Components.Add(bulletDeathByTargetProximity);
    }
}
