using System;
using System.Collections.Generic;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Defenses;
using Halfling;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;
using Halfling.Physics2D.Dynamics.Contacts;

namespace Garvetix.Bullets.Hits
{
	/// <summary>
	/// How the bullet goes through a ship. The first contact with a ship's part or shield is the
	/// hit (<see cref="OnHitPart"/>, <see cref="OnHitShield"/>); the bullet then flies on through
	/// the ship, physically unhindered, and each fixed update it pays penetration for the cells of
	/// the ship its path crossed (<see cref="HandlePenetrationDamage"/>): a part's initial
	/// resistance for its first cell, its continuing resistance for each further one. When the
	/// penetration runs out the bullet dies there.
	/// </summary>
	internal partial class BulletPenetratingHit
	{
		/// <summary>
		/// How much penetration is left, of the buffed maximum: 1 when the bullet has not hit
		/// anything yet (or has no maximum), 0 when it is spent.
		/// </summary>
		public float PenetrationRemainingFraction
		{
			get
			{
				var maxPen = _rules.Penetration.GetValue(Bullet);
				return maxPen > 0f ? Mathx.Clamp01(_penetrationRemaining / maxPen) : 1f;
			}
		}

		/// <summary>
		/// A contact with a ship: the first contact with the ship's parts (or with a shield part
		/// not hit yet) is a hit; while the bullet is inside a ship it already hit, contacts are
		/// left to <see cref="HandlePenetrationDamage"/>. Returns whether the contact stays solid
		/// (the bullet bounces).
		/// </summary>
		private bool OnCollision(Fixture ourFixture, Fixture theirFixture, Contact contact)
		{
			if (Bullet.IsMarkedForDestruction)
				return false;
			if (theirFixture == null)
				return false;
			if (theirFixture.Body.UserData is not Ship ship)
				return true;

			// Inside the delay windows the bullet passes through what fired it.
			if (_rules.SourceShipCollisionDelay is { } shipDelay && ship == Bullet.SourceShip &&
				Sim.LogicalTime <= _timeSpawned + shipDelay)
				return false;

			Vector2 worldPoint = Bullet.Physics.Body.WorldCenter;
			bool bounce = false;

			if (theirFixture.UserData is ArcShield shield)
			{
				if (shield.Part == _hitShieldPart || Bullet.SourceShip == null ||
					!shield.ValidateShieldHit(worldPoint, ourFixture.Body.LinearVelocity, Bullet.SourceShip, Bullet.TargetShip, _rules.ShieldCollisions))
					return false;

				_hitShieldPart = shield.Part;
				_contactPoint = worldPoint;
				OnHitShield(ship, shield, worldPoint, out bounce);
				return bounce;
			}

			if (ship == _hitShip)
				return false;

			Part part = ship.Physics.GetContactPart(theirFixture, worldPoint);
			if (part == null)
				return false;
			if (_rules.SourcePartCollisionDelay is { } partDelay && part == Bullet.SourcePart &&
				Sim.LogicalTime <= _timeSpawned + partDelay)
				return false;
			if (!_rules.PenetratesFriendlies && !_rules.HitsFriendlyStructure &&
				part.Rules.HealthType == HealthType.Structural && !ship.CanBeDamagedBy(Bullet.SourceShip, Bullet.TargetShip, part.Rules.HealthType))
				return false;

			StartPenetrating(ship, part, worldPoint);
			_contactPoint = worldPoint;
			OnHitPart(ship, part, worldPoint, out bounce);
			return bounce;
		}

		/// <summary>
		/// Makes <paramref name="ship"/> the ship the bullet goes through, from
		/// <paramref name="worldPoint"/> in <paramref name="part"/>.
		/// </summary>
		private void StartPenetrating(Ship ship, Part part, Vector2 worldPoint)
		{
			if (_hitShip != null)
				_hitShip.Unparenting -= OnHitShipRemoving;
			_hitShip = ship;
			_hitShip.Unparenting += OnHitShipRemoving;
			_destroyedPartPenResistance?.Clear();
			_prevHitPart = part;
			_prevLocOnHitShip = ship.Physics.TransformPointFromWorld(worldPoint);
		}

		/// <summary>
		/// Pays penetration for the cells of the hit ship that the bullet's path crossed since
		/// the last fixed update, with the effects of going through (or stopping in) each part.
		/// The bullet leaves the ship once it is past the ship's bounds.
		/// </summary>
		private void HandlePenetrationDamage()
		{
			var ship = _hitShip;
			if (ship == null || _prevLocOnHitShip == null)
				return;

			Vector2 from = _prevLocOnHitShip.Value;
			Vector2 to = ship.Physics.TransformPointFromWorld(Bullet.Physics.Location);
			var a = new FactoryLocals { bulletPath = new Segment(from, to) };

			foreach (var cell in GetCellsAlong(from, to))
			{
				Vector2 worldPoint = ship.Physics.TransformPointToWorld(new Vector2(cell.X + 0.5f, cell.Y + 0.5f));
				Part part = ship.Parts.GetPartAtCell(cell);
				float before = _penetrationRemaining;

				if (part == null || !IsPartCollisionAtCell(part, cell, ref a))
				{
					// The cells of parts this bullet destroyed still resist once.
					if (_destroyedPartPenResistance != null && _destroyedPartPenResistance.Remove(cell, out float resistance))
					{
						_penetrationRemaining -= resistance;
						if (_penetrationRemaining <= 0f)
						{
							Bullet.MarkForDestruction(worldPoint);
							break;
						}
					}
					continue;
				}
				_penetrationRemaining -= GetResistance(part, firstCell: part != _prevHitPart);
				_prevHitPart = part;

				if (_penetrationRemaining > 0f)
				{
					OnPenetratingPart(ship, part, worldPoint, before);
				}
				else
				{
					OnFinishedPenetratingPart(ship, part, worldPoint, before);
					Bullet.MarkForDestruction(worldPoint);
					break;
				}
			}

			_prevLocOnHitShip = to;

			// Past the ship's bounds the bullet is through it.
			if (!Bullet.IsMarkedForDestruction && !ship.Physics.WorldBoundingCircle.Contains(Bullet.Physics.Location))
			{
				_hitShip.Unparenting -= OnHitShipRemoving;
				_hitShip = null;
				_prevLocOnHitShip = null;
				_prevHitPart = null;
				_destroyedPartPenResistance?.Clear();
			}
		}

		/// <summary>
		/// When the hit destroyed <paramref name="part"/>, its cells keep its continuing
		/// resistance, which the bullet pays once as it goes on through them.
		/// </summary>
		private void HandleDestroyedPartPenetrationResistance(Ship ship, Part part, Vector2 worldPoint)
		{
			if (part.Health > 0)
				return;

			_destroyedPartPenResistance ??= new Dictionary<IntVector2, float>();
			float resistance = GetResistance(part, firstCell: false);
			foreach (var cell in part.GetRect(part.Rules.PenetrationRectType))
				_destroyedPartPenResistance[cell] = resistance;
		}

		/// <summary>
		/// The penetration a cell of <paramref name="part"/> costs: its initial resistance for
		/// the first cell, its continuing resistance for the others, by the rules' factor for its
		/// health type; all that is left when the rules do not let the bullet through such parts.
		/// </summary>
		private float GetResistance(Part part, bool firstCell)
		{
			bool operational = part.Rules.HealthType == HealthType.Operational;
			if (operational ? !_rules.PenetratesOperational : !_rules.PenetratesStructural)
				return Math.Max(_penetrationRemaining, 0f);

			float resistance = firstCell ? part.GetInitialPenetrationResistance() : part.GetContinuingPenetrationResistance();
			return resistance * (operational ? _rules.OperationalPenetrationFactor : _rules.StructuralPenetrationFactor);
		}

		/// <summary>
		/// The hit's effects, scaled by this component's factor and, with the rules'
		/// ReduceEffectsByPenetration, by how much of the maximum <paramref name="penetration"/>
		/// (the bullet's penetration as it reached what it hit) was.
		/// </summary>
		private void DoHitEffect(Ship ship, Part part, ArcShield shield, HitRules hitRules, Vector2 worldPoint,
			bool isPenetrating, float penetration, out bool bounce)
		{
			float factor = _factorEffectsWith?.Factor ?? 1f;
			if (hitRules != null && hitRules.ReduceEffectsByPenetration)
			{
				var maxPen = _rules.Penetration.GetValue(Bullet);
				if (maxPen > 0f)
					factor *= Mathx.Clamp01(penetration / maxPen);
			}
			bounce = DoHitEffects(hitRules, worldPoint, factor, ship, part, shield, isPenetrating: isPenetrating);
		}

		/// <summary>
		/// The cells the path from <paramref name="from"/> to <paramref name="to"/> (in ship
		/// space, one unit a cell) runs into after the one it starts in, in order, each once.
		/// </summary>
		private static IEnumerable<IntVector2> GetCellsAlong(Vector2 from, Vector2 to)
		{
			var cell = GetCell(from);

			float length = from.DistanceTo(to);
			// Quarter-cell steps find every cell a path crosses but a corner's tip.
			int steps = (int)MathF.Ceiling(length * 4f);
			for (int i = 1; i <= steps; i++)
			{
				var next = GetCell(Vector2.Lerp(from, to, (float)i / steps));
				if (next != cell)
				{
					cell = next;
					yield return cell;
				}
			}
		}

		private static IntVector2 GetCell(Vector2 shipPoint) =>
			new IntVector2((int)MathF.Floor(shipPoint.X), (int)MathF.Floor(shipPoint.Y));
	}
}
