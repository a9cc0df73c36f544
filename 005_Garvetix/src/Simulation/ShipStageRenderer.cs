/*
 * Collects the ship renderers queued during a frame and draws one fixed stage of each of them when
 * the scene reaches this component's slot in the draw order. The constructor maps the stage to its
 * own render bucket, always with layer 1, so each stage is drawn at a separate point in the scene.
 * Draw passes a shared toolbox flag to every queued renderer, then empties the queue, so a
 * renderer must be queued again before each pass.
 */
using Garvetix.Ships;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.Scene2D;
using System;
using System.Collections.Generic;

namespace Garvetix.Simulation
{
    class ShipStageRenderer : SceneComponent
    {
        private readonly SimRoot _sim;
        private readonly ShipRenderStage _stage;
        private readonly List<ShipRenderer> _toRender = new List<ShipRenderer>();

        public ShipStageRenderer(SimRoot sim, ShipRenderStage stage)
        {
            if (sim == null) throw new ArgumentNullException(nameof(sim));

            _sim = sim;
            _stage = stage;

            RenderBucket = GetRenderBucket(stage);
            RenderLayer = 1;
        }

        /// <summary>Queues the specified <see cref="ShipRenderer"/> to be rendered in this render pass.</summary>
        public void QueueRender(ShipRenderer sr)
        {
            if (sr == null) throw new ArgumentNullException(nameof(sr));

            _toRender.Add(sr);
        }


        protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
        {
            // Toolbox drawing applies only while a toolbox is open and the build toolbox itself is
            // not active; a sim outside a game has no toolboxes.
            bool isToolbox = _sim.Game != null && _sim.Game.Gui.ShipGui.HasOpenToolbox && !_sim.Game.Gui.ShipGui.BuildToolbox.SelfActive;

            for (int i = 0; i < _toRender.Count; i++)
            {
                ShipRenderer par = _toRender[i];

                par.DrawStage(_stage, isToolbox);
            }

            // Without this clear, every earlier renderer would be drawn again in each later pass.
            _toRender.Clear();
        }


        /// <summary>
        /// Lowest maps to bucket 1 and Indicators to 60. Any stage without a case here throws, so
        /// the constructor fails for it.
        /// </summary>
        private static int GetRenderBucket(ShipRenderStage stage)
        {
            switch (stage)
            {
                case ShipRenderStage.Lowest: return 1;
                case ShipRenderStage.Lower: return 10;
                case ShipRenderStage.Upper: return 40;
                case ShipRenderStage.Indicators: return 60;
                default: throw new NotSupportedException($"Unknown {nameof(ShipRenderStage)} '{stage}'.");
            }
        }
    }
}
