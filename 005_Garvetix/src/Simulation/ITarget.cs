using Garvetix.Ships;
using Halfling.Geometry;

namespace Garvetix.Simulation;

/// <summary>
/// Interpolated values are for smooth drawing; the plain ones are simulation state.
/// </summary>
internal interface ITarget
{
    /// <summary>The simulation's own (deterministic) centre, the same on every peer.</summary>
    Vector2 DetWorldCenter { get; }

    /// <summary>The centre as drawn, interpolated between ticks.</summary>
    Vector2 WorldCenter { get; }

    Vector2 InterpolatedWorldCenter => WorldCenter;

    Direction DetWorldRotation { get; }

    Direction WorldRotation { get; }

    Direction InterpolatedWorldRotation => WorldRotation;

    Vector2 WorldVelocity { get; }

    Angle AngularVelocity { get; }

    Vector2 WorldAcceleration { get; }

    Angle AngularAcceleration { get; }

    Vector2 WorldCenterOfMass { get; }

    float LinearDrag { get; }

    float AngularDrag { get; }

    SimRoot Sim { get; }

    Ship Ship { get; }

    /// <summary>
    /// The index of the nebula region hiding the target from observers outside it, or null when
    /// it is not hidden.
    /// </summary>
    int? IsHiddenToSight => null;

    /// <summary>Targets with the same key stand for the same object (a nugget and a collect order on it).</summary>
    object? OverlappingTargetKey => this;

    /// <summary>When true, the target is always handled as if the player had picked it explicitly.</summary>
    bool AlwaysTreatAsExplicitTarget => false;

    /// <summary>
    /// Check this before use, since a target can leave its simulation. A null sim matches a target
    /// outside any sim only when allowNullSim is set.
    /// </summary>
    bool ExistsInSim(SimRoot sim, bool allowNullSim = false);

    /// <summary>
    /// Self-targeting is blocked unless allowSelfTarget is true.
    /// </summary>
    bool CanBeAttackedBy(Ship ship, bool allowSelfTarget = false);

    bool IsEnemiesWith(Ship ship);

    bool IsWithinSightOfTeam(int team);

    bool IsWithinRadarOfTeam(int team);
}
