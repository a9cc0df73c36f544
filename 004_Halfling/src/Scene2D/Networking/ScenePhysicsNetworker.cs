using System;
using System.IO;
using Halfling.Geometry;
using Halfling.Network;
using Halfling.Scene2D.Physics;
using Halfling.Timing;

namespace Halfling.Scene2D.Networking;

/// <summary>
/// A scene component that sends and receives its <see cref="PhysicsState">PhysicsState</see> using the <see
/// cref="NetworkingService">NetworkingService</see>.
/// </summary>
public partial class ScenePhysicsNetworker : SceneStateNetworker<PhysicsState>
{
    /// <summary>
    /// Gets or sets the time-step fixed-update bucket index. This determines the order in which the fixed updates are
    /// called. Lower indexed buckets are updated before higher indexed ones. Default is zero.
    /// </summary>
    public new int FixedUpdateBucket
    {
        // The inherited bucket is re-exposed publicly. Reads and writes pass straight through to
        // the base property.
        get => base.FixedUpdateBucket;
        set => base.FixedUpdateBucket = value;
    }

    /// <summary>
    /// Constructs a new scene physics networker component.
    /// </summary>
    /// <param name="physicsWrapper">The physics wrapper to fetch/apply the state from/to.</param>
    /// <param name="ownerID">The messenger ID of the owner.</param>
    /// <param name="objectIndex">The unique index per <paramref name="ownerID">ownerID</paramref> of the
    /// networked object.</param>
    /// <param name="trackLocalCenter">Whether to track the local center of mass. This should be disabled by default
    /// because it is incredibly likely to be the same across all clients.</param>
    /// <exception cref="ArgumentNullException">The specified physics wrapper is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The messenger ID or the networked object index is too large to
    /// fit into the network object ID. This exception can be thrown lazily, after the component becomes active (due
    /// to <see cref="NetworkedSceneComponent.RootNode">RootNode</see> being null when this object is
    /// constructed).</exception>
    public ScenePhysicsNetworker(ScenePhysicsWrapper physicsWrapper, MessengerID ownerID, int? objectIndex, bool trackLocalCenter = false)
        : base(ownerID, objectIndex)
    {
        // Rejected up front because GetCurrentState dereferences the wrapper on every update.
        if (physicsWrapper == null)
            throw new ArgumentNullException("physicsWrapper");
        _pw = physicsWrapper;
        _trackLocalCenter = trackLocalCenter;
    }

    /// <summary>
    /// Called upon a fixed-intervaled update. This method is used for reconciliation purposes.
    /// </summary>
    /// <param name="fixedUpdater">The fixed updater.</param>
    /// <param name="root">The scene root to whom this node belongs.</param>
    protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
    {
        // Physics advances on the fixed step, so correction uses the fixed interval rather than
        // frame time.
        UpdateState((float)fixedUpdater.Interval);
    }

    /// <summary>
    /// Gets the current local physics state.
    /// </summary>
    /// <returns>
    /// The current local physics state.
    /// </returns>
    protected override PhysicsState GetCurrentState()
    {
        return new PhysicsState(_pw);
    }

    /// <summary>
    /// Writes the internally stored physics state to a binary writer instance.
    /// </summary>
    /// <param name="state">The state to write.</param>
    /// <param name="writer">The writer to write to.</param>
    protected override void WriteStateTo(PhysicsState state, BinaryWriter writer)
    {
        // Wire order is: world center, then the local center only when tracked, then rotation,
        // linear velocity and angular velocity. ReadStateFrom must mirror this exactly, and both
        // ends must agree on trackLocalCenter, or the stream misaligns.
        writer.Write(state.WorldCenter);
        if (_trackLocalCenter)
            writer.Write(state.LocalCenter);
        // Rotation is sent as a 16-bit value, so the received rotation can differ slightly from
        // the sent one.
        writer.Write(((Direction)state.Rotation).ToUInt16());
        writer.Write(state.LinearVelocity);
        writer.Write((float)state.AngularVelocity);
    }

    /// <summary>
    /// Reads the physics state from a binary reader instance.
    /// </summary>
    /// <param name="reader">The reader to read from.</param>
    protected override PhysicsState ReadStateFrom(BinaryReader reader)
    {
        PhysicsState state;
        state.WorldCenter = reader.ReadVector2();
        // An untracked local center reads as zero. LerpStates and ReconcileStateTowards skip it,
        // so the current value is kept.
        state.LocalCenter = _trackLocalCenter ? reader.ReadVector2() : Vector2.Zero;
        state.Rotation = (Angle)Direction.FromUInt16(reader.ReadUInt16());
        state.LinearVelocity = reader.ReadVector2();
        state.AngularVelocity = reader.ReadAngle();
        return state;
    }

    /// <summary>
    /// Called to interpolate between two physics states.
    /// </summary>
    /// <param name="fromState">The initial physics state to interpolate from.</param>
    /// <param name="toState">The physics state to interpolate towards.</param>
    /// <param name="t">The interpolation variable in the range [0, 1].</param>
    /// <returns>The new interpolated physics state.</returns>
    protected override PhysicsState LerpStates(PhysicsState fromState, PhysicsState toState, float t)
    {
        fromState.WorldCenter = Vector2.Lerp(fromState.WorldCenter, toState.WorldCenter, t);
        if (_trackLocalCenter)
            fromState.LocalCenter = Vector2.Lerp(fromState.LocalCenter, toState.LocalCenter, t);
        fromState.Rotation = (Angle)Direction.Lerp((Direction)fromState.Rotation, (Direction)toState.Rotation, t);
        fromState.LinearVelocity = Vector2.Lerp(fromState.LinearVelocity, toState.LinearVelocity, t);
        fromState.AngularVelocity = Angle.Lerp(fromState.AngularVelocity, toState.AngularVelocity, t);
        return fromState;
    }

    /// <summary>
    /// Called to reconcile the current physics state towards another physics state.
    /// </summary>
    /// <param name="fromState">The initial physics state to reconcile from.</param>
    /// <param name="toState">The physics state to reconcile towards.</param>
    /// <param name="delta">The physics state that contains reconciliation factors expressed as derivatives.</param>
    /// <returns>The new reconciled physics state.</returns>
    protected override PhysicsState ReconcileStateTowards(PhysicsState fromState, PhysicsState toState, PhysicsState delta)
    {
        // Each axis is corrected on its own, with the matching delta component as its rate.
        fromState.WorldCenter.X = Mathx.ReconcileToward(fromState.WorldCenter.X, toState.WorldCenter.X, delta.WorldCenter.X);
        fromState.WorldCenter.Y = Mathx.ReconcileToward(fromState.WorldCenter.Y, toState.WorldCenter.Y, delta.WorldCenter.Y);
        if (_trackLocalCenter)
        {
            fromState.LocalCenter.X = Mathx.ReconcileToward(fromState.LocalCenter.X, toState.LocalCenter.X, delta.LocalCenter.X);
            fromState.LocalCenter.Y = Mathx.ReconcileToward(fromState.LocalCenter.Y, toState.LocalCenter.Y, delta.LocalCenter.Y);
        }
        fromState.Rotation = (Angle)((Direction)fromState.Rotation).ReconcileToward((Direction)toState.Rotation, (float)delta.Rotation);
        fromState.LinearVelocity.X = Mathx.ReconcileToward(fromState.LinearVelocity.X, toState.LinearVelocity.X, delta.LinearVelocity.X);
        fromState.LinearVelocity.Y = Mathx.ReconcileToward(fromState.LinearVelocity.Y, toState.LinearVelocity.Y, delta.LinearVelocity.Y);
        // Angular velocity is reconciled as a plain float and then cast back to Angle.
        fromState.AngularVelocity = (Angle)Mathx.ReconcileToward((float)fromState.AngularVelocity, (float)toState.AngularVelocity, (float)delta.AngularVelocity);
        return fromState;
    }
}
