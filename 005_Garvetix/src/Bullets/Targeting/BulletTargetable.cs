/*
 * Makes a bullet something that can be hit and destroyed, as a death component with integer
 * health. While the bullet's physics body exists, the bullet is registered in
 * Sim.Bullets.TargetableBullets. Its position there is moved every fixed step, which is what
 * bullet target searches read. Body events add its collision categories when the body is created
 * and drop the registration when it is destroyed. The component factor exposes remaining health as
 * a fraction.
 */
using Garvetix.Bullets.Death;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Halfling;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Collections.Generic;

namespace Garvetix.Bullets.Targeting
{
    internal class BulletTargetable : BaseBulletDeath, IBulletComponentFactor
    {
        /// <summary>
        /// Null whenever the bullet is not registered in TargetableBullets.
        /// </summary>
        private int? _geoKey;

        [Serialize(Alias = "_health")]
        public int Health { get; private set; }

        public BulletTargetableRules Rules { get; }

        /// <summary>
        /// Set once a countermeasure has pulled this bullet onto itself, so it is captured only
        /// once.
        /// </summary>
        [Serialize(Optional = true)]
        public bool IsCountermeasured { get; set; }

        /// <summary>
        /// Example: 3 health left of 4 gives 0.75. Health driven below zero by a large hit is
        /// clamped to 0.
        /// </summary>
        float IBulletComponentFactor.Factor => Mathx.Max((float) Health / (float) Rules.Health.GetValue(Bullet), 0f);

        public BulletTargetable(Bullet b, BulletTargetableRules rules, BulletParams bp) : base(b, rules)
        {
            Rules = rules;
            // Rounded up so a fraction never leaves too little health. Example: Health 5 with
            // HealthFraction 0.5 gives 2.5, which becomes 3.
            Health = (int) Mathx.Ceiling(rules.Health.GetValue(b.Buffs) * bp.HealthFraction);
            FixedUpdateBucket = 1;
            // Registration follows the body's lifetime rather than this component's.
            Bullet.Physics.CreatedBody += OnCreatedBody;
            Bullet.Physics.DestroyingBody += OnDestroyingBody;
        }

        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            Health.GetIntegrityHash(iHash);
        }

        /// <summary>
        /// Hits on a bullet already marked for destruction are ignored. Example: 3 health and 5
        /// damage leaves -2, and the bullet dies with zero velocity.
        /// </summary>
        public void OnHit(int damage)
        {
            if (Bullet.IsMarkedForDestruction)
                return;
            Health -= damage;
            if (Health > 0)
                return;
            Die(Vector2.Zero);
        }

        /// <summary>
        /// Throws on a null list. A bullet with no TargetCategory matches no list.
        /// </summary>
        public bool MatchesCategories(ID<BulletTargetableRules>[] categories)
        {
            if (categories == null)
                throw new ArgumentNullException(nameof(categories));
            if (!Rules.TargetCategory.HasValue)
                return false;
            for (int i = 0; i < categories.Length; i++)
            {
                if (Rules.TargetCategory.Value == categories[i])
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Same rule as the array overload, using a set lookup.
        /// </summary>
        public bool MatchesCategories(HashSet<ID<BulletTargetableRules>> categories)
        {
            if (categories == null)
                throw new ArgumentNullException(nameof(categories));
            if (!Rules.TargetCategory.HasValue)
                return false;
            return categories.Contains(Rules.TargetCategory.Value);
        }

        /// <summary>
        /// Each fixture joins Cat5 and also collides with Cat6, on top of the Cat4 settings from
        /// BulletPhysics. The body's UserData points back here.
        /// </summary>
        private void OnCreatedBody(object sender, EventArgs e)
        {
            Bullet.Physics.Body.UserData = this;
            for (int index = 0; index < Bullet.Physics.Body.FixtureList.Count; index++)
            {
                Fixture fixture = Bullet.Physics.Body.FixtureList[index];
                fixture.CollisionCategories |= Category.Cat5;
                fixture.CollidesWith |= Category.Cat6;
            }
            _geoKey = new int?(Sim.Bullets.TargetableBullets.AddGetKey(this, Bullet.Physics.Body.WorldCenter, 0));
        }

        /// <summary>
        /// Clears UserData and the registration so the destroyed body's bullet is no longer found
        /// by searches.
        /// </summary>
        private void OnDestroyingBody(object sender, EventArgs e)
        {
            Bullet.Physics.Body.UserData = null;
            Sim.Bullets.TargetableBullets.Remove(_geoKey.Value);
            _geoKey = null;
        }

        /// <summary>
        /// Moves the registered entry to the body's current world centre.
        /// </summary>
        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            if (!_geoKey.HasValue)
                return;
            Sim.Bullets.TargetableBullets.Move(_geoKey.Value, Bullet.Physics.Body.WorldCenter, new int?());
        }
    }
}
