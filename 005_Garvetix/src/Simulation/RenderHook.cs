using System;
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation
{
    /// <summary>A <see cref="SceneComponent"/> that has no renderer itself, but will be queued to have its renderer run.</summary>
    class RenderHook : SceneComponent
    {
        /// <summary>Raised when the hook's slot in the draw order is reached: the handlers draw there.</summary>
        public event EventHandler<DrawEventArgs>? AfterDraw;

        /// <summary>Creates a new <see cref="RenderHook"/> with the specified bucket and layer.</summary>
        /// <param name="bucket">The big bucket to draw into.</param>
        /// <param name="layer">The small layer within that bucket to draw into.</param>
        public RenderHook(int bucket, int layer = 0)
        {
            RenderBucket = bucket;
            RenderLayer = layer;
        }


        /// <summary>
        /// Draws nothing itself: this component only reserves a bucket and layer slot, and hands
        /// it to the <see cref="AfterDraw"/> handlers, so other code can be drawn at that point in
        /// the scene order.
        /// </summary>
        protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
        {
            AfterDraw?.Invoke(this, new DrawEventArgs(viewport, camera, root, viewRect));
        }
    }
}
