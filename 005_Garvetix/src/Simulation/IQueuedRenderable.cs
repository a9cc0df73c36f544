/*
 * Renderable drawn through a viewport and camera, for a view rectangle and bucket.
 */
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation
{
	internal interface IQueuedRenderable
	{
		void Draw(SceneViewport viewport, SceneCamera camera, RotRect viewRect, int bucket);
	}
}
