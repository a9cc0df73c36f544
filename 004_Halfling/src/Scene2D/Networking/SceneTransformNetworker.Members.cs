using Halfling.Geometry;
using Halfling.Scene2D.Physics;

namespace Halfling.Scene2D.Networking;

public partial class SceneTransformNetworker
{
    private readonly TransformPersistFlags _persistFlags;

    /// <summary>
    /// Each part of the later state minus the earlier one (the rotation by the shorter way).
    /// </summary>
    protected override TransformState DiffStates(TransformState newState, TransformState oldState)
    {
        return new TransformState(
            newState.Location - oldState.Location,
            (Angle)(float)(((Direction)newState.Rotation) - (float)(Direction)oldState.Rotation),
            newState.Scale - oldState.Scale);
    }
}
