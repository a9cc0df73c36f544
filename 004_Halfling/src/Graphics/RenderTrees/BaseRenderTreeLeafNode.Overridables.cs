using Halfling.Geometry;

namespace Halfling.Graphics.RenderTrees;

// The fields and overridable members of BaseRenderTreeLeafNode.
public abstract partial class BaseRenderTreeLeafNode<TSelf>
{
	private bool p_isEnabled;
	private IRenderTreeInternalNode? p_parent;

	/// <summary>
	/// A copy of this node, with no parent.
	/// </summary>
	public abstract TSelf Clone();

	protected abstract Rect? GetBounds(RenderTreeRoot.InternalRenderSettings renderSettings);

	protected abstract IRenderBatch CreateRenderBatch(GraphicsManager gfx, RenderTreeRoot.InternalRenderSettings renderSettings, Rect? preComputedBounds);

	/// <summary>
	/// Draws the node through a batch of its own, under the graphics manager's current transform
	/// and clipper (which the tree set for this node).
	/// </summary>
	protected virtual void DrawDynamic(GraphicsManager gfx, Color vertexColorScale)
	{
		var settings = new RenderTreeRoot.InternalRenderSettings
		{
			Clipper = gfx.Clipper,
			Transform = Matrix.Identity,
			ColorScale = vertexColorScale
		};
		// Unbounded, so the batch keeps the clipper whatever the node covers.
		var bounds = Rect.FromEdges(float.MinValue, float.MinValue, float.MaxValue, float.MaxValue);

		// The batch draws with the base transform, so the current transform is pushed to become it.
		using(gfx.PushTransform())
		using(gfx.PushClipper())
		using(var batch = CreateRenderBatch(gfx, settings, bounds))
		{
			batch.Draw(gfx);
		}
	}
}
