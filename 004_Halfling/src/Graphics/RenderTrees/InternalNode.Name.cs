namespace Halfling.Graphics.RenderTrees;

// The debug name of an InternalNode, which the GUI sets to tell widgets' nodes apart.
public partial class InternalNode
{
	/// <summary>
	/// A name to tell the node apart when debugging; it has no effect on rendering.
	/// </summary>
	public string? Name { get; set; }
}
