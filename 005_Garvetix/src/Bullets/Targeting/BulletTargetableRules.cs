/*
 * Defines data-driven rules for a targetable, destroyable bullet. Health is required and buffable.
 * The other fields are optional, with defaults that give no category, full explosive absorption
 * and no countermeasure capture. Assembling a bullet adds a BulletTargetable, scaled by the launch
 * parameters' health fraction.
 */
using Garvetix.Bullets.Death;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Collections.Generic;

namespace Garvetix.Bullets.Targeting
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Targetable")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class BulletTargetableRules : BaseBulletDeathRules
    {
        [Serialize]
        [PortableHash]
        public BuffableInt Health;
        /// <summary>
        /// Null means the bullet matches no category list, so searches with a category filter skip
        /// it.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public ID<BulletTargetableRules>? TargetCategory;
        /// <summary>
        /// Defaults to 1 when the data omits it.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public BuffableFloat ExplosiveDamageAbsorption = 1f;
        [Serialize(Optional = true)]
        [PortableHash]
        public BuffableFloat ExplosiveDamageResistance;
        /// <summary>
        /// Off by default.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public bool CanBeCountermeasured;

        /// <summary>
        /// The launch parameters are passed on so the starting health can be scaled by
        /// HealthFraction.
        /// </summary>
        public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
        {
            BulletTargetable component = new BulletTargetable(b, this, bp);
            components.Add(ID, component);
            b.Components.Add(component);
        }
    }
}
