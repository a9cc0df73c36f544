/*
 * Lays out a particle's quad as six separate vertex channels (centre, scale, rotation, colour,
 * texture UV and corner offset), each kept as an array of four-vertex quads at the particle's
 * index. It also gives the standard quad renderer its geometry refresh and its bounds.
 * UpdateGeometry copies the particle streams named by LocationIn and the optional ScaleIn,
 * RotationIn, ColorIn and UvRectIn into the matching arrays, and channels without an input keep
 * what they held. CalculateBoundingRect works from locations, scales and BaseSize alone, and
 * subclasses issue the draw itself.
 */
using System;
using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Halfling.Particles.Renderers
{
    /// <summary>
    /// One quad per particle, kept as six parallel arrays (one per vertex channel) that are drawn
    /// interleaved. Each quad is four vertices drawn as the triangles 0-1-2 and 1-3-2.
    /// </summary>
    public partial class StandardParticleGeometry
    {
        /// <summary>
        /// UpdateGeometry writes CenterQuads on every call and each of the next four arrays only
        /// while its input ID is set. OffsetQuads is never written there.
        /// </summary>
        public GraphicsArray<CenterQuad>? CenterQuads;
        public GraphicsArray<ScaleQuad>? ScaleQuads;
        public GraphicsArray<RotQuad>? RotQuads;
        public GraphicsArray<ColorQuad>? ColorQuads;
        public GraphicsArray<UvQuad>? UvQuads;
        public GraphicsArray<OffsetQuad>? OffsetQuads;

        /// <summary>
        /// Every vertex struct holds a single channel, and its VertexField attribute binds it to a
        /// semantic and slot: Position 0 here, and TexCoord 1, 2, 0 and 3 for scale, rotation, UV
        /// and offset, with colour on Color 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct CenterVert
        {
            [VertexField(Semantic.Position, 0)]
            public Vector2 Center;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct ScaleVert
        {
            [VertexField(Semantic.TexCoord, 1)]
            public float Scale;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct RotVert
        {
            [VertexField(Semantic.TexCoord, 2)]
            public float Rotation;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct ColorVert
        {
            [VertexField(Semantic.Color, 0)]
            public Color Color;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct UvVert
        {
            [VertexField(Semantic.TexCoord, 0)]
            public Vector2 TextureUV;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct OffsetVert
        {
            [VertexField(Semantic.TexCoord, 3)]
            public Vector2 Offset;
        }

        /// <summary>
        /// CustomPrimitive describes each quad as a triangle list of 2 triangles over its four
        /// vertices, with indices 0, 1, 2 and 1, 3, 2. V1 to V4 must therefore keep their order
        /// here and in every quad struct below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        [CustomPrimitive(UnderlyingPrimitiveType.TriangleList, 2, typeof(CenterVert), 0, 1, 2, 1, 3, 2)]
        public struct CenterQuad
        {
            public CenterVert V1;
            public CenterVert V2;
            public CenterVert V3;
            public CenterVert V4;

            /// <summary>
            /// Every vertex gets the same centre, so this channel places the quad as a whole, and
            /// the corners differ only through the other channels.
            /// </summary>
            public CenterQuad(Vector2 center)
            {
                V1.Center = center;
                V2.Center = center;
                V3.Center = center;
                V4.Center = center;
            }
        }

        [CustomPrimitive(UnderlyingPrimitiveType.TriangleList, 2, typeof(ScaleVert), 0, 1, 2, 1, 3, 2)]
        public partial struct ScaleQuad
        {
            public ScaleVert V1;
            public ScaleVert V2;
            public ScaleVert V3;
            public ScaleVert V4;
        }

        [CustomPrimitive(UnderlyingPrimitiveType.TriangleList, 2, typeof(RotVert), 0, 1, 2, 1, 3, 2)]
        public partial struct RotQuad
        {
            public RotVert V1;
            public RotVert V2;
            public RotVert V3;
            public RotVert V4;
        }

        [CustomPrimitive(UnderlyingPrimitiveType.TriangleList, 2, typeof(ColorVert), 0, 1, 2, 1, 3, 2)]
        public partial struct ColorQuad
        {
            public ColorVert V1;
            public ColorVert V2;
            public ColorVert V3;
            public ColorVert V4;
        }

        [CustomPrimitive(UnderlyingPrimitiveType.TriangleList, 2, typeof(UvVert), 0, 1, 2, 1, 3, 2)]
        public partial struct UvQuad
        {
            public UvVert V1;
            public UvVert V2;
            public UvVert V3;
            public UvVert V4;
        }

        [CustomPrimitive(UnderlyingPrimitiveType.TriangleList, 2, typeof(OffsetVert), 0, 1, 2, 1, 3, 2)]
        public partial struct OffsetQuad
        {
            /// <summary>
            /// The unit quad's corners, the same for every particle.
            /// </summary>
            public static readonly OffsetQuad Instance;

            public OffsetVert V1;
            public OffsetVert V2;
            public OffsetVert V3;
            public OffsetVert V4;
        }
    }

    public abstract partial class StandardParticleQuadRenderer<TGeomtry>
    {
        /// <summary>
        /// Used when no shader is set on the graphics manager while drawing.
        /// </summary>
        protected static Shader DefaultParticleShader { get; }

        /// <summary>
        /// Issues the draw of count quads; the shader and constants are already set.
        /// </summary>
        protected abstract void DrawGeometryImpl(GraphicsManager gfx, ParticleSystemState state, TGeomtry geometry, int count);

        /// <summary>
        /// Keeps a streamed array at least requiredSize long.
        /// </summary>
        protected static void UpdateGraphicsArray<T>(GraphicsManager gfx, ref GraphicsArray<T> ga, int requiredSize)
            where T : unmanaged
        {
            UpdateGraphicsArray(gfx, ref ga, requiredSize, true, default(T));
        }

        /// <summary>
        /// Copies the particles' location, and the scale, rotation, colour and UV rect where
        /// their inputs are set, into the streamed arrays.
        /// </summary>
        protected override unsafe void UpdateGeometry(GraphicsManager gfx, ParticleSystemState state, TGeomtry geometry, int startIndex, int count)
        {
            // Reading location as Vector2 throws if its stream was created with another element
            // size. If nothing wrote the stream, this call creates it zero-filled, which leaves
            // those particles at (0, 0).
            var locations = (Vector2*)state.GetParticleData(LocationIn, ParticleDataType.Vector2);
            // Only indices startIndex to startIndex + count - 1 are written. RefreshGeometry
            // passes 0 and the full particle count.
            for (int i = startIndex; i < startIndex + count; i++)
                geometry.CenterQuads![i] = new StandardParticleGeometry.CenterQuad(locations[i]);

            // With no ScaleIn, the scale quads keep their earlier contents and no scale stream is
            // created.
            if (ScaleIn.HasValue)
            {
                var scales = (float*)state.GetParticleData(ScaleIn.Value, ParticleDataType.Float);
                for (int i = startIndex; i < startIndex + count; i++)
                    geometry.ScaleQuads![i] = new StandardParticleGeometry.ScaleQuad(scales[i]);
            }
            if (RotationIn.HasValue)
            {
                var rotations = (float*)state.GetParticleData(RotationIn.Value, ParticleDataType.Float);
                for (int i = startIndex; i < startIndex + count; i++)
                    geometry.RotQuads![i] = new StandardParticleGeometry.RotQuad(rotations[i]);
            }
            if (ColorIn.HasValue)
            {
                // A stream created as Vector4 can also be read here as Color, since both use
                // 16-byte elements.
                var colors = (Color*)state.GetParticleData(ColorIn.Value, ParticleDataType.Color);
                for (int i = startIndex; i < startIndex + count; i++)
                    geometry.ColorQuads![i] = new StandardParticleGeometry.ColorQuad(colors[i]);
            }
            if (UvRectIn.HasValue)
            {
                // A UV rect is four floats, kept in a Vector4 stream.
                var uvRects = (Rect*)state.GetParticleData(UvRectIn.Value, ParticleDataType.Vector4);
                for (int i = startIndex; i < startIndex + count; i++)
                    geometry.UvQuads![i] = new StandardParticleGeometry.UvQuad(uvRects[i]);
            }
        }

        /// <summary>
        /// The box around the particles' locations, grown by the largest distance a quad corner
        /// can reach from its centre (half the diagonal of BaseSize times the scale).
        /// </summary>
        protected override unsafe Rect CalculateBoundingRect(ParticleSystemState state, int startIndex, int count)
        {
            var locations = (Vector2*)state.GetParticleData(LocationIn, ParticleDataType.Vector2);
            // Without ScaleIn, every particle counts as scale 1.
            var scales = ScaleIn.HasValue ? (float*)state.GetParticleData(ScaleIn.Value, ParticleDataType.Float) : null;
            // Example: BaseSize 6 by 8 gives 0.5 * sqrt(36 + 64) = 5, which is the reach of a
            // corner at scale 1 whatever the rotation.
            float halfDiagonal = 0.5f * MathF.Sqrt(BaseSize.X * BaseSize.X + BaseSize.Y * BaseSize.Y);

            // The opposite extremes let the first particle set every edge.
            // ParticleSystem.GetBoundingRect only calls this with a count above zero; with no
            // particles the edges would stay inverted.
            float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
            for (int i = startIndex; i < startIndex + count; i++)
            {
                // Abs lets a negative scale reach as far as a positive one, so scale -2 with
                // halfDiagonal 5 gives reach 10.
                float reach = halfDiagonal * (scales != null ? MathF.Abs(scales[i]) : 1f);
                Vector2 p = locations[i];
                left = MathF.Min(left, p.X - reach);
                top = MathF.Min(top, p.Y - reach);
                right = MathF.Max(right, p.X + reach);
                bottom = MathF.Max(bottom, p.Y + reach);
            }
            // Example: one particle at (3, 4) with reach 5 gives left -2, top -1, right 8 and
            // bottom 9.
            return Rect.FromEdges(left, top, right, bottom);
        }
    }
}
