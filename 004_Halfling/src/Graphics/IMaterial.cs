namespace Halfling.Graphics;

/// <summary>
/// What to draw with: a shader with its constants, a texture, a color and a blend mode (see
/// <see cref="GraphicsManager.SetToMaterial"/>). A null shader means the default shader, and a
/// null texture plain white.
/// </summary>
public interface IMaterial
{
	Shader? Shader { get; }
	ShaderConstantCollection? ShaderConstants { get; }
	Texture? Texture { get; }
	Color Color { get; }
	TargetBlendMode TargetBlendMode { get; }
}
