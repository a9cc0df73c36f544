/*
 * Serializable rules for the beacon part component; CreateComponent builds a new FtlBeacon bound
 * to these rules.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Ftl
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "FtlBeacon")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class FtlBeaconRules : OperationalPartComponentRules
    {
        public override PartComponent CreateComponent() => new FtlBeacon(this);
    }
}
