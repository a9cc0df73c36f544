/*
 * Holds an arc shield's data and creates its ArcShield component. The reading constructor fills
 * the fields, then builds a quad array once from Radius and Arc for each sprite that is set, and
 * DrawCoverageArc later draws those quads at the shield's location and rotation.
 * ShieldCollisionRules holds the flags that ArcShield.ValidateShieldHit uses to decide which
 * shields a shot can strike.
 */
using Halfling;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Blueprints.Graphics;
using Garvetix.Ships.Parts.Ammo;
using Halfling.Graphics;
using Halfling.Serialization.Generic;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Defenses;

[SerialDerivedType(TypeName = "ArcShield")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal partial class ArcShieldRules : OperationalChainablePartComponentRules
{
	#region	Member variables
	private readonly GraphicsArray<Quad>?	_blueprintArcQuads;
	private readonly GraphicsArray<Quad>?	_coverageArcQuads;
	#endregion


	#region	Serial serialization & hash properties
	// required:
	[Serialize, PortableHash]
	public float Radius;
	[Serialize, PortableHash]
	public Angle Arc;

	/// <summary>
	/// Ammo drained per damage point. ArcShield rounds up, so 3 damage at 1.5 drains 5 ammo, and 10
	/// ammo at 1.5 shows as 7 health.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public BuffableFloat				AmmoDrainPerDamage = 1;
	/// <summary>
	/// ArcShield interpolates each range from Min at full ammo to Max at empty. For example, 30 of
	/// 40 ammo gives a fraction of 0.25, a quarter of the way to Max.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public Range<BuffableFloat>			PenetrationResistance;
	/// <summary>
	/// Names an IAmmoStorage on the same part. When null, hits drain nothing and DamageFraction
	/// stays 0.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public ID<PartComponentRules>?		DrainAmmoFrom;
	/// <summary>
	/// Defaults to a range built from 1, while the other two ranges take their type's default.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public Range<BuffableFloat>			ExplosiveDamageAbsorption = new Range<BuffableFloat>(1);
	[Serialize(Optional = true), PortableHash]
	public Range<BuffableFloat>			ExplosiveDamageResistance;

	/// <summary>
	/// Left out of the portable hash, as are the sprite fields below.
	/// </summary>
	[Serialize(Optional = true)]
	public MultiMediaEffectRules?		HitMediaEffects;

	[Serialize(Optional = true)]
	public ISprite?						BlueprintArcSprite;
	[Serialize(Optional = true)]
	public int							BlueprintArcSpriteSegments;
	[Serialize(Optional = true)]
	public ISprite?						CoverageArcSprite;
	[Serialize(Optional = true)]
	public int							CoverageArcSpriteSegments;
	#endregion


	#region	Behavioral properties
	public override bool HasBlueprintComponent => BlueprintArcSprite != null;

	public override bool IsBlueprintDrawable => BlueprintArcSprite != null;
	#endregion


	#region	Construction & destruction
	[GenericConstructor]
	private ArcShieldRules(GenericSerialReader reader, ProgressTracker pt)
	{
		// Must come first, because the quads built below depend on the Radius and Arc read here.
		reader.ReflectiveRead(this, false, pt);

		if (BlueprintArcSprite != null)
		{
			_blueprintArcQuads = CreateArcQuads(BlueprintArcSprite, BlueprintArcSpriteSegments, Radius, Arc);
		}
		if (CoverageArcSprite != null)
		{
			_coverageArcQuads = CreateArcQuads(CoverageArcSprite, CoverageArcSpriteSegments, Radius, Arc);
		}
	}
	#endregion


	#region	Rendering
	/// <summary>
	/// Draws the coverage arc of a shield at <paramref name="location"/> facing
	/// <paramref name="rotation"/>, in the space of the current transform (the ship's).
	/// </summary>
	public void DrawCoverageArc(Vector2 location, Direction rotation, Color colorScale)
	{
		if (_coverageArcQuads == null)
		{
			return;
		}
		using (App.Graphics.PushTransformMultiply(Matrix.Translation(location) * Matrix.RotationZ(rotation.ToRadians())))
		{
			App.Graphics.SetToMaterial(CoverageArcSprite!);
			App.Graphics.Color *= colorScale;
			App.Graphics.Draw(_coverageArcQuads);
		}
	}
	#endregion


	#region	Implementations & overrides
	public override PartComponent CreateComponent()
	{
		return new ArcShield(this);
	}

	public override BlueprintPartComponent? CreateBlueprintComponent()
	{
		return new RulesRenderedCustomBlueprint(this);
	}
	#endregion
}

/// <summary>
/// Only one flag is checked per hit, depending on whether the shield belongs to the source ship, to
/// a ship the source can damage, or to any other ship. By default only the second kind is hit.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class ShieldCollisionRules
{
	[Serialize(Optional = true), PortableHash]
	public bool HitsFriendlyShields;
	[Serialize(Optional = true), PortableHash]
	public bool HitsOwnShields;
	[Serialize(Optional = true), PortableHash]
	public bool HitsEnemyShields = true;
}
