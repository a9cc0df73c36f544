/*
 * Defines data-driven rules for BulletTargetSearch: how often it searches, how far it searches,
 * and the target types tried in order. Assembling a bullet adds the search component to it.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Collections.Generic;

namespace Garvetix.Bullets.Targeting
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "TargetSearch")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class BulletTargetSearchRules : BulletComponentRules
    {
        /// <summary>
        /// Both the initial wait and the wait after each search.
        /// </summary>
        [Serialize]
        [PortableHash]
        public BuffableTime Interval;
        [Serialize]
        [PortableHash]
        public BuffableFloat Range;
        /// <summary>
        /// The first entry that yields a target stops the search. Any value other than ShipParts,
        /// ShipCenters or Bullets makes the search throw.
        /// </summary>
        [Serialize]
        [PortableHash]
        public WeaponTargetType[] TargetTypesByPriority;
        /// <summary>
        /// Null lets bullet searches accept targetable bullets of any category.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public ID<BulletTargetableRules>[] BulletTargetCategories;

        public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp) {
            BulletTargetSearch component = new BulletTargetSearch(b, this);
            components.Add(ID, component);
            b.Components.Add(component);
        }
    }
}
