/*
 * Lists the blend operations for a height-map layer.
 */
namespace Garvetix.Generators.Textures
{
    internal enum HeightMapLayerBlendMode
    {
        Add,
        Subtract,
        Multiply,
        Replace,
        Min,
        Max
    }
}
