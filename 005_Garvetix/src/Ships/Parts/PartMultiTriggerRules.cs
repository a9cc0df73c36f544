/*
 * Rules for a part component that gathers several named triggers. PartMultiTrigger is its only
 * component type, and it builds one for a given part. Triggers is required when deserializing.
 */
using Garvetix.Ships.Parts.Graphics;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
[SerialDerivedType(TypeName = "MultiTrigger")]
internal class PartMultiTriggerRules : PartComponentRules {
    [Serialize, PortableHash] public string[] Triggers;

    public override IEnumerable<Type> ComponentTypes { get { 
        yield return typeof(PartMultiTrigger);
    }}
    public override PartComponent CreateComponent(Part part) {
        return new PartMultiTrigger(part, this);
    }
}
