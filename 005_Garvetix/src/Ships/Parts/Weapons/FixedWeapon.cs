/*
 * A ship-mounted weapon that fires along one straight line from its targeting emitter's spawn
 * point. Point coverage is tested against a 90-degree sector of the emitter's standard range, and
 * circle coverage against the fire segment itself. Either test can add a line-of-sight ray cast.
 * WantsToFire and IsEnemyInSights decide firing by ray-casting the world fire segment for the
 * first part it meets. GetLocalFireSegment shortens the line at the weapon's own hull through
 * ClipLengthToOwnShip. That method casts the uncut world segment, so the chain ends there rather
 * than recursing.
 */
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
using Halfling.Graphics;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Physics2D;
using Halfling.Physics2D.Dynamics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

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
		// The sector opens at Rotation minus pi/4 and spans pi/2, so it covers 45 degrees either
		// side of the component's rotation. Its radius is the emitter's standard range, or its
		// standard ideal range when a target radius is given.
		if (!new Sector(in localSpawnLoc, radiusForIdealRange.HasValue ? targetingEmitter.GetStandardIdealRange(radiusForIdealRange.Value) : targetingEmitter.GetStandardRange(), Rotation - 0.7853982f, (Angle)1.5707964f).Contains(in localPoint))
		{
			return false;
		}
		if (checkLOS)
		{
			Segment worldFireSegment = GetWorldFireSegment(radiusForIdealRange, true);
			// The cast uses the clipped line and a thickness of 0.001. The point counts as covered
			// when nothing is hit, because a null first hit compares unequal to the ship, or when
			// the first hit is not this ship.
			Fixture firstHit = Sim.PhysicsWorld.ThickRayCastFirst(worldFireSegment.Point1, worldFireSegment.Point2, out var _, Category.Cat1, _raycastForTarget, 0.001f);
			return firstHit?.Body.UserData != Ship;
		}
		return true;
	}

	public override bool IsInCoverage(Circle localCircle, bool checkLOS, float? radiusForIdealRange)
	{
		Segment localFireSegment = GetLocalFireSegment(radiusForIdealRange, true);
		// Unlike the point test, this uses the current-range fire segment, so the circle must
		// touch the fire line itself.
		if (!localCircle.IntersectsWith(in localFireSegment))
		{
			return false;
		}
		if (checkLOS)
		{
			Segment worldFireSegment = GetWorldFireSegment(radiusForIdealRange, true);
			Fixture firstHit = Sim.PhysicsWorld.ThickRayCastFirst(worldFireSegment.Point1, worldFireSegment.Point2, out var _, Category.Cat1, _raycastForTarget, 0.001f);
			return firstHit?.Body.UserData != Ship;
		}
		return true;
	}

	protected override bool WantsToFire()
	{
		// Precedence: base logic first, then direct control, then sighting. A pressed
		// direct-control binding always fires. A released one fires only at chain-fire allies in
		// sights.
		if (base.WantsToFire())
		{
			return true;
		}
		if (base.IsUnderDirectControl)
		{
			if (!IsDirectControlBindingPressed())
			{
				return IsEnemyInSights(onlyIfChained: true);
			}
			return true;
		}
		return IsEnemyInSights(onlyIfChained: false);
	}

	private bool IsEnemyInSights(bool onlyIfChained)
	{
		bool autoTargeting;
		IPartComponentToggle partComponentToggle;
		// Auto-targeting counts only when a toggle component is configured and is on.
		if (Rules.AutoTarget.Toggle.HasValue)
		{
			partComponentToggle = this.Part.GetComponent<IPartComponentToggle>(Rules.AutoTarget.Toggle.Value);
			autoTargeting = partComponentToggle.IsToggleOn;
		}
		else
		{
			autoTargeting = false;
		}
		if (autoTargeting)
		{
			Vector2 hitLoc;
			// With auto-targeting on, any qualifying part on the fire line is enough.
			return GetEnemyPartInSights(out hitLoc, includeDirectControlBindingCheck: true, onlyIfChained) != null;
		}
		ITarget target = ExplicitTargets.CurConfirmedTarget?.Target;
		if (target != null)
		{
			Vector2 hitLoc;
			Part enemyPartInSights = GetEnemyPartInSights(out hitLoc, includeDirectControlBindingCheck: true, onlyIfChained);
			// The part hit must belong to the confirmed target's ship or to an enemy ship.
			if (enemyPartInSights != null && (enemyPartInSights.Ship == target.Ship || enemyPartInSights.Ship.IsEnemiesWith(Ship)))
			{
				if (!(target is Part part))
				{
					return true;
				}
				// When the target is a specific part, that exact part must be the first one on the
				// line.
				return HasSpecificPartInSights(part);
			}
			return false;
		}
		return false;
	}

	/// <summary>
	/// The part the weapon's fire line (cut at its own ship) meets first, <paramref name="hitLoc"/>
	/// being where, when the weapon would shoot at it: a visible part in range on a valid target
	/// ship, or, with <paramref name="onlyIfChained"/>, a part of an ally with chain fire on. With
	/// <paramref name="includeDirectControlBindingCheck"/>, a weapon under direct control whose
	/// binding is released counts only such chained parts. Null when the line meets no such part.
	/// </summary>
	private Part? GetEnemyPartInSights(out Vector2 hitLoc, bool includeDirectControlBindingCheck, bool onlyIfChained)
	{
		// A released binding under direct control narrows the search to chained allies, whatever
		// the caller passed.
		if (includeDirectControlBindingCheck && IsUnderDirectControl && !IsDirectControlBindingPressed())
		{
			onlyIfChained = true;
		}
		Segment worldFireSegment = GetWorldFireSegment(null, true);
		// Falls back to a 0.001-thick ray when the emitter reports no thickness.
		float thickness = GetTargetingEmitter().GetEmittedThickness() ?? 0.001f;
		Fixture fixture = Sim.PhysicsWorld.ThickRayCastFirst(worldFireSegment.Point1, worldFireSegment.Point2, out hitLoc, Category.Cat1, _raycastForTarget, thickness);
		// No hit, a hit on something other than a ship, or a hit on this ship all yield no part.
		if (fixture?.Body.UserData is not Ship ship || ship == Ship)
		{
			return null;
		}
		Part part = ship.Physics.GetContactPart(fixture, hitLoc);
		if (part == null || !IsVisibleTargetPart(part))
		{
			return null;
		}
		if (onlyIfChained)
		{
			// The && short-circuits, so ChainFireToggleComponent.Value inside
			// IsChainFireEnabledAlly is only read once HasValue is true.
			return Rules.ChainFireToggleComponent.HasValue && IsChainFireEnabledAlly(part) ? part : null;
		}
		// The enemy path needs both a valid target ship and an aim point within current range of
		// the line's start.
		return IsValidTargetShip(ship) && IsPartInRange(part, worldFireSegment.Point1) ? part : null;
	}

	/// <summary>
	/// Whether <paramref name="part"/> is the part the weapon's fire line meets first (see
	/// <see cref="GetEnemyPartInSights"/>).
	/// </summary>
	private bool HasSpecificPartInSights(Part part)
	{
		return GetEnemyPartInSights(out _, includeDirectControlBindingCheck: true, onlyIfChained: false) == part;
	}

	/// <summary>
	/// The line the weapon fires along, in ship space: from its targeting emitter's spawn point
	/// along its spawn direction for the emitter's range (its ideal range against a target of
	/// <paramref name="radiusForIdealRange"/> when given), cut short where it would hit its own
	/// ship when <paramref name="clipToOwnShip"/>.
	/// </summary>
	private Segment GetLocalFireSegment(float? radiusForIdealRange, bool clipToOwnShip)
	{
		IEmitter targetingEmitter = GetTargetingEmitter();
		// Uses the current range, where the coverage sector uses the standard range.
		float length = radiusForIdealRange.HasValue ? targetingEmitter.GetCurrentIdealRange(radiusForIdealRange.Value) : targetingEmitter.GetCurrentRange();
		if (clipToOwnShip)
		{
			// For example, a range of 10 with the own hull blocking 3 units from the spawn point
			// gives a length of 3.
			length = ClipLengthToOwnShip(length);
		}
		Vector2 begin = targetingEmitter.GetLocalSpawnLoc();
		Vector2 end = begin + Vector2.FromAngle(targetingEmitter.GetLocalSpawnDir()) * length;
		return new Segment(in begin, in end);
	}

	/// <summary>
	/// <see cref="GetLocalFireSegment"/> in world space.
	/// </summary>
	private Segment GetWorldFireSegment(float? radiusForIdealRange, bool clipToOwnShip)
	{
		Segment local = GetLocalFireSegment(radiusForIdealRange, clipToOwnShip);
		Vector2 begin = Ship.Physics.TransformPointToWorld(local.Point1);
		Vector2 end = Ship.Physics.TransformPointToWorld(local.Point2);
		return new Segment(in begin, in end);
	}

	/// <summary>
	/// Draws the coverage line (the fire line, uncut) as if the ship's center stood at
	/// <paramref name="shipLoc"/> turned <paramref name="shipRot"/>.
	/// </summary>
	public override void DrawCoverageArea(Vector2 shipLoc, Direction shipRot, Color colorFactor)
	{
		if (Rules.CoverageLine == null)
		{
			return;
		}
		Segment local = GetLocalFireSegment(null, false);
		Vector2 center = Ship.Parts.LocalCenter;
		// Each end is taken relative to the ship's local center, rotated by shipRot and moved to
		// shipLoc. The preview therefore ignores the ship's real pose.
		Vector2 begin = shipLoc + (local.Point1 - center).RotateAroundOrigin(shipRot);
		Vector2 end = shipLoc + (local.Point2 - center).RotateAroundOrigin(shipRot);
		Rules.CoverageLine.Draw(begin, end, colorFactor);
	}

	private Sector GetLocalTargetingSector(float? radiusForIdealRange)
	{
		IEmitter targetingEmitter = GetTargetingEmitter();
		Vector2 location = Location;
		BuffableFloat? targetingRange = Rules.TargetingRange;
		// The radius is TargetingRange when set. Otherwise it is the emitter's current (or ideal)
		// range times the ship's DefaultTargetingRangeFactor, so a range of 100 with a factor of
		// 1.5 gives 150.
		Circle circle = new Circle(in location, (!targetingRange.HasValue) ? ((radiusForIdealRange.HasValue ? targetingEmitter.GetCurrentIdealRange(radiusForIdealRange.Value) : targetingEmitter.GetCurrentRange()) * Ship.Rules.DefaultTargetingRangeFactor) : ((float)targetingRange.GetValueOrDefault().GetValue(Part)));
		// Reading .Value requires TargetingArc to be set in the rules.
		Angle targetingArc = Rules.TargetingArc.Value.GetValue(Part);
		// The arc is centered on the component's rotation, half its width on each side.
		Arc arc = new Arc(Rotation - (float)targetingArc / 2f, targetingArc);
		return new Sector(in circle, in arc);
	}

	private Sector GetWorldTargetingSector(float? radiusForIdealRange)
	{
		return Ship.Physics.TransformShapeToWorld(GetLocalTargetingSector(radiusForIdealRange));
	}

	private float ClipLengthToOwnShip(float length)
	{
		// When own-ship line-of-sight checks are ignored, the full length is returned without a
		// cast.
		if (Rules.IgnoreSourceShipLOSChecks)
		{
			return length;
		}
		// The cast covers the uncut current-range line, whatever range the caller is building.
		Segment worldFireSegment = GetWorldFireSegment(null, false);
		float? emittedThickness = GetTargetingEmitter().GetEmittedThickness();
		float thickness = (emittedThickness.HasValue ? emittedThickness.GetValueOrDefault() : 0.001f);
		Fixture firstHit = Sim.PhysicsWorld.ThickRayCastFirst(worldFireSegment.Point1, worldFireSegment.Point2, out var closestPoint, Category.Cat1, RaycastForOwnShipObstruction, thickness);
		if (firstHit?.Body?.UserData == Ship)
		{
			// The new length is the distance from the spawn point to where the ray meets the own
			// hull.
			length = worldFireSegment.Point1.DistanceTo(in closestPoint);
		}
		return length;
	}

	private bool RaycastForOwnShipObstruction(Fixture f, Vector2 p)
	{
		// This is the cast's fixture test. Fixtures of other ships are rejected, so only this
		// ship's hull can clip the line.
		if (f.Body.UserData != Ship)
		{
			return false;
		}
		// Own fixtures outside Cat3 always block. Cat3 fixtures block unless
		// IgnoreFriendlyStructureLOSChecks is set.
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
		// The weapon's own ship target is judged by CanBeAttackedBy with self-targeting allowed.
		// Any other ship must be an enemy.
		if (GetShipTarget(false, true) == ship)
		{
			return ship.CanBeAttackedBy(Ship, allowSelfTarget: true);
		}
		return ship.IsEnemiesWith(Ship);
	}

	private bool IsVisibleTargetPart(Part part)
	{
		if (part == null || !part.IsAlive)
		{
			return false;
		}
		// Parts of this weapon's own ship, or any part when fog-of-war fire is allowed, skip the
		// team sight check.
		if (part.Ship == Ship || Rules.AllowFireInFogOfWar)
		{
			return true;
		}
		// Otherwise the part's world center must lie inside the team's sight circles.
		return Sim.Ships.TeamSightCirclesContains(this.Ship.Metadata.Team, ((ITarget)part).WorldCenter);
	}

	private bool IsChainFireEnabledAlly(Part part)
	{
		return part.Ship.IsAlliesWith(Ship) && part.TryGetComponent<IPartComponentToggle>(Rules.ChainFireToggleComponent.Value, out var component) && component.IsToggleOn;
	}

	private bool IsPartInRange(Part part, Vector2 worldSpawnLoc)
	{
		if (!GetTargetingEmitter().TryGetAimLocation(part, considerDelay: true, out var aimLoc))
		{
			return false;
		}
		// Squared distances are compared, so no square root is needed: a range of 30 allows a
		// squared distance of up to 900.
		return aimLoc.DistanceSquaredTo(in worldSpawnLoc) <= GetTargetingEmitter().GetCurrentRange().Squared();
	}
}
