using System;

using Halfling.Geometry;

namespace Halfling.Graphics.RenderTrees;

/// <summary>
/// Leaf nodes of a static render subtree gathered to be drawn with as few draws as possible.
/// </summary>
public interface IRenderBatch : IDisposable
{
	void Draw(GraphicsManager gfx);

	/// <summary>
	/// Adds a leaf node to this batch if it can be drawn with it.
	/// </summary>
	bool TryAddToBatch(IRenderTreeLeafNode leafNode, RenderTreeRoot.InternalRenderSettings renderSettings, Rect? preComputedBounds);

	/// <summary>
	/// True when something covering <paramref name="rect"/> may be drawn after this batch though
	/// it came before it: nothing of the batch overlaps the rectangle.
	/// </summary>
	bool CanRenderAfter(Rect rect);
}
