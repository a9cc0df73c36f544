using System;
using System.IO;
using Halfling.Geometry;
using Halfling.Network;
using Halfling.Scene2D.Physics;

namespace Halfling.Scene2D.Networking;

/// <summary>
/// A scene component that sends and receives its <see cref="TransformState">TransformState</see> using the <see cref="NetworkingService">NetworkingService</see>.
/// </summary>
public partial class SceneTransformNetworker : SceneStateNetworker<TransformState>
{
    /// <summary>
    /// Gets or sets the time-step update bucket index. This determines the order in which the updates are called. Lower
    /// indexed buckets are updated before higher indexed ones. Default is zero.
    /// </summary>
    new public int UpdateBucket { get => base.UpdateBucket; set => base.UpdateBucket = value; }

    /// <summary>
    /// Constructs a new scene transform networker component.
    /// </summary>
    /// <param name="ownerID">The messenger ID of the owner.</param>
    /// <param name="objectIndex">The unique index per <paramref name="ownerID">ownerID</paramref> of the networked
    /// object.</param>
    /// <param name="persistFlags">Flags indicating which properties of the specified owner should be persisted.</param>
    /// <exception cref="ArgumentOutOfRangeException">The messenger ID or the networked object index is too large to
    /// fit into the network object ID. This exception can be thrown lazily, after the component becomes active (due
    /// to <see cref="NetworkedSceneComponent.RootNode">RootNode</see> being null when this object is
    /// constructed).</exception>
    public SceneTransformNetworker(MessengerID ownerID, int? objectIndex, TransformPersistFlags persistFlags = TransformPersistFlags.Default)
        : base(ownerID, objectIndex)
    {
        _persistFlags = persistFlags;
    }

    /// <summary>
    /// Called upon a time-step update.
    /// </summary>
    /// <param name="root">The scene root to whom this node belongs.</param>
    protected override void Update(SceneRoot root)
    {
        // Transforms follow frame time, unlike the physics networker, which uses the fixed step.
        UpdateState((float)root.Clock.DeltaTime);
    }

    /// <summary>
    /// Gets the current local transform state.
    /// </summary>
    /// <returns>
    /// The current local transform state.
    /// </returns>
    protected override TransformState GetCurrentState()
    {
        return new TransformState(Node);
    }

    /// <summary>
    /// Sets the current local transform state.
    /// </summary>
    /// <param name="state">The state to set to.</param>
    protected override void SetCurrentState(TransformState state)
    {
        // Only flagged parts are written to the node. Unflagged parts keep the node's own values.
        if ((_persistFlags & TransformPersistFlags.Location) != 0)
            Node.Location = state.Location;
        if ((_persistFlags & TransformPersistFlags.Rotation) != 0)
            Node.Rotation = (Direction)state.Rotation;
        if ((_persistFlags & TransformPersistFlags.Scale) != 0)
            Node.Scale = state.Scale;
    }

    /// <summary>
    /// Writes the internally stored transform state to a binary writer instance.
    /// </summary>
    /// <param name="state">The state to write.</param>
    /// <param name="writer">The writer to write to.</param>
    protected override void WriteStateTo(TransformState state, BinaryWriter writer)
    {
        // The wire format depends on the persist flags, so sender and receiver must use the same
        // flags. Rotation goes out as a 16-bit value.
        if ((_persistFlags & TransformPersistFlags.Location) != 0)
            writer.Write(state.Location);
        if ((_persistFlags & TransformPersistFlags.Rotation) != 0)
            writer.Write(((Direction)state.Rotation).ToUInt16());
        if ((_persistFlags & TransformPersistFlags.Scale) != 0)
            writer.Write(state.Scale);
    }

    /// <summary>
    /// Reads state from a binary reader instance.
    /// </summary>
    /// <param name="reader">The reader to read from.</param>
    /// <returns>The constructed state.</returns>
    protected override TransformState ReadStateFrom(BinaryReader reader)
    {
        TransformState state;
        // Unflagged fields read as zero, including scale. They never reach the node, because
        // LerpStates and ReconcileStateTowards keep fromState's values for those fields and
        // SetCurrentState skips them.
        state.Location = (_persistFlags & TransformPersistFlags.Location) != 0 ? reader.ReadVector2() : Vector2.Zero;
        state.Rotation = (_persistFlags & TransformPersistFlags.Rotation) != 0 ? (Angle)Direction.FromUInt16(reader.ReadUInt16()) : Angle.Zero;
        state.Scale = (_persistFlags & TransformPersistFlags.Scale) != 0 ? reader.ReadVector2() : Vector2.Zero;
        return state;
    }

    /// <summary>
    /// Called to interpolate between two serializable states.
    /// </summary>
    /// <param name="fromState">The initial serializable state to interpolate from.</param>
    /// <param name="toState">The serializable state to interpolate towards.</param>
    /// <param name="t">The interpolation variable in the range [0, 1].</param>
    /// <returns>The new interpolated serializable state.</returns>
    protected override TransformState LerpStates(TransformState fromState, TransformState toState, float t)
    {
        if ((_persistFlags & TransformPersistFlags.Location) != 0)
            fromState.Location = Vector2.Lerp(fromState.Location, toState.Location, t);
        if ((_persistFlags & TransformPersistFlags.Rotation) != 0)
            fromState.Rotation = (Angle)Direction.Lerp((Direction)fromState.Rotation, (Direction)toState.Rotation, t);
        if ((_persistFlags & TransformPersistFlags.Scale) != 0)
            fromState.Scale = Vector2.Lerp(fromState.Scale, toState.Scale, t);
        return fromState;
    }

    /// <summary>
    /// Called to reconcile the current serializable state towards another serializable state.
    /// </summary>
    /// <param name="fromState">The initial serializable state to reconcile from.</param>
    /// <param name="toState">The serializable state to reconcile towards.</param>
    /// <param name="delta">The serializable state with reconciliation factors expressed as derivatives.</param>
    /// <returns>The new reconciled serializable state.</returns>
    protected override TransformState ReconcileStateTowards(TransformState fromState, TransformState toState, TransformState delta)
    {
        // Same masking as LerpStates, so unflagged fields keep the current local values.
        if ((_persistFlags & TransformPersistFlags.Location) != 0)
        {
            fromState.Location.X = Mathx.ReconcileToward(fromState.Location.X, toState.Location.X, delta.Location.X);
            fromState.Location.Y = Mathx.ReconcileToward(fromState.Location.Y, toState.Location.Y, delta.Location.Y);
        }
        if ((_persistFlags & TransformPersistFlags.Rotation) != 0)
            fromState.Rotation = (Angle)((Direction)fromState.Rotation).ReconcileToward((Direction)toState.Rotation, (float)delta.Rotation);
        if ((_persistFlags & TransformPersistFlags.Scale) != 0)
        {
            fromState.Scale.X = Mathx.ReconcileToward(fromState.Scale.X, toState.Scale.X, delta.Scale.X);
            fromState.Scale.Y = Mathx.ReconcileToward(fromState.Scale.Y, toState.Scale.Y, delta.Scale.Y);
        }
        return fromState;
    }
}
