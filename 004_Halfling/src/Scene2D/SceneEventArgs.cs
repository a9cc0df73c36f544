/*
 * Argument types for the 2D scene's draw, update, fixed-update, input, node and component events.
 * Each constructor only assigns its parameters to properties, with no null checks or validation,
 * so handlers see exactly the references the raiser passed.
 */
using System;
using Halfling.Geometry;
using Halfling.Timing;


namespace Halfling.Scene2D
{
    public partial class DrawEventArgs : EventArgs
    {
        /// <summary>
        /// All four values are taken together, so a draw handler gets the viewport, camera, root
        /// and view rectangle from one call.
        /// </summary>
        public DrawEventArgs(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
        {
            Viewport = viewport;
            Camera = camera;
            Root = root;
            ViewRect = viewRect;
        }
    }

    public partial class UpdateEventArgs : EventArgs
    {
        public UpdateEventArgs(SceneRoot root)
        {
            Root = root;
        }
    }

    public partial class FixedUpdateEventArgs : EventArgs
    {
        public FixedUpdateEventArgs(FixedUpdater fixedUpdater, SceneRoot root)
        {
            FixedUpdater = fixedUpdater;
            Root = root;
        }
    }

    public partial class InputEventArgs : EventArgs
    {
        /// <summary>
        /// The mouse location is stored unchanged as WorldMouseLocation.
        /// </summary>
        public InputEventArgs(Vector2 worldMouseLoc, SceneViewport viewport, SceneRoot root)
        {
            WorldMouseLocation = worldMouseLoc;
            Viewport = viewport;
            Root = root;
        }
    }

    public partial class NodeEventArgs : EventArgs
    {
        public NodeEventArgs(SceneNode node)
        {
            Node = node;
        }
    }

    public partial class ComponentEventArgs : EventArgs
    {
        public ComponentEventArgs(SceneComponent component)
        {
            Component = component;
        }
    }
}
