using System;
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation.Cameras;

/// <summary>
/// Camera reference frame; point transforms include translation, offset transforms do not.
/// </summary>
internal interface IFrameOfReference
{
    event EventHandler<EventArgs> WorldTransformChanged;

    Direction Rotation { get; }

    bool IsSignificant { get; }

    /// <summary>
    /// In addition to default behavior (ignore), cancels zoom-at-cursor feature.
    /// </summary>
    bool AllowZoomAtCursor { get; }

    /// <summary>
    /// If different from self, uses this reference frame for selection logic.
    /// </summary>
    IFrameOfReference SelectionRectFrameOfReference { get; }

    bool ExistsInScene(SceneRoot scene);

    /// <summary>
    /// Returning true tells the controller to drop this frame.
    /// </summary>
    bool ShouldCancel(BaseViewController viewController);

    Vector2 TransformPointToWorld(Vector2 point);

    Vector2 TransformPointFromWorld(Vector2 point);

    Vector2 TransformOffsetToWorld(Vector2 offset);

    Vector2 TransformOffsetFromWorld(Vector2 offset);

    Vector2 GetVelocityAtWorldPoint(Vector2 point);

    /// <summary>
    /// The generic overload keeps struct shapes unboxed; the IShape overload takes any shape.
    /// </summary>
    T TransformShapeToWorld<T>(T shape) where T : struct, IShape;

    IShape TransformShapeToWorld(IShape shape);

    T TransformShapeFromWorld<T>(T shape) where T : struct, IShape;

    IShape TransformShapeFromWorld(IShape shape);

    /// <summary>
    /// Scale conversions for sizes measured between the frame and the world.
    /// </summary>
    float TransformScaleToWorld(float scale);

    float TransformScaleFromWorld(float scale);
}

/// <summary>
/// Rotation-only reference frame for the camera.
/// </summary>
internal interface IFrameOfRotation
{
    event EventHandler<EventArgs> WorldRotationChanged;

    Direction WorldRotation { get; }

    bool IsSignificant { get; }

    /// <summary>
    /// The direction that corresponds to 0 pitch when transitioning FRs.
    /// </summary>
    Direction FRZeroRotation { get; }

    bool ExistsInScene(SceneRoot scene);

    bool ShouldCancel(BaseViewController viewController);
}
