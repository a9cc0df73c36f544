/*
 * Serialized settings for a part swap: the trigger, the replacement part, its location relative to
 * the old part and its extra rotation, and the flags for carrying over crew, health and ammo.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType( TypeName = "TriggeredPartSwap" )]
[ReflectivePortableHashing( Explicit = true )]
internal class TriggeredPartSwapRules : PartComponentRules {
    [Serialize, PortableHash] public ID<PartComponentRules> Trigger;
    [Serialize, PortableHash] public ID<PartRules> NewPartID;
    [Serialize, PortableHash] public IntVector2 NewPartLocation;
    [Serialize(Optional=true), PortableHash] public int NewPartRotation;
    /// <summary>
    /// Defaults to 1; with InheritHealthFraction it is multiplied by the old part's current health
    /// fraction.
    /// </summary>
    [Serialize( Optional = true ), PortableHash] public BuffableFloat NewPartHealthFraction = 1f;
    [Serialize(Optional=true), PortableHash] public bool InheritHealthFraction;
    [Serialize(Optional=true), PortableHash] public bool KillCrew;
    [Serialize(Optional=true), PortableHash] public bool MoveCrew;
    [Serialize(Optional=true), PortableHash] public bool InheritAmmo;

    public override PartComponent CreateComponent() => new TriggeredPartSwap( this );
}
