namespace Halfling.Graphics.RenderTrees;

/// <summary>
/// Draws a <see cref="DelegatedRenderNode"/>. The graphics manager's transform and clipper are set
/// for the node; the colors drawn are to be multiplied by <paramref name="vertexColorScale"/>.
/// </summary>
public delegate void DrawDynamicCallback(GraphicsManager gfx, Color vertexColorScale);
