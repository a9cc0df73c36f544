/*
 * Draws a doodad on the minimap at a pixel scale and color scale, within the given world bounds.
 */
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Simulation.Doodads
{
	internal interface IMinimapDoodad
	{
		void DrawOnMinimap(float pixelScale, Color colorScale, RotRect minimapWorldBounds);
	}
}
