using System;
using System.Collections.Generic;
using Garvetix.Ships;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;

namespace Garvetix.Game
{
	/// <summary>
	/// A renderer for part upper or lower surfaces.
	/// Batches rendering for efficiency.
	/// </summary>
	class ShipStageRenderer : Component
	{
		#region Fields

		readonly ShipRenderStage _stage;			// The stage we render.
		readonly List<ShipRenderer> _toRender = new List<ShipRenderer>();	// Ship renderers to draw.

		#endregion

		#region Constructor

		public ShipStageRenderer(ShipRenderStage stage)
		{
			_stage = stage;
			// Lower ships draw in bucket 10 and upper in bucket 40, so every lower surface lands
			// before any upper surface; any other stage value throws here at construction.
			RenderBucket = GetRenderBucket(stage);
            RenderLayer = 1;
		}

		#endregion

		#region ShipStageRenderer Methods

		/// <summary>
		/// Queues a ship renderer for rendering on this frame only.
		/// Call this on every frame that requires the renderer to be drawn.
		/// </summary>
		public void QueueRender(ShipRenderer sr)
		{
			if (sr == null)
			{
				throw new ArgumentNullException(nameof(sr));
			}

			// The same renderer queued twice in one frame is drawn twice; nothing removes
			// duplicates.
			_toRender.Add(sr);
		}

		#endregion

		#region Component Overrides

		/// <summary>
		/// Draws the stage of each queued ship renderer.
		/// </summary>
		/// <param name="viewport">The viewport.</param>
		/// <param name="camera">The camera.</param> 
		/// <param name="root">The scene root.</param> 
		/// <param name="viewRect">The screen rectangle.</param> 
		protected override void Draw(Viewport viewport, Camera camera, SceneRoot root, RotRect viewRect)
		{
			// Render each queued ShipRenderer.
			for (int i = 0; i < _toRender.Count; ++ i)
			{
				// The queue is cleared after each draw, so a renderer that is not queued again
				// next frame stops being drawn.
				_toRender[i].DrawStage(_stage, false);
			}

			// Clear the queue.
			_toRender.Clear();
		}

		#endregion

		#region Static Methods

		/// <summary>
		/// Bucket numbers set the order between components; keep Lower below Upper or upper
		/// surfaces will be drawn under lower ones.
		/// </summary>
		static int GetRenderBucket(ShipRenderStage stage)
		{
			switch (stage)
			{
				case ShipRenderStage.Lower:
					return 10;
				case ShipRenderStage.Upper:
					return 40;
				default:
					throw new NotSupportedException(string.Format("Unknown ShipRenderStage '{0}'.", stage));
			}
		}

		#endregion
	}
}
