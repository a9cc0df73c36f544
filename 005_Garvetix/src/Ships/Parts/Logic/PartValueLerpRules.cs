/*
 * Serialized settings for the value lerp: the input component, input and output ranges that
 * default to 0..1, and clamp flags that default to true. By default the input passes through,
 * clamped to 0..1.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType( TypeName = "ValueLerp" )]
[ReflectivePortableHashing( Explicit = true )]
internal class PartValueLerpRules : PartComponentRules {
    [Serialize] public ID<PartComponentRules> InputValue;
    [Serialize(Optional=true)] public Range<BuffableFloat> InputRange = new Range<BuffableFloat>(0f, 1f);
    [Serialize(Optional=true)] public Range<BuffableFloat> OutputRange = new Range<BuffableFloat>(0f, 1f);
    [Serialize(Optional=true)] public bool ClampInput = true;
    [Serialize(Optional=true)] public bool ClampOutput = true;

    public override PartComponent CreateComponent() => new PartValueLerp( this );
}
