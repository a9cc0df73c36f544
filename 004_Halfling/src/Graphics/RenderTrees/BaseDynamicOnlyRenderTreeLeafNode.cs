using Halfling.Geometry;

namespace Halfling.Graphics.RenderTrees;

/// <summary>
/// A leaf node that is always drawn by <see cref="BaseRenderTreeLeafNode{TSelf}.DrawDynamic"/>,
/// even inside a static subtree, where it gets a batch of its own that nothing joins.
/// </summary>
public abstract class BaseDynamicOnlyRenderTreeLeafNode<TSelf> : BaseRenderTreeLeafNode<TSelf>
	where TSelf : BaseDynamicOnlyRenderTreeLeafNode<TSelf>
{
	private sealed class DynamicBatch : IRenderBatch
	{
		private readonly BaseDynamicOnlyRenderTreeLeafNode<TSelf> _node;
		private RenderTreeRoot.InternalRenderSettings _renderSettings;

		public DynamicBatch(BaseDynamicOnlyRenderTreeLeafNode<TSelf> node, RenderTreeRoot.InternalRenderSettings renderSettings)
		{
			_node = node;
			_renderSettings = renderSettings;
		}

		public void Dispose()
		{} //Nothing to do.

		public void Draw(GraphicsManager gfx)
		{
			_renderSettings.ApplyTo(gfx);
			_node.DrawDynamic(gfx, _renderSettings.ColorScale);
		}

		public bool TryAddToBatch(IRenderTreeLeafNode leafNode, RenderTreeRoot.InternalRenderSettings renderSettings, Rect? preComputedBounds)
			=> false;

		/// <summary>
		/// What the node draws is not known, so nothing may move before it.
		/// </summary>
		public bool CanRenderAfter(Rect rect)
			=> false;
	}

	/// <summary>
	/// What the node draws is not known in advance.
	/// </summary>
	protected override Rect? GetBounds(RenderTreeRoot.InternalRenderSettings renderSettings)
		=> null;

	protected override IRenderBatch CreateRenderBatch(GraphicsManager gfx, RenderTreeRoot.InternalRenderSettings renderSettings, Rect? preComputedBounds)
		=> new DynamicBatch(this, renderSettings);

	protected abstract override void DrawDynamic(GraphicsManager gfx, Color vertexColorScale);
}
