using Halfling.Geometry;

namespace Halfling.Graphics.RenderTrees;

// The disposal flag of RenderTreeRoot and the combining of render settings down the tree.
public partial class RenderTreeRoot
{
	private bool _disposed;

	/// <summary>
	/// Applies a node's own settings (<paramref name="pushed"/>, relative to its parent) to the
	/// settings in effect (<paramref name="current"/>): the transforms combine, the color scales
	/// multiply, and the node's clipper, moved into the space of the current settings, narrows the
	/// current clipper.
	/// </summary>
	private static void PushRenderSettings(ref InternalRenderSettings pushed, ref InternalRenderSettings current)
	{
		if(pushed.Clipper.HasValue)
		{
			var c = pushed.Clipper.Value;
			var t = current.Transform;
			var clipper = Rect.BoundPoints(
				t.TransformPoint(new Vector2(c.Left, c.Top)), t.TransformPoint(new Vector2(c.Right, c.Top)),
				t.TransformPoint(new Vector2(c.Left, c.Bottom)), t.TransformPoint(new Vector2(c.Right, c.Bottom)));
			current.Clipper = current.Clipper.HasValue
				? (current.Clipper.Value.FindIntersection(clipper) ?? new Rect(clipper.X, clipper.Y, 0, 0))
				: clipper;
		}

		current.Transform = current.Transform * pushed.Transform;
		current.ColorScale = current.ColorScale * pushed.ColorScale;
	}
}
