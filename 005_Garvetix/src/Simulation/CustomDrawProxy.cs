/*
 * A scene component that draws nothing itself: the constructor sets its render bucket, and every
 * Draw call passes its arguments straight to the required callback. RenderingEnabled is redeclared
 * as public and passes reads and writes to the base.
 */
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation;

class CustomDrawProxy : SceneComponent
{
    public new bool RenderingEnabled
    {
        get => base.RenderingEnabled;
        set => base.RenderingEnabled = value;
    }

    public CustomDrawProxy(int bucket, DrawCallback callback)
    {
        if (callback is null)
            throw new ArgumentNullException(nameof(callback));

        RenderBucket = bucket;
        _callback = callback;
    }

    protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
    {
        _callback(viewport, camera, root, viewRect);
    }

    private readonly DrawCallback _callback;
}
