/*
 * Read-only payloads of scene events: what a draw, update, fixed update or input pass was handed,
 * or the node or component concerned.
 */
using Halfling.Geometry;
using Halfling.Timing;

namespace Halfling.Scene2D
{
    public partial class DrawEventArgs
    {
        public SceneViewport Viewport { get; }
        public SceneCamera Camera { get; }
        public SceneRoot Root { get; }
        public RotRect ViewRect { get; }
    }

    public partial class UpdateEventArgs
    {
        public SceneRoot Root { get; }
    }

    public partial class FixedUpdateEventArgs
    {
        /// <summary>
        /// The stepper of the pass; its TValue gives how far into the current step the scene is.
        /// </summary>
        public FixedUpdater FixedUpdater { get; }
        public SceneRoot Root { get; }
    }

    public partial class InputEventArgs
    {
        /// <summary>
        /// The mouse location mapped into world coordinates.
        /// </summary>
        public Vector2 WorldMouseLocation { get; }
        public SceneViewport Viewport { get; }
        public SceneRoot Root { get; }
    }

    public partial class NodeEventArgs
    {
        public SceneNode Node { get; }
    }

    public partial class ComponentEventArgs
    {
        public SceneComponent Component { get; }
    }
}
