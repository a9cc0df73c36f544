/*
 * Interface for selectable sim objects that can be moved, rotated and scaled. By default, all
 * three are allowed and scale is bounded only by 0 and float.MaxValue.
 */
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;

namespace Garvetix.Simulation;

interface ITransformableSimObject : ISelectableSimObject
{
    Vector2 WorldCenter { get; }
    Direction WorldRotation { get; }
    float WorldScale { get; }

    float MinWorldScale => 0f;
    float MaxWorldScale => float.MaxValue;
    bool CanMove => true;
    bool CanRotate => true;
    bool CanScale => true;

    /// <summary>
    /// By default the world values are returned unchanged, so local space equals world space unless
    /// an implementer overrides this.
    /// </summary>
    void GetLocalTransform(Vector2 worldCenter, Direction worldRot, float worldScale, out Vector2 localCenter, out Direction localRot, out float localScale)
    {
        localCenter = worldCenter;
        localRot = worldRot;
        localScale = worldScale;
    }

    bool SetLocalTransform(
        Vector2 localCenter,
        Direction localRot,
        float localScale);

    void DrawGhost(Vector2 worldCenter, Direction worldRot, float worldScale, Color color);
}
