/*
 * Serializable, hashable settings for the ammo-change component: the IDs of the storage and
 * trigger components looked up on the same part, and the amount added each time the trigger fires.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Ammo
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "AmmoChange")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class AmmoChangeRules : PartComponentRules
    {
        [Serialize, PortableHash]
        public ID<PartComponentRules> AmmoStorage;
        [Serialize, PortableHash]
        public ID<PartComponentRules> Trigger;
        [Serialize, PortableHash]
        public BuffableInt Amount;

        public override PartComponent CreateComponent() => new AmmoChange(this);
    }
}
