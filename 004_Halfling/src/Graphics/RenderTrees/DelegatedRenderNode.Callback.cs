namespace Halfling.Graphics.RenderTrees;

public partial class DelegatedRenderNode
{
	/// <summary>
	/// What draws the node; null draws nothing.
	/// </summary>
	public DrawDynamicCallback? Callback { get; set; }
}
