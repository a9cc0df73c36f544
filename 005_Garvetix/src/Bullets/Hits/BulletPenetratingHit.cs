/*
 * Lets a bullet pass through ships on a penetration budget. Each shield or part it strikes drains
 * the budget by that target's resistance times a per-type factor from the rules, and the bullet is
 * marked for destruction once the budget reaches zero. When the body is created, its fixtures also
 * collide with C01, C02 and C06, and OnCollision is attached. OnHitShield and OnHitPart handle
 * first contact, OnPenetratingPart and OnFinishedPenetratingPart handle continued passage, and all
 * of them use the _alreadyHit flags to pick a first-hit or a penetrating HitRules. The Factor
 * property reports the share of the budget that remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
using Garvetix.Ships.Parts.Defenses;
using Garvetix.Ships.Parts.Weapons;
using SixLabors.ImageSharp.PixelFormats;
using Halfling.Serialization.Generic;
using Halfling.Serialization.DefaultSerializers;

namespace Garvetix.Bullets.Hits
{
	internal partial class BulletPenetratingHit : BaseBulletComponent, IBulletComponentFactor
	{
		public BulletPenetratingHit(Bullet b, BulletPenetratingHitRules rules)
			: base(b)
		{
			_rules = rules;
			// Clamping to float.Epsilon keeps the starting budget positive. A configured 0 becomes
			// about 1.4e-45, which the first resisting hit drains to zero or below.
			_penetrationRemaining = rules.Penetration.GetValue(b.Buffs).Max(float.Epsilon);
			// Bucket 2 places this component in the fixed-update order among bullet components.
			// The homing component uses -2.
			base.FixedUpdateBucket = 2;
			if (rules.FactorEffectsWith.HasValue)
			{
				_factorEffectsWith = (IBulletComponentFactor)b.ComponentsByID[rules.FactorEffectsWith.Value];
			}

			Bullet.Physics.CreatedBody += (a, c) =>
			{
				// The spawn time is recorded when the body appears, not when the component is
				// constructed.
				_timeSpawned = Sim.LogicalTime;

				var body = Bullet.Physics.Body;
				body.OnCollision += OnCollision;
				var addedCategories = Category.C01 | Category.C02 | Category.C06;
				for (int i = 0; i < body.FixtureList.Count; i++)
				{
					var fixture = body.FixtureList[i];
					fixture.CollidesWith |= addedCategories;
				}
			};

			// When the bullet leaves the scene, this unsubscribes from the hit ship's event so the
			// ship stops referencing this component, and it clears the cached part resistances.
			b.Unparenting += (a, g) =>
			{
				if (_hitShip != null)
				{
					_hitShip.Unparenting -= OnHitShipRemoving;
					_hitShip = null;
					_destroyedPartPenResistance?.Clear();
				}
			};
		}

		public override void ReadFrom(GenericSerialReader reader)
		{
			base.ReadFrom(reader);
			// The ship reference is restored by deserialization but the event subscription is not,
			// so the handler is attached again here.
			if (_hitShip != null)
			{
				_hitShip.Unparenting += OnHitShipRemoving;
			}
		}

		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			// A contact recorded this step is always cleared. If that contact destroyed the
			// bullet, the bullet is first moved onto the contact point so it ends there.
			if (_contactPoint.HasValue)
			{
				if (Bullet.IsMarkedForDestruction)
				{
					Bullet.Physics.Location = _contactPoint.Value;
				}

				_contactPoint = null;
			}

			if (!Bullet.IsMarkedForDestruction)
			{
				HandlePenetrationDamage();
			}
		}

		/// <summary>
		/// Once the hit ship leaves the scene, this drops the ship, the last position on it and the
		/// cached resistances, so no stale ship state carries over.
		/// </summary>
		private void OnHitShipRemoving(object sender, EventArgs e)
		{
			_hitShip.Unparenting -= OnHitShipRemoving;
			_hitShip = null;
			_prevLocOnHitShip = null;
			_destroyedPartPenResistance?.Clear();
		}

		private void OnHitShield(Ship ship, ArcShield shield, Vector2 worldPoint, out bool bounce)
		{
			var prevPenetration = _penetrationRemaining;
			// A bullet that cannot penetrate shields loses its whole budget. Otherwise, with a
			// budget of 10, a shield resistance of 4 and a factor of 0.5, the budget falls to 8.
			if (!_rules.PenetratesShields)
			{
				_penetrationRemaining = 0f;
			}
			else
			{
				_penetrationRemaining -= shield.GetPenetrationResistance() * _rules.ShieldPenetrationFactor;
			}

			// The effects receive the budget from before this hit, so they scale with the
			// penetration at impact rather than after it.
			DoHitEffect(ship, shield.Part, shield, _rules.HitShield, worldPoint, false, prevPenetration, out bounce);

			if (_penetrationRemaining <= 0f)
			{
				Bullet.MarkForDestruction(worldPoint);
			}
		}

		private void OnHitPart(Ship ship, Part part, Vector2 worldPoint, out bool bounce)
		{
			var prevPenetration = _penetrationRemaining;
			// A part type the rules do not penetrate zeroes the budget. Any other part subtracts
			// its initial resistance times the factor for its health type.
			if (!_rules.PenetratesOperational && part.Rules.HealthType == HealthType.Operational)
			{
				_penetrationRemaining = 0f;
			}
			else if (!_rules.PenetratesStructural && part.Rules.HealthType == HealthType.Structural)
			{
				_penetrationRemaining = 0f;
			}
			else if (part.Rules.HealthType == HealthType.Operational)
			{
				_penetrationRemaining -= part.GetInitialPenetrationResistance() * _rules.OperationalPenetrationFactor;
			}
			else
			{
				_penetrationRemaining -= part.GetInitialPenetrationResistance() * _rules.StructuralPenetrationFactor;
			}

			// A first operational hit also sets the structural flag, so structural parts struck
			// later use PenetratingStructural instead of HitStructural.
			if (part.Rules.HealthType == HealthType.Operational)
			{
				if (!_alreadyHitOperational)
				{
					DoHitEffect(ship, part, null, _rules.HitOperational, worldPoint, false, prevPenetration, out bounce);
					_alreadyHitOperational = true;
					_alreadyHitStructural = true;
				}
				else
				{
					DoHitEffect(ship, part, null, _rules.PenetratingOperational, worldPoint, false, prevPenetration, out bounce);
				}
			}
			else if (_rules.HitsFriendlyStructure || ship.CanBeDamagedBy(Bullet.SourceShip, Bullet.TargetShip, part.Rules.HealthType))
			{
				if (!_alreadyHitStructural)
				{
					DoHitEffect(ship, part, null, _rules.HitStructural, worldPoint, false, prevPenetration, out bounce);
					_alreadyHitStructural = true;
				}
				else
				{
					DoHitEffect(ship, part, null, _rules.PenetratingStructural, worldPoint, false, prevPenetration, out bounce);
				}
			}
			else
			{
				bounce = false;
			}

			if (_penetrationRemaining <= 0f)
			{
				Bullet.MarkForDestruction(worldPoint);
			}
			else
			{
				// Destroyed-part resistance is handled only while the bullet survives the hit.
				HandleDestroyedPartPenetrationResistance(ship, part, worldPoint);
			}
		}

		/// <summary>
		/// The budget is not changed here. The caller passes the remaining penetration in, and the
		/// true argument marks the effects as continued passage rather than first contact.
		/// </summary>
		private void OnPenetratingPart(Ship ship, Part part, Vector2 worldPoint, float penetrationRemaining)
		{
			if (part.Rules.HealthType == HealthType.Operational)
			{
				if (!_alreadyHitOperational)
				{
					DoHitEffect(ship, part, null, _rules.HitOperational, worldPoint, true, penetrationRemaining, out _);
					_alreadyHitOperational = true;
					_alreadyHitStructural = true;
				}
				else
				{
					DoHitEffect(ship, part, null, _rules.PenetratingOperational, worldPoint, true, penetrationRemaining, out _);
				}
			}
			else if (_rules.HitsFriendlyStructure || ship.CanBeDamagedBy(Bullet.SourceShip, Bullet.TargetShip, part.Rules.HealthType))
			{
				if (!_alreadyHitStructural)
				{
					DoHitEffect(ship, part, null, _rules.HitStructural, worldPoint, true, penetrationRemaining, out _);
					_alreadyHitStructural = true;
				}
				else
				{
					DoHitEffect(ship, part, null, _rules.PenetratingStructural, worldPoint, true, penetrationRemaining, out _);
				}
			}

			HandleDestroyedPartPenetrationResistance(ship, part, worldPoint);
		}

		/// <summary>
		/// Unlike the other handlers, a first operational hit here leaves the structural flag
		/// unset.
		/// </summary>
		private void OnFinishedPenetratingPart(Ship ship, Part part, Vector2 worldPoint, float penetrationRemaining)
		{
			if (part.Rules.HealthType == HealthType.Operational)
			{
				if (!_alreadyHitOperational)
				{
					DoHitEffect(ship, part, null, _rules.HitOperational, worldPoint, true, penetrationRemaining, out _);
					_alreadyHitOperational = true;
				}
				else
				{
					DoHitEffect(ship, part, null, _rules.FinishedPenetratingOperational, worldPoint, true, penetrationRemaining, out _);
				}
			}
			else if (_rules.HitsFriendlyStructure || ship.CanBeDamagedBy(Bullet.SourceShip, Bullet.TargetShip, part.Rules.HealthType))
			{
				if (!_alreadyHitStructural)
				{
					DoHitEffect(ship, part, null, _rules.HitStructural, worldPoint, true, penetrationRemaining, out _);
					_alreadyHitStructural = true;
				}
				else
				{
					DoHitEffect(ship, part, null, _rules.FinishedPenetratingStructural, worldPoint, true, penetrationRemaining, out _);
				}
			}

			HandleDestroyedPartPenetrationResistance(ship, part, worldPoint);
		}

		float IBulletComponentFactor.Factor
		{
			get
			{
				// The maximum is read through the bullet, while the constructor uses b.Buffs. For
				// example, a maximum of 10 with 4 remaining gives 0.4, which is then multiplied by
				// any linked factor. A maximum of 0 or less gives 1.
				var maxPen = _rules.Penetration.GetValue(Bullet);
				var factor = maxPen > 0f ? (_penetrationRemaining / maxPen).Max(0f) : 1f;
				if (_factorEffectsWith != null)
				{
					factor *= _factorEffectsWith.Factor;
				}

				return factor;
			}
		}

		/// <summary>
		/// Returns true unless the part limits penetration to a rect that does not contain the
		/// cell, or the part has a custom collider that has no body or that the bullet path's ray
		/// misses. With an identity transform, the ray is tested against the shape's coordinates
		/// exactly as stored.
		/// </summary>
		private static bool IsPartCollisionAtCell(Part part, IntVector2 cell, ref FactoryLocals a)
		{
			if (part.Rules.PenetrationRectType != PartRectType.Normal)
			{
				var rect = part.GetRect(part.Rules.PenetrationRectType);
				if (!rect.Contains(cell))
				{
					return false;
				}
			}

			if (part.Rules.CustomCollider != null)
			{
				var fixture = part.Ship.Physics.GetCustomFixture(part);
				if (fixture.Body == null)
				{
					return false;
				}

				var input = new Halfling.Physics2D.Collision.RayCastInput {
					Point1 = a.bulletPath.Point1,
					Point2 = a.bulletPath.Point2,
					MaxFraction = 1f,
				};

				var transform = Transform.Identity;
				if (!fixture.Shape.RayCast(out _, ref input, ref transform, 0))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Carries the bullet's path segment by ref into the per-cell collision test.
		/// </summary>
		private struct FactoryLocals
		{
			public Segment bulletPath;
		}

		private readonly BulletPenetratingHitRules _rules;
		private readonly IBulletComponentFactor _factorEffectsWith;

		/// <summary>
		/// The ship currently being penetrated. While it is set, this component is subscribed to
		/// that ship's Unparenting event.
		/// </summary>
		[Serialize]
		private Ship _hitShip;

		[Serialize(Optional = true)]
		private Part _hitShieldPart;

		[Serialize(Optional = true)]
		private Part _prevHitPart;

		[Serialize(Optional = true)]
		private Vector2? _prevLocOnHitShip;

		[Serialize(Optional = true)]
		private bool _alreadyHitOperational;

		[Serialize(Optional = true)]
		private bool _alreadyHitStructural;

		/// <summary>
		/// Budget left for further penetration. A value of zero or below ends the bullet.
		/// </summary>
		[Serialize]
		private float _penetrationRemaining;

		[Serialize(Optional = true)]
		private Time _timeSpawned;

		/// <summary>
		/// Not serialized. It only holds the latest contact until the next fixed update clears it.
		/// </summary>
		private Vector2? _contactPoint;

		/// <summary>
		/// Cached resistances keyed by cell. The nullable serializer lets the field be saved and
		/// loaded as null.
		/// </summary>
		[Serialize(Optional = true, OverrideSerializer = typeof(NullableSerializer), OverrideDeserializer = typeof(NullableSerializer))]
		private Dictionary<IntVector2, float> _destroyedPartPenResistance;
	}
}
