/*
 * Acts as a camera target fixed at one world position and rotation. It reports that it exists and
 * has zero linear and angular velocity, so a view tracking it stays still.
 */
using System;
using Halfling.Geometry;

namespace Garvetix.Simulation.Cameras
{
    internal class FixedPointViewTarget : IViewTarget
    {
        private readonly ViewController _viewController;

        /// <summary>
        /// The event ignores subscriptions and is never raised, so a fixed point never cancels
        /// focus.
        /// </summary>
        event Action<IViewTarget> IViewTarget.FocusCanceled
        {
            add { }
            remove { }
        }

        public Vector2 WorldCenter { get; }
        public Direction WorldRotation { get; }

        bool IViewTarget.Exists => true;

        Vector2 IViewTarget.LinearVelocity => Vector2.Zero;

        Angle IViewTarget.AngularVelocity => Angle.Zero;

        /// <summary>
        /// The instance itself is the link key, so every target is distinct.
        /// </summary>
        object IViewTarget.FocusLinkKey { get { return this; } }

        public FixedPointViewTarget(ViewController viewController, Vector2 worldCenter, Direction worldRotation = default(Direction))
        {
            if (viewController == null)
            {
                throw new ArgumentNullException(nameof(viewController));
            }
            _viewController = viewController;
            WorldCenter = worldCenter;
            WorldRotation = worldRotation;
        }
    }
}
