using Halfling.Geometry;

namespace Halfling.Graphics.RenderTrees;

/// <summary>
/// A render tree node that draws something.
/// </summary>
public interface IRenderTreeLeafNode : IRenderTreeNode
{
	/// <summary>
	/// Draws the node at once, with the graphics manager's transform and clipper already set for it.
	/// </summary>
	void DrawDynamic(GraphicsManager gfx, Color vertexColorScale);

	/// <summary>
	/// The area the node covers under the settings, or null when it is not known.
	/// </summary>
	Rect? GetBounds(RenderTreeRoot.InternalRenderSettings renderSettings);

	/// <summary>
	/// Starts a batch holding this node drawn under the settings.
	/// </summary>
	IRenderBatch? CreateRenderBatch(GraphicsManager gfx, RenderTreeRoot.InternalRenderSettings renderSettings, Rect? preComputedBounds);
}
