/*
 * Rules for a threshold trigger. AmountFrom names the factor component to watch, and MinAmount and
 * MaxAmount bound an inclusive range. Both bounds are optional and default to the float extremes,
 * so leaving one out opens that side.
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
[SerialDerivedType(TypeName = "ThresholdTrigger")]
internal class PartThresholdTriggerRules : PartComponentRules {
    /// <summary>
    /// With both defaults, any finite factor meets the range.
    /// </summary>
    [Serialize(Optional = true), PortableHash] public float MinAmount = float.MinValue;
    [Serialize(Optional = true), PortableHash] public float MaxAmount = float.MaxValue;
        
    [Serialize, PortableHash] public string AmountFrom;
    public override IEnumerable<Type> ComponentTypes { get { 
        yield return typeof(PartThresholdTrigger);
    }}
    public override PartComponent CreateComponent(Part part) {
        return new PartThresholdTrigger(part, this);
    }
}
