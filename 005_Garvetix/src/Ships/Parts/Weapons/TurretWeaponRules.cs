/*
 * Serialized and hashed settings for a turret weapon: its arcs, ranges, rotation speed, target
 * search rates and auto-target entries, plus data used only for drawing. The reader constructor
 * fills the fields first, then uses the unbuffed firing arc (or the valid arc) to precompute draw
 * data: blueprint arc quads when a sprite is set, and a coverage sector centred on the turret's
 * facing. CreateComponent hands these rules to a new TurretWeapon part component.
 */
#nullable enable

using System.Collections.Generic;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Bullets.Targeting;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;

namespace Garvetix.Ships.Parts.Weapons;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
[SerialDerivedType(TypeName = "TurretWeapon")]
internal class TurretWeaponRules : WeaponRules
{
	[Serialize(Optional = true), PortableHash]
	public bool ReturnToCenter = true;

	[Serialize, PortableHash]
	public BuffableAngle FiringArc;

	[Serialize(Optional = true), PortableHash]
	public BuffableFloat? TargetingRange;

	[Serialize(Optional = true), PortableHash]
	public BuffableAngle? TargetingArc;

	[Serialize(Optional = true), PortableHash]
	public BuffableFloat? ValidRange;

	[Serialize(Optional = true), PortableHash]
	public BuffableAngle? ValidArc;

	[Serialize, PortableHash]
	public BuffableAngle RotateSpeed;

	[Serialize, PortableHash]
	public BuffableAngle FireThresholdAngle;

	/// <summary>
	/// When the data leaves them out, the turret searches twice per second and checks one target
	/// per search.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public BuffableFloat TargetSearchesPerSecond = 2.0f;

	[Serialize(Optional = true), PortableHash]
	public BuffableInt TargetChecksPerSearch = 1;

	[Serialize(Optional = true), PortableHash]
	public bool AllowFireWithBlockedLOS;

	[Serialize(Optional = true), PortableHash]
	public bool AllowFireInFogOfWar;

	/// <summary>
	/// Kept out of the portable hash, like the other blueprint and coverage draw fields below.
	/// </summary>
	[Serialize(Optional = true)]
	public ISprite? BlueprintArcSprite;

	[Serialize(Optional = true)]
	public float BlueprintArcRadius;

	[Serialize(Optional = true)]
	public int BlueprintArcSpriteSegments;

	private readonly GraphicsArray<Quad>? _blueprintArcQuads;

	public override bool IsBlueprintDrawable => BlueprintArcSprite != null;

	[Serialize(Optional = true)]
	public CircleRenderer? CoverageSectorArc;

	[Serialize(Optional = true), PortableHash]
	public Time HoldTargetAfterCancel;

	[Serialize(Optional = true), PortableHash]
	public float TargetPathThickness;

	[Serialize, PortableHash]
	public WeaponAutoTargetRules[] AutoTargets;

	[GenericConstructor]
	protected TurretWeaponRules(GenericSerialReader reader) : base(reader)
	{
		// This runs after base(reader) has read the serialized fields, so the sprite, segment
		// count and radius are already set. GetValue with a null buff dictionary gives the arc
		// with no buffs applied.
		if (BlueprintArcSprite != null)
		{
			_blueprintArcQuads = CreateArcQuads(BlueprintArcSprite, BlueprintArcSpriteSegments, BlueprintArcRadius, FiringArc.GetValue((IDictionary<BuffType, float>?)null));
		}
		if (CoverageSectorArc != null)
		{
			// A valid arc, when one is given, takes precedence over the firing arc for the drawn
			// sector.
			Angle a = (ValidArc ?? FiringArc).GetValue((IDictionary<BuffType, float>?)null);
			// An arc of width a starts at -a/2, so it spans -a/2 to +a/2 around the zero
			// direction. For example, a width of 90 starts at -45 and ends at +45.
			CoverageSectorArc.Arc = new Arc((Direction)(-(float)a / 2f), a);
		}
	}

	public override PartComponent CreateComponent()
	{
		return new TurretWeapon(this);
	}
}
