using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;

namespace Garvetix.Bullets.Graphics;

/// <summary>
/// A wrapper around <see cref="MultiMediaEffectRules"/> to add some bullet-specific functionality
/// </summary>
[SerialDerivedType(TypeName = "MediaEffects")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class BulletMediaEffectsRules : BulletComponentRules
{

	/// <summary>
	/// The multi-media-effect rules
	/// </summary>
	[Serialize]
	public MultiMediaEffectRules MediaEffects;

	/// <summary>
	/// The local offset of the media effects
	/// </summary>
	[Serialize(Optional = true)]
	public Vector2 Offset;

	/// <summary>
	/// A <see cref="BuffableFloat"/> applied as the base intensity to the media effects
	/// </summary>
	[Serialize(Optional = true)]
	public BuffableFloat MediaEffectsScale = 1;

	/// <summary>
	/// Another bullet component that will be used to scale the base media effect intensity
	/// </summary>
	[Serialize(Optional = true)]
	public ID<BulletComponentRules>? FactorEffectsWith;

	/// <summary>
	/// Exponent for the FactorEffectsWith factor; the per-update intensity shown here uses the
	/// plain factor.
	/// </summary>
	[Serialize(Optional = true)]
	public float FactorEffectsExponent = 1;

	public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
	{
		// With no effects, no node is allocated and no update handler is hooked.
		if (MediaEffects.Effects.Length == 0)
			return;
		var mediaEffect = MultiMediaEffectNode.Alloc(MediaEffects, b, Offset);
		mediaEffect.Parameters.AddBuffs(b.Buffs);
		// The buffed base intensity is read once at creation, so later buff changes do not change
		// it.
		float baseIntensity = MediaEffectsScale.GetValue(b.Buffs);
		mediaEffect.Parameters.Intensity = baseIntensity;
		mediaEffect.Parameters.SourceBullet = b;
		// The effect plays continuously from activation for as long as the bullet lives.
		mediaEffect.Activated += (_, _) => mediaEffect.PlayContinuous();
		IBulletComponentFactor factorEffectsWith =
			FactorEffectsWith != null ? (IBulletComponentFactor)b.ComponentsByID[FactorEffectsWith.Value] : null;

		// Velocity, frame and intensity are refreshed after each physics step so the effect
		// follows the bullet; for example a base of 2 and a factor of 0.25 give intensity 0.5.
		b.Physics.AfterFixedUpdate += (_, _) =>
		{
			mediaEffect.Parameters.WorldVelocity = b.Physics.LinearVelocity;
			mediaEffect.Parameters.FrameOfReference = b.Physics.FrameOfReference;

			if (factorEffectsWith != null)
				mediaEffect.Parameters.Intensity = baseIntensity * factorEffectsWith.Factor;
		};
	}

}
