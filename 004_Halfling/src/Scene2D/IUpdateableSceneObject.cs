namespace Halfling.Scene2D
{
    /// <summary>
    /// An object the scene root updates once per frame, in the order of its update bucket.
    /// </summary>
    public interface IUpdateableSceneObject
    {
        int UpdateBucket { get; }

        void Update(SceneRoot root);
    }
}
