using System;

using Halfling.Geometry;

namespace Halfling.Graphics.RenderTrees;

/// <summary>
/// A node of a render tree (see <see cref="RenderTreeRoot"/>).
/// </summary>
public interface IRenderTreeNode : ICloneable<IRenderTreeNode>
{
	/// <summary>
	/// Raised when a change to this node (or below it) makes the batches built from it stale.
	/// </summary>
	event Action? BatchingInvalidated;

	/// <summary>
	/// A disabled node, with everything below it, is not drawn.
	/// </summary>
	bool IsEnabled { get; set; }

	/// <summary>
	/// The node this one is a child of. Set by the parent.
	/// </summary>
	IRenderTreeInternalNode? Parent { get; set; }
}
