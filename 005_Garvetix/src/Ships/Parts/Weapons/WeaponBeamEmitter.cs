/*
 * Beam emitter that either fires instant one-shot beams or, when its buffed duration is positive,
 * keeps a continuous beam that is retraced every fixed update. Each trace comes from GetHitInfo,
 * which casts rays from the spawn point to find the shield, part and structural part the beam
 * touches and where it ends. While IsToggleOn is set, a continuous beam is subscribed to the
 * simulation's BeforeFixedUpdate, counts down its emission and damage timers, moves looping hit
 * effects and applies hits when the damage timer expires. The current segment in _effectSeg backs
 * ICustomEffectShape for the beam's media effects.
 */
using System;
using FarseerPhysics.Dynamics;
using Garvetix.Ships.Parts.Defenses;
using Garvetix.Simulation;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons
{
	class WeaponBeamEmitter : WeaponEmitter, ICustomEffectShape
	{
		public new WeaponBeamEmitterRules Rules { get; }

		public bool IsEmitting => _emissionTimeRemaining > Time.Zero;

		/// <summary>
		/// Both timers are serialized, so a running beam keeps its remaining emission time and its
		/// countdown to the next hit.
		/// </summary>
		[Serialize(Optional = true)] Time _emissionTimeRemaining;
		[Serialize(Optional = true)] Time _damageTimeRemaining;
		/// <summary>
		/// Looping effect nodes for the beam and for each hit kind. Each is null when not playing,
		/// is created lazily by StartMediaEffect and is cleared by StopMediaEffect.
		/// </summary>
		MultiMediaEffectNode _beamEffect;
		MultiMediaEffectNode _hitOperationalEffect;
		MultiMediaEffectNode _hitShieldEffect;
		MultiMediaEffectNode _hitStructuralEffect;

		readonly Func<Fixture, Vector2D, bool> _validateShieldHit;

		/// <summary>
		/// Spawn location of the trace in progress. ValidateShieldHit reads it during the raycast
		/// because that callback receives only the fixture and the point.
		/// </summary>
		Vector2D _tempWorldSpawnLoc;
		/// <summary>
		/// Last traced beam from spawn point to end point, shared by all ICustomEffectShape
		/// members.
		/// </summary>
		Segment _effectSeg;

		public WeaponBeamEmitter(WeaponBeamEmitterRules rules, BaseEmitterWeapon weapon) : base(rules, weapon)
		{
			Rules = rules;
			_validateShieldHit = ValidateShieldHit;
		}

		public override void Emit(Vector2D worldSpawnLoc, Direction worldSpawnDir, ITarget target)
		{
			// A positive buffed duration selects continuous mode. Zero or a negative value fires
			// an instant beam that applies each hit kind once.
			if (Rules.Duration.GetValue(Part) > Time.Zero)
			{
				if (Weapon.IsOperational)
				{
					// A non-operational weapon ignores Emit in continuous mode. Emitting while a
					// beam runs resets the remaining time to the full duration rather than adding
					// to it: with a 2 s duration and 0.5 s left, Emit sets it back to 2 s.
					if (_emissionTimeRemaining <= Time.Zero)
						StartEmission(worldSpawnLoc, worldSpawnDir, true);
					else
						ExtendEmission();
				}
			}
			else
			{
				Part hitOperationalPart;
				ArcShield hitOperationalShield;
				Vector2D hitOperationalWorldPoint;
				Part hitStructuralPart;
				Vector2D hitStructuralWorldPoint;
				Vector2D endPoint;
				float length;
				GetHitInfo(worldSpawnLoc, worldSpawnDir, out hitOperationalPart, out hitOperationalShield, out hitOperationalWorldPoint, out hitStructuralPart, out hitStructuralWorldPoint, out endPoint, out length);

				_effectSeg = new Segment(worldSpawnLoc, endPoint);

				// One-shot beam effect anchored to the weapon. Its shape comes from this emitter,
				// so _effectSeg has to be set first.
				var effect = new MultiMediaEffectNode(Rules.BeamMediaEffects, new MediaEffectParams(Sim, Part.Buffs));
				effect.Parent = Sim;
				effect.Parameters.Set<ICustomEffectShape>(MediaEffectParam.CustomShape, this);
				effect.Parameters.Set(MediaEffectParam.BeamLength, length);
				effect.Components.Add(new MediaEffectAnchor(Weapon, null, null));
				effect.PlayOneShot();

				// Operational and structural hits can both apply in one shot; a shield hit reuses
				// the operational hit point.
				if (hitOperationalPart != null)
				{
					DoHitEffect(hitOperationalPart.Ship, hitOperationalPart, null, Rules.HitOperational, hitOperationalWorldPoint, worldSpawnDir);
					DoMediaEffect(hitOperationalPart.Ship, Rules.HitOperational, hitOperationalWorldPoint, worldSpawnDir);
				}
				if (hitStructuralPart != null)
				{
					DoHitEffect(hitStructuralPart.Ship, hitStructuralPart, null, Rules.HitStructural, hitStructuralWorldPoint, worldSpawnDir);
					DoMediaEffect(hitStructuralPart.Ship, Rules.HitStructural, hitStructuralWorldPoint, worldSpawnDir);
				}
				if (hitOperationalShield != null)
				{
					DoHitEffect(hitOperationalShield.Ship, hitOperationalShield.Part, hitOperationalShield, Rules.HitShield, hitOperationalWorldPoint, worldSpawnDir);
					DoMediaEffect(hitOperationalShield.Ship, Rules.HitShield, hitOperationalWorldPoint, worldSpawnDir);
				}
			}
		}

		public override bool TryGetAimLocation(ITarget target, Vector2D worldSpawnLoc, Time delay, out Vector2D aimLoc)
		{
			// A beam has no travel time, so the aim point is the target's current center whatever
			// the delay.
			aimLoc = target.WorldCenter;
			return true;
		}

		bool ICustomEffectShape.IntersectsWith(RotRect rr) => _effectSeg.IntersectsWith(rr);
		bool ICustomEffectShape.IntersectsWith(Circle c) => _effectSeg.IntersectsWith(c);
		Vector2D ICustomEffectShape.FindClosestPoint(Vector2D point) => _effectSeg.FindClosestPoint(point);
		/// <summary>
		/// Returns a point on the x axis between 0 and the beam length, not a world point on
		/// _effectSeg.
		/// </summary>
		Vector2D ICustomEffectShape.GetRandomPoint(Rand rand) => new Vector2D(rand.Single() * _effectSeg.Length, 0.0f);

		protected override void OnWeaponOperational()
		{
			// StopEmission zeroes the remaining time, so this runs only when emission time is left
			// without a stop. It restarts the effects and the update subscription with
			// isInitialEmission false, which keeps both timers and skips the immediate hit.
			if (_emissionTimeRemaining > Time.Zero)
				StartEmission(Weapon.GetWorldSpawnLoc(), Weapon.GetWorldSpawnDir(), false);
		}

		protected override void OnWeaponNonOperational()
		{
			if (IsEmitting)
				StopEmission();
		}

		void StartEmission(Vector2D worldSpawnLoc, Direction worldSpawnDir, bool isInitialEmission)
		{
			// Only a fresh start sets the full duration and arms the damage timer with one full
			// hit interval, because the hits below land at once.
			if (isInitialEmission)
			{
				ExtendEmission();
				_damageTimeRemaining = Rules.HitInterval.GetValue(Part);
			}

			Part hitOperationalPart;
			ArcShield hitOperationalShield;
			Vector2D hitOperationalWorldPoint;
			Part hitStructuralPart;
			Vector2D hitStructuralWorldPoint;
			Vector2D endPoint;
			float length;
			GetHitInfo(worldSpawnLoc, worldSpawnDir, out hitOperationalPart, out hitOperationalShield, out hitOperationalWorldPoint, out hitStructuralPart, out hitStructuralWorldPoint, out endPoint, out length);

			_effectSeg = new Segment(worldSpawnLoc, endPoint);
			
			_beamEffect = new MultiMediaEffectNode(Rules.BeamMediaEffects, new MediaEffectParams(Sim, Part.Buffs));
			_beamEffect.Parent = Sim;
			_beamEffect.Parameters.Set<ICustomEffectShape>(MediaEffectParam.CustomShape, this);
			_beamEffect.Parameters.Set(MediaEffectParam.BeamLength, length);
			_beamEffect.Components.Add(new MediaEffectAnchor(Weapon, null, null));
			_beamEffect.PlayContinuous();

			// Each hit kind either starts or moves its looping effect, or stops it when nothing of
			// that kind is hit. The immediate hit effect applies only on a fresh start.
			if (hitOperationalPart != null)
			{
				StartMediaEffect(hitOperationalPart.Ship, Rules.HitOperational, hitOperationalWorldPoint, worldSpawnDir, ref _hitOperationalEffect);
				
				if (isInitialEmission)
					DoHitEffect(hitOperationalPart.Ship, hitOperationalPart, null, Rules.HitOperational, hitOperationalWorldPoint, worldSpawnDir);
			}
			else
				StopMediaEffect(ref _hitOperationalEffect);

			if (hitStructuralPart != null)
			{
				StartMediaEffect(hitStructuralPart.Ship, Rules.HitStructural, hitStructuralWorldPoint, worldSpawnDir, ref _hitStructuralEffect);
				
				if (isInitialEmission)
					DoHitEffect(hitStructuralPart.Ship, hitStructuralPart, null, Rules.HitStructural, hitStructuralWorldPoint, worldSpawnDir);
			}
			else
				StopMediaEffect(ref _hitStructuralEffect);

			if (hitOperationalShield != null)
			{
				StartMediaEffect(hitOperationalShield.Ship, Rules.HitShield, hitOperationalWorldPoint, worldSpawnDir, ref _hitShieldEffect);

				if (isInitialEmission)
					DoHitEffect(hitOperationalShield.Ship, hitOperationalShield.Part, hitOperationalShield, Rules.HitShield, hitOperationalWorldPoint, worldSpawnDir);
			}
			else
				StopMediaEffect(ref _hitShieldEffect);

			// IsToggleOn is set before subscribing because OnBeforeFixedUpdate returns early while
			// it is off.
			IsToggleOn = true;
			Sim.BeforeFixedUpdate += OnBeforeFixedUpdate;
		}

		void ExtendEmission() => _emissionTimeRemaining = Rules.Duration.GetValue(Part);

		/// <summary>
		/// Clears both timers, ends all four looping effects and unsubscribes, so IsEmitting turns
		/// false and the next Emit starts a fresh emission.
		/// </summary>
		void StopEmission()
		{
			_emissionTimeRemaining = Time.Zero;
			_damageTimeRemaining = Time.Zero;

			StopMediaEffect(ref _beamEffect);
			StopMediaEffect(ref _hitOperationalEffect);
			StopMediaEffect(ref _hitShieldEffect);
			StopMediaEffect(ref _hitStructuralEffect);

			IsToggleOn = false;
			Sim.BeforeFixedUpdate -= OnBeforeFixedUpdate;
		}

		void OnBeforeFixedUpdate(object sender, FixedUpdateEventArgs e)
		{
			if (!IsToggleOn)
				return;

			// The tick that brings the remaining time to zero or below stops the beam without
			// tracing or hitting. With a 1 s duration and a 0.25 s step, three ticks are traced
			// and the fourth stops it.
			_emissionTimeRemaining -= Sim.FixedUpdater.Interval;
			if (_emissionTimeRemaining <= Time.Zero)
			{
				StopEmission();
				return;
			}

			// Retraces from the weapon's current spawn point and direction each tick, so the beam
			// follows the weapon and reacts to new obstacles.
			Vector2D worldSpawnLoc = Weapon.GetWorldSpawnLoc();
			Direction worldSpawnDir = Weapon.GetWorldSpawnDir();

			Part hitOperationalPart;
			ArcShield hitOperationalShield;
			Vector2D hitOperationalWorldPoint;
			Part hitStructuralPart;
			Vector2D hitStructuralWorldPoint;
			Vector2D endPoint;
			float length;
			GetHitInfo(worldSpawnLoc, worldSpawnDir, out hitOperationalPart, out hitOperationalShield, out hitOperationalWorldPoint, out hitStructuralPart, out hitStructuralWorldPoint, out endPoint, out length);

			_effectSeg = new Segment(worldSpawnLoc, endPoint);
			_beamEffect.Parameters.Set<ICustomEffectShape>(MediaEffectParam.CustomShape, this);
			_beamEffect.Parameters.Set(MediaEffectParam.BeamLength, length);
			// The beam effect inherits the firing ship's velocity at the spawn point.
			_beamEffect.Parameters.Set(MediaEffectParam.InheritVelocity, (Vector2D)Ship.Physics.Body.GetLinearVelocityFromWorldPoint(worldSpawnLoc));
			
			if (hitOperationalPart != null)
				StartMediaEffect(hitOperationalPart.Ship, Rules.HitOperational, hitOperationalWorldPoint, worldSpawnDir, ref _hitOperationalEffect);
			else
				StopMediaEffect(ref _hitOperationalEffect);

			if (hitStructuralPart != null)
				StartMediaEffect(hitStructuralPart.Ship, Rules.HitStructural, hitStructuralWorldPoint, worldSpawnDir, ref _hitStructuralEffect);
			else
				StopMediaEffect(ref _hitStructuralEffect);

			if (hitOperationalShield != null)
				StartMediaEffect(hitOperationalShield.Ship, Rules.HitShield, hitOperationalWorldPoint, worldSpawnDir, ref _hitShieldEffect);
			else
				StopMediaEffect(ref _hitShieldEffect);

			// Adding the interval to the leftover keeps any overshoot. With a 0.25 s hit interval
			// and a 0.1 s step, the timer goes 0.25, 0.15, 0.05, -0.05, then fires and becomes
			// 0.20. At most one hit applies per tick, even when the interval is shorter than the
			// step.
			_damageTimeRemaining -= Sim.FixedUpdater.Interval;
			if (_damageTimeRemaining <= Time.Zero)
			{
				_damageTimeRemaining += Rules.HitInterval.GetValue(Part);
				
				// Hits use this tick's trace, so targets that left the beam take no further hits.
				if (hitOperationalPart != null)
					DoHitEffect(hitOperationalPart.Ship, hitOperationalPart, null, Rules.HitOperational, hitOperationalWorldPoint, worldSpawnDir);
				if (hitStructuralPart != null)
					DoHitEffect(hitStructuralPart.Ship, hitStructuralPart, null, Rules.HitStructural, hitStructuralWorldPoint, worldSpawnDir);
				if (hitOperationalShield != null)
					DoHitEffect(hitOperationalShield.Ship, hitOperationalShield.Part, hitOperationalShield, Rules.HitShield, hitOperationalWorldPoint, worldSpawnDir);
			}
		}

		/// <summary>
		/// Traces the beam in two passes. A thick ray over the full buffed range against categories
		/// 2 and 7, filtered by ValidateShieldHit, finds the first shield or ship part and shortens
		/// the beam to it. A thin ray over that shortened segment against category 3 then finds a
		/// structural part. If that part's ship cannot be damaged by this ship, the earlier hit is
		/// dropped and the beam ends there. Example: with range 500, a shield at 300 and such a
		/// part at 200, the length is 200 and only the structural hit remains.
		/// </summary>
		void GetHitInfo(
			Vector2D worldSpawnLoc,
			Direction worldSpawnDir,
			out Part hitOperationalPart,
			out ArcShield hitOperationalShield,
			out Vector2D hitOperationalWorldPoint,
			out Part hitStructuralPart,
			out Vector2D hitStructuralWorldPoint,
			out Vector2D endPoint,
			out float length
			)
		{
			hitOperationalPart = null;
			hitOperationalShield = null;
			hitOperationalWorldPoint = Vector2D.Zero;
			hitStructuralPart = null;
			hitStructuralWorldPoint = Vector2D.Zero;

			length = Rules.Range.GetValue(Part);
			endPoint = worldSpawnLoc + Vector2D.FromAngle(worldSpawnDir) * length;
			
			// Has to be stored before the thick raycast, because ValidateShieldHit reads it.
			_tempWorldSpawnLoc = worldSpawnLoc;

			var fixture = Sim.PhysicsWorld.ThickRayCastFirst(worldSpawnLoc, endPoint, out hitOperationalWorldPoint, Category.Cat2 | Category.Cat7, _validateShieldHit);
			if (fixture != null)
			{
				hitOperationalShield = fixture.UserData as ArcShield;
				if (hitOperationalShield == null)
					hitOperationalPart = ((Ship)fixture.Body.UserData).Physics.GetContactPart(fixture, hitOperationalWorldPoint);
				length = worldSpawnLoc.DistanceTo(hitOperationalWorldPoint);
				endPoint = hitOperationalWorldPoint;
			}

			fixture = Sim.PhysicsWorld.RayCastFirst(worldSpawnLoc, endPoint, out hitStructuralWorldPoint, Category.Cat3);
			if (fixture != null)
			{
				hitStructuralPart = ((Ship)fixture.Body.UserData).Physics.GetContactPart(fixture, hitStructuralWorldPoint);
				// A damageable structural part is reported alongside any operational hit and does
				// not shorten the beam.
				if (hitStructuralPart != null && !hitStructuralPart.Ship.CanBeDamagedBy(Ship))
				{
					hitOperationalPart = null;
					hitOperationalShield = null;
					hitOperationalWorldPoint = Vector2D.Zero;
					endPoint = hitStructuralWorldPoint;
					length = worldSpawnLoc.DistanceTo(hitStructuralWorldPoint);
				}
			}
		}

		bool ValidateShieldHit(FarseerPhysics.Dynamics.Fixture fixture, Vector2D worldPoint)
		{
			var shield = fixture.UserData as ArcShield;
			if (shield != null)
				return shield.ValidateShieldHit(worldPoint, (worldPoint - _tempWorldSpawnLoc) * 10000.0f, Ship, Rules.ShieldCollisions);
			return true;
		}

		void DoHitEffect(Ship hitShip, Part hitPart, ArcShield hitShield, WeaponBeamEmitterRules.HitRules hitRules, Vector2D worldPoint, Direction worldRot)
		{
			// Rules without hit effects apply nothing for this hit kind.
			if (hitRules.HitEffects != null)
			{
				var hitEffectParams = new HitEffectParams(Sim, worldPoint, Part.Buffs);
				hitEffectParams.Set(HitEffectParam.WorldNormal, Vector2D.FromAngle(worldRot));
				hitEffectParams.Set(HitEffectParam.WorldVelocity, hitShip.Physics.Body.GetLinearVelocityFromWorldPoint(worldPoint));
				hitEffectParams.Set(HitEffectParam.WorldDirection, worldRot);
				hitEffectParams.Set(HitEffectParam.SourceShip, Ship);
				hitEffectParams.Set(HitEffectParam.HitShip, hitShip);
				hitEffectParams.Set(HitEffectParam.HitPart, hitPart);
				hitEffectParams.Set(HitEffectParam.HitShield, hitShield);
				hitRules.HitEffects.DoEffect(hitEffectParams);
			}
		}

		void DoMediaEffect(Ship hitShip, WeaponBeamEmitterRules.HitRules hit, Vector2D worldLoc, Direction worldRot)
		{
			var mediaEffectParams = new MediaEffectParams(Sim, Part.Buffs);
			mediaEffectParams.Set(MediaEffectParam.InheritVelocity, (Vector2D)hitShip.Physics.Body.GetLinearVelocityFromWorldPoint(worldLoc));
			var mediaEffect = new MultiMediaEffectNode(hit.MediaEffects, mediaEffectParams);
			mediaEffect.Parent = Sim;
			// One-shot hit media is placed at the hit point, converted through the hit ship's
			// physics, and carries that ship's velocity at that point.
			mediaEffect.Location = hitShip.Physics.ConvertWorldPointFromPhysics(worldLoc);
			mediaEffect.Rotation = worldRot;
			mediaEffect.PlayOneShot();
		}

		void StartMediaEffect(Ship hitShip, WeaponBeamEmitterRules.HitRules hit, Vector2D worldLoc, Direction worldRot, ref MultiMediaEffectNode mediaEffect)
		{
			// Creates and plays the looping node on first use; later calls only move it, so the
			// same node follows the hit point across ticks. A hit kind without media effects never
			// gets a node.
			if (hit.MediaEffects == null)
				return;
			if (mediaEffect == null)
			{
				mediaEffect = new MultiMediaEffectNode(hit.MediaEffects, new MediaEffectParams(Sim, Part.Buffs));
				mediaEffect.Parent = Sim;
				mediaEffect.PlayContinuous();
			}
			mediaEffect.Location = hitShip?.Physics.ConvertWorldPointFromPhysics(worldLoc) ?? worldLoc;
			mediaEffect.Rotation = worldRot;
			mediaEffect.Parameters.Set(MediaEffectParam.InheritVelocity, (Vector2D)hitShip.Physics.Body.GetLinearVelocityFromWorldPoint(worldLoc));
		}

		static void StopMediaEffect(ref MultiMediaEffectNode mediaEffect)
		{
			if (mediaEffect != null)
			{
				var mediaEffectLocal = mediaEffect;  // closure can't access ref
				// Ending is queued as non-deterministic work and the reference is cleared at once,
				// so the next StartMediaEffect builds a new node.
				mediaEffect.Sim.EnqueueNonDeterministic(() => mediaEffectLocal.EndContinuous(false));
				mediaEffect = null;
			}
		}
	}
}
