/*
 * Blend modes for texture layers; Normal is an alias of AlphaBlend, and both equal 0.
 */
namespace Garvetix.Generators.Textures;

internal enum TextureLayerBlendMode : int
{
	AlphaBlend = 0, Add = 1, Subtract = 2, Multiply = 3, Replace = 4, Min = 5, Max = 6,
	Normal = AlphaBlend,
}
