/*
 * Defines an explosion that drains one ammo type instead of dealing damage. FindAffectedObjects
 * gathers targets within the radius it is given. It takes ammo storages of that type and drain
 * sinks on parts of ships the filter accepts. When the filter's Shields flag is on, it also takes
 * the ammo storage feeding each arc shield in reach. Each target becomes a Proxy carrying its
 * distance and slice range. The amount comes from TotalDrain, and Proxy.OnHit either takes ammo
 * from a storage or records it on a sink, then may play media effects at the part.
 */
using System;
using System.Collections.Generic;
using Garvetix;
using Garvetix.Bullets.Targeting;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Parts.Defenses;
using Halfling;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling.Physics2D.Dynamics;
using Halfling.Physics2D.Collision;

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit=true), ReflectivePortableHashing(Explicit=true), SerialDerivedType("ExplosiveAmmoDrain")]
	internal partial class ExplosiveAmmoDrainEffectRules : BaseExplosiveEffectRules<ExplosiveAmmoDrainEffectRules.Proxy, ExplosiveAmmoDrainEffectRules>
	{
		/// <summary>
		/// The amount is TotalDrain evaluated against these params, with no game-mode factor
		/// applied, unlike the explosive damage rules.
		/// </summary>
		protected override int GetTotalAmount(HitEffectParams effectParams)
		{
			return this.TotalDrain.GetValue(effectParams);
		}

		/// <summary>
		/// The rules instance itself serves as hit info, so each Proxy.OnHit reads
		/// MediaEffectsOnDrain and its factor straight from these rules.
		/// </summary>
		protected override ExplosiveAmmoDrainEffectRules GetHitInfo(HitEffectParams effectParams)
		{
			return this;
		}

		/// <summary>
		/// The two searches run independently and append to the same list; nothing here removes a
		/// storage that both of them find.
		/// </summary>
		protected override void FindAffectedObjects(List<ExplosiveAmmoDrainEffectRules.Proxy> objects, BaseExplosiveEffectRules<ExplosiveAmmoDrainEffectRules.Proxy, ExplosiveAmmoDrainEffectRules>.EffectInfo effectInfo, float maxRadius, HitEffectParams effectParams)
		{
			if (this.Filter.Ships)
			{
				this.FindDrainableStorages(objects, effectParams.Sim, effectParams.SourceShip, effectParams.TargetShip, effectInfo, maxRadius);
			}
			if (this.Filter.Shields)
			{
				this.FindDrainableShields(objects, effectParams.Sim, effectInfo, effectParams.SourceShip, effectParams.TargetShip, maxRadius);
			}
		}

		private void FindDrainableStorages(List<ExplosiveAmmoDrainEffectRules.Proxy> objects, SimRoot sim, Ship sourceShip, Ship targetShip, BaseExplosiveEffectRules<ExplosiveAmmoDrainEffectRules.Proxy, ExplosiveAmmoDrainEffectRules>.EffectInfo effectInfo, float maxRadius)
		{
			// The ship query uses the full circle; FindDrainableStoragesOnShip then repeats the
			// circle test on each part of an accepted ship.
			Circle circle = new Circle(effectInfo.WorldLoc, maxRadius);
			using (TempList<Ship> tempList = TempList<Ship>.Alloc())
			{
				sim.Ships.FindIntersectingWith(circle, true, tempList, false, null);
				foreach (Ship ship in tempList)
				{
					// A ship the filter rejects is skipped with all its parts; parts of accepted
					// ships are still checked one by one.
					if (this.Filter.ValidateHitShip(ship, sourceShip, targetShip, null))
					{
						this.FindDrainableStoragesOnShip(objects, ship, effectInfo, sourceShip, targetShip, maxRadius);
					}
				}
			}
		}

		/// <summary>
		/// For each part of <paramref name="ship"/> the blast reaches that the filter lets be hit:
		/// its ammo storages of AmmoType and its drain sinks for it, at the distance of the part's
		/// center, taking the slices its rect spans.
		/// </summary>
		private void FindDrainableStoragesOnShip(List<ExplosiveAmmoDrainEffectRules.Proxy> objects, Ship ship, BaseExplosiveEffectRules<ExplosiveAmmoDrainEffectRules.Proxy, ExplosiveAmmoDrainEffectRules>.EffectInfo effectInfo, Ship sourceShip, Ship targetShip, float maxRadius)
		{
			Circle circle = new Circle(effectInfo.WorldLoc, maxRadius);
			using (TempList<Part> parts = TempList<Part>.Alloc())
			{
				ship.Parts.FindIntersectsWithWorldShape(circle, parts);
				foreach (Part part in parts)
				{
					if (!this.Filter.ValidateHitShipAndPart(part, sourceShip, targetShip))
					{
						continue;
					}
					// The part's rect is mapped to world space for GetSliceRange. Distance,
					// though, is measured to the part's center alone, so a large part whose edge
					// reaches the circle can lie farther than maxRadius.
					RotRect worldRect = ship.DetTransformShapeToWorld(new RotRect((Rect)part.Rect, Direction.Zero));
					float distance = effectInfo.WorldLoc.DistanceTo(part.DetWorldCenter);
					Range<int> sliceRange = this.GetSliceRange(worldRect, effectInfo);
					// A part may hold several matching storages; each becomes its own proxy
					// sharing this distance and slice range.
					foreach (PartComponent component in part.Components)
					{
						if (component is IAmmoStorage storage && storage.AmmoType == this.AmmoType)
						{
							objects.Add(new Proxy(storage, distance, sliceRange));
						}
					}
					// Sinks for this ammo type are added after the part's storages, one proxy
					// each, with the same distance and slice range.
					foreach (ExplosiveAmmoDrainSink sink in ExplosiveAmmoDrainSink.GetAllOfTypeOnPart(this.AmmoType, part))
					{
						objects.Add(new Proxy(sink, distance, sliceRange));
					}
				}
			}
		}

		private void FindDrainableShields(List<ExplosiveAmmoDrainEffectRules.Proxy> objects, SimRoot sim, BaseExplosiveEffectRules<ExplosiveAmmoDrainEffectRules.Proxy, ExplosiveAmmoDrainEffectRules>.EffectInfo effectInfo, Ship sourceShip, Ship targetShip, float maxRadius)
		{
			// A shield's cover-sector Distance is tested against this squared radius, so it is
			// read as a squared distance. With maxRadius 10, a Distance of 64 passes and 100 does
			// not.
			float sqrMaxRadius = maxRadius.Squared();
			Circle circle = new Circle(effectInfo.WorldLoc, maxRadius);
			Rect boundingRect = circle.BoundingRect;
			// The box around the circle also covers its corners, so fixtures found here still need
			// the cover-sector range test below.
			AABB aabb = boundingRect;
			sim.PhysicsWorld.QueryAABB(delegate(Fixture fixture)
			{
				ArcShield arcShield = fixture.UserData as ArcShield;
				// Fixtures that hold no arc shield are passed over, and the callback returns true
				// for them as well.
				if (arcShield != null)
				{
					Part emitter = arcShield.Emitter;
					if (Filter.ValidateHitShipAndPart(emitter, sourceShip, targetShip))
					{
						// A null cover sector leaves this shield out.
						InShieldInfo? arcShieldCoverSector = GetArcShieldCoverSector(arcShield, emitter, effectInfo);
						if (arcShieldCoverSector != null)
						{
							if (arcShieldCoverSector.Value.Distance < sqrMaxRadius)
							{
								// The proxy keeps the plain distance to the shield point, not the
								// squared Distance used for the range test.
								float distance = effectInfo.WorldLoc.DistanceTo(arcShieldCoverSector.Value.ShieldPoint);
								Range<int> sliceRangeForDistance = GetSliceRange(arcShield, effectInfo);
								// The shield itself holds no ammo; the drain falls on the storage that
								// powers it.
								IAmmoStorage shieldStorage = arcShield.AmmoStorage;
								// A shield with no storage, or one holding another ammo type,
								// gives no proxy.
								if (shieldStorage != null && shieldStorage.AmmoType == this.AmmoType)
								{
									Proxy proxy = new Proxy(shieldStorage, distance, sliceRangeForDistance);
									objects.Add(proxy);
								}
							}
						}
					}
				}
				return true;
			}, ref aabb);
		}

        /// <summary>
        /// Starts from the enemy defaults with shields off, so shield storages are drained only
        /// when the data turns Shields on.
        /// </summary>
        [Serialize(Optional=true, ReadContentOnly=true), PortableHash]
		public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.Enemy)
		{
			Shields = false
		};

        /// <summary>
        /// Only storages and sinks of this ammo type are drained.
        /// </summary>
        [Serialize, PortableHash]
        public ID<AmmoRules> AmmoType;

        [Serialize, PortableHash]
        public BuffableInt TotalDrain;

        [Serialize(Optional = true)]
		public MultiMediaEffectRules MediaEffectsOnDrain;

		/// <summary>
		/// Turns the drained amount into media intensity; at 1 the intensity equals the amount.
		/// </summary>
		[Serialize(Optional = true)]
		public float MediaEffectsOnDrainFactor = 1f;

        /// <summary>
        /// Wraps either an IAmmoStorage or an ExplosiveAmmoDrainSink. The point members and OnHit
        /// type-test _obj and throw on anything else, while AnchorShip casts it to PartComponent,
        /// so whatever is wrapped has to be a PartComponent too.
        /// </summary>
        public readonly struct Proxy : BaseExplosiveEffectRules<ExplosiveAmmoDrainEffectRules.Proxy, ExplosiveAmmoDrainEffectRules>.IProxy
        {
            public float Distance
            {
                get;
            }

            public Range<int> SliceRange
            {
                get;
            }

            /// <summary>
            /// For a sink this is how much more drain it can absorb, not an ammo count.
            /// </summary>
            public int RemainingPoints
            {
                get
                {
                    object obj = this._obj;
                    IAmmoStorage ammoStorage = obj as IAmmoStorage;
                    if(ammoStorage is not null)
                    {
                        return ammoStorage.Ammo;
                    }
                    ExplosiveAmmoDrainSink explosiveAmmoDrainSink = obj as ExplosiveAmmoDrainSink;
                    if(!(explosiveAmmoDrainSink is not null))
                    {
                        throw new Exception("Internal error.");
                    }
                    return explosiveAmmoDrainSink.AvailableDrainSink;
                }
            }

            /// <summary>
            /// A sink's capacity is its rules' AbsorbsAmmoDrain evaluated for the part the sink is
            /// on.
            /// </summary>
            public int MaxPoints
            {
                get
                {
                    object obj = this._obj;
                    IAmmoStorage ammoStorage = obj as IAmmoStorage;
                    if(ammoStorage is not null)
                    {
                        return ammoStorage.MaxAmmo;
                    }
                    ExplosiveAmmoDrainSink explosiveAmmoDrainSink = obj as ExplosiveAmmoDrainSink;
                    if(!(explosiveAmmoDrainSink is not null))
                    {
                        throw new Exception("Internal error.");
                    }
                    return explosiveAmmoDrainSink.Rules.AbsorbsAmmoDrain.GetValue(explosiveAmmoDrainSink.Part);
                }
            }

            /// <summary>
            /// Both values are fixed, whatever the proxy wraps.
            /// </summary>
            public float Absorption => 1f;

            public float Resistance => 0f;

            public Ship AnchorShip => ((PartComponent)this._obj).Ship;

            public Proxy(object obj, float distance, Range<int> sliceRange)
			{
				this._obj = obj;
				this.Distance = distance;
				this.SliceRange = sliceRange;
			}

			/// <summary>
			/// A storage loses ammo through AddAmmo with the amount negated, while a sink records
			/// the amount as given.
			/// </summary>
			public void OnHit(SimRoot sim, int amount, BaseExplosiveEffectRules<ExplosiveAmmoDrainEffectRules.Proxy, ExplosiveAmmoDrainEffectRules>.EffectInfo effectInfo, HitEffectParams effectParams, ExplosiveAmmoDrainEffectRules effectRules)
			{
				object obj = this._obj;
				IAmmoStorage ammoStorage = obj as IAmmoStorage;
				if(ammoStorage is not null)
				{
					ammoStorage.AddAmmo(-amount);
				} else
				{
					ExplosiveAmmoDrainSink explosiveAmmoDrainSink = obj as ExplosiveAmmoDrainSink;
					if(!(explosiveAmmoDrainSink is not null))
					{
						throw new Exception("Internal error.");
					}
					explosiveAmmoDrainSink.RecordDrain(amount);
				}
				// Media plays at the drained part's center and in the part's direction, with the
				// blast location passed only as SourceLocation.
				if (effectRules.MediaEffectsOnDrain != null)
				{
					Part part = ((PartComponent)this._obj).Part;
					Ship ship = part.Ship;
					using (DataStack.PushStackFrame(part))
					{
						Rect partRect = part.Rect;
						Vector2 worldLoc = ship.TransformPointToWorld(partRect.Center);
						Direction worldDirection = ship.TransformRotationToWorld(part.Direction);
						MultiMediaEffectNode mediaEffectNode = MultiMediaEffectNode.Alloc(effectRules.MediaEffectsOnDrain, ship.Sim, worldLoc, worldDirection, false);
						mediaEffectNode.Parameters.AddBuffs(effectParams.Buffs);
						// Uses the ship body's velocity at the effect point, so the effect moves
						// with the ship at that spot.
						mediaEffectNode.Parameters.FrameOfReference = part.Ship.Physics.Body.GetLinearVelocityFromWorldPoint(worldLoc);
						mediaEffectNode.Parameters.RoofOpacity = part.Ship.Renderer.RoofOpacity;
						mediaEffectNode.Parameters.SourceLocation = new Vector2?(effectInfo.WorldLoc);
						// Intensity uses the absolute amount. A drain of 20 with factor 0.5 gives
						// 10, and an amount of -20 gives the same.
						mediaEffectNode.Parameters.Intensity = Mathx.Abs(amount) * effectRules.MediaEffectsOnDrainFactor;
						mediaEffectNode.PlayOneShot();
					}
				}
			}
			private readonly object _obj;
		}
	}
}
