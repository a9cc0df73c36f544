/*
 * Serialized settings for the multi-colour component: optional source component IDs, a combine
 * mode for RGB and one for alpha (both Multiply unless set), optional buff-proxied sources and two
 * inversion flags. CreateComponent builds a PartMultiColor that reads these settings.
 */
using Garvetix.Data;
using Garvetix.Ships.Parts.Logic;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Graphics;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "MultiColor")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartMultiColorRules : PartComponentRules
{
	[Serialize(Optional = true)]
	public ID<PartComponentRules>[] Colors;

	[Serialize]
	public MultiValueMode RGBMode = MultiValueMode.Multiply;

	[Serialize]
	public MultiValueMode AMode = MultiValueMode.Multiply;

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffMultiProxyRules ViaBuffs;

	[Serialize(Optional = true)]
	public bool InvertRGB;

	[Serialize(Optional = true)]
	public bool InvertA;

	public override PartComponent CreateComponent()
	{
		return new PartMultiColor(this);
	}
}
