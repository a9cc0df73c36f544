/*
 * Finds a target for a bullet that has none. While the bullet's current target still exists in the
 * sim, it does nothing. Otherwise a serialized timer counts down, and when it runs out the rule's
 * target types are tried in priority order until one search finds something. Ship searches take
 * the ship whose bounding circle is closest to the bullet, among ships within range that the
 * bullet can damage. Part searches then pick a random part of that ship. Bullet searches take the
 * nearest targetable bullet that passes the source-ship and category filters. The timer restarts
 * after every search, whether or not it found a target.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Parts.Weapons;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Collections.Generic;

namespace Garvetix.Bullets.Targeting
{
    internal class BulletTargetSearch : BaseBulletComponent
    {
        private readonly BulletTargetSearchRules _rules;
        /// <summary>
        /// Serialized so a restored simulation resumes the countdown where it left off.
        /// </summary>
        [Serialize]
        private Time _intervalRemaining;

        public BulletTargetSearch(Bullet bullet, BulletTargetSearchRules rules) : base(bullet)
        {
            this._rules = rules;
            // The first search happens only after a full interval. Example: Interval 0.5 s at 0.1
            // s steps gives 0.4, 0.3, 0.2, 0.1, 0, so the search runs on the fifth step.
            this._intervalRemaining = rules.Interval.GetValue(bullet);
            this.FixedUpdateBucket = -3;
        }

        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            this._intervalRemaining.GetIntegrityHash(iHash);
        }

        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            // Returns before decrementing, so the timer is frozen rather than reset while a live
            // target is held.
            if (this.Bullet.Target != null && this.Bullet.Target.ExistsInSim(this.Sim))
                return;
            this._intervalRemaining -= fixedUpdater.Interval;
            if (this._intervalRemaining > (Time) 0f)
                return;
            // Range is read once per search and shared by every target type tried.
            float range = this._rules.Range.GetValue(this.Bullet);
            foreach (WeaponTargetType weaponTargetType in this._rules.TargetTypesByPriority)
            {
                bool found;
                switch (weaponTargetType)
                {
                    case WeaponTargetType.ShipParts:
                        found = this.SearchForPartTarget(range);
                        break;
                    case WeaponTargetType.ShipCenters:
                        found = this.SearchForShipTarget(range);
                        break;
                    case WeaponTargetType.Bullets:
                        found = this.SearchForBulletTarget(range);
                        break;
                    default:
                        // Any other value in TargetTypesByPriority aborts the update with an
                        // exception.
                        throw new ArgumentOutOfRangeException();
                }
                if (found)
                    break;
            }
            // Reset even when nothing was found, so a failed search waits another full interval.
            this._intervalRemaining = this._rules.Interval.GetValue(this.Bullet);
        }

        /// <summary>
        /// The part is chosen with the sim's random numbers from indices 0 to Count - 1. TargetShip
        /// is set as well as Target.
        /// </summary>
        private bool SearchForPartTarget(float range)
        {
            Ship ship = this.FindClosestShip(range);
            if (ship != null)
            {
                this.Bullet.Target = ship.Parts[this.Sim.Rand.Int32(0, ship.Parts.Count - 1)];
                this.Bullet.TargetShip = ship;
                return true;
            }
            return false;
        }

        private bool SearchForShipTarget(float range)
        {
            Ship ship = this.FindClosestShip(range);
            if (ship != null)
            {
                this.Bullet.Target = ship;
                this.Bullet.TargetShip = ship;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when no damageable ship lies within range. On equal distances, the strict
        /// comparison keeps the candidate met first.
        /// </summary>
        private Ship FindClosestShip(float range)
        {
            // The pooled list is returned when the using block ends, including on the early
            // return.
            using (TempList<Ship> ships = TempList<Ship>.Alloc())
            {
                Vector2 location = this.Bullet.Physics.Location;
                Circle circle = new Circle(ref location, range);
                // The filter passes both the source ship and the current TargetShip to
                // CanBeDamagedBy.
                this.Sim.Ships.FindIntersectingWith(circle, true, ships, false, s => s.CanBeDamagedBy(Bullet.SourceShip, Bullet.TargetShip, null));
                Ship ship = null;
                float closestDist = float.MaxValue;
                foreach (Ship candidate in ships)
                {
                    // Distance is taken from each ship's world bounding circle, not from a single
                    // centre point.
                    float dist = candidate.Physics.WorldBoundingCircle.DistanceTo(ref circle.Center);
                    if (dist < closestDist)
                    {
                        ship = candidate;
                        closestDist = dist;
                    }
                }
                return ship;
            }
        }

        /// <summary>
        /// Uses the positions stored in Sim.Bullets.TargetableBullets, which BulletTargetable
        /// refreshes each fixed step. Only Target is set; TargetShip is left unchanged.
        /// </summary>
        private bool SearchForBulletTarget(float range)
        {
            using (TempList<Geo<BulletTargetable, Vector2>> targetables = TempList<Geo<BulletTargetable, Vector2>>.Alloc())
            {
                Vector2 location = this.Bullet.Physics.Location;
                Circle circle = new Circle(ref location, range);
                Sim.Bullets.TargetableBullets.FindIntersectsWith((I2DShape) circle, (List<Geo<BulletTargetable, Vector2>>) targetables, uint.MaxValue);
                Bullet bullet = null;
                float closestDistSq = float.MaxValue;
                foreach (Geo<BulletTargetable, Vector2> geo in targetables)
                {
                    BulletTargetable targetable = geo.Object;
                    // A bullet with no source ship skips this check and may pick any targetable
                    // bullet.
                    if (Bullet.SourceShip == null || targetable.Bullet.ShouldBeTargetedBy(Bullet.SourceShip))
                    {
                        // A null category list means bullets of any category qualify.
                        if (_rules.BulletTargetCategories == null || targetable.MatchesCategories(_rules.BulletTargetCategories))
                        {
                            // Squared distance ranks candidates in the same order as distance
                            // without a square root.
                            float distSq = geo.Position.DistanceSquaredTo(ref circle.Center);
                            if (distSq < closestDistSq)
                            {
                                bullet = targetable.Bullet;
                                closestDistSq = distSq;
                            }
                        }
                    }
                }
                if (bullet != null)
                {
                    Bullet.Target = bullet;
                    return true;
                }
                return false;
            }
        }
    }
}
