/*
 * Component rule read under the type name SameShipRetarget; for each bullet it creates one
 * BulletSameShipRetarget, keys it by this rule's ID for saving and loading, and adds it to the
 * bullet's Components list.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Simulation;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Bullets.Targeting
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SameShipRetarget")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class BulletSameShipRetargetRules : BulletComponentRules
    {
        public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
        {
            BulletSameShipRetarget bulletSameShipRetarget = new BulletSameShipRetarget(b);
            components.Add(ID, bulletSameShipRetarget);
            b.Components.Add(bulletSameShipRetarget);
        }
    }
}
