/*
 * Rules for an externally fired part trigger, identified by a required TriggerID. PartUITrigger is
 * its only component type, and it creates one for a given part.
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
[SerialDerivedType(TypeName = "UITrigger")]
internal class PartUITriggerRules : PartComponentRules {
    [Serialize, PortableHash] public string TriggerID;

    public override IEnumerable<Type> ComponentTypes { get { 
        yield return typeof(PartUITrigger);
    }}
    public override PartComponent CreateComponent(Part part) {
        return new PartUITrigger(part, this);
    }
}
