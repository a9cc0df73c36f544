using Halfling.Graphics;
using Garvetix.Data;
using Halfling.Serialization;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Overlays;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "WeaponTargetOverlay")]
[ReflectivePortableHashing(Explicit = true)]
internal class WeaponTargetOverlayRules : PartOverlayRules
{
	[Serialize]
	public ID<PartComponentRules> Weapon;
	[Serialize(Optional = true)]
	public ISprite TargetSprite;
	[Serialize(Optional = true)]
	public float CameraScaleExponent;
	/// <summary>
	/// Colour of the target line. With alpha zero, WeaponTargetOverlay draws no line.
	/// </summary>
	[Serialize(Optional = true)]
	public Color TargetLineColor;
	
	public override PartComponent CreateComponent()
	{
		return new WeaponTargetOverlay(this);
	}
}
