using Halfling.Geometry;

namespace Halfling.Scene2D
{
    /// <summary>
    /// An object the scene root draws. Objects are drawn bucket by bucket, lowest first; the
    /// render layer (0 to 31) picks the bit of a viewport's render mask that shows it.
    /// </summary>
    public interface IRenderableSceneObject
    {
        int RenderBucket { get; }

        int RenderLayer { get; }

        void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect);
    }
}
