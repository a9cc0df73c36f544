using System;
using Garvetix.Bullets.Targeting;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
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
	}
}
