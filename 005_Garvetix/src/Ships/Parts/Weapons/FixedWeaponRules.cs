/*
 * Settings for FixedWeapon, stored under the type name "FixedWeapon". Loading throws unless the
 * auto-target type is ShipParts. The rules also decide whether the current target should be
 * self-targeted automatically: only a Part that passes the optional parts filter qualifies. The
 * default direct-control binding is 1.
 */
using System;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Garvetix.Simulation.Overlays;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
[SerialDerivedType(TypeName = "FixedWeapon")]
internal class FixedWeaponRules : WeaponRules
{
	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableAngle? TargetingArc;

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat? TargetingRange;

	[Serialize]
	[PortableHash]
	public WeaponAutoTargetRules AutoTarget;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool AllowFireInFogOfWar;

	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartComponentRules>? ChainFireToggleComponent;

	[Serialize(Optional = true)]
	[PortableHash]
	public EffectFilter AutoExplicitTargetPartsFilter;

	/// <summary>
	/// Unlike the other fields, this one has no PortableHash attribute, so it is serialized but
	/// left out of the hash.
	/// </summary>
	[Serialize(Optional = true)]
	public CappedLine CoverageLine;

	[GenericConstructor]
	protected FixedWeaponRules(GenericSerialReader reader)
		: base(reader)
	{
		// This runs after the base constructor has read every field, so AutoTarget is already
		// filled.
		if (AutoTarget.TargetType != WeaponTargetType.ShipParts)
		{
			throw new Exception("FixedWeapon currently only supports 'ShipParts' as an auto-target TargetType.");
		}
	}

	public override PartComponent CreateComponent()
	{
		return new FixedWeapon(this);
	}

	public bool ShouldAutoExplicitSelfTarget(Ship sourceShip, ITarget curTarget)
	{
		// With no filter configured, self-targeting never happens automatically.
		if (AutoExplicitTargetPartsFilter == null)
		{
			return false;
		}
		if (!(curTarget is Part part))
		{
			return false;
		}
		// The part's own ship is passed as the hit ship.
		return AutoExplicitTargetPartsFilter.ValidateHitShipAndPart(part, sourceShip, part.Ship);
	}

	protected override int? GetDefaultDirectControlBinding()
	{
		return 1;
	}
}
