/*
 * Holds the data for a drain sink: a buffed maximum capacity, the ammo type whose registry it
 * joins, and a buffed recovery rate per unit of logical time. The rate defaults to infinite, so
 * the pool reads full again as soon as any time has passed.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling.Serialization;
using HM = Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Ammo
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "ExplosiveAmmoDrainSink")]
    [HM.ReflectivePortableHashing(Explicit = true)]
    internal class ExplosiveAmmoDrainSinkRules : OperationalPartComponentRules
    {
        [Serialize, HM.PortableHash]
        public BuffableInt AbsorbsAmmoDrain;
        [Serialize, HM.PortableHash]
        public ID<AmmoRules> AmmoType;
        [Serialize(Optional = true), HM.PortableHash]
        public BuffableFloat RecoveryRate = float.PositiveInfinity;

        public override PartComponent CreateComponent()
        {
            return new ExplosiveAmmoDrainSink(this);
        }
    }
}
