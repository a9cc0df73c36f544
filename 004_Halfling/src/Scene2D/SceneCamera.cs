using Halfling.Geometry;

namespace Halfling.Scene2D
{
    /// <summary>
    /// A camera looks at the scene from its node: it sees <see cref="LensSize"/> (in the node's
    /// units) around the node's location, turned with the node. Scaling the node up zooms out.
    /// </summary>
    public class SceneCamera : SceneComponent
    {
        /// <summary>
        /// The size of the area the camera sees, before the node's scale.
        /// </summary>
        public Vector2 LensSize { get; set; } = new Vector2(1f, 1f);
    }
}
