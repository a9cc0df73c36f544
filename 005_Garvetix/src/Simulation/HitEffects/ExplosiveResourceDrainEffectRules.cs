/*
 * Drains a resource type from objects caught in an explosion. The base explosive rules get the
 * total from GetTotalAmount, which scales TotalDrain by the mode's damage factor. They get targets
 * from FindAffectedObjects, which gathers ship storages and, if the filter allows, shields within
 * the radius. Each target is wrapped in a Proxy that reports its remaining and maximum points.
 * Proxy.OnHit takes the assigned amount from the storage or records it on a drain sink, then
 * optionally plays a media effect scaled by that amount.
 */
using System.Collections.Generic;

using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Resources;
using Garvetix.Simulation.MediaEffects;

using Halfling;
using Halfling.PortableHashing;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Dynamics;

using System;
using System.Runtime.InteropServices;

using Garvetix.Ships.Crew;

using Halfling.Timing;
using Halfling.Pooling;

#pragma warning disable CS9082 // A field of type 'T' is accessed via a ref readonly returning member. The field won't be defensively copied.
namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "ExplosiveResourceDrain"), ReflectivePortableHashing(Explicit = true)]
	internal partial class ExplosiveResourceDrainEffectRules : BaseExplosiveEffectRules<ExplosiveResourceDrainEffectRules.Proxy, ExplosiveResourceDrainEffectRules>
	{
		/// <summary>
		///		Describes which objects will be impacted by this effect.
		/// </summary>
		[Serialize(Optional = true, ReadContentOnly = true), PortableHash]
		public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.Enemy) { Shields = false };

		/// <summary>
		///		The resource type whose stocks are to be drained.
		/// </summary>
		[Serialize, PortableHash]
		public ID<ResourceRules> ResourceType;

		/// <summary>
		///		The maximum total amount of resources of ResourceType to be drained.
		/// </summary>
		[Serialize, PortableHash]
		public BuffableInt TotalDrain;

		/// <summary>
		/// When this is null, OnHit drains without playing any media effect.
		/// </summary>
		[Serialize(Optional = true)]
		public MultiMediaEffectRules MediaEffectsOnDrain;

		/// <summary>
		/// Multiplies the absolute drained amount to give the media effect's intensity: draining 40
		/// with a factor of 0.5 gives 20.
		/// </summary>
		[Serialize(Optional = true)]
		public float MediaEffectsOnDrainFactor = 1f;

		protected override int GetTotalAmount(HitEffectParams effectParams)
		{
			// The damage factor comes from the first non-null hit kind in the order ship, bullet,
			// crew, and is 1 when none is set.
			float damageMult;

			if (effectParams.HitShip != null)
				damageMult = effectParams.Sim.Mode.GetDamageFactor(effectParams.SourceShip, effectParams.HitShip);
			else if (effectParams.HitBullet != null)
				damageMult = effectParams.Sim.Mode.GetDamageFactor(effectParams.SourceShip, effectParams.HitBullet);
			else if (effectParams.HitCrew != null)
				damageMult = effectParams.Sim.Mode.GetDamageFactor(effectParams.SourceShip, effectParams.HitCrew);
			else
				damageMult = 1f;

			// The cast truncates toward zero, so a TotalDrain of 50 with a factor of 0.75 gives
			// 37.5, then 37.
			return (int)(TotalDrain.GetValue(effectParams) * damageMult);
		}

		protected override ExplosiveResourceDrainEffectRules GetHitInfo(HitEffectParams effectParams)
		{
			// The rules serve as their own hit info, so Proxy.OnHit reads MediaEffectsOnDrain and
			// MediaEffectsOnDrainFactor from them.
			return this;
		}

		protected override void FindAffectedObjects(List<Proxy> objects, EffectInfo effectInfo, float maxRadius, HitEffectParams effectParams)
		{
			// Storages and shields go into one list, each behind its own filter flag; the default
			// filter has Shields set to false.
			if (Filter.Ships)
			{
				FindDrainableStorages(objects, effectParams.Sim, effectParams.SourceShip, effectParams.SourcePlayerIndex,
					effectParams.TargetShip, effectParams.Flags, effectInfo, maxRadius);
			}

			if (Filter.Shields)
			{
				FindDrainableShields(objects, effectParams.Sim, effectInfo, effectParams.SourceShip,
					effectParams.SourcePlayerIndex, effectParams.TargetShip, maxRadius);
			}
		}

		private void FindDrainableStorages(List<Proxy> objects, SimRoot sim, Ship sourceShip, int? sourcePlayerIndex,
			Ship targetShip, HitEffectFlags flags, EffectInfo effectInfo, float maxRadius)
		{
			// Ships whose shapes intersect this circle are only candidates; each is then checked
			// by the filter before its storages are searched.
			Circle circle = new Circle(ref effectInfo.WorldLoc, maxRadius);
			using (var hitShips = TempList<Ship>.Alloc())
			{
				sim.Ships.DetFindIntersectingWith(circle, hitShips);

				foreach (var hitShip in hitShips)
				{
					if (!Filter.ValidateHitShip(hitShip, sourceShip, sourcePlayerIndex, targetShip))
						continue;

					FindDrainableStoragesOnShip(objects, hitShip, effectInfo, sourceShip, sourcePlayerIndex, targetShip, flags, maxRadius);
				}
			}
		}

		private void FindDrainableShields(List<Proxy> objects, SimRoot sim, EffectInfo effectInfo,
			Ship sourceShip, int? sourcePlayerIndex, Ship targetShip, float maxRadius)
		{
			// Comparing squared distances saves a square root for each fixture that is rejected.
			float sqrMaxRadius = maxRadius.Squared();
			AABB aabb = new Circle(ref effectInfo.WorldLoc, maxRadius).BoundingRect;
			// The AABB query returns fixtures in category Cat9 whose bounding boxes overlap the
			// circle's box, and the callback then applies the exact distance test.
			sim.PhysicsWorld.QueryAABB(ShieldFixtureCallback, ref aabb, Category.Cat9);

			bool ShieldFixtureCallback(Fixture fixture)
			{
				SimRoot sim2 = sim;

				SecGrid shield;
				// Returning true keeps the query running, so a rejected fixture is only skipped.
				if (!Shield.TryGetShieldFromFixture(sim2, fixture, out shield)
					|| shield == null || !shield.ShipCanBeInteractedWith(targetShip))
					return true;

				float shipSquaredDistance;
				// TestPoint gives the squared distance from the explosion centre to the fixture;
				// fixtures at or beyond the radius are dropped next.
				fixture.TestPoint(ref effectInfo.WorldLoc, out shipSquaredDistance, out _);

				if (shipSquaredDistance >= sqrMaxRadius)
					return true;

				bool friendly;
				// In lockstep, friendliness comes from the player index, taken from the source
				// player index if set and otherwise from the source ship. Outside lockstep, only a
				// shield on the target ship counts as friendly.
				if (sim2.IsLockstep)
					friendly = shield.IsFriendlyTo(sourcePlayerIndex ?? sourceShip.PlayerIndex);
				else
				{
					friendly = shield.Ship == targetShip;
				}

				if (!Filter.ValidateHit(friendly, shield.Ship == sourceShip))
					return true;

				// The proxy distance is the square root of the squared distance, converted to
				// texel units, and it carries the slice range of the hit fixture.
				objects.Add(new Proxy(shield, sim.ConvWorldLengthToTexel((float)System.Math.Sqrt(shipSquaredDistance)), ShieldUtil.GetSliceRange(shield, fixture)));
				return true;
			}
		}

		/// <summary>
		/// Wraps one drainable object, either an IResourceStorage or an ExplosiveResourceDrainSink,
		/// behind IProxy.
		/// </summary>
		public readonly struct Proxy : IProxy
		{
			private readonly object _obj;

			public float Distance { get; }

			public Range<int> SliceRange { get; }

			public int RemainingPoints
			{
				get
				{
					if (_obj is IResourceStorage resourceStorage)
						return resourceStorage.Resources;

					if (_obj is ExplosiveResourceDrainSink sink)
						return sink.AvailableDrainSink;

					// Any other wrapped type throws here, and likewise in MaxPoints and OnHit.
					throw new Exception("Internal error.");
				}
			}

			public int MaxPoints
			{
				get
				{
					if (_obj is IResourceStorage resourceStorage)
						return resourceStorage.MaxResources;

					if (_obj is ExplosiveResourceDrainSink sink)
						return sink.Rules.AbsorbsResourceDrain.GetValue(sink.Part);

					throw new Exception("Internal error.");
				}
			}

			/// <summary>
			/// Absorption and resistance are fixed values that do not depend on the hit info.
			/// </summary>
			public float Absorption => 1f;

			/// <summary>
			/// The wrapped object must be a PartComponent, or this cast throws.
			/// </summary>
			public Ship AnchorShip => ((PartComponent)_obj).Ship;

			public Proxy(object obj, float distance, Range<int> sliceRange)
			{
				_obj = obj;
				Distance = distance;
				SliceRange = sliceRange;
			}

			public float GetResistance(in ExplosiveResourceDrainEffectRules hitInfo)
			{
				return 0f;
			}

			public void OnHit(SimRoot sim, int amount, in EffectInfo effectInfo, HitEffectParams effectParams, in ExplosiveResourceDrainEffectRules effectRules)
			{
				if (_obj is IResourceStorage resourceStorage)
				{
					// A storage loses the amount by adding its negative.
					resourceStorage.AddResources(-amount);
				}
				else if (_obj is ExplosiveResourceDrainSink sink)
				{
					sink.RecordDrain(amount);
				}
				else
					throw new Exception("Internal error.");

				if (effectRules.MediaEffectsOnDrain != null)
				{
					Part part = ((PartComponent)_obj).Part;
					Ship partShip = part.Ship;
					Ship ship = partShip;
					// The effect is placed at the centre of the part's rectangle and oriented by
					// the part's direction, both converted to world space.
					Vector2 loc = ship.TransformPointToWorld(((Rect)part.Rect).Center);
					Direction dir = partShip.TransformRotationToWorld(part.Direction);
					var mediaEffect = MultiMediaEffectNode.Alloc(effectRules.MediaEffectsOnDrain, sim, loc, dir, partShip.WorldUniformScale);

					mediaEffect.Parameters.AddBuffs(effectParams.Buffs);
					// Using the ship's velocity at that point as both frame and velocity makes the
					// effect move with the ship.
					mediaEffect.Parameters.FrameOfReference = partShip.Physics.Body.GetLinearVelocityFromWorldPoint(loc);
					mediaEffect.Parameters.WorldVelocity = mediaEffect.Parameters.FrameOfReference;
					mediaEffect.Parameters.RoofOpacity = partShip.Renderer.RoofOpacity;

					mediaEffect.Parameters.SourceLocation = effectInfo.WorldLoc;
					mediaEffect.Parameters.SourceShip = effectParams.SourceShip;

					mediaEffect.Parameters.Intensity = Mathx.Abs(amount) * effectRules.MediaEffectsOnDrainFactor;
					mediaEffect.Parameters.HitPart = part;

					mediaEffect.PlayOneShot();
				}
			}

			/// <summary>
			/// The interface call passes null, which GetResistance ignores.
			/// </summary>
			float IProxy.Resistance => GetResistance(null);

			/// <summary>
			/// Forwards to the public OnHit, which takes its struct arguments by in reference.
			/// </summary>
			void IProxy.OnHit(SimRoot sim, int amount, EffectInfo effectInfo, HitEffectParams effectParams, ExplosiveResourceDrainEffectRules hitInfo)
			{
				OnHit(sim, amount, effectInfo, effectParams, hitInfo);
			}
		}
	}
}
#pragma warning restore CS9082 // A field of type 'T' is accessed via a ref readonly returning member. The field won't be defensively copied.
