/*
 * Turns a bullet's physics collisions into hit effects. Once the bullet's body exists, the
 * component records the spawn time, hooks OnCollision and widens each fixture's collision mask.
 * OnCollision drops self-hits during the spawn delays and hits on friendly structure. It then
 * finds the part or arc shield struck and applies the matching HitRules through DoHitEffect,
 * marking the bullet for destruction unless those effects bounce it. The component also serves as
 * a factor that passes another component's factor through.
 */
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Defenses;
using Halfling.Physics2D.Dynamics;
using Halfling.Physics2D.Dynamics.Contacts;
using Halfling.Serialization;
using Halfling.Timing;
using GVector2 = Halfling.Geometry.Vector2;

namespace Garvetix.Bullets.Hits;

internal class BulletSimpleHit : BaseBulletComponent, IBulletComponentFactor
{

	private readonly BulletSimpleHitRules _rules;

	[Serialize(Optional = true)]
	private Time _timeSpawned;

	private readonly IBulletComponentFactor _factorEffectsWith;

	/// <summary>
	/// The factor comes from the FactorEffectsWith component, or is 1 when none is set; DoHitEffect
	/// scales every hit by it.
	/// </summary>
	float IBulletComponentFactor.Factor => _factorEffectsWith?.Factor ?? 1f;

	public BulletSimpleHit(Bullet b, BulletSimpleHitRules rules) : base(b)
	{
		_rules = rules;
		if (rules.FactorEffectsWith.HasValue)
			_factorEffectsWith = (IBulletComponentFactor)b.ComponentsByID[rules.FactorEffectsWith.Value];

		// Runs when the physics body is created, so the spawn time behind both collision delays is
		// taken from that moment.
		Bullet.Physics.CreatedBody += (_, _) =>
		{
			_timeSpawned = Sim.LogicalTime;
			Body body = Bullet.Physics.Body;
			body.OnCollision += OnCollision;
			Category category = Category.Cat2 | Category.Cat7;
			// Structure (Cat3) is collided with only when friendly structure may be hit, when
			// IgnoreStructureUnlessTargeted is off, or when the target is a structural part.
			if (
				_rules.HitsFriendlyStructure ||
				!_rules.IgnoreStructureUnlessTargeted ||
				Bullet.Target is Part
				 { Rules.HealthType: HealthType.Structural }
				 )
				category |= Category.Cat3;
			// OR-ing keeps each fixture's existing categories.
			for (int i = 0; i < body.FixtureList.Count; i++)
				body.FixtureList[i].CollidesWith |= category;
		};
	}

	/// <summary>
	/// The return value decides the contact: false drops it with no physical response, and true
	/// lets it resolve.
	/// </summary>
	private bool OnCollision(Fixture ourFixture, Fixture theirFixture, Contact contact)
	{
		if (Bullet.IsMarkedForDestruction) // This is a hack to ensure a bullet only collides once
			return false;
		if (theirFixture == null)
			return false;
		// Bodies that are not ships collide normally and get no hit effects.
		if (theirFixture.Body.UserData is Ship theirShip)
		{
			// For example, a bullet spawned at 2.0s with a delay of 0.1s ignores its own ship for
			// contacts up to 2.1s.
			if (_rules.SourceShipCollisionDelay is { } sourceShipCollisionDelay &&
				theirShip == Bullet.SourceShip &&
				Sim.LogicalTime <= _timeSpawned + sourceShipCollisionDelay)
				return false;
			Part theirPart = null;
			GVector2 worldPoint = Bullet.Physics.Body.WorldCenter;
			if (_rules.SourcePartCollisionDelay is { } sourcePartCollisionDelay &&
				Sim.LogicalTime <= _timeSpawned + sourcePartCollisionDelay)
			{
				// The part found here is reused at the later lookup, so it is not searched for
				// twice.
				theirPart = theirShip.Physics.GetContactPart(theirFixture, worldPoint);
				if (theirPart != null && theirPart == Bullet.SourcePart)
					return false;
			}

			// The hit is dropped when the fixture is structure, the ship cannot be damaged by the
			// source ship against the target, and the rules do not allow friendly structure hits.
			bool hitFriendlyStructure = (theirFixture.CollisionCategories & Category.Cat3) != Category.None &&
										!theirShip.CanBeDamagedBy(Bullet.SourceShip, Bullet.TargetShip) &&
										!_rules.HitsFriendlyStructure;
			if (hitFriendlyStructure)
				return false;

			bool bounce = false;

			theirPart ??= theirShip.Physics.GetContactPart(theirFixture, worldPoint);
			if (theirPart != null)
				OnHitPart(theirPart, worldPoint, out bounce);
			else if (theirFixture.UserData is ArcShield arcShield)
			{
				// A shield hit needs a source ship and must pass the shield's validation. If it
				// does not, the contact is dropped with no effect and the bullet goes on.
				if (Bullet.SourceShip != null && arcShield.ValidateShieldHit(worldPoint, ourFixture.Body.LinearVelocity, Bullet.SourceShip, Bullet.TargetShip, _rules.ShieldCollisions))
					OnHitShield(arcShield, worldPoint, out bounce);
			}
			else
				Bullet.MarkForDestruction(worldPoint);
			return bounce;
		}
		return true;
	}

	private void OnHitShield(ArcShield shield, GVector2 worldPoint, out bool bounce)
	{
		DoHitEffect(shield.Ship, shield.Part, shield, _rules.HitShield, worldPoint, out bounce);
		if (!bounce)
			Bullet.MarkForDestruction(worldPoint);
	}

	private void OnHitPart(Part part, GVector2 worldPoint, out bool bounce)
	{
		// Any health type other than Operational uses the structural hit rules.
		if (part.Rules.HealthType == HealthType.Operational)
			DoHitEffect(part.Ship, part, null, _rules.HitOperational, worldPoint, out bounce);
		else
			DoHitEffect(part.Ship, part, null, _rules.HitStructural, worldPoint, out bounce);
		if (!bounce)
			Bullet.MarkForDestruction(worldPoint);
	}

	/// <summary>
	/// The hit's effects on <paramref name="ship"/> (its <paramref name="part"/> or
	/// <paramref name="shield"/>), scaled by this component's factor.
	/// </summary>
	private void DoHitEffect(Ship ship, Part part, ArcShield shield, HitRules hitRules, GVector2 worldPoint, out bool bounce)
	{
		// The bounce flag is whatever DoHitEffects returns for these rules.
		bounce = DoHitEffects(hitRules, worldPoint, ((IBulletComponentFactor)this).Factor, ship, part, shield);
	}

}
