/*
 * Configures ion energy storage with ReductionFactorPerBeam, the multiplier applied to the running
 * total before each smaller addition is combined. At the default of 1, every positive addition
 * counts in full.
 */
using Garvetix.Ships.Parts.Weapons;
using Halfling.Serialization;
using HM = Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Ammo
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "IonEnergyStorage")]
    [HM.ReflectivePortableHashing(Explicit = true)]
    internal class IonEnergyStorageRules : BaseAmmoStorageRules
    {
        [Serialize(Optional = true), HM.PortableHash]
        public float ReductionFactorPerBeam = 1;

        public override PartComponent CreateComponent()
        {
            return new IonEnergyStorage(this);
        }
    }
}
