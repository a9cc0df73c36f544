/*
 * Rules for a part component that combines several named prerequisites, and creates a
 * PartMultiOperationalPrerequisite for a given part. Fields are serialized and hashed only through
 * their attributes. Mode and RequiredForWholePartOperation may be absent from data, and then keep
 * their defaults.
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
[SerialDerivedType(TypeName = "MultiOperationalPrerequisite")]
internal class PartMultiOperationalPrerequisiteRules : PartComponentRules {
    [Serialize, PortableHash] public string[] Prerequisites;
    [Serialize(Optional = true), PortableHash] public PrerequisitesMode Mode;
    [Serialize(Optional = true), PortableHash] public bool RequiredForWholePartOperation;

    /// <summary>
    /// When Mode is absent it is All, the first member.
    /// </summary>
    public enum PrerequisitesMode { All, Any }

    public override IEnumerable<Type> ComponentTypes { get { 
        yield return typeof(PartMultiOperationalPrerequisite);
    }}
    public override PartComponent CreateComponent(Part part) {
        return new PartMultiOperationalPrerequisite(part, this);
    }
}
