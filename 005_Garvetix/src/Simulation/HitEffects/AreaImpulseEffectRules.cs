using System;
using System.Linq;
using Garvetix.Bullets.Targeting;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Defenses;
using Halfling;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "AreaImpulse")]
	[ReflectivePortableHashing(Explicit = true)]
	internal partial class AreaImpulseEffectRules : HitEffectRules
	{
		/// <summary>
		/// Area effect that pushes shields and ships, and bullets when the filter allows, away from
		/// the impact point.
		/// </summary>
		[Serialize]
		[PortableHash]
		public BuffableFloat Impulse;
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableFloat Falloff = 1f;
		[Serialize]
		[PortableHash]
		public BuffableFloat Radius;
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableTime Delay;
		[Serialize(Optional = true, ReadContentOnly = true)]
		[PortableHash]
		public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.All) {Bullets = false};
		[Serialize(Optional = true)]
		[PortableHash]
		public bool UseEffectDirection;
		[Serialize(Optional = true)]
		[PortableHash]
		public float RadiusEffectScaleExponent;
		public override async void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null)
				throw new ArgumentNullException(nameof(effectParams));
			// Impulse can be negative; only exactly zero skips the effect.
			float impulse = Impulse.GetValue(effectParams) * effectParams.EffectScale;
			float effectScaleRadius = Mathx.Pow(effectParams.EffectScale, RadiusEffectScaleExponent);
			float radius = Radius.GetValue(effectParams) * effectScaleRadius;
			// The !(radius > 0) form also rejects a NaN radius.
			if (impulse.Equals(0f) || !(radius > 0))
				return;
			using var _ = effectParams.Retain();
			Vector2 worldLoc = await DoDelay(Delay.GetValue(effectParams), effectParams.WorldPoint, effectParams.HitShip, effectParams.Sim);
			// Waits one more fixed update after the delay before pushing.
			await effectParams.Sim.UntilAfterFixedUpdate(1);
			float falloff = Falloff.GetValue(effectParams);
			// default means no set direction; otherwise every push uses the effect's world
			// direction.
			Direction direction = UseEffectDirection ? effectParams.WorldDirection : default;
			using (effectParams.Sim.PushCurrentActionSourcePlayer(effectParams))
			{
				if (Filter.Shields)
					PushShields(effectParams.Sim, worldLoc, effectParams.SourceShip, effectParams.TargetShip, impulse, radius, falloff, direction);
				if (Filter.Ships)
					PushShips(effectParams.Sim, worldLoc, effectParams.SourceShip, effectParams.TargetShip, impulse, radius, falloff, direction);
				// Radius is passed twice, matching PushBullets' parameter list.
				if (Filter.Bullets)
					PushBullets(effectParams.Sim, worldLoc, effectParams.SourceShip, impulse, radius, radius, falloff, direction);
			}
		}

		/// <summary>
		/// Pushes each ship within reach that the filter accepts, working in that ship's local
		/// coordinates.
		/// </summary>
		private void PushShips(SimRoot sim, Vector2 worldLoc, Ship sourceShip, Ship targetShip, float impulsePerTile, float radius,
			float falloff, Direction direction)
		{
			using var ships = TempList<Ship>.Alloc();
			var testArea = new Circle(worldLoc, radius);
			sim.Ships.FindIntersectingWith(testArea, true, ships);
			foreach (var ship in ships)
			{
				if (!Filter.ValidateHitShip(ship, sourceShip, targetShip))
					continue;
				Vector2 shipLoc = ship.Physics.TransformPointFromWorld(worldLoc);
				PushShip(ship, shipLoc, sourceShip, targetShip, impulsePerTile, radius, falloff, direction);
			}
		}

		/// <summary>
		/// How much of the impulse reaches <paramref name="distance"/> from the impact: all of it
		/// at the impact, none at <paramref name="radius"/>, falling off by the power
		/// <paramref name="falloff"/> between.
		/// </summary>
		private static float GetFalloffFactor(float distance, float radius, float falloff) =>
			Mathx.Pow(Mathx.Clamp01(1f - distance / radius), falloff);

		/// <summary>
		/// The way a push at <paramref name="worldPoint"/> goes: the effect's direction when it
		/// has one, else away from the impact at <paramref name="worldLoc"/>.
		/// </summary>
		private static Vector2 GetPushDirection(Vector2 worldLoc, Vector2 worldPoint, Direction direction)
		{
			if (direction != default)
				return Vector2.FromAngle(direction);
			Vector2 away = worldPoint - worldLoc;
			return away == Vector2.Zero ? Vector2.Zero : away.Normalize();
		}

		/// <summary>
		/// Pushes each part of <paramref name="ship"/> within <paramref name="radius"/> of the
		/// impact at <paramref name="shipLoc"/> (in the ship's space) that the filter accepts:
		/// <paramref name="impulsePerTile"/> for each of its tiles, by the falloff for its distance,
		/// at its center, so that the ship also turns.
		/// </summary>
		private void PushShip(Ship ship, Vector2 shipLoc, Ship sourceShip, Ship targetShip, float impulsePerTile, float radius,
			float falloff, Direction direction)
		{
			var body = ship.Physics.Body;
			if (body == null)
				return;

			Vector2 worldLoc = ship.Physics.TransformPointToWorld(shipLoc);
			foreach (var part in ship.Parts)
			{
				Vector2 partCenter = ((Rect)part.Rect).Center;
				float distance = partCenter.DistanceTo(shipLoc);
				if (distance >= radius || !Filter.ValidateHitShipAndPart(part, sourceShip, targetShip))
					continue;

				Vector2 worldCenter = ship.Physics.TransformPointToWorld(partCenter);
				int tiles = part.Rect.Width * part.Rect.Height;
				float magnitude = impulsePerTile * tiles * GetFalloffFactor(distance, radius, falloff);
				body.ApplyLinearImpulse(GetPushDirection(worldLoc, worldCenter, direction) * magnitude, worldCenter);
			}
		}

		/// <summary>
		/// Pushes the ships of the shields within <paramref name="radius"/> of the impact that the
		/// filter accepts, at each shield's part, by the falloff for its distance.
		/// </summary>
		private void PushShields(SimRoot sim, Vector2 worldLoc, Ship sourceShip, Ship targetShip, float impulse, float radius,
			float falloff, Direction direction)
		{
			using var ships = TempList<Ship>.Alloc();
			sim.Ships.FindIntersectingWith(new Circle(worldLoc, radius), true, ships, approximate: true);
			foreach (var ship in ships)
			{
				var body = ship.Physics.Body;
				if (body == null)
					continue;

				foreach (var shield in ArcShield.GetAllOnShip(ship))
				{
					Vector2 shieldCenter = shield.Part.WorldCenter;
					float distance = shieldCenter.DistanceTo(worldLoc);
					if (distance >= radius || !Filter.ValidateHitShield(shield, sourceShip, targetShip))
						continue;

					float magnitude = impulse * GetFalloffFactor(distance, radius, falloff);
					body.ApplyLinearImpulse(GetPushDirection(worldLoc, shieldCenter, direction) * magnitude, shieldCenter);
				}
			}
		}

		/// <summary>
		/// Pushes the targetable bullets within <paramref name="searchRadius"/> of the impact that
		/// the filter accepts, by the falloff for their distance within <paramref name="radius"/>.
		/// </summary>
		private void PushBullets(SimRoot sim, Vector2 worldLoc, Ship sourceShip, float impulse, float searchRadius, float radius,
			float falloff, Direction direction)
		{
			foreach (var geo in sim.Bullets.TargetableBullets.FindIntersectsWith(new Circle(worldLoc, searchRadius)).ToList())
			{
				var targetable = geo.Object;
				var body = targetable.Bullet.Physics.Body;
				if (body == null || !Filter.ValidateHitBullet(targetable, sourceShip))
					continue;

				Vector2 bulletLoc = body.WorldCenter;
				float distance = bulletLoc.DistanceTo(worldLoc);
				if (distance >= radius)
					continue;

				float magnitude = impulse * GetFalloffFactor(distance, radius, falloff);
				body.ApplyLinearImpulse(GetPushDirection(worldLoc, bulletLoc, direction) * magnitude);
			}
		}
	}
}
