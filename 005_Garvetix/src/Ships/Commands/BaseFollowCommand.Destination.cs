using System.Collections.Generic;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;

#nullable enable
namespace Garvetix.Ships.Commands;

/// <summary>
/// Where a follow-type order puts the ship: at FollowRadius from the target along the world follow
/// angle, turned as the rotation mode says; and the steering that takes it there.
/// </summary>
internal abstract partial class BaseFollowCommand
{
    /// <summary>
    /// The destination from the simulation's (physics) positions; the rotation is null when none
    /// is wanted.
    /// </summary>
    public void GetDestination(out Vector2 destLoc, out Direction? destRot)
    {
        var worldFollowAngle = GetWorldFollowAngle();
        destLoc = Target.Physics.WorldCenter + Vector2.FromAngle(worldFollowAngle) * FollowRadius;
        destRot = GetWorldRotation(worldFollowAngle, destLoc);
    }

    /// <summary>
    /// The destination as drawn, from the target's drawn place, for an order that starts at
    /// <paramref name="origin"/>.
    /// </summary>
    public void GetVisualDestination(Vector2 origin, out Vector2 loc, out Direction rot)
    {
        GetVisualDestination(origin, out loc, out rot, Target.WorldCenter, Target.WorldRotation);
    }

    /// <summary>
    /// The destination as drawn were the target at <paramref name="targetLoc"/> with
    /// <paramref name="targetRot"/> (a formation slot along the leader's queued destinations).
    /// Without a fixed follow angle the ship keeps its bearing from the target; without a wanted
    /// rotation it faces its way of travel.
    /// </summary>
    public void GetVisualDestination(Vector2 origin, out Vector2 loc, out Direction rot, Vector2 targetLoc, Direction targetRot)
    {
        var worldFollowAngle = FollowAngle == null
            ? targetLoc.DirectionTo(origin)
            : GetWorldVisualFollowAngle(targetRot);
        loc = targetLoc + Vector2.FromAngle(worldFollowAngle) * FollowRadius;

        var wantedRot = GetWorldVisualRotation(worldFollowAngle, loc, targetRot);
        if (wantedRot != null)
            rot = wantedRot.Value;
        else if (origin != loc)
            rot = origin.DirectionTo(loc) - Ship.FlightDirection;
        else
            rot = Ship.Rotation;
    }

    protected override float GetPredictedArrivalTime(Command whoIsAsking)
    {
        GetDestination(out var destLoc, out _);
        return EstimateTravelTime(destLoc);
    }

    /// <summary>
    /// In orbit mode a ship still far from the target (beyond the ship's orbit-mode factor times
    /// the follow radius) heads for the nearest point of the follow circle, so it doesn't cut
    /// across the target to reach its slot. The target's velocity (times the match factor) is kept
    /// on top. A slot that has run off (beyond twice the reach distance) restarts the approach.
    /// </summary>
    public override void SetThrusterActivations()
    {
        GetDestination(out var destLoc, out var destRot);

        var shipLoc = Ship.Physics.WorldCenter;
        var reachDist = Ship.Parts.BoundingRadius * 2 * Ship.Rules.TargetReachedDistanceSizeRatio;
        if (_adjustingPosition && shipLoc.DistanceSquaredTo(destLoc) > (reachDist * 2).Squared())
        {
            _adjustingPosition = false;
            _adjustingRotation = false;
        }

        var ourLoc = destLoc;
        if (ShouldUseOrbitMode())
        {
            var targetLoc = Target.Physics.WorldCenter;
            if (shipLoc.DistanceSquaredTo(targetLoc) > (FollowRadius * Ship.Rules.OrbitModeRadiusFactor).Squared())
                ourLoc = targetLoc + Vector2.FromAngle(targetLoc.DirectionTo(shipLoc)) * FollowRadius;
        }

        if (CollisionAvoidance)
            AdjustDesiredDestForAvoidance(ref ourLoc, ref destRot, ref _adjustingPosition, ref _adjustingRotation);

        var matchVelocity = Target.Physics.Body.LinearVelocity * Rules.MatchVelocityFactor;
        SetThrusterActivations(destLoc, ourLoc, destRot, ref _adjustingPosition, ref _adjustingRotation,
            matchVelocity, forceExtrapolate: Ship.Commands.LastConfirmedCommand != this);
    }
}
