using Halfling.Scene2D;

namespace Halfling.Model
{
    /// <summary>
    /// Work run on each frame update of a scene.
    /// </summary>
    public delegate void UpdateCallback(SceneRoot root);
}
