using System.Collections.Generic;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Garvetix.Input;
#nullable enable

namespace Garvetix.Ships.Commands;

/// <summary>
/// The steering shared by the orders that travel: where to head, how hard to thrust and turn,
/// and how to go round ships in the way.
/// </summary>
abstract partial class Command
{
    /// <summary>
    /// Sets the thrusters to bring the ship to <paramref name="ourLoc"/> (the destination, moved
    /// for avoidance) and, once there, to <paramref name="thisRot"/>. <paramref name="thisLoc"/> is
    /// the real destination: reaching it (within the ship's reach distance) starts the position
    /// adjustment, and slowing below the ship's adjust-rotation speed there starts the rotation
    /// adjustment; until then the ship faces its way of travel. <paramref name="matchVelocity"/>
    /// is a velocity to keep on top (a followed ship's), and <paramref name="forceExtrapolate"/>
    /// keeps the ship from braking at the destination because more orders follow.
    /// </summary>
    protected void SetThrusterActivations(Vector2 thisLoc, Vector2 ourLoc, Direction? thisRot, ref bool adjustingPosition, ref bool adjustingRotation, Vector2 matchVelocity = default, bool forceExtrapolate = false) {
        var shipRules = Ship.Rules;
        var shipLoc = Ship.Physics.WorldCenter;
        var curVel = Ship.Physics.Body.LinearVelocity;
        var reachDist = Ship.Parts.BoundingRadius * 2 * shipRules.TargetReachedDistanceSizeRatio;

        // Beyond twice the reach distance an order travels again (a player's move, made before
        // its place was known, starts adjusting), unless it wants a rotation: a strafe keeps its
        // facing all the way.
        if(adjustingPosition && !thisRot.HasValue && thisLoc.DistanceSquaredTo(shipLoc) > (reachDist * 2).Squared()) adjustingPosition = adjustingRotation = false;
        if(!adjustingPosition && thisLoc.DistanceSquaredTo(shipLoc) <= reachDist.Squared()) adjustingPosition = true;
        if(adjustingPosition && !adjustingRotation && (curVel - matchVelocity).Length <= shipRules.AdjustRotationVelocity) adjustingRotation = true;

        var toDest = ourLoc - shipLoc;
        var dist = toDest.Length;

        // Travelling, the ship turns its flight side toward the destination; arrived, it turns to
        // the wanted rotation, or keeps its own when none is wanted.
        Direction desiredRot;
        if(adjustingRotation && thisRot.HasValue) desiredRot = thisRot.Value;
        else if(!adjustingPosition && dist > 0) desiredRot = shipLoc.DirectionTo(ourLoc) - Ship.FlightDirection;
        else desiredRot = thisRot ?? Ship.Physics.Rotation;
        var rotationalSRA = GetDesiredRotationalSRA(desiredRot, out _);

        // Like the turning: the wanted velocity grows with the distance left, and the current
        // velocity (over the matched one) is braked. With orders to follow, the ship keeps at least
        // the speed it would have at the edge of its reach.
        var pull = dist;
        if(forceExtrapolate && dist > 0) pull = Mathx.Max(dist, reachDist);
        var desiredVel = dist > 0 ? toDest * (pull / dist * shipRules.VelocityCalculateFactor * GetArrivalTimeMatchFactor()) : Vector2.Zero;
        var desiredWRA = desiredVel - (curVel - matchVelocity) * shipRules.RetroVelocityCalculateFactor;

        var achieved = Ship.Thrusters.CalculateDesiredWRA(new Vector3(desiredWRA, rotationalSRA));
        Ship.Thrusters.CommitActivationLevels();

        // The thrust ratio history only covers travel; it is what arrival matching scales by.
        if(!adjustingPosition && desiredWRA.LengthSquared > 0) {
            var srDir = desiredWRA.Transform((Direction)(-(float)Ship.Physics.Rotation));
            var maxAccel = Ship.Thrusters.CalculateMaximumAccelerationAndRampTimeCached(srDir.X, srDir.Y).Acceleration;
            RecordForwardThrustRatio(new Vector2(achieved.X, achieved.Y).Length, maxAccel);
        }
    }

    /// <summary>
    /// Moves <paramref name="ourLoc"/> so the ship neither ends up inside another ship nor flies
    /// through one: a destination too close to a ship (its radius times the too-close factor) is
    /// pushed out of it, and a ship in the way (its radius times the avoid factor) makes the ship
    /// head for a point beside it first. Light ships (below the avoid mass factor of this ship's
    /// mass) that are junk, hostile or insignificant are flown through.
    /// </summary>
    protected void AdjustDesiredDestForAvoidance(ref Vector2 ourLoc, ref Direction? thisRot, ref bool adjustingPosition, ref bool adjustingRotation) {
        var rules = Rules;
        var shipLoc = Ship.Physics.WorldCenter;
        var ourRadius = Ship.Parts.BoundingRadius;
        var state = new ShipFilterState {
            SourceCommand = this,
            insignificantMassThreshold = Ship.Physics.Body.Mass * rules.AvoidInsignificantMassFactor,
        };

        using var ships = TempList<Ship>.Alloc();
        var pathCircle = new Circle(Vector2.Lerp(shipLoc, ourLoc, 0.5f), shipLoc.DistanceTo(ourLoc) / 2 + ourRadius * rules.AvoidRadiusFactor);
        Sim.Ships.DetFindIntersectingWith(pathCircle, ships);

        var ourDestCircle = new Circle(ourLoc, ourRadius);
        Ship? blocker = null;
        var blockerDist = float.MaxValue;
        foreach(var other in ships) {
            var theirCircle = other.Physics.WorldBoundingCircle;
            if(IsIgnorableShip(other, ourDestCircle, theirCircle, false, ref state)) continue;

            // A destination inside the other ship is pushed out along the line between the centres.
            var tooClose = theirCircle.Radius * rules.TooCloseRadiusFactor + ourRadius;
            var fromThem = ourLoc - theirCircle.Center;
            if(fromThem.LengthSquared < tooClose.Squared()) {
                var away = fromThem.LengthSquared > 0 ? fromThem / fromThem.Length : Vector2.FromAngle(theirCircle.Center.DirectionTo(shipLoc));
                ourLoc = theirCircle.Center + away * tooClose;
                ourDestCircle = new Circle(ourLoc, ourRadius);
                continue;
            }

            var avoidCircle = new Circle(theirCircle.Center, theirCircle.Radius * rules.AvoidRadiusFactor + ourRadius);
            if(avoidCircle.Contains(shipLoc) || !avoidCircle.IntersectsWith(new Segment(shipLoc, ourLoc))) continue;
            var d = shipLoc.DistanceSquaredTo(theirCircle.Center);
            if(d < blockerDist) { blocker = other; blockerDist = d; }
        }

        if(blocker is null) return;

        // The ship heads for the side of the blocker nearer to its way, at the edge of the avoid
        // circle; it is travelling again, so the adjustments wait.
        var blockCircle = blocker.Physics.WorldBoundingCircle;
        var avoidRadius = blockCircle.Radius * rules.AvoidRadiusFactor + ourRadius;
        var dirToBlocker = shipLoc.DirectionTo(blockCircle.Center);
        var dirToDest = shipLoc.DirectionTo(ourLoc);
        var side = ((Angle)(dirToDest - dirToBlocker)).Radians >= 0 ? 1f : -1f;
        var sideDir = dirToBlocker + side * Mathx.HalfPi;
        ourLoc = blockCircle.Center + Vector2.FromAngle(sideDir) * avoidRadius;
        adjustingPosition = false;
        adjustingRotation = false;
    }

    /// <summary>
    /// Draws the coverage of the ship's weapons as if it stood at <paramref name="shipLoc"/> with
    /// <paramref name="shipRot"/>: as a ghost in the out-of-coverage colour, fading in over the
    /// rules' fade-in time from when the adjustment began when <paramref name="fadeIn"/> is set.
    /// </summary>
    protected void DrawWeaponCoverage(Vector2 shipLoc, Direction shipRot, bool drawAsGhost, bool fadeIn = false) {
        var rules = Rules;
        var color = drawAsGhost ? rules.WeaponOutOfCoverageColorFactor : Color.White;
        if(fadeIn && AdjustingSince is { } since && rules.WeaponCoverageFadeInDuration > 0)
            color *= Mathx.Clamp01((float)(App.Clock.Time - since) / rules.WeaponCoverageFadeInDuration);

        foreach(var weapon in Ship.Weapons)
            weapon.DrawCoverageArea(shipLoc, shipRot, color);
    }

    /// <summary>
    /// The avoidance the local player's orders get: the setting, inverted while the invert input
    /// is held.
    /// </summary>
    public static CollisionAvoidanceFlags GetDesiredCollisionAvoidanceFlags() =>
        Inputs.Game.InvertCollisionAvoidance != Settings.EnableCollisionAvoidance ? CollisionAvoidanceFlags.All : CollisionAvoidanceFlags.None;

    /// <summary>
    /// The icon an order shows over its ship (with a distance or a percentage); by default none.
    /// </summary>
    public virtual bool TryGetIconInfo(out ISprite? icon, out float value, out IconValueMode mode) {
        icon = null;
        value = 0;
        mode = IconValueMode.None;
        return false;
    }

    /// <summary>
    /// A rough time to reach <paramref name="dest"/> from the ship's place: the distance at the
    /// ship's top speed, plus the arrival ramp-down. A ship that can't move never arrives.
    /// </summary>
    protected float EstimateTravelTime(Vector2 dest) {
        var dist = Ship.Physics.WorldCenter.DistanceTo(dest);
        if(dist <= 0) return 0;
        var speed = Ship.Rules.MaxAbsLinearVelocity;
        if(speed <= 0) return float.PositiveInfinity;
        return dist / speed + Ship.Rules.ArrivalTimeRampDown;
    }
}
