using System.Collections.Generic;

namespace Halfling.Graphics.RenderTrees;

/// <summary>
/// A render tree node with children, and the settings (transform, clipper, color scale) applied
/// to them.
/// </summary>
public interface IRenderTreeInternalNode : IRenderTreeNode
{
	RenderPerformanceMode PerformanceMode { get; }

	/// <summary>
	/// The settings this node applies to its children, relative to its parent.
	/// </summary>
	void GetRenderSettings(out RenderTreeRoot.InternalRenderSettings renderSettings);

	/// <summary>
	/// The children, in drawing order. The list is the node's own and must not be changed.
	/// </summary>
	List<IRenderTreeNode> GetChildren();
}
