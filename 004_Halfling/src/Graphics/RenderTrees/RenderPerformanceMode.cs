namespace Halfling.Graphics.RenderTrees;

/// <summary>
/// How an <see cref="IRenderTreeInternalNode"/> and the nodes below it are drawn.
/// </summary>
public enum RenderPerformanceMode
{
	/// <summary>
	/// Follows the node above: batched as part of a <see cref="Static"/> subtree, otherwise drawn
	/// node by node every frame.
	/// </summary>
	Normal,
	/// <summary>
	/// The subtree is sorted into batches once and the batches are drawn each frame, until a node
	/// of the subtree changes. For subtrees that change seldom.
	/// </summary>
	Static,
	/// <summary>
	/// The subtree is drawn node by node every frame, even inside a <see cref="Static"/> subtree.
	/// For subtrees that change every frame.
	/// </summary>
	Dynamic,

	// Other names the game's widgets use for these values.
	Disabled = Normal,
	Layer = Normal,
	OutputSameSize = Normal,
	OutputSmaller = Normal,
	StaticWithVisibilityConstraint = Static,
	Instanced = Dynamic,
}
