using Garvetix.Ships;
using Halfling.Geometry;

namespace Garvetix.Simulation;

/// <summary>
/// Interpolated values are for smooth drawing; the plain ones are simulation state.
/// </summary>
internal interface ITarget
{
    Vector2 WorldCenter { get; }

    Vector2 InterpolatedWorldCenter { get; }

    Direction WorldRotation { get; }

    Direction InterpolatedWorldRotation { get; }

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
    /// Check this before use, since a target can leave its simulation.
    /// </summary>
    bool ExistsInSim(SimRoot sim);

    /// <summary>
    /// Self-targeting is blocked unless allowSelfTarget is true.
    /// </summary>
    bool CanBeAttackedBy(Ship ship, bool allowSelfTarget = false);

    bool IsEnemiesWith(Ship ship);

    bool IsWithinSightOfTeam(int team);

    bool IsWithinRadarOfTeam(int team);
}
