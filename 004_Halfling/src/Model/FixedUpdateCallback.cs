using Halfling.Scene2D;
using Halfling.Timing;

namespace Halfling.Model
{
    /// <summary>
    /// Work run on each fixed step of a scene.
    /// </summary>
    public delegate void FixedUpdateCallback(FixedUpdater fixedUpdater, SceneRoot root);
}
