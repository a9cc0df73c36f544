/*
 * Rules for a PartToggle: its starting state, which state lets the part operate, whether the whole
 * part depends on that, and whether the state is saved. All fields are optional. Only
 * StateForWholePartOperation defaults to true, so a toggle with no data starts off and is unmet as
 * a prerequisite.
 */
using Garvetix.Ships.Parts.Graphics;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
[SerialDerivedType(TypeName = "Toggle")]
internal class PartToggleRules : PartComponentRules {
    [Serialize(Optional = true), PortableHash] public bool DefaultState;
    [Serialize(Optional = true), PortableHash] public bool StateForWholePartOperation = true;
    [Serialize(Optional = true), PortableHash] public bool RequiredForWholePartOperation;
    [Serialize(Optional = true), PortableHash] public bool SerializeState;

    public override IEnumerable<Type> ComponentTypes { get { 
        yield return typeof(PartToggle);
    }}
    public override PartComponent CreateComponent(Part part) {
        return new PartToggle(part, this);
    }
}
