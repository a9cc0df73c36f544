/*
 * Settings for RailgunProjectile, stored under the type name "RailgunProjectile". The start and
 * end offsets are optional, the start and end speeds are required, and a flag chooses whether the
 * slug's position is blended between fixed ticks.
 */
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Weapons;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
[SerialDerivedType(TypeName = "RailgunProjectile")]
internal class RailgunProjectileRules : OperationalChainablePartComponentRules
{
	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat XStartOffset;

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat YStartOffset;

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat XEndOffset;

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat YEndOffset;

	/// <summary>
	/// A start speed of zero leaves the slug motionless: at progress 0 its lerped speed is 0, so it
	/// never moves.
	/// </summary>
	[Serialize]
	[PortableHash]
	public BuffableFloat SpeedStart;

	[Serialize]
	[PortableHash]
	public BuffableFloat SpeedEnd;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool Interpolate;

	public override PartComponent CreateComponent()
	{
		return new RailgunProjectile(this);
	}
}
