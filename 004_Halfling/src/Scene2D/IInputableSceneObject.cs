using Halfling.Geometry;

namespace Halfling.Scene2D
{
    /// <summary>
    /// An object the scene root hands input to, in the order of its input bucket.
    /// </summary>
    public interface IInputableSceneObject
    {
        int InputBucket { get; }

        void Input(Vector2 worldMouseLoc, SceneViewport viewport, SceneRoot root);
    }
}
