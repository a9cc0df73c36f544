/*
 * Stuns crew inside a circle around a hit, after an optional delay. DoEffect resolves the duration
 * range and the scaled radius, waits out the delay with the parameters retained, then takes either
 * the hit ship alone or every ship the circle intersects. Each ship the filter accepts goes to
 * StunCrewInside with the circle in that ship's coordinates, where crew get a random stun
 * shortened by distance from the center.
 */
using Halfling;
using Halfling.Timing;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Garvetix.Ships;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	[SerialDerivedType(TypeName = "AreaCrewStun")]
	class AreaCrewStunEffectRules : HitEffectRules
	{
		[Serialize, PortableHash]
		public Range<BuffableTime>  Duration;
		[Serialize, PortableHash]
		public BuffableFloat        Radius;
		[Serialize(Optional=true), PortableHash]
		public BuffableTime         Delay;
		/// <summary>
		/// With the default exponent of 0 the effect scale leaves the radius unchanged, since any
		/// scale raised to 0 is 1; an exponent of 1 scales the radius linearly.
		/// </summary>
		[Serialize(Optional=true), PortableHash]
		public float                RadiusEffectScaleExponent = 0f;
		/// <summary>
		/// Exponent on the linear distance factor in StunCrewInside; 1 gives a straight linear
		/// fall-off, larger values shrink stuns away from the center faster.
		/// </summary>
		[Serialize(Optional=true), PortableHash]
		public BuffableFloat        Falloff = 1f;
		[Serialize(Optional=true), PortableHash]
		public bool                 Cumulative = false;
		[Serialize(Optional=true), PortableHash]
		public bool                 HitShipOnly = false;
		[Serialize(Optional=true, ReadContentOnly=true), PortableHash]
		public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.Enemy);
		
		public override async void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null) { throw new System.ArgumentNullException(nameof(effectParams)); }
				
			var duration = new Range<Time>(Duration.Min.GetValue(effectParams), Duration.Max.GetValue(effectParams));
			// A maximum of zero or less could only produce non-positive stuns, so nothing is done.
			if (duration.Max <= 0) { return; }
			
			float radiusEffectScale = Mathx.Pow(effectParams.EffectScale, RadiusEffectScaleExponent);
			float radius = Radius.GetValue(effectParams) * radiusEffectScale;
			if (radius <= 0) { return; }
			
			// Retaining keeps the parameters usable after the awaited delay, and the circle is
			// centered on the point DoDelay returns rather than the original hit point.
			using (effectParams.Retain())
			{
			Vector2 worldPoint = await DoDelay(Delay.GetValue(effectParams), effectParams.WorldPoint, effectParams.HitShip, effectParams.Sim);
			var effectCircle = new Circle(ref worldPoint, radius);

			if (HitShipOnly)
			{
				if (effectParams.HitShip != null)
				{
					if (Filter.ValidateHitShip(effectParams.HitShip, effectParams.SourceShip, effectParams.TargetShip))
					{
						// The world circle is moved into the ship's grid coordinates so cell
						// indices and crew locations compare directly.
						var shipCircle = effectParams.HitShip.DetTransformShapeFromWorld(effectCircle);
						StunCrewInside(effectParams.Sim, effectParams.HitShip, shipCircle, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, effectParams.Flags, duration, Falloff.GetValue(effectParams));
					}
				}
			}
			else
			{
				using (var nearbyShips = TempList<Ship>.Alloc())
				{
					effectParams.Sim.Ships.DetFindIntersectingWith(effectCircle, nearbyShips, onlyAlwaysSimulating:false);
					foreach (var nearbyShip in nearbyShips)
					{
						if (Filter.ValidateHitShip(nearbyShip, effectParams.SourceShip, effectParams.TargetShip))
						{
							var shipCircle = nearbyShip.DetTransformShapeFromWorld(effectCircle);
							using (effectParams.Sim.PushCurrentActionSourcePlayer(effectParams))
							{
								StunCrewInside(effectParams.Sim, nearbyShip, shipCircle, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, effectParams.Flags, duration, Falloff.GetValue(effectParams));
							}
						}
					}
				}
			}
			}
		}
		
		private void StunCrewInside(SimRoot sim, Ship ship, Circle shipCircle, Ship sourceShip, int? sourcePlayerIndex, Ship targetShip, HitEffectFlags flags, Range<Time> duration, float falloff)
		{
			int minX = (int)Mathx.Floor(shipCircle.Center.X - shipCircle.Radius);
			int maxX = (int)Mathx.Floor(shipCircle.Center.X + shipCircle.Radius);
			int minY = (int)Mathx.Floor(shipCircle.Center.Y - shipCircle.Radius);
			int maxY = (int)Mathx.Floor(shipCircle.Center.Y + shipCircle.Radius);
			// Cells are pre-filtered against the radius plus one so crew near the edge of a cell
			// whose center lies just outside are still examined: for radius 2, a cell center 2.5
			// away passes because 6.25 is under 9. The exact test is on each crew location below.
			float radiusSquared = (shipCircle.Radius + 1).Squared();
			
			using (var hitParts = TempDictionary<Part, int>.Alloc())
			{
				for (int y = minY; y <= maxY; y++)
				{
					for (int x = minX; x <= maxX; x++)
					{
						var loc = new Vector2(x + 0.5f, y + 0.5f);
						float distSquared = loc.DistanceSquaredTo(shipCircle.Center);
						if (distSquared >= radiusSquared) { continue; }
						
						var crew = ship.Crew.GetCrewAt(x, y);
						for (int i = 0; i < crew.Count; i++)
						{
							var c = crew[i];
							if (!Filter.ValidateHitShipAndPart(c.CurrentPart, sourceShip, targetShip)) { continue; }

							float dist = c.Location.DistanceTo(shipCircle.Center);
							if (dist > shipCircle.Radius) { continue; }
							
							// Inverse-lerping from the radius to 0 gives 1 at the center and 0 at
							// the edge; radius 4, distance 1 and falloff 1 give 0.75, falloff 2
							// gives 0.5625.
							float amountFactor = Mathx.Pow(Mathx.InverseLerp(shipCircle.Radius, 0, dist), falloff);
							// Crew exactly on the edge get factor 0 and are skipped.
							if (amountFactor <= 0) { continue; }
							
							// The duration is drawn from the range with the simulation's own
							// random source, then scaled by the factor.
							Time stunDuration = (sim.Rand.Time(duration) * amountFactor);
							
							c.Stun(stunDuration, Cumulative);
						}
					}
				}
			}
		}
	}
}
