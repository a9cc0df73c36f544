/*
 * Drains one resource type from ship parts within a circle around a hit, or fills it when amounts
 * are negative, after an optional delay. DoEffect resolves the per-part amount, fraction and
 * scaled radius, waits out the delay with the parameters retained, and hands each intersecting
 * ship the filter accepts to DrainResourcesFrom in ship coordinates. DrainResourcesFrom first
 * settles one signed amount per part from the cells inside the circle, then applies it to that
 * part's drainable storages and plays the optional media where anything changed.
 */
using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.PortableHashing;
using Halfling.Timing;
using Halfling.Pooling;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Data;
using Garvetix.Simulation.MediaEffects;

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	[SerialDerivedType(TypeName = "AreaResourceDrain")]
	internal class AreaResourceDrainEffectRules : HitEffectRules
	{
		[Serialize, PortableHash]
		public ID<ResourceRules>    ResourceType;
		[Serialize(Optional=true), PortableHash]
		public BuffableInt          AmountPerPart;
		[Serialize(Optional=true), PortableHash]
		public BuffableFloat        FractionPerPart;
		[Serialize, PortableHash]
		public BuffableFloat        Radius;
		[Serialize(Optional=true), PortableHash]
		public BuffableTime         Delay;
		[Serialize(Optional=true), PortableHash]
		public float                RadiusEffectScaleExponent = 0;
		[Serialize(Optional=true), PortableHash]
		public BuffableFloat        Falloff = 1f;
		[Serialize(Optional=true, ReadContentOnly=true), PortableHash]
		public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.Enemy);
		/// <summary>
		/// Played once for each part whose storages actually changed.
		/// </summary>
		[Serialize(Optional=true)]
		public MultiMediaEffectRules MediaEffectsOnDrain = null;

		public override async void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null) { throw new ArgumentNullException(nameof(effectParams)); }

			int amountPerPart = AmountPerPart.GetValue(effectParams);
			float fractionPerPart = FractionPerPart.GetValue(effectParams);
			
			float radiusEffectScale = Mathx.Pow(effectParams.EffectScale, RadiusEffectScaleExponent);
			float radius = Radius.GetValue(effectParams) * radiusEffectScale;
			
			// Either amount source alone is enough; with both zero, or a non-positive radius, no
			// part could change.
			if ((amountPerPart == 0 && fractionPerPart.Equals(0f)) || radius <= 0) { return; }
			
			using (effectParams.Retain())
			{
			Vector2 worldPoint = await DoDelay(Delay.GetValue(effectParams), effectParams.WorldPoint, effectParams.HitShip, effectParams.Sim);

			var effectCircle = new Circle(ref worldPoint, radius);
			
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
							DrainResourcesFrom(effectParams.Sim, nearbyShip, shipCircle, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, effectParams.Flags,
								amountPerPart, fractionPerPart, effectParams.EffectScale, Falloff.GetValue(effectParams), effectParams.Buffs);
						}
					}
				}
			}
			}
		}
		
		private void DrainResourcesFrom(SimRoot sim, Ship ship, Circle shipCircle, Ship sourceShip, int? sourcePlayerIndex, Ship targetShip, HitEffectFlags flags, int amountPerPart, float fractionPerPart, float drainFactor, float falloff, System.Collections.Generic.Dictionary<BuffType, float> buffs)
		{
			int minX = (int)Mathx.Floor(shipCircle.Center.X - shipCircle.Radius);
			int maxX = (int)Mathx.Floor(shipCircle.Center.X + shipCircle.Radius);
			int minY = (int)Mathx.Floor(shipCircle.Center.Y - shipCircle.Radius);
			int maxY = (int)Mathx.Floor(shipCircle.Center.Y + shipCircle.Radius);
			// Only cells whose centers fall strictly inside the exact radius count, because parts
			// are looked up by cell.
			float radiusSquared = shipCircle.Radius.Squared();
			
			using (var hitParts = TempDictionary<Part, int>.Alloc())
			{
				for (int y = minY; y <= maxY; y++)
				{
					for (int x = minX; x <= maxX; x++)
					{
						var loc = new Vector2(x + 0.5f, y + 0.5f);
						float distSquared = loc.DistanceSquaredTo(shipCircle.Center);
						if (distSquared >= radiusSquared) { continue; }
						
						var part = ship.Parts[x, y];
						if (part == null) { continue; }
						if (!Filter.ValidateHitShipAndPart(part, sourceShip, targetShip)) { continue; }

						float dist = Mathx.Sqrt(distSquared);
						float amountFactor = Mathx.Pow(Mathx.InverseLerp(shipCircle.Radius, 0, dist), falloff);
						
						// The flat amount is scaled by distance, effect scale and the mode's drain
						// factor between the two players, then truncated toward zero by the cast.
						int actualAmount = (int)(amountPerPart * amountFactor * drainFactor * sim.Mode.GetResourceDrainFactor(sourcePlayerIndex, ship.Metadata.PlayerIndex));
						
						if (!fractionPerPart.Equals(0f))
						{
							foreach (var storage in BaseResourceStorage.GetAllSimpleStoragesOfTypeOnPart(ResourceType, part))
							{
								if (!storage.IsDrainable) { continue; }
								// Each drainable storage adds a share of its capacity: fraction
								// 0.1 on a 200-capacity storage at factor 1 adds 20.
								actualAmount += (int)(fractionPerPart * amountFactor * drainFactor * storage.MaxResources);
							}
						}
						
						if (actualAmount != 0)
						{
							// A part spanning several cells keeps its strongest value rather than
							// a sum, so cells giving 3 and 5 leave 5, and for negative amounts the
							// most negative wins. A missing entry reads as 0 and only nonzero
							// amounts are written, so no stored amount is ever 0.
							hitParts.TryGetValue(part, out var prevAmount);
							hitParts[part] = actualAmount < 0 ? Mathx.Min(actualAmount, prevAmount) : Mathx.Max(actualAmount, prevAmount);
						}
					}
				}
				
				foreach (var (part, amount) in hitParts)
				{
					int remainingToDrain = amount;
					foreach (var storage in BaseResourceStorage.GetAllSimpleStoragesOfTypeOnPart(ResourceType, part))
					{
						if (!storage.IsDrainable) { continue; }
						if (amount >= 0)
						{
							// Positive amounts take at most what each storage holds, moving on to
							// the next storage until used up.
							int change = Mathx.Min(remainingToDrain, storage.Resources);
							storage.AddResources(-change);
							remainingToDrain -= change;
							if (remainingToDrain <= 0) { break; }
						}
						else
						{
							// Negative amounts add resources; Resources minus MaxResources is the
							// negative free space, so -10 against a storage at 95 of 100 gives
							// change -5, adding 5 and leaving -5 for the next storage.
							int change = Mathx.Max(remainingToDrain, storage.Resources - storage.MaxResources);
							storage.AddResources(-change);
							remainingToDrain -= change;
							if (remainingToDrain >= 0) { break; }
						}
					}
					
					// An unchanged remainder means every storage was already empty or full, so no
					// media plays.
					if (remainingToDrain != amount && MediaEffectsOnDrain != null)
					{
						var location = ship.TransformPointToWorld(((Rect)part.Rect).Center);
						var rotation = ship.TransformRotationToWorld(part.Direction);
						var media = MultiMediaEffectNode.Alloc(MediaEffectsOnDrain, ship.Sim, location, rotation, ship.WorldUniformScale);
						media.Parameters.AddBuffs(buffs);
						// The body's velocity at the part's world point makes the media move with
						// the ship.
						media.Parameters.FrameOfReference = ship.Physics.Body.GetLinearVelocityFromWorldPoint(location);
						media.Parameters.WorldVelocity = media.Parameters.FrameOfReference;
						// Intensity is the share actually applied: 10 requested with 4 left gives
						// 0.6; amount is never 0 here.
						media.Parameters.Intensity = 1f - (float)remainingToDrain / (float)amount;
						media.Parameters.RoofOpacity = ship.Renderer.RoofOpacity;
						media.Parameters.SourceLocation = ship.TransformPointToWorld(shipCircle.Center);
						media.Parameters.SourceShip = sourceShip;
						media.Parameters.HitPart = part;
						media.PlayOneShot();
					}
				}
			}
		}
	}
}
