/*
 * Deals area damage around a hit point, after an optional delay, to shields, ship parts and
 * targetable bullets, each group switched on by the filter. DoEffect resolves the buffable values
 * once, scales the radius and then waits out the delay. It then calls the three damage methods in
 * a fixed order under the pushed action source player. Each method weights damage by distance as
 * ((radius - dist) / radius) to the power of Falloff, truncates it to an int and skips zero
 * results.
 */
using System;
using Garvetix.Bullets.Targeting;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Defenses;
using Halfling;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Physics2D.Collision;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "AreaDamage")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class AreaDamageEffectRules : HitEffectRules
	{
		/// <summary>
		/// Per tile for ship parts, per unit of arc length for shields, and a flat amount for each
		/// bullet.
		/// </summary>
		[Serialize]
		[PortableHash]
		public BuffableInt Damage;
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableFloat Falloff = 1f;
		/// <summary>
		/// Adds this multiple of a part's HealthPerTile to Damage, for each tile of that part.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableFloat DamagePerTileHealth;
		[Serialize]
		[PortableHash]
		public BuffableFloat Radius;
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableTime Delay;
		[Serialize(Optional = true, ReadContentOnly = true)]
		[PortableHash]
		public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.Enemy) {Bullets = false};
		/// <summary>
		/// Radius is multiplied by EffectScale raised to this power: 0 leaves it unchanged, and
		/// with EffectScale 4 and exponent 0.5 it doubles.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public float RadiusEffectScaleExponent;
		
		public override async void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null)
				throw new ArgumentNullException(nameof(effectParams));
			int damage = Damage.GetValue(effectParams);
			float damagePerTileHealth = DamagePerTileHealth.GetValue(effectParams);
			float effectScaleRadius = Mathx.Pow(effectParams.EffectScale, RadiusEffectScaleExponent);
			float radius = Radius.GetValue(effectParams) * effectScaleRadius;
			// Zero damage or a non-positive radius after scaling ends the effect before any delay
			// is awaited.
			if (damage == 0 || radius <= 0)
				return;
			// Keeps the parameters retained across the await below; the handle is disposed when
			// the method exits.
			using var _ = effectParams.Retain();
			Vector2 worldLoc = await DoDelay(Delay.GetValue(effectParams), effectParams.WorldPoint, effectParams.HitShip, effectParams.Sim);
			// Mode damage factors read CurrentActionSourcePlayer, so all three passes run inside
			// this scope.
			using (effectParams.Sim.PushCurrentActionSourcePlayer(effectParams))
			{
				float falloff = Falloff.GetValue(effectParams);
				if (Filter.Shields)
					DamageShields(effectParams.Sim, worldLoc, effectParams.SourceShip, effectParams.TargetShip, damage,
						radius, falloff, effectParams.EffectScale);
				if (Filter.Ships)
					DamageShips(effectParams.Sim, worldLoc, effectParams.SourceShip, effectParams.TargetShip, damage,
						damagePerTileHealth, radius, falloff, effectParams.EffectScale);
				if (Filter.Bullets)
					DamageBullets(effectParams.Sim, worldLoc, effectParams.SourceShip, damage, radius, falloff,
						effectParams.EffectScale);
			}
		}

		private void DamageShips(SimRoot sim, Vector2 worldLoc, Ship sourceShip, Ship targetShip, int damage,
			float damagePerTileHealth, float radius, float falloff, float effectScale)
		{
			var testArea = new Circle(worldLoc, radius);
			using var ships = TempList<Ship>.Alloc();
			sim.Ships.FindIntersectingWith(testArea, true, ships);
			foreach (var ship in ships)
			{
				// The mode scales the damage by who hits whom.
				if (Filter.ValidateHitShip(ship, sourceShip, targetShip))
					DamageShip(ship, worldLoc, sourceShip, targetShip, damage, damagePerTileHealth, radius, falloff,
						effectScale * sim.Mode.GetDamageFactor(sim.CurrentActionSourcePlayer, ship.Metadata.PlayerIndex));
			}
		}

		/// <summary>
		/// Hits each part under a tile whose center lies strictly inside the radius, once per such
		/// tile, so a part covering three tiles in range takes three hits. effectScale already
		/// includes the mode's damage factor.
		/// </summary>
		private void DamageShip(Ship ship, Vector2 worldLoc, Ship sourceShip, Ship targetShip, int damagePerTile,
			float damagePerTileHealth,
			float radius, float falloff, float effectScale)
		{
			Vector2 shipLoc = ship.Physics.TransformPointFromWorld(worldLoc);
			// Bounds of the tile square around the impact in ship space; e.g. impact x 0.3 with
			// radius 1 gives columns -1 to 1.
			int minXi = (int)Mathx.Floor(shipLoc.X - radius);
			int maxXi = (int)Mathx.Floor(shipLoc.X + radius);
			int minYi = (int)Mathx.Floor(shipLoc.Y - radius);
			int maxYi = (int)Mathx.Floor(shipLoc.Y + radius);
			float radiusSq = radius.Squared();
			using var positions = TempList<(IntVector2 Pos, float SquaredDist)>.Alloc();
			for (int y = minYi; y <= maxYi; ++y)
			for (int x = minXi; x <= maxXi; ++x)
			{
				Vector2 worldSpace = new(x + 0.5f, y + 0.5f);

				float distSq = worldSpace.DistanceSquaredTo(shipLoc);
				if (distSq < radiusSq)
					positions.Add((new IntVector2(x, y), distSq));
			}

			// Tiles are hit nearest first.
			positions.Sort((a, b) => a.SquaredDist.CompareTo(b.SquaredDist));
			for (int i = 0; i < positions.Count; ++i)
			{
				IntVector2 tilePos = positions[i].Pos;
				var part = ship.Parts[tilePos];
				if (part == null)
					continue;
				if (!Filter.ValidateHitShipAndPart(part, sourceShip, targetShip))
					continue;
				float dist = Mathx.Sqrt(positions[i].SquaredDist);
				// With radius 2, a tile at distance 1 and falloff 1, this is 0.5; at the impact it
				// is 1.
				float distScale = Mathx.Pow(Mathx.InverseLerp(radius, 0f, dist), falloff);
				int effectiveDamage = damagePerTile + (int)(damagePerTileHealth * part.Rules.HealthPerTile);
				// E.g. Damage 10, no health term, distScale 0.5 and effectScale 1 give 5; the cast
				// truncates toward zero.
				int tileDamage = (int)(effectiveDamage * distScale * effectScale);
				if (tileDamage != 0)
					part.OnHit(tileDamage);
			}
		}

		/// <summary>
		/// Finds shields through their physics fixtures rather than the ship list. Damage lands at
		/// sample points along each shield's arc, so a longer arc near the blast takes more hits.
		/// </summary>
		private void DamageShields(SimRoot sim, Vector2 worldLoc, Ship sourceShip, Ship targetShip, int damagePerMeter,
			float radius, float falloff, float effectScale)
		{
			var testArea = new Circle(worldLoc, radius);
			var testBounds = testArea.BoundingRect;
			var aabb = (AABB)testBounds;
			using var shieldsToDamage = TempList<(ArcShield Shield, float SquaredDist)>.Alloc();
			sim.PhysicsWorld.QueryAABB(f => {
				if (!Filter.Shields)
					return false;
				// A shield has its fixture only while it is operational.
				if (!(f.UserData is ArcShield shield))
					return false;
				if (!Filter.ValidateHitShip(shield.Ship, sourceShip, targetShip))
					return false;
				// Both the circle test and the sector-distance test must pass, so a shield is collected
				// when any of its sector, such as its rim, lies within the radius, wherever its centre
				// lies.
				if (!new Circle(worldLoc, radius).Intersects(shield.WorldSector.Circle))
					return false;
				float distSq = shield.WorldSector.DistanceSquaredTo(worldLoc);
				float radiusSq = radius.Squared();
				if (distSq > radiusSq)
					return false;
				shieldsToDamage.Add((shield, distSq));
				return false;
			}, ref aabb);
			// Shields are damaged nearest first, by the distance to their sector.
			shieldsToDamage.Sort((a, b) => a.SquaredDist.CompareTo(b.SquaredDist));
			float radiusSquared = radius.Squared();
			for (int i = 0; i < shieldsToDamage.Count; ++i)
			{
				ArcShield shield = shieldsToDamage[i].Shield;
				Sector shieldSector = shield.WorldSector;
				var radiansUsed = shieldSector.ArcLength;
				// The arc is cut into ceil(ArcLength) equal slices, each hit at its middle; an arc
				// length of 2.5 gives 3 slices weighted about 0.833 each, so full-strength hits
				// total about 2.5 times damagePerMeter.
				var splits = (int)Mathx.Ceiling(radiansUsed);
				var splitSize = shieldSector.Arc.Width / splits;
				var magnitudeMul = radiansUsed / splits;
				for (var s = 0; s < splits; ++s)
				{
					Direction shieldAngle = shieldSector.Arc.NearEdge + (float)(s * splitSize + splitSize / 2);
					var shieldDamageLocWorld = shieldSector.Circle.FindPointAtDirection(shieldAngle);
					var distSq = shieldDamageLocWorld.DistanceSquaredTo(worldLoc);
					// Sample points on or beyond the radius are skipped, even though their shield
					// was collected.
					if (distSq >= radiusSquared)
						continue;
					var dist = Mathx.Sqrt(distSq);
					float distScale = Mathx.Pow(Mathx.InverseLerp(radius, 0f, dist), falloff);
					// Unlike ship damage, the mode's damage factor is applied here, per shield
					// owner.
					int shieldDamage = (int)(damagePerMeter * distScale * magnitudeMul * effectScale
						* sim.Mode.GetDamageFactor(sim.CurrentActionSourcePlayer, shield.Ship.Metadata.PlayerIndex));
					if (shieldDamage != 0)
						shield.OnHit(shieldDamageLocWorld, shieldDamage);
				}
			}
		}

		private void DamageBullets(SimRoot sim, Vector2 worldLoc, Ship sourceShip, int damage, float radius,
			float falloff,
			float effectScale)
		{
			var testArea = new Circle(worldLoc, radius);
			using var bullets = TempList<Geo<BulletTargetable, Vector2>>.Alloc();
			sim.Bullets.TargetableBullets.FindIntersectsWith(testArea, bullets);
			float radiusSq = radius.Squared();
			foreach (var (targetable, loc) in bullets)
			{
				var locDistSq = loc.DistanceSquaredTo(worldLoc);
				// A bullet is hit only if its position lies strictly within the radius and the
				// filter accepts it; no mode damage factor applies.
				bool isValidTarget = locDistSq < radiusSq && Filter.ValidateHitBullet(targetable, sourceShip);
				if (!isValidTarget)
					continue;
				var dist = worldLoc.DistanceTo(loc);
				float distScale = Mathx.Pow(Mathx.InverseLerp(radius, 0f, dist), falloff);
				int bulletDamage = (int)(damage * distScale * effectScale);
				if (bulletDamage != 0)
					targetable.OnHit(bulletDamage);
			}
		}
	}
}
