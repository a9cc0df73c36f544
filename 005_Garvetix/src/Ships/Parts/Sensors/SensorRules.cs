using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.PortableHashing;
using Halfling.Scene2D;

namespace Garvetix.Ships.Parts.Sensors;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Sensor")]
[ReflectivePortableHashing(Explicit = true)]
internal class SensorRules : OperationalPartComponentRules
{
	/// <summary>
	/// Buffable, so the effective radius is read per part via GetValue rather than used directly.
	/// </summary>
	[Serialize]
	[PortableHash]
	public BuffableFloat SightRadius;

	/// <summary>
	/// How far the sensor tracks ships on radar. Unset, the sensor's radar reaches as far as its
	/// sight.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat? RadarRadius;

	/// <summary>
	/// How far the sensor reaches other ships' comms. Unset, it reaches as far as its radar.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat? CommsRadius;
	
	/// <summary>
	/// Each part gets its own Sensor bound to these shared rules.
	/// </summary>
	public override PartComponent CreateComponent()
	{
		return new Sensor(this);
	}
}
