using Halfling.Geometry;

namespace Halfling.Graphics.RenderTrees;

public static partial class RenderBatchUtil
{
	/// <summary>
	/// Moves a quad by the settings' transform and multiplies its vertex colors by their color
	/// scale, so it can be drawn with the base transform.
	/// </summary>
	public static void TransformQuad(ref Quad quad, ref RenderTreeRoot.InternalRenderSettings renderSettings)
	{
		var t = renderSettings.Transform;
		var scale = renderSettings.ColorScale;
		quad.V1.Location = t.TransformPoint(quad.V1.Location);
		quad.V2.Location = t.TransformPoint(quad.V2.Location);
		quad.V3.Location = t.TransformPoint(quad.V3.Location);
		quad.V4.Location = t.TransformPoint(quad.V4.Location);
		quad.V1.Color *= scale;
		quad.V2.Color *= scale;
		quad.V3.Color *= scale;
		quad.V4.Color *= scale;
	}

	/// <summary>
	/// Sets the graphics manager's transform (the settings' transform after the base transform)
	/// and clipper for drawing a node.
	/// </summary>
	public static void ApplyTo(this in RenderTreeRoot.InternalRenderSettings renderSettings, GraphicsManager gfx)
	{
		gfx.Transform = gfx.BaseTransform * renderSettings.Transform;
		gfx.Clipper = (IntRect?)renderSettings.Clipper;
	}
}
