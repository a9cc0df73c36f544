using System;
using Garvetix.Bullets;
using Garvetix.Bullets.Hits;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Halfling;
using System.Collections.Generic;
using Garvetix.Ships.Parts.Defenses;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Timing;
#nullable enable

namespace Garvetix.Simulation.HitEffects
{
	/// <summary>
	/// Explosive effect whose total amount is split evenly over radial slices around the hit point;
	/// each affected object draws from the slices its angular span covers, nearest objects first.
	/// </summary>
	internal abstract class BaseExplosiveEffectRules<TProxy, THitInfo> : HitEffectRules
		where TProxy : struct, BaseExplosiveEffectRules<TProxy, THitInfo>.IProxy
	{
		public interface IProxy
		{
			float Distance { get; }
			/// <summary>
			/// Inclusive slice indices; Max may exceed NumSlices - 1 and is wrapped back into range
			/// when read.
			/// </summary>
			Range<int> SliceRange { get; }
			int RemainingPoints { get; }
			int MaxPoints { get; }

			float Absorption { get; }
			float Resistance { get; }

			Ship? AnchorShip { get; }

			void OnHit(SimRoot sim, int amount, EffectInfo effectInfo, HitEffectParams effectParams, THitInfo hitInfo);
		}

		public struct EffectInfo
		{
			public Vector2 WorldLoc;
			public int NumSlices;
			public float SliceOffset;

			public EffectInfo(Vector2 worldLoc, int numSlices, float sliceOffset)
			{
				WorldLoc = worldLoc;
				NumSlices = numSlices;
				SliceOffset = sliceOffset;
			}
		}

		/// <summary>
		/// Where a blast meets an arc shield that covers it: the point of the shield's arc in the
		/// blast's direction from the shield's center, and the squared distance from the blast to
		/// that point.
		/// </summary>
		protected struct InShieldInfo
		{
			public Vector2 ShieldPoint;
			public float Distance;

			public InShieldInfo(Vector2 shieldPoint, float distance)
			{
				ShieldPoint = shieldPoint;
				Distance = distance;
			}
		}

		[Serialize]
		[PortableHash]
		public BuffableFloat Radius;
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableInt? Slices;

		/// <summary>Optional</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		private BuffableTime Delay;
		/// <summary>Optional</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableTime ExpandDuration;
		/// <summary>
		/// Optional; LSS default: 0
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableFloat ExpandStartRadius;
		/// <summary>
		/// Optional; LSS default: 1
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableFloat ExpandIncrement = (BuffableFloat)1f;
		/// <summary>
		/// Optional; LSS default: 0
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableFloat ExpandLoss;
		/// <summary>
		/// Optional; LSS default: 0
		/// 
		/// <para>Use this to change the exponent of the curve that determines how the intensity of this effect changes
		/// based on the scale of the explosion, 1f = linear (double scale -> double intensity), 2f = quadratic
		/// (double scale -> quadruple intensity), 0.5f = square root (double scale -> one and a half times intensity)
		/// </para>
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public float RadiusEffectScaleExponent;

		protected abstract int GetTotalAmount(HitEffectParams effectParams);
		protected abstract THitInfo GetHitInfo(HitEffectParams effectParams);
		protected abstract void FindAffectedObjects(List<TProxy> objects, EffectInfo effectInfo, float maxRadius,
			HitEffectParams effectParams);


		/// <summary>
		/// Async void: the effect may await a delay and expansion intervals, so it outlives the
		/// call; effectParams is retained until it ends.
		/// </summary>
		public override async void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null) throw new ArgumentNullException(nameof(effectParams));
			
			// Negative totals are kept; their sign is split off below so slices always hold
			// positive amounts.
			var totalValue = (int)(GetTotalAmount(effectParams) * effectParams.EffectScale);
			// With EffectScale 2 and exponent 0.5 the radius scales by about 1.41; exponent 0 (the
			// default) leaves the radius unscaled.
			var radiusEffectScale = effectParams.EffectScale.Pow(RadiusEffectScaleExponent);
			var radius = Radius.GetValue(effectParams) * radiusEffectScale;
			var expandLoss = ExpandLoss.GetValue(effectParams);
			
			if (totalValue == 0 || radius <= 0) return;
			
			var hitInfo = GetHitInfo(effectParams);
			var sim = effectParams.Sim;
			
			// Calculate the number of radial slices (so we can have a ring of shields instead of a single one in the middle)
			using var slices = TempList<(int Remaining, int Total)>.Alloc();
			var totalAbsAmount = totalValue.Abs();
			var amountSign = totalValue.Sign();
			InitSlices(slices, totalAbsAmount, radius, effectParams);
			
			Ship? anchorShip;
			// Retained before the delay so effectParams stays usable after the await.
			using var _ = effectParams.Retain();
			anchorShip = effectParams.HitShip;

			var effectLoc = await DoDelay(Delay.GetValue(effectParams), effectParams.WorldPoint, effectParams.HitShip, sim);
			var effectInfo = new EffectInfo(effectLoc, slices.Count, (float)sim.Rand.Angle(Angle.Zero, (Angle)(MathF.PI * 2)));
			
			void DoEffectStep(float stepRadius)
			{
				using var _ = sim.PushCurrentActionSourcePlayer(effectParams);
				using var objects = TempList<TProxy>.Alloc();
				FindAffectedObjects(objects, effectInfo, stepRadius, effectParams);
				// We need to sort the affected objects by distance so the closest ones get priority when damage/effect capacity runs out
				objects.Sort((obj1, obj2) => obj1.Distance.CompareTo(obj2.Distance));

				for (var i = 0; i < objects.Count && totalAbsAmount > 0; i++)
				{
					var obj = objects[i];
					if (obj.AnchorShip != null) anchorShip = obj.AnchorShip;
					// A positive amount uses the object's remaining points; a negative one uses
					// its missing points, e.g. MaxPoints 100 and RemainingPoints 70 give 30.
					var objRemainingPoints = amountSign > 0 ? obj.RemainingPoints : obj.MaxPoints - obj.RemainingPoints;
					if (objRemainingPoints <= 0)
						continue;
						
					var sliceRange = obj.SliceRange;
					var totalAvailableSlicePoints = GetAvailableSlicePoints(slices, sliceRange);
					var resistance = obj.Resistance;
					// Infinite resistance blocks the whole span: the object takes nothing and its
					// slices are emptied.
					if (float.IsPositiveInfinity(resistance))
					{
						// Zero out the affected slices:
						totalAbsAmount -= DrainSlices(totalAvailableSlicePoints, slices, sliceRange, totalAvailableSlicePoints);
						continue;
					}
					var resistanceFactor = 1 - resistance;
					// With 100 available points, resistance 0.25 and absorption 1, the object can
					// take at most 75.
					var amountMax = (int)(totalAvailableSlicePoints * resistanceFactor * obj.Absorption);
					var amountActual = Mathx.Min(objRemainingPoints, amountMax);

					if (amountActual <= 0) continue;

					obj.OnHit(sim, amountActual * amountSign, effectInfo, effectParams, hitInfo);

					// Dividing by the resistance factor drains the resisted share too, so 75 taken
					// at resistance 0.25 removes 100 from the slices.
					var valueDrained = (int)(amountActual / resistanceFactor);
					totalAbsAmount -= DrainSlices(valueDrained, slices, sliceRange, totalAvailableSlicePoints);
				}
			}

			var expandDuration = (ExpandDuration.GetValue(effectParams) * radiusEffectScale);
			if (expandDuration > Time.Zero)
			{
				var expandStartRadius = ExpandStartRadius.GetValue(effectParams);
				var radiusDiff = radius - expandStartRadius;
				var expandIncrement = ExpandIncrement.GetValue(effectParams);
				// Radius 5, start 0 and increment 2 give 3 increments of thickness 5/3, so steps
				// run at radii 0, 1.67, 3.33 and 5.
				var extraIncrements = (int)Mathx.Ceiling(radiusDiff / expandIncrement);
				var extraIncrementThickness = radiusDiff / extraIncrements;
				var interval = (expandDuration / (Time)extraIncrements);
				// The loop is inclusive, so the full radius is always reached unless the slices
				// run dry first.
				for (int i = 0; i <= extraIncrements && totalAbsAmount > 0; i++)
				{
					var partialRadius = extraIncrementThickness * i + expandStartRadius;
					DoEffectStep(partialRadius);
					if (!expandLoss.Equals(0))
					{
						// Loss is a percentage, and for each radial slice the appropriate loss is applied individually.
						// The formula is remaining = (1 - (partialRadius / radius) * expandLoss) * totalAmount;
						// Expanded for all slices:
						for (var s = 0; s < slices.Count; s++)
						{
							var (partialRemaining, total) = slices[s];
							// Loss only lowers a slice, never restores it: with expandLoss 0.5 at
							// half radius a slice of total 100 is capped at 75.
							var clampedRemaining = Mathx.Min(partialRemaining, (int)((1 - partialRadius / radius * expandLoss) * total));
							slices[s] = (clampedRemaining, total);
						}
					}
					if (interval > Time.Zero)
					{
						// Saving is blocked while awaiting between steps, since in-progress
						// expansion state lives only in this method.
						using var halt = sim.Game.BlockGameSaving();
						// Later steps follow the anchor ship, which becomes the last object hit
						// that reports one.
						var newEffectLoc = await DoDelay(interval, effectInfo.WorldLoc, anchorShip, sim);
						effectInfo.WorldLoc = newEffectLoc;
					}
				}
			}
			else
			{
				DoEffectStep(radius);
			}
		}

		/// <summary>
		/// Splits totalAmount into sliceCount parts whose sum is exactly totalAmount.
		/// </summary>
		private void InitSlices(List<(int Remaining, int Total)> slices, int totalAmount, float radius,
			HitEffectParams effectParams)
		{
			// Without a configured count, slices scale with circumference: radius 2 gives
			// ceil(4π·2) = 26 slices.
			var sliceCount = Slices is { } buff ? buff.GetValue(effectParams) : (int) Mathx.Ceiling(MathF.PI * 2 * radius * 2);
			var remaining = totalAmount;
			// Divide the remaining amount by a descending number to get equal parts that sum up perfectly to the original number
			for (var i = sliceCount; i > 0; i--)
			{
				var part = remaining / i;
				slices.Add((part, part));
				remaining -= part;
			}
		}

		/// <summary>
		/// The edge slices on both sides are inclusive.
		/// </summary>
		protected Range<int> GetSliceRange(Circle worldCircle, EffectInfo effectInfo)
		{
			if (effectInfo.NumSlices == 1) return new(0, 0);
			var arc = Arc.FromCircleTangents(effectInfo.WorldLoc, worldCircle);
			// No tangent arc means the origin lies inside the circle, so every slice is covered.
			if (arc == null) return new(0, effectInfo.NumSlices - 1);
			return GetSliceRange(arc.Value, effectInfo);
		}

		protected Range<int> GetSliceRange(RotRect worldRect, EffectInfo effectInfo)
		{
			if (effectInfo.NumSlices == 1) return new(0, 0);
			if (worldRect.Contains(effectInfo.WorldLoc)) return new(0, effectInfo.NumSlices - 1);

			// Bounds the directions to all four corners to get the smallest arc covering the
			// rectangle.
			var arc = new Arc(effectInfo.WorldLoc.DirectionTo(worldRect.Corner1), Angle.Zero);
			var arc2 = new Arc(effectInfo.WorldLoc.DirectionTo(worldRect.Corner2), Angle.Zero);
			arc = Arc.BoundArcs(arc, arc2);
			var arc3 = new Arc(effectInfo.WorldLoc.DirectionTo(worldRect.Corner3), Angle.Zero);
			arc = Arc.BoundArcs(arc, arc3);
			var arc4 = new Arc(effectInfo.WorldLoc.DirectionTo(worldRect.Corner4), Angle.Zero);
			arc = Arc.BoundArcs(arc, arc4);

			return GetSliceRange(arc, effectInfo);
		}

		protected Range<int> GetSliceRange(Segment worldSeg, EffectInfo effectInfo)
		{
			if (effectInfo.NumSlices == 1) return new(0, 0);
			if (worldSeg.Contains(effectInfo.WorldLoc)) return new(0, effectInfo.NumSlices - 1);

			var arc = new Arc(effectInfo.WorldLoc.DirectionTo(worldSeg.Point1), Angle.Zero);
			var arc2 = new Arc(effectInfo.WorldLoc.DirectionTo(worldSeg.Point2), Angle.Zero);
			arc = Arc.BoundArcs(arc, arc2);
			return GetSliceRange(arc, effectInfo);
		}

		/// <summary>
		/// Where the blast meets <paramref name="shield"/> (emitted by <paramref name="emitter"/>),
		/// or null when the shield does not cover it: a shield stops what comes at it from outside
		/// its circle within its arc, so a blast inside the circle, or outside the arc as seen from
		/// the shield's center, passes it by.
		/// </summary>
		protected static InShieldInfo? GetArcShieldCoverSector(ArcShield shield, Part emitter, EffectInfo effectInfo)
		{
			if (emitter.Ship == null || !shield.IsOperational) return null;
			var sector = shield.WorldSector;
			var center = sector.Circle.Center;
			if (center.DistanceSquaredTo(effectInfo.WorldLoc) <= sector.Circle.Radius.Squared()) return null;
			var direction = center.DirectionTo(effectInfo.WorldLoc);
			if (!sector.Arc.Contains(direction)) return null;
			var shieldPoint = sector.Circle.FindPointAtDirection(direction);
			return new InShieldInfo(shieldPoint, shieldPoint.DistanceSquaredTo(effectInfo.WorldLoc));
		}

		/// <summary>
		/// The slices a shield covering the blast takes: those toward the two ends of its arc and
		/// everything between, as seen from the blast.
		/// </summary>
		protected Range<int> GetSliceRange(ArcShield shield, EffectInfo effectInfo)
		{
			var sector = shield.WorldSector;
			var end1 = sector.Circle.FindPointAtDirection(sector.Arc.NearEdge);
			var end2 = sector.Circle.FindPointAtDirection(sector.Arc.NearEdge + (float)sector.Arc.Width);
			return GetSliceRange(new Segment(end1, end2), effectInfo);
		}

		/// <summary>
		/// The one slice a point lies in (all of them when it is the blast point itself).
		/// </summary>
		protected Range<int> GetSliceRange(Vector2 worldPoint, EffectInfo effectInfo)
		{
			if (effectInfo.NumSlices == 1) return new(0, 0);
			if (worldPoint == effectInfo.WorldLoc) return new(0, effectInfo.NumSlices - 1);

			return GetSliceRange(new Arc(effectInfo.WorldLoc.DirectionTo(worldPoint), Angle.Zero), effectInfo);
		}

		private static Range<int> GetSliceRange(Arc arc, EffectInfo effectInfo)
		{
			// Adding the random offset rotates the slice grid so slice borders differ per
			// explosion.
			var start = arc.NearEdge + effectInfo.SliceOffset;
			var end = arc.NearEdge + arc.Width + effectInfo.SliceOffset;
			// Indices may go past NumSlices - 1; callers wrap them instead of clamping.
			var startSlice = (int) (start / Angle.Full * effectInfo.NumSlices);
			var endSlice = (int) (end / Angle.Full * effectInfo.NumSlices);
			return new(startSlice, endSlice);
		}

		private static int GetAvailableSlicePoints(List<(int Remaining, int Total)> slices, Range<int> sliceRange)
		{
			var sum = 0;
			for (var o = sliceRange.Min; o <= sliceRange.Max; o++)
			{
				// Wrapping lets a range that crosses angle zero still address the slices it spans.
				sum += slices[Mathx.Wrap(o, 0, slices.Count - 1)].Remaining;
			}

			return sum;
		}

		/// <summary>
		/// Drains points from the range in proportion to each slice's remaining share, never more
		/// than a slice holds; returns the amount actually drained.
		/// </summary>
		private static int DrainSlices(int points, List<(int Remaining, int Total)> slices, Range<int> sliceRange,
			int totalAvailableSlicePoints)
		{
			var drainedPoints = 0;
			for (var s = sliceRange.Min; s <= sliceRange.Max && totalAvailableSlicePoints > 0; s++)
			{
				var sliceIndex = Mathx.Wrap(s, 0, slices.Count - 1);
				var (remaining, total) = slices[sliceIndex];
				var fraction = (float)remaining / totalAvailableSlicePoints;
				// Rounding up ensures small shares still drain, at the cost of later slices in the
				// range taking less.
				var distribution = Mathx.Min((int)(points * fraction).Ceiling(), remaining);
				slices[sliceIndex] = (remaining - distribution, total);
				points -= distribution;
				// Shrinking the denominator with each slice lets the remaining slices share what
				// is left of points.
				totalAvailableSlicePoints -= remaining;
				drainedPoints += distribution;
			}

			return drainedPoints;
		}
	}
}
