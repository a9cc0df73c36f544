/*
 * A single bullet vertex, with each field tagged by its shader semantic and index; the fields are
 * laid out sequentially with 4-byte packing, so their order here is their order in the vertex.
 */
using Halfling.Graphics;
using Halfling.Geometry;
using Garvetix.Graphics;
using System.Runtime.InteropServices;

namespace Garvetix.Bullets.Graphics
{
    [CustomPrimitive(UnderlyingPrimitiveType.Points, 1, typeof(BulletVert), 0)]
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct BulletVert
    {
        [VertexField(Semantic.Position, 0)]                                                             public Vector3 Location;
        /// <summary>
        /// A second Position semantic, index 1, carries the quad center alongside the corner's own
        /// Location.
        /// </summary>
        [VertexField(Semantic.Position, 1)]                                                             public Vector3 Center;
        [VertexField(Semantic.Color, 0)]                                                                public Color Color;
        [VertexField(Semantic.TextureCoordinate, 0)]                                                    public Vector2 TextureUV;
        [VertexField(Semantic.Tangent, 0)]                                                              public Vector4 Tangent;
        [VertexField(Semantic.Normal, 0)]                                                               public Vector3 LightNormal;
    }
}
