/*
 * Serialized settings for CustomShipIcon, read under the type name "CustomShipIcon";
 * CreateComponent builds the component from them.
 */
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Graphics;

[SerialDerivedType(TypeName = "CustomShipIcon")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class CustomShipIconRules : OperationalPartComponentRules
{
	[Serialize] public ISprite Icon;
    
	/// <summary>
	/// Scales the indicator radius when the ship is unselected.
	/// </summary>
	[Serialize(Optional = true)] public float? ShowAtZoom;
    
	/// <summary>
	/// Added to this icon's total while the part is operational.
	/// </summary>
	[Serialize(Optional = true)] public int Weight = 1;
    
	[Serialize(Optional = true)] public Time PulseInterval = 1;
    
	[Serialize(Optional = true)] public Color PulseColor = Color.White;
    
	public override PartComponent CreateComponent() => new CustomShipIcon(this);
}
