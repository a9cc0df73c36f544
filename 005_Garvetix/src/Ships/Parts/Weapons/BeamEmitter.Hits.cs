using Garvetix.Bullets.Hits;
using Garvetix.Ships.Parts.Defenses;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts.Weapons
{
	/// <summary>
	/// The beam's hits: what it does to what it hits, and the effects that show it.
	/// </summary>
	internal partial class BeamEmitter
	{
		/// <summary>
		/// The hit effects of <paramref name="hitRules"/> on what the beam hit (any of
		/// <paramref name="hitShip"/>, <paramref name="hitPart"/>, <paramref name="hitShield"/>;
		/// none for a beam that hit nothing) at <paramref name="worldPoint"/>, the beam coming in
		/// along <paramref name="worldDir"/>, scaled by the rules' buffed scale times the beam's
		/// effect scale.
		/// </summary>
		private void DoHitEffect(Ship? hitShip, Part? hitPart, ArcShield? hitShield, HitRules hitRules, Vector2 worldPoint, Direction worldDir)
		{
			if (hitRules?.HitEffects == null)
				return;

			using var effectParams = HitEffectParams.Alloc(Sim, GetHitLocation(hitRules, worldPoint, worldDir), Part.Buffs);
			effectParams.WorldDirection = worldDir;
			effectParams.FrameOfReference = GetHitFrameOfReference(hitShip, worldPoint);
			effectParams.WorldVelocity = effectParams.FrameOfReference;
			effectParams.SourceShip = Ship;
			effectParams.SourcePart = Part;
			effectParams.SourceShipRelativePoint = Location;
			effectParams.CurrentActionSourcePlayer = Sim.CurrentActionSourcePlayer;
			effectParams.HitShip = hitShip;
			effectParams.HitPart = hitPart;
			effectParams.HitShield = hitShield;
			effectParams.EffectScale = hitRules.HitEffectsScale.GetValue(Part.Buffs) * _effectsScale;
			hitRules.HitEffects.DoEffect(effectParams);
		}

		/// <summary>
		/// Plays the media effects of <paramref name="hitRules"/> once where the beam hit, after
		/// the sim step.
		/// </summary>
		private void DoOneShotMediaEffect(Ship? hitShip, Part? hitPart, ArcShield? hitShield, HitRules hitRules, Vector2 worldPoint, Direction worldDir)
		{
			if (hitRules?.MediaEffects == null)
				return;

			var sim = Sim;
			var location = GetHitLocation(hitRules, worldPoint, worldDir);
			var frame = GetHitFrameOfReference(hitShip, worldPoint);
			float intensity = hitRules.MediaEffectsScale.GetValue(Part.Buffs) * _effectsScale;
			sim.EnqueueNonDeterministic(() =>
			{
				var node = MultiMediaEffectNode.Alloc(hitRules.MediaEffects, sim, location, worldDir, intensity);
				SetHitParameters(node, hitShip, hitPart, hitShield, frame);
				node.PlayOneShot();
			});
		}

		/// <summary>
		/// Keeps the media effects of <paramref name="hitRules"/> playing where the beam hits now:
		/// starts them in <paramref name="node"/> when they are not playing yet, else moves them
		/// to the new hit.
		/// </summary>
		private void StartMediaEffect(Ship? hitShip, Part? hitPart, ArcShield? hitShield, HitRules hitRules, Vector2 worldPoint, Direction worldDir, ref MultiMediaEffectNode? node)
		{
			if (hitRules?.MediaEffects == null)
				return;

			var location = GetHitLocation(hitRules, worldPoint, worldDir);
			float intensity = hitRules.MediaEffectsScale.GetValue(Part.Buffs) * _effectsScale;
			if (node == null)
			{
				node = MultiMediaEffectNode.Alloc(hitRules.MediaEffects, Sim, location, worldDir, intensity);
				SetHitParameters(node, hitShip, hitPart, hitShield, GetHitFrameOfReference(hitShip, worldPoint));
				node.PlayContinuous();
			}
			else
			{
				node.Location = location;
				node.Rotation = worldDir;
				node.Parameters.Intensity = intensity;
				SetHitParameters(node, hitShip, hitPart, hitShield, GetHitFrameOfReference(hitShip, worldPoint));
			}
		}

		private void SetHitParameters(MultiMediaEffectNode node, Ship? hitShip, Part? hitPart, ArcShield? hitShield, Vector2 frame)
		{
			node.Parameters.SourceShip = Ship;
			node.Parameters.HitShip = hitShip;
			node.Parameters.HitPart = hitPart;
			node.Parameters.HitShield = hitShield;
			node.Parameters.FrameOfReference = frame;
			node.Parameters.WorldVelocity = frame;
			node.Parameters.RoofOpacity = hitShip?.Renderer.RoofOpacity ?? 0f;
		}

		/// <summary>
		/// The hit point moved by the rules' offset, turned with the beam.
		/// </summary>
		private static Vector2 GetHitLocation(HitRules hitRules, Vector2 worldPoint, Direction worldDir) =>
			worldPoint + hitRules.Offset.RotateAroundOrigin(worldDir);

		/// <summary>
		/// The velocity of the hit ship at the hit point; none when nothing was hit.
		/// </summary>
		private static Vector2 GetHitFrameOfReference(Ship? hitShip, Vector2 worldPoint) =>
			hitShip?.Physics.Body?.GetLinearVelocityFromWorldPoint(worldPoint) ?? Vector2.Zero;
	}
}
