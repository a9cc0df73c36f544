/*
 * Lets a bullet strike other bullets. Once the bullet's physics body exists, each of its fixtures
 * joins collision category C05 and also collides with C04, and a collision handler is attached. On
 * contact with a body whose user data is a BulletTargetable in an allowed category, the handler
 * applies the HitBullet effects at this bullet's center, scaled by the factor, and marks this
 * bullet for destruction. Contacts with other fixtures in C04 get no physical response, while
 * other contacts proceed normally.
 */
using System;
using Garvetix.Bullets;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Logging;
using Halfling.Physics2D;
using Halfling.Physics2D.Common;
using Halfling.Physics2D.Dynamics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Ships.Buffs;
using Garvetix.Bullets.Hits;
using Garvetix.Bullets.Targeting;

namespace Garvetix.Bullets.Hits
{
	internal partial class BulletAntiBullet : BaseBulletComponent, IBulletComponentFactor
	{
		public BulletAntiBullet(Bullet b, BulletAntiBulletRules rules)
			: base(b)
		{
			_rules = rules;
			if (rules.FactorEffectsWith.HasValue)
			{
				// The referenced component must already be in ComponentsByID when this constructor
				// runs, and it must implement IBulletComponentFactor, because the explicit cast
				// throws otherwise.
				_factorEffectsWith = (IBulletComponentFactor)b.ComponentsByID[rules.FactorEffectsWith.Value];
			}

			// The body does not exist yet at construction time, so the fixture categories and the
			// collision hook are set up when the body is created.
			Bullet.Physics.CreatedBody += (a, c) =>
			{
				for (int i = 0; i < Bullet.Physics.Body.FixtureList.Count; i++)
				{
					var fixture = Bullet.Physics.Body.FixtureList[i];
					fixture.CollisionCategories |= Category.C05;
					fixture.CollidesWith |= Category.C04;
				}

				Bullet.Physics.Body.IsBullet = true;
				Bullet.Physics.Body.OnCollision += OnCollision;
			};
		}

		private bool OnCollision(Fixture ourFixture, Fixture theirFixture, Halfling.Physics2D.Dynamics.Contacts.Contact contact)
		{
			// A bullet that is already doomed returns false, so it neither applies a second hit
			// nor pushes anything in the same step.
			if (Bullet.IsMarkedForDestruction)
			{
				return false;
			}

			if (theirFixture == null)
			{
				return false;
			}

			var targetable = theirFixture.Body.UserData as BulletTargetable;
			if (targetable != null)
			{
				// A null category list means any targetable bullet counts as a hit.
				if (_rules.HitsBulletCategories == null || targetable.MatchesCategories(_rules.HitsBulletCategories))
				{
					var bulletPos = Bullet.Physics.Body.WorldCenter;
					var bulletFlight = Bullet.Physics.LinearVelocity.Normalize();
					DoHitEffect(targetable, _rules.HitBullet, bulletPos, bulletFlight);
					// Returning false after marking the bullet cancels the contact response, so
					// the struck bullet is not pushed physically.
					Bullet.MarkForDestruction(bulletPos);

					return false;
				}
			}

			// For non-bullet contacts, a fixture in C04 gets no physical response, and any other
			// fixture collides as usual.
			return (theirFixture.CollisionCategories & Category.C04) == 0;
		}

		/// <summary>
		/// The hit's effects on the bullet <paramref name="targetable"/> belongs to, scaled by this
		/// component's factor. The effects point along the bullet's flight, which
		/// <paramref name="bulletFlight"/> gives.
		/// </summary>
		private void DoHitEffect(BulletTargetable targetable, HitRules hitRules, Vector2 bulletPos, Vector2 bulletFlight)
		{
			DoHitEffects(hitRules, bulletPos, ((IBulletComponentFactor)this).Factor, hitBullet: targetable);
		}

		/// <summary>
		/// With no linked component the factor is 1. If the linked factor is 0.5, the hit effects
		/// are halved.
		/// </summary>
		float IBulletComponentFactor.Factor => _factorEffectsWith?.Factor ?? 1f;

		private readonly BulletAntiBulletRules _rules;
		private readonly IBulletComponentFactor _factorEffectsWith;
	}
}
