/*
 * Sends a hit back onto the ship that caused it. The source ship is taken from the source part
 * when there is one, or else from the source ship itself. When HitEffects is set, they run at the
 * source point with new params in which source and hit trade places. When MediaEffects is set,
 * they then play once at that same point.
 */
using System;
using Garvetix;
using Garvetix.Ships;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit=true), ReflectivePortableHashing(Explicit=true), SerialDerivedType("Feedback")]
	internal class FeedbackEffectRules : HitEffectRules
	{
		public override void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null)
			{
				throw new ArgumentNullException("effectParams");
			}
			// With no source ship nothing happens at all, media included.
			Ship ship = ((effectParams.SourcePart != null) ? effectParams.SourcePart.Ship : null) ?? effectParams.SourceShip;
			if (ship == null)
			{
				return;
			}
			// The ship-relative source point is turned to world space with the ship's current
			// pose, so the effect lands where that point is now.
			Vector2 worldPoint = ship.Physics.TransformPointToWorld(effectParams.SourceShipRelativePoint);
			if (this.HitEffects != null)
			{
				// The new params are disposed when this block ends, after HitEffects has run.
				using (HitEffectParams hitEffectParams = HitEffectParams.Alloc(effectParams.Sim, worldPoint, effectParams.Buffs))
				{
					hitEffectParams.FrameOfReference = ship.Physics.Body.LinearVelocity;
					hitEffectParams.WorldDirection = effectParams.WorldDirection;
					// Without a hit ship, the new params get no source ship and no relative point.
					if (effectParams.HitShip != null)
					{
						hitEffectParams.SourceShip = effectParams.HitShip;
						// The original hit point, kept relative to the hit ship so that it moves
						// with that ship.
						hitEffectParams.SourceShipRelativePoint = effectParams.HitShip.Physics.TransformPointFromWorld(effectParams.WorldPoint);
					}
					hitEffectParams.SourcePart = effectParams.HitPart;
					hitEffectParams.SourceBullet = effectParams.SourceBullet;
					hitEffectParams.CurrentActionSourcePlayer = effectParams.CurrentActionSourcePlayer;
					hitEffectParams.HitShip = ship;
					hitEffectParams.HitPart = effectParams.SourcePart;
					hitEffectParams.EffectScale = effectParams.EffectScale;
					this.HitEffects.DoEffect(hitEffectParams);
				}
			}
			if (this.MediaEffects != null)
			{
				MultiMediaEffectNode mediaEffectNode = MultiMediaEffectNode.Alloc(this.MediaEffects, effectParams.Sim, worldPoint, effectParams.WorldDirection, false);
				mediaEffectNode.Parameters.AddBuffs(effectParams.Buffs);
				// The intensity is the effect scale itself.
				mediaEffectNode.Parameters.Intensity = effectParams.EffectScale;
				mediaEffectNode.Parameters.FrameOfReference = ship.Physics.Body.LinearVelocity;
				mediaEffectNode.Parameters.SourceLocation = new Vector2?(effectParams.WorldPoint);
				mediaEffectNode.Parameters.SourceShip = effectParams.HitShip;
				mediaEffectNode.Parameters.HitShip = ship;
				mediaEffectNode.Parameters.HitPart = effectParams.SourcePart;
				mediaEffectNode.PlayOneShot();
			}
		}

		[Serialize(Optional=true), PortableHash]
		public MultiHitEffectRules HitEffects;

		[Serialize(Optional=true)]
		public MultiMediaEffectRules MediaEffects;
	}
}
