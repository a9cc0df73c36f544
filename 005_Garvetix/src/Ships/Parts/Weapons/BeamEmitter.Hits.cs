using Garvetix.Bullets.Hits;
using Garvetix.Ships.Parts.Defenses;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;

namespace Garvetix.Ships.Parts.Weapons
{
	/// <summary>
	/// The beam's hits: what it does to what it hits, and the effects that show it.
	/// </summary>
	internal partial class BeamEmitter
	{
		/// <summary>
		/// What the beam from <paramref name="worldSpawnLoc"/> along
		/// <paramref name="worldSpawnDir"/> hits: the first operational part or shield across the
		/// beam's width (<paramref name="operationalHit"/> or <paramref name="shieldHit"/>, at
		/// <paramref name="operationalHitLoc"/>), and the first structure before that
		/// (<paramref name="structuralHit"/> at <paramref name="structuralHitLoc"/>). A structure
		/// the beam does not pass through (one it cannot damage, or any when the beam does not
		/// penetrate structure) stops it there and drops the hit beyond. The beam reaches its range,
		/// or its stretch range once it holds a hit (<paramref name="isInitialHit"/> false), and
		/// ends at <paramref name="nothingHitLoc"/>, <paramref name="length"/> from its spawn.
		/// </summary>
		private void GetHitInfo(Vector2 worldSpawnLoc, Direction worldSpawnDir, bool isInitialHit,
			out Part? operationalHit, out ArcShield? shieldHit, out Vector2 operationalHitLoc,
			out Part? structuralHit, out Vector2 structuralHitLoc, out Vector2 nothingHitLoc, out float length)
		{
			operationalHit = null;
			shieldHit = null;
			structuralHit = null;

			length = !isInitialHit && Rules.StretchRange != null
				? Rules.StretchRange.Value.GetValue(Part)
				: Rules.Range.GetValue(Part);
			nothingHitLoc = worldSpawnLoc + Vector2.FromAngle(worldSpawnDir) * length;

			// ValidateHit runs as a callback without access to the spawn point, so it is read
			// from this field.
			_tempWorldSpawnLoc = worldSpawnLoc;

			var fixture = Sim.PhysicsWorld.ThickRayCastFirst(worldSpawnLoc, nothingHitLoc, out operationalHitLoc, Category.Cat2 | Category.Cat7, _validateHit, Rules.Width);
			if (fixture != null)
			{
				shieldHit = fixture.UserData as ArcShield;
				if (shieldHit == null)
					operationalHit = ((Ship)fixture.Body.UserData).Physics.GetContactPart(fixture, operationalHitLoc);
				length = worldSpawnLoc.DistanceTo(operationalHitLoc);
				nothingHitLoc = operationalHitLoc;
			}

			fixture = Sim.PhysicsWorld.RayCastFirst(worldSpawnLoc, nothingHitLoc, out structuralHitLoc, Category.Cat3, _validateHit);
			if (fixture != null)
			{
				structuralHit = ((Ship)fixture.Body.UserData).Physics.GetContactPart(fixture, structuralHitLoc);
				if (structuralHit != null && (!Rules.PenetratesStructure || !structuralHit.Ship.CanBeDamagedBy(Ship, GetShipTarget())))
				{
					operationalHit = null;
					shieldHit = null;
					operationalHitLoc = Vector2.Zero;
					nothingHitLoc = structuralHitLoc;
					length = worldSpawnLoc.DistanceTo(structuralHitLoc);
				}
			}
		}

		/// <summary>
		/// Whether the beam may hit <paramref name="fixture"/> at <paramref name="worldPoint"/>:
		/// a shield only as its collision rules allow for a beam coming from the spawn point, and
		/// the beam's own ship only when the rules let it collide with it.
		/// </summary>
		private bool ValidateHit(Fixture fixture, Vector2 worldPoint)
		{
			if (fixture.UserData is ArcShield shield)
				return shield.ValidateShieldHit(worldPoint, (worldPoint - _tempWorldSpawnLoc) * 10000.0f, Ship, GetShipTarget(), Rules.ShieldCollisions);
			if (!Rules.SourceShipCollisions && fixture.Body?.UserData == Ship)
				return false;
			return true;
		}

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
