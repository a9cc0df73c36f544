namespace Halfling.Graphics;

/// <summary>
/// The render state a <see cref="GraphicsManager"/> tells its subclass about when it changes.
/// </summary>
public enum RenderStateProperty
{
	Shader,
	Viewport,
	Clipper,
	RenderTarget,
	TargetBlendMode,
	ChannelWriteMask,
	DepthBufferMode,
	StencilBufferMode,
}
