using Halfling.Geometry;
using Halfling.Scene2D.Physics;

namespace Halfling.Scene2D.Networking;

public partial class ScenePhysicsNetworker
{
    private readonly ScenePhysicsWrapper _pw;
    private readonly bool _trackLocalCenter;

    /// <summary>
    /// Puts the state on the wrapped body: the body's origin is placed so that its centre of
    /// mass lands on the state's world centre.
    /// </summary>
    protected override void SetCurrentState(PhysicsState state)
    {
        var rotation = (Direction)state.Rotation;
        _pw.Rotation = rotation;
        Vector2 localCenter = _trackLocalCenter || _pw.Body == null ? state.LocalCenter : _pw.Body.LocalCenter;
        _pw.Location = state.WorldCenter - localCenter.RotateAroundOrigin(rotation);
        _pw.LinearVelocity = state.LinearVelocity;
        _pw.AngularVelocity = state.AngularVelocity;
    }

    /// <summary>
    /// Each part of the later state minus the earlier one (the rotation by the shorter way).
    /// </summary>
    protected override PhysicsState DiffStates(PhysicsState newState, PhysicsState oldState)
    {
        return new PhysicsState(
            newState.WorldCenter - oldState.WorldCenter,
            newState.LocalCenter - oldState.LocalCenter,
            (Angle)(float)(((Direction)newState.Rotation) - (float)(Direction)oldState.Rotation),
            newState.LinearVelocity - oldState.LinearVelocity,
            (float)newState.AngularVelocity - (float)oldState.AngularVelocity);
    }
}
