/*
 * Serializable rules for the grid consumer. The base reader constructor does the reading, and
 * CreateComponent builds a TypedResourceGridConsumer bound to these rules.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Resources;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "TypedResourceGridConsumer")]
[ReflectivePortableHashing(Explicit = true)]
internal class TypedResourceGridConsumerRules : ResourceConsumerRules
{
    [GenericConstructor]
    public TypedResourceGridConsumerRules(GenericSerialReader reader)
        : base(reader)
    {
    }

    public override PartComponent CreateComponent()
    {
        return new TypedResourceGridConsumer(this);
    }
}
