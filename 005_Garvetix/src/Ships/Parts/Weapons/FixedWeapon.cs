using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Simulation;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Physics2D;
using Halfling.Physics2D.Dynamics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

/// <summary>
/// Weapon that fires straight along its rotation; coverage and targeting are computed in the ship's
/// local space.
/// </summary>
internal class FixedWeapon : Weapon
{
	public FixedWeaponRules Rules { get; }

	public FixedWeapon(FixedWeaponRules rules)
		: base(rules)
	{
		Rules = rules;
	}

	public override bool IsInCoverage(Vector2 localPoint, bool checkLOS, float? radiusForIdealRange)
	{
		IEmitter targetingEmitter = GetTargetingEmitter();
		Vector2 localSpawnLoc = targetingEmitter.GetLocalSpawnLoc();
		// The coverage sector is a fixed quarter circle centred on the rotation, 45 degrees to
		// each side, whatever TargetingArc says.
		if (!new Sector(in localSpawnLoc, radiusForIdealRange.HasValue ? targetingEmitter.GetStandardIdealRange(radiusForIdealRange.Value) : targetingEmitter.GetStandardRange(), Rotation - 0.7853982f, (Angle)1.5707964f).Contains(in localPoint))
		{
			return false;
		}
		if (checkLOS)
		{
			Segment worldFireSegment = GetWorldFireSegment(radiusForIdealRange, true);
			Fixture obj = Sim.PhysicsWorld.ThickRayCastFirst(worldFireSegment.Point1, worldFireSegment.Point2, out var _, Category.Cat1, _raycastForTarget, 0.001f);
			// Line of sight counts as blocked only when the first hit belongs to this ship; an
			// empty ray or a hit on anything else counts as clear.
			return obj?.Body.UserData != Ship;
		}
		return true;
	}

	public override bool IsInCoverage(Circle localCircle, bool checkLOS, float? radiusForIdealRange)
	{
		Segment localFireSegment = GetLocalFireSegment(radiusForIdealRange, true);
		if (!localCircle.IntersectsWith(in localFireSegment))
		{
			return false;
		}
		if (checkLOS)
		{
			Segment worldFireSegment = GetWorldFireSegment(radiusForIdealRange, true);
			Fixture obj = Sim.PhysicsWorld.ThickRayCastFirst(worldFireSegment.Point1, worldFireSegment.Point2, out var _, Category.Cat1, _raycastForTarget, 0.001f);
			return obj?.Body.UserData != Ship;
		}
		return true;
	}

	protected override bool WantsToFire()
	{
		if (base.WantsToFire())
		{
			return true;
		}
		if (base.IsUnderDirectControl)
		{
			if (!IsDirectControlBindingPressed())
			{
				// Under direct control with the binding released, the weapon still fires, but only
				// at enemies in its sights that pass the chain-fire check.
				return IsEnemyInSights(onlyIfChained: true);
			}
			return true;
		}
		return IsEnemyInSights(onlyIfChained: false);
	}

	private bool IsEnemyInSights(bool onlyIfChained)
	{
		bool flag;
		IPartComponentToggle partComponentToggle;
		// Auto-targeting is active only when a toggle is configured and switched on; with no
		// toggle the weapon fires only at an explicit target.
		if (Rules.AutoTarget.Toggle.HasValue)
		{
			partComponentToggle = this.Part.GetComponent<IPartComponentToggle>(Rules.AutoTarget.Toggle.Value);
			flag = partComponentToggle.IsToggleOn;
		}
		else
		{
			flag = false;
		}
		if (flag)
		{
			Vector2 vector;
			return GetEnemyPartInSights(out vector, includeDirectControlBindingCheck: true, onlyIfChained) != null;
		}
		ITarget target = ExplicitTargets.CurConfirmedTarget?.Target;
		if (target != null)
		{
			Vector2 vector2;
			Part enemyPartInSights = GetEnemyPartInSights(out vector2, includeDirectControlBindingCheck: true, onlyIfChained);
			// A part in the sights is accepted if it is on the targeted ship or on any enemy ship,
			// so a stray enemy in the line of fire still triggers a shot.
			if (enemyPartInSights != null && (enemyPartInSights.Ship == target.Ship || enemyPartInSights.Ship.IsEnemiesWith(Ship)))
			{
				if (!(target is Part part))
				{
					return true;
				}
				// When the explicit target is a single part, that exact part has to be in the
				// sights, not merely its ship.
				return HasSpecificPartInSights(part);
			}
			return false;
		}
		return false;
	}

	private Sector GetLocalTargetingSector(float? radiusForIdealRange)
	{
		IEmitter targetingEmitter = GetTargetingEmitter();
		Vector2 location = Location;
		BuffableFloat? targetingRange = Rules.TargetingRange;
		// TargetingRange overrides the range. Otherwise the emitter range is scaled by the ship's
		// default factor, for example 400 × 1.5 = 600.
		Circle circle = new Circle(in location, (!targetingRange.HasValue) ? ((radiusForIdealRange.HasValue ? targetingEmitter.GetCurrentIdealRange(radiusForIdealRange.Value) : targetingEmitter.GetCurrentRange()) * Ship.Rules.DefaultTargetingRangeFactor) : ((float)targetingRange.GetValueOrDefault().GetValue(Part)));
		// TargetingArc is read without a null check, so targeting requires it to be set.
		Angle value = Rules.TargetingArc.Value.GetValue(Part);
		// The arc is centred on the rotation: a 60-degree arc spans rotation − 30 to rotation +
		// 30.
		Arc arc = new Arc(Rotation - (float)value / 2f, value);
		return new Sector(in circle, in arc);
	}

	private Sector GetWorldTargetingSector(float? radiusForIdealRange)
	{
		return Ship.Physics.TransformShapeToWorld(GetLocalTargetingSector(radiusForIdealRange));
	}

	private float ClipLengthToOwnShip(float length)
	{
		// When own-ship checks are ignored, the full length is kept even if the ship's own hull
		// blocks the line.
		if (Rules.IgnoreSourceShipLOSChecks)
		{
			return length;
		}
		Segment worldFireSegment = GetWorldFireSegment(null, false);
		float? emittedThickness = GetTargetingEmitter().GetEmittedThickness();
		// Emitters that report no thickness are cast as a near-zero thick ray.
		float num = (emittedThickness.HasValue ? emittedThickness.GetValueOrDefault() : 0.001f);
		Fixture obj = Sim.PhysicsWorld.ThickRayCastFirst(worldFireSegment.Point1, worldFireSegment.Point2, out var closestPoint, Category.Cat1, RaycastForOwnShipObstruction, num);
		if (obj?.Body?.UserData == Ship)
		{
			// The shot is cut short at the first point where it hits its own ship.
			length = worldFireSegment.Point1.DistanceTo(in closestPoint);
		}
		return length;
	}

	private bool RaycastForOwnShipObstruction(Fixture f, Vector2 p)
	{
		if (f.Body.UserData != Ship)
		{
			return false;
		}
		// Own fixtures without Cat3 always block; Cat3 fixtures block unless friendly-structure
		// checks are ignored.
		if ((f.CollisionCategories & Category.Cat3) == 0)
		{
			return true;
		}
		return !Rules.IgnoreFriendlyStructureLOSChecks;
	}

	private bool IsValidTargetShip(Ship ship)
	{
		if (!ship.ExistsInSim(Sim))
		{
			return false;
		}
		// The ship the weapon is targeting only needs to be attackable; any other ship must be an
		// enemy.
		if ((object)GetShipTarget(false, true) == ship)
		{
			return ship.CanBeAttackedBy(Ship, forceCheck: true);
		}
		return ship.IsEnemiesWith(Ship);
	}

	private bool IsVisibleTargetPart(Part part)
	{
		if (part == null || !part.IsAlive)
		{
			return false;
		}
		// Parts on this weapon's own ship are always visible; other parts must sit inside the
		// team's sight circles unless firing in fog of war is allowed.
		if (part.Ship == Ship || Rules.AllowFireInFogOfWar)
		{
			return true;
		}
		return Sim.Ships.TeamSightCirclesContains(this.Ship.Metadata.Team, ((ITarget)part).WorldCenter);
	}

	private bool IsChainFireEnabledAlly(Part part)
	{
		// ChainFireToggleComponent must be set, because .Value throws on null; an ally without
		// that toggle is never chain-fire enabled.
		return part.Ship.IsAlliesWith(Ship) && part.TryGetComponent<IPartComponentToggle>(Rules.ChainFireToggleComponent.Value, out var component) && component.IsToggleOn;
	}

	private bool IsPartInRange(Part part, Vector2 worldSpawnLoc)
	{
		if (!GetTargetingEmitter().TryGetAimLocation(part, considerDelay: true, out var aimLoc))
		{
			return false;
		}
		// The range check uses the predicted aim point, not the part's current position, so a
		// target that is moving away can drop out of range.
		return aimLoc.DistanceSquaredTo(in worldSpawnLoc) <= GetTargetingEmitter().GetCurrentRange().Squared();
	}
}
