/*
 * Sets random fires around a hit point, after an optional delay, on the ships the filter accepts.
 * DoEffect scales the chance and the radius and then waits out the delay. For each ship in the
 * circle, it converts the point to ship space and calls StartFires. StartFires rolls once per
 * eligible tile, with the chance weighted by ((radius - dist) / radius) to the power of Falloff.
 */
using System;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "AreaFires")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class AreaFiresEffectRules : HitEffectRules
	{
		/// <summary>
		/// Chance compared with the ship's random draw for each tile; it scales linearly with
		/// EffectScale, while the radius uses RadiusEffectScaleExponent.
		/// </summary>
		[Serialize]
		[PortableHash]
		public BuffableFloat FireChancePerTile;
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
		public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.Enemy);
		[Serialize(Optional = true)]
		[PortableHash]
		public float RadiusEffectScaleExponent;
		
		public override async void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null)
				throw new ArgumentNullException(nameof(effectParams));
			float fireChancePerTile = FireChancePerTile.GetValue(effectParams) * effectParams.EffectScale;
			float effectScaleRadius = Mathx.Pow(effectParams.EffectScale, RadiusEffectScaleExponent);
			float radius = Radius.GetValue(effectParams) * effectScaleRadius;
			// A non-positive chance or radius ends the effect before any delay is awaited.
			if (fireChancePerTile <= 0 || radius <= 0)
				return;
			using var _ = effectParams.Retain();
			Vector2 worldLoc = await DoDelay(Delay.GetValue(effectParams), effectParams.WorldPoint, effectParams.HitShip, effectParams.Sim);
			var testArea = new Circle(worldLoc, radius);
			using var ships = TempList<Ship>.Alloc();
			effectParams.Sim.Ships.FindIntersectingWith(testArea, true, ships);
			foreach (var ship in ships)
			{
				if (!Filter.ValidateHitShip(ship, effectParams.SourceShip, effectParams.TargetShip))
					continue;
				Vector2 shipLoc = ship.Physics.TransformPointFromWorld(worldLoc);
				// Pushed for each ship and disposed at the end of each loop pass.
				using var _2 = ship.Sim.PushCurrentActionSourcePlayer(effectParams);
				// The mode scales the chance by who hits whom.
				float fireChanceFactor = ship.Sim.Mode.GetFireChanceFactor(effectParams.SourcePlayerIndex, ship.Metadata.PlayerIndex);
				StartFires(ship, shipLoc, effectParams.SourceShip, effectParams.TargetShip, fireChancePerTile * fireChanceFactor, radius, Falloff.GetValue(effectParams));
			}
		}

		/// <summary>
		/// Visits tiles row by row, not by distance. A tile is skipped when its center is not
		/// strictly inside the radius, when no fire can be added there, or when the filter rejects
		/// the part that CanAddFireAt reports.
		/// </summary>
		private void StartFires(Ship ship, Vector2 shipLoc, Ship sourceShip, Ship targetShip, float fireChancePerTile, float radius, float fireFalloff)
		{
			int minXi = (int)Mathx.Floor(shipLoc.X - radius);
			int maxXi = (int)Mathx.Floor(shipLoc.X + radius);
			int minYi = (int)Mathx.Floor(shipLoc.Y - radius);
			int maxYi = (int)Mathx.Floor(shipLoc.Y + radius);
			float radiusSq = radius.Squared();
			for (int y = minYi; y <= maxYi; ++y)
			for (int x = minXi; x <= maxXi; ++x)
			{
				Vector2 worldSpace = new(x + 0.5f, y + 0.5f);
				float distSq = worldSpace.DistanceSquaredTo(shipLoc);
				var pos = new IntVector2(x, y);
				if (distSq >= radiusSq || !ship.Fires.CanAddFireAt(pos, out var part) || !Filter.ValidateHitShipAndPart(part, sourceShip, targetShip))
					continue;
				var dist = Mathx.Sqrt(distSq);
				float diminishingFactor = Mathx.Pow(Mathx.InverseLerp(radius, 0f, dist), fireFalloff);
				// E.g. chance 0.4, falloff 1 and a tile at half the radius give 0.2.
				float fireChance = fireChancePerTile * diminishingFactor;
				if (ship.Rand.Single() < fireChance)
					ship.Fires.AddFire(pos);
			}
		}
	}
}
