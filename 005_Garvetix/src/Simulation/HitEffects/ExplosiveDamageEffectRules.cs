/*
 * Defines an explosion that damages ship parts, arc shields and targetable bullets within a
 * radius. FindAffectedObjects runs one search for each kind the filter enables. It wraps each
 * target in a Proxy carrying its distance and slice range, plus the cell fires start in for a part
 * or the point the blast meets for a shield. The total is TotalDamage scaled by the game mode.
 * HitInfo turns the per-N-damage fire chance and impulse into per-point rates, which Proxy.OnHit
 * applies together with the damage.
 */
using System;
using System.Collections.Generic;
using Garvetix;
using Garvetix.Bullets;
using Garvetix.Bullets.Targeting;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Defenses;
using Halfling;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Garvetix.Simulation;
using Halfling.Physics2D.Dynamics;
using Halfling.Physics2D.Collision;

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit=true), ReflectivePortableHashing(Explicit=true), SerialDerivedType("ExplosiveDamage")]
	internal partial class ExplosiveDamageEffectRules : BaseExplosiveEffectRules<ExplosiveDamageEffectRules.Proxy, ExplosiveDamageEffectRules.HitInfo>
	{
		/// <summary>
		/// The blast's damage, scaled by the mode's damage factor for the ship hit, if any.
		/// </summary>
		protected override int GetTotalAmount(HitEffectParams effectParams)
		{
			// The cast truncates toward zero, so TotalDamage 100 with a factor of 0.333 gives 33.
			// With no hit ship, the mode is given a null player index for the victim.
			return (int)(this.TotalDamage.GetValue(effectParams)
				* effectParams.Sim.Mode.GetDamageFactor(effectParams.SourcePlayerIndex, effectParams.HitShip?.Metadata.PlayerIndex));
		}

		/// <summary>
		/// Rates are per point of damage: FireChancePerNDamage 0.5 with NDamage 10 gives 0.05 for
		/// each point. Both buffable values are evaluated with these params.
		/// </summary>
		protected override ExplosiveDamageEffectRules.HitInfo GetHitInfo(HitEffectParams effectParams)
		{
			return new ExplosiveDamageEffectRules.HitInfo
			{
				FireChancePerDamage = this.FireChancePerNDamage.GetValue(effectParams) / this.NDamage,
				ImpulsePerDamage = this.ImpulsePerNDamage.GetValue(effectParams) / this.NDamage
			};
		}

		/// <summary>
		/// Each enabled kind appends to the same list, so both a shield and the parts near it can
		/// be added for one blast.
		/// </summary>
		protected override void FindAffectedObjects(List<ExplosiveDamageEffectRules.Proxy> objects, BaseExplosiveEffectRules<ExplosiveDamageEffectRules.Proxy, ExplosiveDamageEffectRules.HitInfo>.EffectInfo effectInfo, float maxRadius, HitEffectParams effectParams)
		{
			if (this.Filter.Ships)
			{
				this.FindDamageableParts(objects, effectParams.Sim, effectInfo, effectParams.SourceShip, effectParams.TargetShip, maxRadius);
			}
			if (this.Filter.Shields)
			{
				this.FindDamageableShields(objects, effectParams.Sim, effectInfo, effectParams.SourceShip, effectParams.TargetShip, maxRadius);
			}
			if (this.Filter.Bullets)
			{
				this.FindDamageableBullets(objects, effectParams.Sim, effectInfo, effectParams.SourceShip, maxRadius);
			}
		}

		private void FindDamageableParts(List<ExplosiveDamageEffectRules.Proxy> objects, SimRoot sim, BaseExplosiveEffectRules<ExplosiveDamageEffectRules.Proxy, ExplosiveDamageEffectRules.HitInfo>.EffectInfo effectInfo, Ship sourceShip, Ship targetShip, float maxRadius)
		{
			// The ship query uses the whole circle; FindDamageablePartsOnShip repeats the test on
			// each part.
			Circle circle = new Circle(effectInfo.WorldLoc, maxRadius);
			using (TempList<Ship> tempList = TempList<Ship>.Alloc())
			{
				sim.Ships.FindIntersectingWith(circle, true, tempList, false, null);
				foreach (Ship ship in tempList)
				{
					if (this.Filter.ValidateHitShip(ship, sourceShip, targetShip, null))
					{
						this.FindDamageablePartsOnShip(objects, ship, sourceShip, targetShip, effectInfo, maxRadius);
					}
				}
			}
		}

		/// <summary>
		/// One proxy for each part of <paramref name="ship"/> the blast reaches that the filter
		/// lets be hit, at the distance of its center, taking the slices its rect spans; its cell
		/// is the one fires start in.
		/// </summary>
		private void FindDamageablePartsOnShip(List<ExplosiveDamageEffectRules.Proxy> objects, Ship ship, Ship sourceShip, Ship targetShip, BaseExplosiveEffectRules<ExplosiveDamageEffectRules.Proxy, ExplosiveDamageEffectRules.HitInfo>.EffectInfo effectInfo, float maxRadius)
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
					RotRect worldRect = ship.DetTransformShapeToWorld(new RotRect((Rect)part.Rect, Direction.Zero));
					// Reach is tested on the part's shape but distance is measured to its center,
					// so a large part can be hit with a distance beyond maxRadius.
					float distance = effectInfo.WorldLoc.DistanceTo(part.DetWorldCenter);
					objects.Add(new ExplosiveDamageEffectRules.Proxy(part, distance, this.GetSliceRange(worldRect, effectInfo), part.Location));
				}
			}
		}

		private void FindDamageableShields(List<ExplosiveDamageEffectRules.Proxy> objects, SimRoot sim, BaseExplosiveEffectRules<ExplosiveDamageEffectRules.Proxy, ExplosiveDamageEffectRules.HitInfo>.EffectInfo effectInfo, Ship sourceShip, Ship targetShip, float maxRadius)
		{
			// A shield's cover-sector Distance is compared with this squared radius, so it is read
			// as a squared distance. With maxRadius 10, a Distance of 64 passes and 100 does not.
			float sqrMaxRadius = maxRadius.Squared();
			Circle circle = new Circle(effectInfo.WorldLoc, maxRadius);
			Rect boundingRect = circle.BoundingRect;
			// The box covers the circle's corners as well, so the cover-sector test below does the
			// real range check.
			AABB aabb = boundingRect;
			sim.PhysicsWorld.QueryAABB(delegate(Fixture fixture)
			{
				ArcShield arcShield = fixture.UserData as ArcShield;
				if (arcShield != null)
				{
					Part emitter = arcShield.Emitter;
					if (Filter.ValidateHitShipAndPart(emitter, sourceShip, targetShip))
					{
						InShieldInfo? arcShieldCoverSector = GetArcShieldCoverSector(arcShield, emitter, effectInfo);
						if (arcShieldCoverSector != null)
						{
							if (arcShieldCoverSector.Value.Distance < sqrMaxRadius)
							{
								// The proxy keeps the plain distance to the shield point rather
								// than the squared value used for the test.
								float distance = effectInfo.WorldLoc.DistanceTo(arcShieldCoverSector.Value.ShieldPoint);
								Range<int> sliceRangeForDistance = GetSliceRange(arcShield, effectInfo);
								// A shield has no cell; its ShieldPoint is kept so that OnHit
								// damages the shield at that spot.
								ExplosiveDamageEffectRules.Proxy proxy = new ExplosiveDamageEffectRules.Proxy(arcShield, distance, sliceRangeForDistance, default(IntVector2), arcShieldCoverSector.Value.ShieldPoint);
								objects.Add(proxy);
							}
						}
					}
				}
				return true;
			}, ref aabb);
		}

		private void FindDamageableBullets(List<ExplosiveDamageEffectRules.Proxy> objects, SimRoot sim, BaseExplosiveEffectRules<ExplosiveDamageEffectRules.Proxy, ExplosiveDamageEffectRules.HitInfo>.EffectInfo effectInfo, Ship sourceShip, float maxRadius)
		{
			Circle circle = new Circle(effectInfo.WorldLoc, maxRadius);
			using (TempList<Geo<BulletTargetable, Vector2>> tempList = TempList<Geo<BulletTargetable, Vector2>>.Alloc())
			{
				// The query gives each bullet together with a world point. The strict squared
				// check below then drops points at or past the radius; radius 5 keeps only points
				// under 25 squared units.
				sim.Bullets.TargetableBullets.FindIntersectsWith(circle, tempList, uint.MaxValue);
				float sqrMaxRadius = maxRadius.Squared();
				foreach (Geo<BulletTargetable, Vector2> bulletAndPoint in tempList)
				{
					BulletTargetable targetable;
					Vector2 worldPoint;
					bulletAndPoint.Deconstruct(out targetable, out worldPoint);
					float sqrDistance = worldPoint.DistanceSquaredTo(effectInfo.WorldLoc);
					if (sqrDistance < sqrMaxRadius && this.Filter.ValidateHitBullet(targetable, sourceShip))
					{
						// The square root is taken only for bullets that pass both the range test
						// and the filter.
						float distance = effectInfo.WorldLoc.DistanceTo(worldPoint);
						Range<int> sliceRange = this.GetSliceRange(worldPoint, effectInfo);
						// Bullets get no cell or shield point, and blocksAllDamage is passed as
						// false.
						ExplosiveDamageEffectRules.Proxy proxy = new ExplosiveDamageEffectRules.Proxy(targetable, distance, sliceRange, default(IntVector2), default(Vector2), false);
						objects.Add(proxy);
					}
				}
			}
		}

        [Serialize, PortableHash]
        public BuffableInt TotalDamage;

        /// <summary>
        /// Sets the damage step that both per-N rates refer to; the default of 1 makes them per
        /// point.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
		public int NDamage = 1;

        [Serialize(Optional = true), PortableHash]
        public BuffableFloat FireChancePerNDamage;

        /// <summary>
        /// OnHit skips only a zero rate, so a negative value pulls a part's ship toward the blast
        /// instead of away from it.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public BuffableFloat ImpulsePerNDamage;

		/// <summary>
		/// Starts from the enemy defaults with bullets off, so bullets are damaged only when the
		/// data turns Bullets on.
		/// </summary>
		[Serialize(Optional=true, ReadContentOnly=true), PortableHash]
		public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.Enemy)
		{
			Bullets = false
		};

        public readonly partial struct Proxy : BaseExplosiveEffectRules<ExplosiveDamageEffectRules.Proxy, ExplosiveDamageEffectRules.HitInfo>.IProxy
        {
            public float Distance
            {
                get;
            }

            public Range<int> SliceRange
            {
                get;
            }

            public int RemainingPoints
            {
                get
                {
                    object obj = this._obj;
                    Part part = obj as Part;
                    if (part is not null)
                    {
                        return part.Health;
                    }
                    ArcShield arcShield = obj as ArcShield;
                    if(arcShield is not null)
                    {
                        return arcShield.EffectiveHealth;
                    }
                    BulletTargetable targetable = obj as BulletTargetable;
                    if (targetable is not null)
                    {
                        return targetable.Health;
                    }
                    throw new Exception("Internal error.");
                }
            }

            /// <summary>
            /// A bullet's maximum is its rules' Health evaluated for that bullet.
            /// </summary>
            public int MaxPoints
            {
                get
                {
                    object obj = this._obj;
                    Part part = obj as Part;
                    if (part is not null)
                    {
                        return part.Rules.MaxHealth;
                    }
                    ArcShield arcShield = obj as ArcShield;
                    if (arcShield is not null)
                    {
                        return arcShield.MaxEffectiveHealth;
                    }
                    BulletTargetable targetable = obj as BulletTargetable;
                    if (targetable is not null)
                    {
                        return targetable.Rules.Health.GetValue(targetable.Bullet);
                    }
                    throw new Exception("Internal error.");
                }
            }

            public float Absorption
            {
                get
                {
                    object obj = this._obj;
                    Part part = obj as Part;
                    if (part is not null)
                    {
                        return part.GetExplosiveDamageAbsorption();
                    }
                    ArcShield arcShield = obj as ArcShield;
                    if (arcShield is not null)
                    {
                        return arcShield.GetExplosiveDamageAbsorption();
                    }
                    BulletTargetable targetable = obj as BulletTargetable;
                    if (targetable is not null)
                    {
                        return targetable.Rules.ExplosiveDamageAbsorption.GetValue(targetable.Bullet);
                    }
                    throw new Exception("Internal error.");
                }
            }

            /// <summary>
            /// When _blocksAllDamage is set, the proxy reports infinite resistance for any kind,
            /// before _obj is even looked at.
            /// </summary>
            public float Resistance
            {
                get
                {
                    if (this._blocksAllDamage)
                    {
                        return float.PositiveInfinity;
                    }
                    object obj = this._obj;
                    Part part = obj as Part;
                    if (part is not null)
                    {
                        return part.GetExplosiveDamageResistance();
                    }
                    ArcShield arcShield = obj as ArcShield;
                    if (arcShield is not null)
                    {
                        return arcShield.GetExplosiveDamageResistance();
                    }
                    BulletTargetable targetable = obj as BulletTargetable;
                    if (targetable is not null)
                    {
                        return targetable.Rules.ExplosiveDamageResistance.GetValue(targetable.Bullet);
                    }
                    throw new Exception("Internal error.");
                }
            }

            /// <summary>
            /// Bullets have no anchor ship and return null; parts and shields report the ship they
            /// belong to.
            /// </summary>
            public Ship AnchorShip
            {
                get
                {
                    object obj = this._obj;
                    Part part = obj as Part;
                    if (part is not null)
                    {
                        return part.Ship;
                    }
                    ArcShield arcShield = obj as ArcShield;
                    if (arcShield is not null)
                    {
                        return arcShield.Ship;
                    }
                    if(obj is BulletTargetable)
                    {
                        return null;
                    }
                    throw new Exception("Internal error.");
                }
            }

            /// <summary>
            /// cell and shieldPoint default to zero vectors. Only the matching kind reads each one:
            /// cell for a part and shieldPoint for a shield.
            /// </summary>
            public Proxy(object obj, float distance, Range<int> sliceRange, IntVector2 cell = default, Vector2 shieldPoint = default, bool blocksAllDamage = false)
            {
                this._obj = obj;
                this._cell = cell;
                this._blocksAllDamage = blocksAllDamage;
                this._shieldPoint = shieldPoint;
                this.Distance = distance;
                this.SliceRange = sliceRange;
            }

            /// <summary>
            /// Deals <paramref name="amount"/> damage. A part may catch fire in its cell (a chance
            /// of FireChancePerDamage for each point) and its ship is pushed away from the blast by
            /// ImpulsePerDamage for each point; a shield takes it where the blast meets it.
            /// </summary>
            public void OnHit(SimRoot sim, int amount, BaseExplosiveEffectRules<ExplosiveDamageEffectRules.Proxy, ExplosiveDamageEffectRules.HitInfo>.EffectInfo effectInfo, HitEffectParams effectParams, ExplosiveDamageEffectRules.HitInfo hitInfo)
            {
                object obj = this._obj;
                if (obj is Part part)
                {
                    Ship ship = part.Ship;
                    // ship is read before part.OnHit, and the fire and impulse steps below use
                    // that reference.
                    part.OnHit(amount);
                    // The mode scales the chance by who hits whom.
                    float fireChance = hitInfo.FireChancePerDamage * amount * sim.Mode.GetFireChanceFactor(effectParams.SourcePlayerIndex, ship.Metadata.PlayerIndex);
                    // The FireChancePerDamage test comes first, so a zero rate never draws from
                    // sim.Rand. Example: 0.05 per point with 8 damage and a mode factor of 1 gives
                    // 0.4, and a fire starts if the draw is below 0.4 and the cell can take a
                    // fire.
                    if (hitInfo.FireChancePerDamage > 0f && sim.Rand.Single() < fireChance && ship.Fires.CanAddFireAt(this._cell))
                    {
                        ship.Fires.AddFire(this._cell);
                    }
                    // A ship without a physics body gets no push.
                    if (hitInfo.ImpulsePerDamage != 0f && ship.Physics.Body != null)
                    {
                        Vector2 partCenter = ship.Physics.TransformPointToWorld(part.LocalCenter);
                        Vector2 away = partCenter - effectInfo.WorldLoc;
                        // A part centered exactly on the blast has no direction to push along, so
                        // it gets no impulse.
                        if (away != Vector2.Zero)
                        {
                            // The impulse size is ImpulsePerDamage times the damage, applied at
                            // the part's center; 2 per point with 10 damage pushes with 20.
                            ship.Physics.Body.ApplyLinearImpulse(away.Normalize() * (hitInfo.ImpulsePerDamage * amount), partCenter);
                        }
                    }
                    return;
                }
                if (obj is ArcShield arcShield)
                {
                    arcShield.OnHit(this._shieldPoint, amount);
                    return;
                }
                if (obj is BulletTargetable targetable)
                {
                    targetable.OnHit(amount);
                    return;
                }
                throw new Exception("Internal error.");
            }

            /// <summary>
            /// Holds a Part, ArcShield or BulletTargetable. Each member type-tests it in that order
            /// and throws on any other object.
            /// </summary>
            private readonly object _obj;

            /// <summary>
            /// Ship cell a part's fire starts in; zero for shields and bullets.
            /// </summary>
            private readonly IntVector2 _cell;

            /// <summary>
            /// World point where the blast meets a shield; zero for parts and bullets.
            /// </summary>
            private readonly Vector2 _shieldPoint;

            private readonly bool _blocksAllDamage;
        }

        /// <summary>
        /// Per-point rates built by GetHitInfo and handed to each Proxy.OnHit.
        /// </summary>
        public struct HitInfo
        {
            public float FireChancePerDamage;

            public float ImpulsePerDamage;
        }
    }
}
