using Halfling.Timing;

namespace Halfling.Scene2D
{
    /// <summary>
    /// An object the scene root updates once per fixed step, in the order of its bucket.
    /// </summary>
    public interface IFixedUpdateableSceneObject
    {
        int FixedUpdateBucket { get; }

        void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root);
    }
}
